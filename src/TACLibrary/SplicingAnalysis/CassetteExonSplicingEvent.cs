/*
 * Scores cassette-exon (exon skipping) events for either a single PSR or a multi-PSR cluster. Both
 * paths first require the PSR or cluster span to match exons of the transcript cluster. The sign
 * of the splicing index, or the cluster's shared direction, then picks Up or Down mode. The PSR
 * score and inclusion-junction scores use that mode, and junctions spanning over the exon use the
 * opposite one. The weighted sum is recorded on every PSR involved through the inherited
 * SetSplicingEvent or SetMultipleSplicingEvents.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace TACLibrary.SplicingAnalysis
{
	internal class CassetteExonEvent : SplicingEvent
	{
		public const string CASSETTE_EVENTNAME = "Cassette Exon";

		public CassetteExonEvent(TCSplicingRow tc, Config.TACAlgorithmSetting analysisOptions, EventCounter eventCounter)
			: base(tc, analysisOptions, eventCounter)
		{
		}

		/// <summary>
		/// These weights sum to 1.0, with the inclusion weight applied to both the left and the
		/// right junction (0.37 + 0.27 + 0.18 + 0.18).
		/// </summary>
		const float PSR_WEIGHT = 0.37f;
		const float OVERHEAD_JUC_WEIGHT = 0.27f;
		const float INCLUSION_JUC_WEIGHT = 0.18f;

		/// <summary>
		/// Returns null when there is no left PSR. It prefers _tc's inclusion junction from left to
		/// currentPSR.
		/// </summary>
		JUCSplicingRow GetValidInclusionJUC_Left_SingleCassette(PSRSplicingRow left, PSRSplicingRow currentPSR)
		{
			if (left == null)
				return null;

			JUCSplicingRow leftJUC = _tc.FindValidInclusionJUC_Left(left, currentPSR);
			if (leftJUC != null)
				return leftJUC;

			foreach (JUCSplicingRow juc in currentPSR.JUCs)
			{
				if (!juc.IsValid)
					continue;
				// Otherwise, among valid junctions ending at currentPSR, it keeps the one whose
				// left end has the highest index, which is the nearest on the left.
				if (ReferenceEquals(juc.RightPSR, currentPSR) &&
					(leftJUC == null || juc.LeftPSR.Index > leftJUC.LeftPSR.Index))
				{
					leftJUC = juc;
				}
			}
			return leftJUC;
		}

		/// <summary>
		/// This is the mirror of the left version: among valid junctions starting at currentPSR, it
		/// keeps the one with the lowest right-end index.
		/// </summary>
		JUCSplicingRow GetValidInclusionJUC_Right_SingleCassette(PSRSplicingRow currentPSR, PSRSplicingRow right)
		{
			if (right == null)
				return null;

			JUCSplicingRow rightJUC = _tc.FindValidInclusionJUC_Right(currentPSR, right);
			if (rightJUC != null)
				return rightJUC;

			foreach (JUCSplicingRow juc in currentPSR.JUCs)
			{
				if (!juc.IsValid)
					continue;
				if (ReferenceEquals(juc.LeftPSR, currentPSR) &&
					(rightJUC == null || juc.RightPSR.Index < rightJUC.RightPSR.Index))
				{
					rightJUC = juc;
				}
			}
			return rightJUC;
		}

		/// <summary>
		/// This shared empty list is handed to callers, so adding to it would change every later
		/// empty result.
		/// </summary>
		static readonly List<JUCSplicingRow> _emptyJUCList = new List<JUCSplicingRow>(0);
		List<JUCSplicingRow> GetClosestValidOverheadJUC(PSRSplicingRow currentPSR, JUCSplicingRow leftJUC, JUCSplicingRow rightJUC)
		{
			if (currentPSR.OverheadJUCs.Count == 0)
				return _emptyJUCList;

			// When both inclusion junctions are given, overhead junctions must reach at least as
			// far out as both of them. Those starting right of leftJUC's left end or ending left
			// of rightJUC's right end are skipped.
			bool jucGiven = leftJUC != null && leftJUC.LeftPSR != null &&
							rightJUC != null && rightJUC.RightPSR != null;
			int minIndex = int.MaxValue;
			List<JUCSplicingRow> result = new List<JUCSplicingRow>(2);

			foreach (JUCSplicingRow juc in currentPSR.OverheadJUCs)
			{
				if (!juc.IsValid)
					continue;
				if (jucGiven && (juc.LeftPSR.Index > leftJUC.LeftPSR.Index ||
								 juc.RightPSR.Index < rightJUC.RightPSR.Index))
				{
					continue;
				}
				// This reduces to RightPSR.Index - LeftPSR.Index, the junction's span in PSR
				// indexes. All junctions tied at the smallest span are kept. For example, around
				// index 5, junctions 4→6 (span 2) and 3→7 (span 4) leave only 4→6.
				int diff = currentPSR.Index - juc.LeftPSR.Index + juc.RightPSR.Index - currentPSR.Index;
				if (diff == minIndex)
				{
					result.Add(juc);
				}
				else if (diff < minIndex)
				{
					if (result.Count > 0)
						result.Clear();
					result.Add(juc);
					minIndex = diff;
				}
			}
			return result;
		}

		/// <summary>
		/// This walks left through adjacent spacer PSRs that are genomic neighbors. It returns the
		/// first valid junction ending at such a spacer, and null at the first non-spacer or gap.
		/// </summary>
		JUCSplicingRow GetValidNeighborSpacerJUC_Left(PSRSplicingRow currentPSR)
		{
			PSRSplicingRow left = currentPSR.Left;
			if (left != null && left.PSRType == PsrType.SPACER &&
				GenomicPosition.IsNeighbor(left.Position, currentPSR.Position))
			{
				foreach (JUCSplicingRow juc in left.JUCs)
				{
					if (ReferenceEquals(juc.RightPSR, left) && juc.IsValid)
						return juc;
				}
				return GetValidNeighborSpacerJUC_Left(left);
			}
			return null;
		}

		JUCSplicingRow GetValidNeighborSpacerJUC_Right(PSRSplicingRow currentPSR)
		{
			PSRSplicingRow right = currentPSR.Right;
			if (right != null && right.PSRType == PsrType.SPACER &&
				GenomicPosition.IsNeighbor(right.Position, currentPSR.Position))
			{
				foreach (JUCSplicingRow juc in right.JUCs)
				{
					if (ReferenceEquals(juc.LeftPSR, right) && juc.IsValid)
						return juc;
				}
				return GetValidNeighborSpacerJUC_Right(right);
			}
			return null;
		}

		/// <summary>
		/// A negative splicing index flips both modes. Zero or positive keeps skipping in Up mode
		/// and overhead in Down mode.
		/// </summary>
		private float CalculateExonSkippingScore(PSRSplicingRow currentPSR, float currentSI)
		{
			// psr
			SplicingIndexMode skippingIndexMode = SplicingIndexMode.Up;
			SplicingIndexMode overheadIndexMode = SplicingIndexMode.Down;
			if (currentSI < 0)
			{
				skippingIndexMode = SplicingIndexMode.Down;
				overheadIndexMode = SplicingIndexMode.Up;
			}
			float psrScore;
			// If the PSR itself cannot be scored, the whole event scores 0.
			if (!GetSIScore(currentPSR, out psrScore, skippingIndexMode))
			{
				return 0;
			}

			// jucs
			float leftJUCScore, rightJUCScore;
			// The neighbors are taken by index ±1; the spacer walk below is the fallback when no
			// inclusion junction is found.
			PSRSplicingRow left = _tc.GetPSRByIndex(currentPSR.Index - 1);
			PSRSplicingRow right = _tc.GetPSRByIndex(currentPSR.Index + 1);
			JUCSplicingRow leftJUC = GetValidInclusionJUC_Left_SingleCassette(left, currentPSR);
			JUCSplicingRow rightJUC = GetValidInclusionJUC_Right_SingleCassette(currentPSR, right);

			if (leftJUC == null)
				leftJUC = GetValidNeighborSpacerJUC_Left(currentPSR);
			if (rightJUC == null)
				rightJUC = GetValidNeighborSpacerJUC_Right(currentPSR);

			// A missing or unscorable junction contributes 0 rather than aborting.
			if (leftJUC == null || !GetSIScore(leftJUC, out leftJUCScore, skippingIndexMode))
				leftJUCScore = 0;

			if (rightJUC == null || !GetSIScore(rightJUC, out rightJUCScore, skippingIndexMode))
				rightJUCScore = 0;

			// overhead juc
			List<JUCSplicingRow> overheadJUCs = GetClosestValidOverheadJUC(currentPSR, leftJUC, rightJUC);
			// If requiring both inclusion junctions filtered out every overhead junction, the
			// search is retried without that restriction.
			if (overheadJUCs.Count == 0 && leftJUC != null && rightJUC != null)
			{
				overheadJUCs = GetClosestValidOverheadJUC(currentPSR, null, null);
			}
			for (int i = 0; i < overheadJUCs.Count; i++)
			{
				// A junction is dropped only when both of its ends lie in clusters more than one
				// cluster index away from currentPSR's cluster. RemoveAt(i--) keeps the loop on
				// the next element.
				JUCSplicingRow juc = overheadJUCs[i];
				// check that juc is in neighbor within cluster
				if (Math.Abs(juc.LeftPSR.Cluster.ClusterIndex - currentPSR.Cluster.ClusterIndex) > 1 &&
					Math.Abs(juc.RightPSR.Cluster.ClusterIndex - currentPSR.Cluster.ClusterIndex) > 1)
				{
					overheadJUCs.RemoveAt(i--);
				}
			}
			float overheadJUCScore;
			if (overheadJUCs.Count > 0)
				overheadJUCScore = GetClusterScore(overheadJUCs, overheadIndexMode);
			else
				overheadJUCScore = 0;

			// Example: psrScore 1.0, overhead 0.5, left 0.5, right 0 gives 0.37 + 0.135 + 0.09 + 0
			// = 0.595.
			return psrScore * PSR_WEIGHT + overheadJUCScore * OVERHEAD_JUC_WEIGHT + leftJUCScore * INCLUSION_JUC_WEIGHT + rightJUCScore * INCLUSION_JUC_WEIGHT;
		}

		/// <summary>
		/// This is false if any of the three PSRs is null, fails the default criteria, or either
		/// neighbor's index is NaN. On success, bonus is the average of the two neighbor scores,
		/// e.g. 0.6 and 0.4 give 0.5.
		/// </summary>
		protected bool AreNeighborsOppositeCassette(PSRSplicingRow currentPSR, PSRSplicingRow left, PSRSplicingRow right, float currentSI, out float bonus)
		{
			bonus = 0;

			if (currentPSR == null || left == null || right == null ||
				!currentPSR.PassDefaultCriteria || !left.PassDefaultCriteria || !right.PassDefaultCriteria)
				return false;

			float leftSI = left.Data.SplicingIndex;
			float rightSI = right.Data.SplicingIndex;
			if (float.IsNaN(leftSI) || float.IsNaN(rightSI))
				return false;

			// Both neighbors must have the opposite sign of currentSI and score in the matching
			// mode. A currentSI of exactly 0 takes the else branch, which requires both neighbors
			// to be positive.
			if (currentSI > 0)
			{
				float leftScore;
				float rightScore;
				if (leftSI < 0 && rightSI < 0 &&
					GetSIScore(left, out leftScore, SplicingIndexMode.Down) &&
					GetSIScore(right, out rightScore, SplicingIndexMode.Down))
				{
					bonus = (leftScore + rightScore) / 2;
					return true;
				}
			}
			else
			{
				float leftScore;
				float rightScore;
				if (leftSI > 0 && rightSI > 0 &&
					GetSIScore(left, out leftScore, SplicingIndexMode.Up) &&
					GetSIScore(right, out rightScore, SplicingIndexMode.Up))
				{
					bonus = (leftScore + rightScore) / 2;
					return true;
				}
			}
			return false;
		}

		bool CheckIsoforms(PSRSplicingRow currentPSR)
		{
			return _tc.TranscriptCluster.AllExons.Any(e => e.Position == currentPSR.Position);
		}

		/// <summary>
		/// The PSR must have data, be expressed and pass the default criteria, and its splicing
		/// index must be readable. Its own position must equal an exon.
		/// </summary>
		public void IdentifyEvent(PSRSplicingRow currentPSR)
		{
			if ((currentPSR.HasData == false) || (currentPSR.IsExpressed == false) || (currentPSR.PassDefaultCriteria == false))
				return;

			float currentSI;
			float anovaPValue;
			float fdrPValue;
			if (GetSIAndPValues(currentPSR.Data, out currentSI, out anovaPValue, out fdrPValue))
			{
				if (!CheckIsoforms(currentPSR))
					return;

				float score = CalculateExonSkippingScore(currentPSR, currentSI);
				SetSplicingEvent(currentPSR, CASSETTE_EVENTNAME, score);
			}
		}

		/// <summary>
		/// The cluster passes when its combined span is an exon. Otherwise every PSR must match an
		/// exon on its own, and one unmatched PSR rejects it.
		/// </summary>
		bool CheckIsoforms(List<PSRSplicingRow> cluster)
		{
			GenomicPosition combined = new GenomicPosition(cluster.Min(p => p.Position.Start), cluster.Max(p => p.Position.End));
			if (_tc.TranscriptCluster.AllExons.Any(ex => ex.Position == combined))
			{
				return true;
			}
			foreach (PSRSplicingRow psr in cluster)
			{
				if (!_tc.TranscriptCluster.AllExons.Any(ex => ex.Position == psr.Position))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// All checks run before any scoring: at least two PSRs, a shared direction, and exon
		/// matching.
		/// </summary>
		public void IdentifyClusterEvent(List<PSRSplicingRow> cluster, bool umbrella = false)
		{
			if (cluster.Count <= 1)
				return;

			// Check if there are at least one valid PSR which is 'expressed'
			bool up;
			if (!AtleastOnePassDefaultCriteriaAndSameDirection(cluster, out up))
				return;

			// Check if cluster(exon) is not isoform
			if (!CheckIsoforms(cluster))
				return;

			SplicingIndexMode skippingIndexMode = SplicingIndexMode.Up;
			SplicingIndexMode overheadIndexMode = SplicingIndexMode.Down;

			if (!up)
			{
				skippingIndexMode = SplicingIndexMode.Down;
				overheadIndexMode = SplicingIndexMode.Up;
			}

			// psr of cluster
			float psrScore = GetClusterScore(cluster, skippingIndexMode);

			// overhead jucs of cluster
			List<JUCSplicingRow> overheadJUCs = GetClosestValidOverheadJUC(cluster);
			float overheadJUCScore = GetClusterScore(overheadJUCs, overheadIndexMode);

			// inclusion jucs
			PSRSplicingRow leftPSR = cluster[0].Left;
			// The inclusion junctions link the PSR left of the first member, and the PSR right of
			// the last, to each member. They score in the skipping mode, like the PSRs.
			PSRSplicingRow rightPSR = cluster[cluster.Count - 1].Right;

			List<JUCSplicingRow> leftJUCs = new List<JUCSplicingRow>();
			List<JUCSplicingRow> rightJUCs = new List<JUCSplicingRow>();
			if (leftPSR != null)
			{
				foreach (PSRSplicingRow psr in cluster)
				{
					JUCSplicingRow juc = _tc.FindValidInclusionJUC_Left(leftPSR, psr);
					if (juc != null)
						leftJUCs.Add(juc);
				}
			}
			if (rightPSR != null)
			{
				foreach (PSRSplicingRow psr in cluster)
				{
					JUCSplicingRow juc = _tc.FindValidInclusionJUC_Right(psr, rightPSR);
					if (juc != null)
						rightJUCs.Add(juc);
				}
			}

			float leftJUCScore = GetClusterScore(leftJUCs, skippingIndexMode);
			float rightJUCScore = GetClusterScore(rightJUCs, skippingIndexMode);

			float score = psrScore * PSR_WEIGHT + overheadJUCScore * OVERHEAD_JUC_WEIGHT + leftJUCScore * INCLUSION_JUC_WEIGHT + rightJUCScore * INCLUSION_JUC_WEIGHT;

			SetMultipleSplicingEvents(cluster, CASSETTE_EVENTNAME, score, true);
		}

		/// <summary>
		/// This collects valid overhead junctions from every member that span the whole cluster.
		/// The HashSet drops a junction reported by several members. It keeps all junctions with
		/// the smallest outer distance and returns the shared empty list when none qualify.
		/// </summary>
		private List<JUCSplicingRow> GetClosestValidOverheadJUC(List<PSRSplicingRow> cluster)
		{
			int minIndex = int.MaxValue;
			HashSet<JUCSplicingRow> result = new HashSet<JUCSplicingRow>();
			int firstIndex = cluster.Min(p => p.Index);
			int lastIndex = cluster.Max(p => p.Index);

			foreach (PSRSplicingRow psr in cluster)
			{
				foreach (JUCSplicingRow juc in psr.OverheadJUCs)
				{
					if (!juc.IsValid)
						continue;

					if (juc.LeftPSR.Index < firstIndex &&
						juc.RightPSR.Index > lastIndex)
					{
						// For a cluster at indexes 4..6, junction 3→7 gives 1+1=2 and junction 2→7
						// gives 2+1=3, so only 3→7 is kept.
						int diff = firstIndex - juc.LeftPSR.Index + juc.RightPSR.Index - lastIndex;
						if (diff == minIndex)
						{
							result.Add(juc);
						}
						else if (diff < minIndex)
						{
							if (result.Count > 0)
								result.Clear();
							result.Add(juc);
							minIndex = diff;
						}
					}
				}
			}
			if (result.Count <= 0)
				return CassetteExonEvent._emptyJUCList;

			return result.ToList();
		}

	}
}
