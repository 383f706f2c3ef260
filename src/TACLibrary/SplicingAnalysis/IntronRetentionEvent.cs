/*
 * Finds intron retention events in one transcript cluster row and labels the affected PSR rows
 * with a score. Candidates are either the PSRs strictly between a junction's two flanking PSRs or
 * each interior PSR of a cluster taken alone. IdentifyIntronRetentionEvent accepts a candidate
 * only if its PSRs share one regulation direction and one cluster, and its span lies inside an
 * annotated exon while exactly filling the gap between two exons of some transcript. The score is
 * the candidates' SI score plus halved penalties from the nearest expressed neighbors. The base
 * class writes the score and draws the event ID from the counter passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;

namespace TACLibrary.SplicingAnalysis
{
    class IntronRetentionEvent : SplicingEvent
    {
        private const float PSR_WEIGHT = 0.50f;
        private const float LEFT_WEIGHT = 0.25f;
        private const float RIGHT_WEIGHT = 0.25f;

        public const string INTRON_RETENTION_EVENTNAME = "Intron Retention";
       
        public IntronRetentionEvent(TCSplicingRow tc, TACAlgorithmSetting analysisOptions, EventCounter eventCounter)
            : base(tc, analysisOptions, eventCounter)
        {
            // Caps the gene-level fold change reduction at 25 percent for this event type instead
            // of the base default of 0.15; e.g. a penalty of 1 turns a score of 0.8 into 0.6.
            _maxGeneLevelPenaltyWeight = LEFT_WEIGHT;
        }
        public void IdentifyEvent(JUCSplicingRow juc)
        {
            //check if the flanking psr probesets are in different clusters
            if (juc.LeftPSR.Cluster.ClusterIndex != juc.RightPSR.Cluster.ClusterIndex)
            {
                return;
            }

            //check if there are alternate PSR probesets
            var altPsrCount = juc.RightPSR.Index - juc.LeftPSR.Index - 1;
            // Counts the PSRs strictly between the flanks: left index 4 and right index 7 gives 2
            // (indices 5 and 6), the minimum accepted.
            if (altPsrCount < 2)
            {
                return;
            }

            var psrsInBetween = new List<PSRSplicingRow>(altPsrCount);
            for (int i = juc.LeftPSR.Index + 1; i < juc.RightPSR.Index; i++)
            {
                psrsInBetween.Add(_tc.GetPSRByIndex(i));
            }

            IdentifyIntronRetentionEvent(psrsInBetween);
        }
        public void IdentifyEvent(PSRSplicingRowCluster cluster)
        {
            // Three PSRs are needed for an interior PSR to exist; the first and last members are
            // not tested.
            if (cluster.Count < 3)
            {
                return;
            }

            // One-element buffer reused for each interior PSR; it is only read during the call, so
            // overwriting it on the next pass leaves earlier labels as they are.
            var psrsInBetween = new PSRSplicingRow[1];

            for (int i = 1; i < cluster.Count - 1; i++)
            {
                psrsInBetween[0] = cluster[i];
                IdentifyIntronRetentionEvent(psrsInBetween);
            }
        }
        
        private void IdentifyIntronRetentionEvent(IEnumerable<PSRSplicingRow> psrs)
        {
            //select probesets that are upregulated or downregulated
            //1 boolean function for up 
            //2 boolean function for down
            //OR one boolean function for either up or down

            bool upregulated;
            // Fails unless one candidate passes the default criteria and no expressed candidate
            // with data has an SI of the opposite sign; upregulated then holds that sign.
            if (!AtleastOnePassDefaultCriteriaAndSameDirection(psrs, out upregulated))
            {
                return;
            }

            //check if psrs from same cluster
            var clusterIndex = psrs.First().Cluster.ClusterIndex;
            // The junction entry only checked the flanks' clusters, so the in-between PSRs are
            // checked here.
            if (psrs.Any(p => p.Cluster.ClusterIndex != clusterIndex))
            {
                return;
            }

            //get probeset from probeset to probeset
            var location = new GenomicPosition(psrs.Min(p => p.Position.Start), psrs.Max(p => p.Position.End));

            //check if the spanned region in one of the transcripts
            if (!CheckTranscript(location))
            {
                return;
            }
        
            //get PSR cluster score
            var psrScore = GetClusterScore(psrs, upregulated ? SplicingIndexMode.Up : SplicingIndexMode.Down);

            //get the neigbouring PSRs outside this cluster

            var psrLeft = FindNeighbor(psrs.First(), searchLeft: true);
            // FindNeighbor already skips PSRs without data or expression, so the checks below
            // mainly guard against null at either end of the row.
            var psrRight = FindNeighbor(psrs.Last(), searchLeft: false);

            //flanking PSR penalties weigh half for each side
            float leftPenalty = -0.5f;
            // A side with no usable neighbor takes a fixed penalty of -0.5; otherwise
            // GetNeighborPenalty returns a value between -1 and 0.
            if (psrLeft != null && psrLeft.HasData && psrLeft.IsExpressed)
            {
                leftPenalty = GetNeighborPenalty(upregulated, psrLeft);
            }

            float rightPenalty = -0.5f;
            if (psrRight != null && psrRight.HasData && psrRight.IsExpressed)
            {
                rightPenalty = GetNeighborPenalty(upregulated, psrRight);
            }

            // Example: cluster score 0.8, no left neighbor (-0.5) and right penalty -0.2 gives 0.8
            // - 0.25 - 0.1 = 0.45, then 0.45 * 0.999 = 0.44955.
            float splicingEventScore = psrScore + leftPenalty * 0.5f + rightPenalty * 0.5f;

            //scale down to acktless 
            splicingEventScore *= 0.999f;

            // A different event already scoring higher on any qualifying candidate blocks the
            // whole assignment.
            SetMultipleSplicingEvents(psrs, INTRON_RETENTION_EVENTNAME, splicingEventScore, false);
            
        }

        /// <summary>
        /// Steps outward one adjacent PSR at a time until one has data and is expressed; returns
        /// null once FindAdjacentPSR finds nothing further.
        /// </summary>
        private PSRSplicingRow FindNeighbor(PSRSplicingRow psr, bool searchLeft)
        {
            var n = psr;
            do
            {
                //find neighbor outside of this event
                n = _tc.FindAdjacentPSR(n, isNeighbor: true, searchLeft: searchLeft);
                if (n == null)
                {
                    return null;
                }
            }
            while (!n.HasData || !n.IsExpressed);

            return n;
        }

        private bool CheckTranscript(GenomicPosition location)
        {
            // Positions one base outside the span. Example: span 201-350 needs one exon ending at
            // 200 and another starting at 351.
            long start = location.Start - 1;
            long end = location.End + 1;

            bool f1 = false;

            // Every exon is checked for an exact match, even after containment has succeeded, and
            // any exact match rejects the span.
            foreach (var e in _tc.TranscriptCluster.AllExons)
            {
                //exact position should not be there
                if (e.Position == location)
                {
                    return false;
                }

                if (!f1)
                {
                    //figure 1 not satisfied
                    if (e.Position.Contains(location))
                    {
                        //10nt on left and right?
                        if (location.Start - e.Position.Start >= BASE_DIFFERENCE && e.Position.End - location.End >= BASE_DIFFERENCE)
                        {
                            // Needs at least BASE_DIFFERENCE (10) bases of exon on each side: exon
                            // 100-300 with span 120-200 passes, but span 105-200 fails.
                            f1 = true;
                        }
                    }
                }
            }

            if (!f1)
            {
                return false;
            }

            //check f2, check all transcripts

            foreach (var t in _tc.TranscriptCluster.Transcripts)
            {
                //check exons on either side
                bool left = false;
                // The flags reset per transcript, so both flanking exons must belong to the same
                // transcript.
                bool right = false;

                foreach (var e in t.Exons)
                {
                    if (!left)
                    {
                        if (e.Position.End == start)
                        {
                            left = true;
                        }
                    }

                    if (!right)
                    {
                        if (e.Position.Start == end)
                        {
                            right = true;
                        }
                    }

                    if (left && right)
                    {
                        return true;
                    }
                }

                if (left && right)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
