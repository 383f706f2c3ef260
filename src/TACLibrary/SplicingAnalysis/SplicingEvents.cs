/*
 * Shared scoring and labelling logic for splicing event detectors, plus a counter that hands out
 * event IDs. At construction SplicingEvent reads the ANOVA and FDR cutoffs from the settings and
 * derives a gene-level penalty from the cluster's gene-level fold change. Subclasses check
 * direction consistency across PSRs and turn each row's SI and p-values into a score between -1
 * and 1. They average those scores over groups and label rows through SetSplicingEvent or
 * SetMultipleSplicingEvents. Both methods apply the gene-level penalty and keep the higher-scoring
 * event on a row. They draw IDs from the EventCounter passed in, so detectors given the same
 * counter get distinct IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.SplicingAnalysis
{
    /// <summary>
    /// IDs start at 1; SetSplicingEvent uses one per labelled row, while SetMultipleSplicingEvents
    /// gives all its rows one ID and advances the counter once.
    /// </summary>
    class EventCounter
    {
        public int EventCount = 1;
    }

    abstract class SplicingEvent
    {
        /// <summary>
        /// Minimum margin in bases used by subclasses when comparing exon and transcript
        /// boundaries.
        /// </summary>
        protected const long BASE_DIFFERENCE = 10;

        protected readonly TACLibrary.Config.TACAlgorithmSetting _analysisOptions;
        protected readonly TCSplicingRow _tc;

        protected readonly float _siLowerCutoff;
        protected readonly float _siUpperCutoff;
        protected readonly double _anovaCutoff;
        protected readonly double _fdrCutoff;

        protected readonly float _geneLevelFCLowerBound;
        protected readonly float _geneLevelFCUpperBound;
        private readonly float _geneLevelPenalty;
        /// <summary>
        /// Largest fraction of an event score the gene-level penalty can remove; subclasses may
        /// overwrite it in their constructors.
        /// </summary>
        protected float _maxGeneLevelPenaltyWeight = 0.15f;

        protected readonly EventCounter _eventCounter;

        /// <summary>
        /// SI is -4 to +4
        /// </summary>
        private const float _siThreshold = 4.0f;

        public SplicingEvent(TCSplicingRow tc, TACLibrary.Config.TACAlgorithmSetting analysisOptions, EventCounter eventCounter)
        {
           _eventCounter = eventCounter;
            _tc = tc;
            _analysisOptions = analysisOptions;
            _siLowerCutoff = -analysisOptions.ExonSICutOff;
            _siUpperCutoff = analysisOptions.ExonSICutOff;
            _anovaCutoff = _analysisOptions.ExonPCutOff;
            _fdrCutoff = _analysisOptions.ExonPFDRCutOff;

            _geneLevelFCLowerBound = 2; 
            _geneLevelFCUpperBound = 10;

            var lgfc = tc.TCData.GeneLvFoldChange;

            // Scales the absolute fold change between the bounds to 0..1: e.g. -6 gives (6 - 2) /
            // 8 = 0.5; 2 or below gives 0, 10 or above gives 1.
            _geneLevelPenalty = (Math.Abs(lgfc) - _geneLevelFCLowerBound) / (_geneLevelFCUpperBound - _geneLevelFCLowerBound);
            _geneLevelPenalty = Math.Min(_geneLevelPenalty, 1);
            _geneLevelPenalty = Math.Max(_geneLevelPenalty, 0);
        }
            
        
        /// <summary>
        /// Returns false when the splicing index is NaN; si is assigned either way.
        /// </summary>
        protected bool GetSI(ProbeAnalysis data, out float si)
        {
            si = data.SplicingIndex;
            return !float.IsNaN(data.SplicingIndex);
        }

        protected bool GetSIAndPValues(ProbeAnalysis data, out float si, out float anovaPValue, out float fdrPValue)
        {
            si = data.SplicingIndex;
            anovaPValue = data.PValue;
            fdrPValue = data.AdjPValue;

            // A NaN in any of the three values marks the probe as lacking usable data.
            return !float.IsNaN(si) && !float.IsNaN(anovaPValue) && !float.IsNaN(fdrPValue);
        }

        /// <summary>
        /// Maps |si| so that 1 gives 0, 2.5 gives 0.5 and 4 or more gives 1, with |si| below 1
        /// going negative down to -1/3 at 0. The sign flips when si points against mode, so si -2.5
        /// in Up mode scores -0.5. If FDR fails its cutoff the score keeps 75 percent when ANOVA
        /// passes, else half: 0.5 becomes 0.375 or 0.25.
        /// </summary>
        protected float GetSIScore(float si, float anovaPValue, float fdrPValue, SplicingIndexMode mode)
        {
            //SI
            float siScore = (Math.Abs(si) - 1) / 3;

            if (siScore > 1)
            {
                siScore = 1;
            }
            if (siScore < -1)
            {
                siScore = -1;
            }

            //up
            if (mode == SplicingIndexMode.Up)
            {
                if (si < 0)
                {
                    siScore = -siScore;
                }
            }
            else//down
            {
                if (si > 0)
                {
                    siScore = -siScore;
                }
            }
            
            //m1out & m1in: anova p<0.05 and fdr>=0.05
            if (fdrPValue >= _fdrCutoff)
            {
                if (anovaPValue < _anovaCutoff)
                {
                    siScore *= 0.75f;
                }
                else
                {
                    siScore *= 0.5f;
                }
            }

            return siScore;
        }

        /// <summary>
        /// Rows without data or with a NaN value score 0 and return false so callers can skip them.
        /// </summary>
        protected bool GetSIScore(SplicingRow row, out float score, SplicingIndexMode mode)
        {
            float si;
            float anovaP;
            float fdr;

            if (row.HasData && GetSIAndPValues(row.Data, out si, out anovaP, out fdr))
            {
                score = GetSIScore(si, anovaP, fdr, mode);
                return true;
            }
            else
            {
                score = 0;
                return false;
            }
        }

        protected bool IsExpressedInBothConditions(SplicingRow row)
        {
            return row.HasData && row.Data.IsExpressed1 && row.Data.IsExpressed2;
        }

        /// <summary>
        /// Averages only rows with data, expression and valid values; when none qualify it returns
        /// 0.
        /// </summary>
        protected float GetClusterScore(IEnumerable<SplicingRow> cluster, SplicingIndexMode mode)
        {
            float total = 0;
            int count = 0;

            foreach (var s in cluster)
            {
                float si;
                if (s.HasData && s.IsExpressed && GetSIScore(s, out si, mode))
                {
                    total += si;
                    count++;
                }
            }

            if (count > 0)
            {
                return total / count;
            }

            return 0;
        }

        /// <summary>
        /// With isPsrLeft true, psr is the outer left PSR joined to each member; otherwise each
        /// member joins the outer right psr. Members without a valid inclusion junction are
        /// skipped, so the list may be shorter than cluster or empty.
        /// </summary>
        protected List<JUCSplicingRow> GetJunctions(PSRSplicingRow psr, List<PSRSplicingRow> cluster, bool isPsrLeft)
        {
            var list = new List<JUCSplicingRow>();

            if (isPsrLeft)
            {
                //get all junctions that use right PSR
                foreach (var psrRight in cluster)
                {
                    JUCSplicingRow juc = _tc.FindValidInclusionJUC_Left(psr, psrRight);
                    if (juc != null)
                        list.Add(juc);
                }
            }
            else //get all junctions that use left PSR
            {
                foreach (var psrLeft in cluster)
                {
                    JUCSplicingRow juc = _tc.FindValidInclusionJUC_Right(psrLeft, psr);
                    if (juc != null)
                        list.Add(juc);
                }
            }

            return list;
        }

        /// <summary>
        /// hasData is true only when the row has data and all three values are numbers; the result
        /// is then the row's own PassDefaultCriteria flag, otherwise false with zeroed outputs.
        /// </summary>
        protected bool PassDefaultCriteria(SplicingRow s, out float si, out float anova, out float fdr, out bool hasData)
        {
            hasData = false;

            if (s.HasData && GetSIAndPValues(s.Data, out si, out anova, out fdr))
            {
                hasData = true;
                return s.PassDefaultCriteria;
            }

            si = anova = fdr = 0;
            return false;
        }

        /// <summary>
        /// Example: weight 0.15 and penalty 0.5 give a factor of 0.925, so 0.8 becomes 0.74.
        /// </summary>
        protected float GetScore_AfterGeneLvFC(float splicingEventScore)
        {
            //adjust
            splicingEventScore = splicingEventScore * (1 - _maxGeneLevelPenaltyWeight * _geneLevelPenalty);

            return splicingEventScore;
        }

        /// <summary>
        /// Labels one row with its own new ID. The penalty applies before the 0.01 floor and the
        /// comparison, and the cap at 1 comes after; an equal score replaces the existing event.
        /// </summary>
        protected void SetSplicingEvent(SplicingRow s, string splicingEventName, float splicingEventScore)
        {
            if (!s.HasData || !s.IsExpressed)
            {
                return;
            }

            if (!s.PassDefaultCriteria)
            {
                return;
            }

            splicingEventScore = GetScore_AfterGeneLvFC(splicingEventScore);

            //check score
            if (splicingEventScore < 0.01)
            {
                return;
            }

            if (splicingEventScore < s.EventScore)
            {
                return;
            }

            if (splicingEventScore > 1)
            {
                splicingEventScore = 1;
            }

            s.EventName = splicingEventName;
            s.EventScore = splicingEventScore;
            s.EventID = _eventCounter.EventCount++;
        }

        protected void SetMultipleSplicingEvents(IEnumerable<SplicingRow> rows, string splicingEventName, float splicingEventScore, bool bypassHigherScoreCheck = false)
        {
            // Rows without data, expression or passing default criteria take no part and keep
            // their labels.
            var toProcess = rows.Where(r=> r.HasData && r.IsExpressed && r.PassDefaultCriteria).ToList();

            // Here the cap at 1 comes before the gene-level penalty, unlike SetSplicingEvent.
            if (splicingEventScore > 1)
            {
                splicingEventScore = 1;
            }

            splicingEventScore = GetScore_AfterGeneLvFC(splicingEventScore);

            if (splicingEventScore < 0.01)
            {
                return;
            }

            //check score
            if (!bypassHigherScoreCheck)
            {
                // Any qualifying row with a different event scoring strictly higher cancels the
                // whole assignment and leaves the counter unchanged.
                foreach (var r in toProcess)
                {
                    if (r.EventScore > splicingEventScore && r.EventName != splicingEventName)
                    {
                        return;
                    }
                }
            }

            foreach (var r in toProcess)
            {
                // A row keeps a higher-scoring event of the same name, or of any name when the
                // check is bypassed; the others get the new label and the shared ID.
                if (r.EventScore <= splicingEventScore)
                {
                    r.EventName = splicingEventName;
                    r.EventScore = splicingEventScore;
                    r.EventID = _eventCounter.EventCount;
                }
            }

            // Advances once per call that reaches this point, even when toProcess is empty and no
            // row changed.
            _eventCounter.EventCount++;
        }

        /// <summary>
        /// checks if atleast one of them passes default criteria and all of them are in same direction
        /// </summary>
        /// <param name="psrs"></param>
        /// <param name="up"></param>
        /// <returns></returns>
        protected bool AtleastOnePassDefaultCriteriaAndSameDirection(IEnumerable<PSRSplicingRow> psrs, out bool up)
        {
            // Direction comes from the first expressed PSR with valid data, an SI of exactly 0
            // counting as down; later zeros fit either direction. Unexpressed PSRs can supply the
            // passing row but do not vote on direction. Example: SIs 1.5, 0.3, -0.2 fail at the
            // third. The result is false when no expressed PSR has data.
            float si, anovaP, fdr;
            var onePassed = false;

            var first = true;
            up = true;

            foreach (var p in psrs)
            {
                bool hasData;
                if (PassDefaultCriteria(p, out si, out anovaP, out fdr, out hasData))
                {
                    onePassed = true;
                }

                if (hasData)
                {
                    if (!p.IsExpressed)
                    {
                        //mentioned in bugzilla #2590929 - issue with AS output file
                        continue;
                    }

                    if (first)
                    {
                        up = si > 0;
                        first = false;
                    }
                    else
                    {
                        //direction matters
                        if (up)
                        {
                            if (si < 0)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (si > 0)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return !first && onePassed;
        }

        /// <summary>
        /// Same as above with the direction given by the caller; a cluster with no expressed data
        /// still passes if one row passed.
        /// </summary>
        protected bool AtleastOnePassedDefaultCriteria(IEnumerable<SplicingRow> cluster, bool upRegulated)
        {
            float si, anovaP, fdr;
            var onePassed = false;
            
            foreach (var p in cluster)
            {
                bool hasData;
                if (PassDefaultCriteria(p, out si, out anovaP, out fdr, out hasData))
                {
                    onePassed = true;
                }

                if (hasData)
                {
                    if (!p.IsExpressed)
                    {
                        //mentioned in bugzilla #2590929 - issue with AS output file
                        continue;
                    }

                    //direction matters
                    if (upRegulated)
                    {
                        if (si < 0)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (si > 0)
                        {
                            return false;
                        }
                    }
                }
            }

            return onePassed;
        }

        /// <summary>
        /// Plain mean of the raw SI of rows with data, expression and a non-NaN SI; 0 when none
        /// qualify.
        /// </summary>
        protected float GetAverageSI(IEnumerable<SplicingRow> rows)
        {
            int count = 0;
            float total = 0;

            float si;
            foreach (var j in rows)
            {
                if (j.HasData && j.IsExpressed && GetSI(j.Data, out si))
                {
                    total += si;
                    count++;
                }
            }

            if (count != 0)
            {
                return total / count;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Turns the neighbor's score in the event's direction into a penalty between -1 and 0: a
        /// score of 0.5 gives -0.5, a negative score gives 0, and a neighbor without usable data
        /// also gives 0.
        /// </summary>
        protected float GetNeighborPenalty(bool upRegulated, PSRSplicingRow neighboringPSR)
        {
            float si;

            //if F1 or F2 probesets (not in cluster) are up or are not expressed reduce event score

            if (!neighboringPSR.HasData || !neighboringPSR.IsExpressed || !GetSIScore(neighboringPSR, out si, upRegulated? SplicingIndexMode.Up: SplicingIndexMode.Down))
            {
                return 0; //dont bother about probes that did not have data
            }

            //no penalty if SI is in correct direction
            if (si < 0)
            {
                si = 0;
            }

            return -si;
        }
    }

}
