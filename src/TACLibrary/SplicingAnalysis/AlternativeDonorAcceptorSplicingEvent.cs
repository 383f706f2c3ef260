/*
 * Detects alternative 5' donor and 3' acceptor events by splitting a PSR cluster into adjacent
 * left and right halves. IdentifyClusterEvent enumerates the splits. IdentifyAlternativeEvent
 * drops any split whose combined span is not an exon of the transcript cluster. It then scores the
 * donor side from the right half's expression and the acceptor side from the left half's. Each
 * score blends a PSR cluster score plus a neighbor penalty with two inclusion-junction scores,
 * using the inherited helpers of SplicingEvent and the shared _tc row. Near-equal scores are
 * recorded as a cassette exon instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.SplicingAnalysis
{
	internal class AlternativeDonorAcceptorEvent : SplicingEvent
	{
		public AlternativeDonorAcceptorEvent(TCSplicingRow tc, Config.TACAlgorithmSetting analysisOptions, EventCounter eventCounter)
			: base(tc, analysisOptions, eventCounter)
		{
		}

		public const string ALTERNATIVE_DONOR_EVENTNAME = "Alternative 5' Donor Site";
		public const string ALTERNATIVE_ACCEPTOR_EVENTNAME = "Alternative 3' Acceptor Site";

		/// <summary>
		/// These weights of the final score sum to 1.0 (0.55 + 0.225 + 0.225).
		/// </summary>
		const float PSR_WEIGHT = 0.55f;
		const float OVERHEAD_JUC_WEIGHT = 0.225f;
		const float INCLUSION_JUC_WEIGHT = 0.225f;

		/// <summary>
		/// Compares both pairs of lists element by element, in order, with !=; differing counts
		/// give false at once.
		/// </summary>
		bool AreTwoSetEqual(List<PSRSplicingRow> leftHalf_1, List<PSRSplicingRow> rightHalf_1, List<PSRSplicingRow> leftHalf_2, List<PSRSplicingRow> rightHalf_2)
		{
			if (leftHalf_1.Count == leftHalf_2.Count && rightHalf_1.Count == rightHalf_2.Count)
			{
				for (int i = 0; i < leftHalf_1.Count; i++)
				{
					if (leftHalf_1[i] != leftHalf_2[i])
						return false;
				}
				for (int i = 0; i < rightHalf_1.Count; i++)
				{
					if (rightHalf_1[i] != rightHalf_2[i])
						return false;
				}
				return true;
			}
			return false;
		}

		public void IdentifyClusterEvent(PSRSplicingRowCluster cluster)
		{
			// A split needs at least two PSRs.
			if (cluster.Count <= 1)
				return;

			List<PSRSplicingRow> front_1 = new List<PSRSplicingRow>();
			List<PSRSplicingRow> back_1 = new List<PSRSplicingRow>();
			List<PSRSplicingRow> front_2 = new List<PSRSplicingRow>();
			List<PSRSplicingRow> back_2 = new List<PSRSplicingRow>();
			// front_1 is cluster[0..i] and back_1 grows as cluster[i+1..j]. back_2 is the suffix
			// of length i+1, and front_2 is the j-i PSRs just before it. Trace for A,B,C: i=0,j=1
			// scores A|B and B|C; i=0,j=2 scores A|BC and AB|C; i=1,j=2 scores AB|C and A|BC
			// again. A split whose mirror equals it is scored once.
			for (int i = 0; i < cluster.Count; i++)
			{
				front_1.Add(cluster[i]);
				back_2.Insert(0, cluster[cluster.Count - i - 1]);
				for (int j = i + 1; j < cluster.Count; j++)
				{
					back_1.Add(cluster[j]);
					front_2.Insert(0, cluster[cluster.Count - j - 1]);
					if (AreTwoSetEqual(front_1, back_1, front_2, back_2))
					{
						IdentifyAlternativeEvent(front_1, back_1);
					}
					else
					{
						IdentifyAlternativeEvent(front_1, back_1);
						IdentifyAlternativeEvent(front_2, back_2);
					}
				}
				// Only the inner lists restart; front_1 and back_2 keep growing across outer
				// iterations.
				back_1.Clear();
				front_2.Clear();
			}
		}

		void IdentifyAlternativeEvent(List<PSRSplicingRow> leftHalf, List<PSRSplicingRow> rightHalf)
		{
			bool leftFound, rightFound;
			// After this check the found flags tell which half's outer boundary is also an exon
			// edge.
			if (!CheckIsoforms(leftHalf, rightHalf, out leftFound, out rightFound))
				return;

			bool bothFound = leftFound && rightFound;
			float donorScore = 0;
			float acceptorScore = 0;

			if (leftFound)
				donorScore = IdentifyDonorEvent(leftHalf, rightHalf);
			if (rightFound)
				acceptorScore = IdentifyAcceptorEvent(leftHalf, rightHalf);
			if (donorScore > 0 || acceptorScore > 0)
			{
				// When both boundaries are found and the scores differ by less than 0.01, both
				// halves are labelled cassette, each with its own score.
				if (bothFound && Math.Abs(donorScore - acceptorScore) < 0.01f)
				{
					SetMultipleSplicingEvents(leftHalf, CassetteExonEvent.CASSETTE_EVENTNAME, donorScore, true);
					SetMultipleSplicingEvents(rightHalf, CassetteExonEvent.CASSETTE_EVENTNAME, acceptorScore, true);
				}
				else
				{
					// Each label goes on the opposite half: the donor score marks the right half
					// and the acceptor score the left. Labels follow the flags rather than the
					// scores. For example, with both flags set, donorScore 0 and acceptorScore 0.4
					// still mark the right half as donor with score 0.
					if (leftFound)
						SetMultipleSplicingEvents(rightHalf, ALTERNATIVE_DONOR_EVENTNAME, donorScore, true);
					if (rightFound)
						SetMultipleSplicingEvents(leftHalf, ALTERNATIVE_ACCEPTOR_EVENTNAME, acceptorScore, true);
				}
			}
		}

		/// <summary>
		/// Each half's span runs from its minimum start to its maximum end. On the negative strand,
		/// a half is found when an exon starts at the left span's start or ends at the right span's
		/// end. On the positive strand, it is found when an exon ends at the left span's end or
		/// starts at the right span's start. The result is true exactly when some exon equals the
		/// combined span. The scan stops early only when all three are found.
		/// </summary>
		private bool CheckIsoforms(List<PSRSplicingRow> leftHalf, List<PSRSplicingRow> rightHalf, out bool leftHalfFound, out bool rightHalfFound)
		{
			// combine positions of left and right half respectively.
			GenomicPosition leftPos = new GenomicPosition(
				leftHalf.Min(p => p.Position.Start), leftHalf.Max(p => p.Position.End));
			GenomicPosition rightPos = new GenomicPosition(
				rightHalf.Min(p => p.Position.Start), rightHalf.Max(p => p.Position.End));

			// combine the positions of both halves
			GenomicPosition combined = new GenomicPosition(Math.Min(leftPos.Start, rightPos.Start), Math.Max(leftPos.End, rightPos.End));

			bool combinedFound = false;
			leftHalfFound = false;
			rightHalfFound = false;

			// Check if there are isoforms for this alternative event
			if (_tc.TranscriptCluster.Strand == Strand.Negative)
			{
				foreach (Exon exon in _tc.TranscriptCluster.AllExons)
				{
					if (!combinedFound && exon.Position == combined)
					{
						combinedFound = true;
					}
					if (!leftHalfFound && exon.Position.Start == leftPos.Start)
					{
						leftHalfFound = true;
					}
					if (!rightHalfFound && exon.Position.End == rightPos.End)
					{
						rightHalfFound = true;
					}

					if (combinedFound && leftHalfFound && rightHalfFound)
						return true;
				}
			}
			else
			{
				foreach (Exon exon in _tc.TranscriptCluster.AllExons)
				{
					if (!combinedFound && exon.Position == combined)
					{
						combinedFound = true;
					}
					if (!leftHalfFound && exon.Position.End == leftPos.End)
					{
						leftHalfFound = true;
					}
					if (!rightHalfFound && exon.Position.Start == rightPos.Start)
					{
						rightHalfFound = true;
					}

					if (combinedFound && leftHalfFound && rightHalfFound)
						return true;
				}
			}
			// In case of cassette event, leftHalfFound and rightHalfFound will also be false but it is actually isoform.
			return combinedFound;
		}

		/// <summary>
		/// The right half must have a qualifying PSR. Its direction sets the modes: if up, the
		/// right half and its junctions score in Up mode and left-half junctions in Down mode;
		/// otherwise the modes swap.
		/// </summary>
		private float IdentifyDonorEvent(List<PSRSplicingRow> leftHalf, List<PSRSplicingRow> rightHalf)
		{
			// Check if there are at least one valid PSR which is 'expressed' in Right cluster
			bool up;
			if (!AtleastOnePassDefaultCriteriaAndSameDirection(rightHalf, out up))
				return 0;

			SplicingIndexMode acceptorMode = SplicingIndexMode.Up;
			SplicingIndexMode donorMode = SplicingIndexMode.Down;

			if (!up)
			{
				acceptorMode = SplicingIndexMode.Down;
				donorMode = SplicingIndexMode.Up;
			}

			float leftScore = GetClusterScore(rightHalf, acceptorMode);
			// This PSR is the shared far end of the inclusion junctions. When it is null, both
			// junction lists stay empty.
			PSRSplicingRow rightClosestPSR = _tc.FindAdjacentPSR(rightHalf[rightHalf.Count - 1], false, false);
			List<JUCSplicingRow> jucsL = rightClosestPSR == null ? new List<JUCSplicingRow>(0) : new List<JUCSplicingRow>();
			List<JUCSplicingRow> jucsR = rightClosestPSR == null ? new List<JUCSplicingRow>(0) : new List<JUCSplicingRow>();
			if (rightClosestPSR != null)
			{
				foreach (PSRSplicingRow psr in rightHalf)
				{
					JUCSplicingRow juc = _tc.FindValidInclusionJUC_Right(psr, rightClosestPSR);
					if (juc != null)
					{
						jucsL.Add(juc);
					}
				}
				foreach (PSRSplicingRow psr in leftHalf)
				{
					JUCSplicingRow juc = _tc.FindValidInclusionJUC_Right(psr, rightClosestPSR);
					if (juc != null)
					{
						jucsR.Add(juc);
					}
				}
			}
			float leftOverheadScore = GetClusterScore(jucsL, acceptorMode);
			float rightOverheadScore = GetClusterScore(jucsR, donorMode);

			// The penalty stays -0.5 when no left-half PSR has data and is expressed.
			float neighborPenalty = -0.5f;
			PSRSplicingRow closestLeftPSR = FindClosestValidPSR(leftHalf, false);
			if (closestLeftPSR != null)
			{
				neighborPenalty = GetNeighborPenalty(up, closestLeftPSR);
			}

			// Example: leftScore 0.8, penalty -0.5, rightOverheadScore 0.4 and leftOverheadScore
			// 0.2 give 0.3*0.55 + 0.4*0.225 + 0.2*0.225 = 0.165 + 0.09 + 0.045 = 0.3.
			return (leftScore + neighborPenalty) * PSR_WEIGHT + rightOverheadScore * OVERHEAD_JUC_WEIGHT + leftOverheadScore * INCLUSION_JUC_WEIGHT;
		}

		/// <summary>
		/// Returns the first PSR that has data and is expressed. The scan starts at index 0 when
		/// searchFromLeft is true, otherwise at the last index. Returns null for an empty list or
		/// no match.
		/// </summary>
		PSRSplicingRow FindClosestValidPSR(List<PSRSplicingRow> psrs, bool searchFromLeft)
		{
			if (searchFromLeft)
			{
				for (int i = 0; i < psrs.Count; i++)
				{
					PSRSplicingRow psr = psrs[i];
					if (psr.HasData && psr.IsExpressed)
					{
						return psr;
					}
				}
			}
			else
			{
				for (int i = psrs.Count - 1; i >= 0; i--)
				{
					PSRSplicingRow psr = psrs[i];
					if (psr.HasData && psr.IsExpressed)
					{
						return psr;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Mirrors IdentifyDonorEvent. The left half must qualify, and junctions run from the PSR
		/// found next to its first member to each PSR of both halves. The penalty comes from the
		/// first expressed right-half PSR, scanning from its start.
		/// </summary>
		private float IdentifyAcceptorEvent(List<PSRSplicingRow> leftHalf, List<PSRSplicingRow> rightHalf)
		{
			// Check if there are at least one valid PSR which is 'expressed' in Left cluster
			bool up;
			if (!AtleastOnePassDefaultCriteriaAndSameDirection(leftHalf, out up))
				return 0;

			SplicingIndexMode acceptorMode = SplicingIndexMode.Up;
			SplicingIndexMode donorMode = SplicingIndexMode.Down;

			if (!up)
			{
				acceptorMode = SplicingIndexMode.Down;
				donorMode = SplicingIndexMode.Up;
			}

			float rightScore = GetClusterScore(leftHalf, acceptorMode);
			PSRSplicingRow leftClosestPSR = _tc.FindAdjacentPSR(leftHalf[0], false, true);
			List<JUCSplicingRow> jucsL = leftClosestPSR == null ? new List<JUCSplicingRow>(0) : new List<JUCSplicingRow>();
			List<JUCSplicingRow> jucsR = leftClosestPSR == null ? new List<JUCSplicingRow>(0) : new List<JUCSplicingRow>();
			if (leftClosestPSR != null)
			{
				foreach (PSRSplicingRow psr in leftHalf)
				{
					JUCSplicingRow juc = _tc.FindValidInclusionJUC_Left(leftClosestPSR, psr);
					if (juc != null)
					{
						jucsL.Add(juc);
					}
				}
				foreach (PSRSplicingRow psr in rightHalf)
				{
					JUCSplicingRow juc = _tc.FindValidInclusionJUC_Left(leftClosestPSR, psr);
					if (juc != null)
					{
						jucsR.Add(juc);
					}
				}
			}
			float leftOverheadScore = GetClusterScore(jucsL, acceptorMode);
			float rightOverheadScore = GetClusterScore(jucsR, donorMode);

			float neighborPenalty = -0.5f;
			PSRSplicingRow closestRightPSR = FindClosestValidPSR(rightHalf, true);
			if (closestRightPSR != null)
			{
				neighborPenalty = GetNeighborPenalty(up, closestRightPSR);
			}

			return (rightScore + neighborPenalty) * PSR_WEIGHT + rightOverheadScore * OVERHEAD_JUC_WEIGHT + leftOverheadScore * INCLUSION_JUC_WEIGHT;
		}

	}
}
