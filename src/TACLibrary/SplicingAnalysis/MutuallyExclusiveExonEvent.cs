/*
 * Finds mutually exclusive exon events: two adjacent groups of PSRs moving in opposite directions,
 * each matching an annotated exon exactly. IdentifyEvent pairs one PSR with its right neighbor.
 * IdentifyClusterEvent pairs every suffix of a cluster with every prefix of the following cluster.
 * FindMutuallyExclusiveEvent checks direction and transcript structure and finds the outer PSRs on
 * both sides. It scores the pair from the two group scores and the inclusion junctions linking
 * each group to those outer PSRs, then labels the PSRs of both groups as one event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;

namespace TACLibrary.SplicingAnalysis
{
    class MutuallyExclusiveExonEvent : SplicingEvent
    {
        private const string MUTUALLY_EXCLUSIVE_EVENT_NAME = "Mutually Exclusive Exons";

        public MutuallyExclusiveExonEvent(TCSplicingRow tc, TACAlgorithmSetting analysisOptions, EventCounter eventCounter)
            : base(tc, analysisOptions, eventCounter)
        {
        }

        /// <summary>
        /// Identify the splicing event, 4 PSR probesets and 5 junctions are investigated
        /// </summary>
        /// <param name="current"></param>
        public void IdentifyEvent(PSRSplicingRow current)
        {
            // Only current's data and expression are checked here; the right neighbor is vetted by
            // the direction check in FindMutuallyExclusiveEvent.
            var next = current.Right;
            if (next == null || !current.HasData || !current.IsExpressed)
            {
                return;
            }

            var cluster1 = new List<PSRSplicingRow>(1);
            var cluster2 = new List<PSRSplicingRow>(1);

            cluster1.Add(current);
            cluster2.Add(next);

            FindMutuallyExclusiveEvent(cluster1, cluster2);
        }

        /// <summary>
        /// Example: cluster [a, b] and next cluster [x, y, z] gives six calls: [b] with [x], [x,
        /// y], [x, y, z], then [a, b] with the same three prefixes.
        /// </summary>
        public void IdentifyClusterEvent(List<PSRSplicingRow> cluster)
        {
            var nextPSR = cluster[cluster.Count - 1].Right;
            if (nextPSR == null)
            {
                return;
            }

            //non auto start
            var cluster2Full = nextPSR.Cluster;
           
            var cluster1Sublist = new List<PSRSplicingRow>(cluster.Count);
            var cluster2Sublist = new List<PSRSplicingRow>(cluster2Full.Count);
           

            for (int i = cluster.Count - 1; i >= 0; i--)
            {
                //for C1, always start from end
                cluster1Sublist.Insert(0, cluster[i]);
                
                //for C2, always start from beginning
                if (cluster2Sublist.Count > 0)
                {
                    // Cleared so each C1 suffix starts again from a one-PSR prefix of C2; both
                    // lists are reused and mutated between calls.
                    cluster2Sublist.Clear();
                }

                for (int j = 0; j < cluster2Full.Count; j++)
                {
                    cluster2Sublist.Add(cluster2Full[j]);
                    FindMutuallyExclusiveEvent(cluster1Sublist, cluster2Sublist);
                }
            }
        }

        public void FindMutuallyExclusiveEvent(List<PSRSplicingRow> cluster1, List<PSRSplicingRow> cluster2)
        {
            //select probesets that are upregulated or downregulated
            //1 boolean function for up 
            //2 boolean function for down
            //OR one boolean function for either up or down

            bool C1up, C2up;
            // Each group needs one passing PSR and a single direction among its expressed PSRs
            // with data.
            if (!AtleastOnePassDefaultCriteriaAndSameDirection(cluster1, out C1up) || !AtleastOnePassDefaultCriteriaAndSameDirection(cluster2, out C2up))
            {
                return;
            }

            // The groups must move in opposite directions.
            if (C1up == C2up)
            {
                return;
            }

            bool isoformSupport;
            // Rejects the pair unless each group's span matches an annotated exon exactly;
            // isoformSupport says whether transcripts exist that include one span without the
            // other.
            if (!CheckTranscripts(_tc.TranscriptCluster, cluster1, cluster2, out isoformSupport))
            {
                return;
            }

            //now find the left and right and compare them in the 4 PSR probesets
            var psrLeft = _tc.FindAdjacentPSR(cluster1.First(), false, true);
            var psrRight = _tc.FindAdjacentPSR(cluster2.Last(), false, false);

            // Both outer PSRs, left of C1 and right of C2, are needed to look up the junctions
            // scored below.
            if (psrLeft == null || psrRight == null)
            {
                return;
            }

            //get si mode
            SplicingIndexMode C1Mode = SplicingIndexMode.Up;
            SplicingIndexMode C2Mode = SplicingIndexMode.Down;
            // Each group and its junctions are scored in that group's own direction, so a group
            // moving as detected scores positively.
            if (!C1up)
            {
                C1Mode = SplicingIndexMode.Down;
                C2Mode = SplicingIndexMode.Up;
            }

            //psr cluster score
            var C1Score = GetClusterScore(cluster1, C1Mode);
            var C2Score = GetClusterScore(cluster2, C2Mode);

            // Left junctions run from the outer left PSR into each group member, right junctions
            // from each member into the outer right PSR. Members without a valid junction are left
            // out, and an empty list scores 0.
            var C1LeftS = GetJunctions(psrLeft, cluster1, true);
            var C2LeftS = GetJunctions(psrLeft, cluster2, true);

            var C1RightS = GetJunctions(psrRight, cluster1, false);
            var C2RightS = GetJunctions(psrRight, cluster2, false);


            //now calculate scores
            var C1LeftScore = GetClusterScore(C1LeftS, C1Mode);
            var C2LeftScore = GetClusterScore(C2LeftS, C2Mode);

            var C1RightScore = GetClusterScore(C1RightS, C1Mode);
            var C2RightScore = GetClusterScore(C2RightS, C2Mode);

            // Half from the mean group score, half from the mean junction score. Example: C1 0.8
            // and C2 0.6 give 0.7 * 0.5 = 0.35; junctions 0.4, 0.6, 0.5, 0.5 give 0.5 * 0.5 =
            // 0.25; total 0.6.
            var overallScore = ((C1Score + C2Score) / 2) * 0.50f + ((C1LeftScore + C2LeftScore + C1RightScore + C2RightScore) / 4) * 0.50f;

            //>50% 
            if (C1Score > 0.5f && C2Score > 0.5f && C1LeftScore > 0.5f && C2LeftScore > 0.5f && C1RightScore > 0.5f && C2RightScore > 0.5f)
            {
                // When all six scores exceed 0.5 the score gets a 10 percent bonus capped at 1,
                // e.g. 0.95 becomes 1.
                overallScore *= 1.1f;

                if (overallScore > 1)
                {
                    overallScore = 1; 
                }
            }

            if (!isoformSupport)
            {
                // Without isoform support the score drops by 20 percent, e.g. 0.6 becomes 0.48.
                overallScore *= 0.8f;
            }

            // Both groups are labelled together and share one event ID.
            SetMultipleSplicingEvents(cluster1.Concat(cluster2), MUTUALLY_EXCLUSIVE_EVENT_NAME, overallScore, false);
        }

        /// <summary>
        /// Returns false only when a group's span has no exactly matching exon in the cluster.
        /// Otherwise it returns true and sets isoformSupport if one transcript has exons over the
        /// first span but none over the second and another has the reverse.
        /// </summary>
        public static bool CheckTranscripts(TranscriptCluster tc, List<PSRSplicingRow> cluster1, List<PSRSplicingRow> cluster2, out bool isoformSupport)
        {
            //get probeset from probeset to probeset
            var location1 = new GenomicPosition(cluster1.Min(p => p.Position.Start), cluster1.Max(p => p.Position.End));
            // A group's span runs from its smallest start to its largest end.
            var location2 = new GenomicPosition(cluster2.Min(p => p.Position.Start), cluster2.Max(p => p.Position.End));

            bool f1 = false;
            bool f2 = false;

            foreach (var e in tc.AllExons)
            {
                if (!f1)
                {
                    if (e.Position == location1)
                    {
                        f1 = true;
                    }
                }

                if (!f2)
                {
                    if (e.Position == location2)
                    {
                        f2 = true;
                    }
                }

                if (f1 && f2)
                {
                    break;
                }
            }

            if (!f1 || !f2)
            {
                isoformSupport = false;
                return false;
            }

            bool f3 = false;
            bool f4 = false;

            var span1start = location1.Start;
            var span2start = location2.Start;

            var span1end = location1.End;
            var span2end = location2.End;

            // A transcript counts only if it extends at least BASE_DIFFERENCE bases beyond min and
            // max and overlaps a span. Example: spans 1000-1100 and 1300-1400 with transcript
            // 995-2000 is skipped, since 1000 - 995 = 5.
            var min = Math.Min(span1start, span2start);
            var max = Math.Max(span1end, span2end);

            //check figure 3 and 4
            foreach (var t in tc.Transcripts)
            {
                //check if this transcript spans either 1. exon 1 or exon 2
                if (min - t.Position.Start < BASE_DIFFERENCE)
                {
                    continue;
                }

                if (t.Position.End - max < BASE_DIFFERENCE)
                {
                    continue;
                }

                if (!t.Position.Overlaps(location1) && !t.Position.Overlaps(location2))
                {
                    continue;
                }

                // Record whether any exon of this transcript overlaps each span; the loop stops
                // once both are found.
                bool overlapsC1 = false;
                bool overlapsC2 = false;

                foreach (var e in t.Exons)
                {
                    if (!overlapsC1)
                    {
                        if (location1.Overlaps(e.Position))
                        {
                            overlapsC1 = true;
                        }
                    }

                    if (!overlapsC2)
                    {
                        if (location2.Overlaps(e.Position))
                        {
                            overlapsC2 = true;
                        }
                    }

                    if (overlapsC1 && overlapsC2)
                    {
                        break;
                    }
                }

                // A transcript covering only span 1 supports the first isoform and one covering
                // only span 2 the second; covering both supports neither.
                if (overlapsC1 && !overlapsC2)
                {
                    f3 = true;
                }

                if (overlapsC2 && !overlapsC1)
                {
                    f4 = true;
                }
            }

            isoformSupport = f3 && f4;
            return true;
        }
    }
}
