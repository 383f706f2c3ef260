/*
 * Detects alternative splicing events for each transcript cluster and each normal contrast, and
 * writes an event name, score and ID for the matching rows of the pj table. Run first groups pj
 * rows under their tc row and keeps tc rows that have pj rows and are expressed in both groups for
 * some normal contrast. It then builds one TCSplicingRow per kept tc from the structure reader.
 * That row lists PSRs in strand order, links them left and right, attaches each junction to its
 * two flanking PSRs and groups neighboring PSRs into clusters. For each contrast it refreshes the
 * statistics on every row, flags rows that pass the default cutoffs, runs the event detectors and
 * saves rows that score above the cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.Table;

namespace TACLibrary.SplicingAnalysis
{
    /// <summary>
    /// Holds the cutoffs and the structure reader for one analysis; Run can be called after
    /// construction, and it sets the p-value flag that PassDefaultCriteria reads.
    /// </summary>
    public class SplicingEventsAlgorithm
    {
        /// <summary>
        /// One counter shared by every detector built in IdentifySplicingEvents, across all
        /// transcript clusters and contrasts of this instance.
        /// </summary>
        private readonly EventCounter _eventCounter = new EventCounter();
        private readonly TACAlgorithmSetting _analysisOptions;
        private readonly SplicingStructureReader _structureReader;
        /// <summary>
        /// Taken from the exon settings in the constructor; PassDefaultCriteria compares the
        /// absolute splicing index against it.
        /// </summary>
        private readonly double _splicingIndexCutoff;
        private readonly double _anovaPValueCutoff;
        private readonly double _fdrPValueCutoff;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Set at the start of Run from the result; when false, the p-value checks in GetData and
        /// PassDefaultCriteria are skipped.
        /// </summary>
        private bool _hasPValue;
        /// <summary>
        /// Passed in by the caller; an event is saved only when its score is strictly greater than
        /// this value.
        /// </summary>
        private readonly float _scoreCutOff;

        public SplicingEventsAlgorithm(TACAlgorithmSetting analysisOptions, string mapFilePath, CancellationToken cancellationToken, float scoreCutOff)
        {
            _analysisOptions = analysisOptions;
            _splicingIndexCutoff = _analysisOptions.ExonSICutOff;
            _anovaPValueCutoff = _analysisOptions.ExonPCutOff;
            _fdrPValueCutoff = _analysisOptions.ExonPFDRCutOff;

            _cancellationToken = cancellationToken;
            _structureReader = new SplicingStructureReader(mapFilePath);
            _scoreCutOff = scoreCutOff;
        }
        public void Run(TACResult tacResult, ContrastMatrix contrastMatrix)
        {
            // Must be set before any call to PassDefaultCriteria or GetData, since both read it.
            _hasPValue = tacResult.HasPValue;

            #region Create a relationship table between tc and psr/junction to improve performance

            _cancellationToken.ThrowIfCancellationRequested();

            var tcTable = tacResult.TableManager.GetTableAccessor("tc_table");
            var pjTable = tacResult.TableManager.GetTableAccessor("pj_table");

            // e.g. tcProbesets[10] returns a list of probeset index on the pj table.
            var tcProbesets = new List<int>[tcTable.RowCount];
            // For each pj row this column gives the tc row it belongs to; rows without a value are
            // left out of the grouping.
            var tcIndexCol = pjTable.GetColumn<int>(new ColumnIdentifier("probeset_index_as"), false);
            var pjIDCol = pjTable.GetColumn<string>(new ColumnIdentifier(pjTable.IDColumnKey), false);
            for (var pjIndex = 0; pjIndex < pjTable.RowCount; pjIndex++)
            {
                int tcIndex;

                // Builds the tc-to-pj lookup: slots stay null until the first pj row for that tc
                // is seen. For example, pj rows 4 and 7 that both point to tc 10 give
                // tcProbesets[10] = [4, 7].
                if (tcIndexCol.TryGetValue(pjIndex, out tcIndex))
                {
                    var probesets = tcProbesets[tcIndex];

                    if (probesets == null)
                    {
                        probesets = new List<int>();
                        tcProbesets[tcIndex] = probesets;
                    }

                    probesets.Add(pjIndex);
                }
            }


            // e.g. tcIDs[10] returns id of the tc index.
            var tcIDs = new string[tcTable.RowCount];
            var tcIDCol = tcTable.GetColumn<string>(new ColumnIdentifier(tcTable.IDColumnKey), false);
            // A tc gets an ID, and so takes part in the analysis, if it has pj rows and is
            // expressed in both groups for at least one normal contrast.
            foreach (var contrast in contrastMatrix.Contrasts)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (contrast.ContrastType == ContrastType.Normal)
                {
                    var expCol1 = tcTable.GetColumn<bool>(new ColumnIdentifier(ColumnKeys_Analysis.Group_IsExpressed.G1Key, contrast.ContrastIndex), false);
                    var expCol2 = tcTable.GetColumn<bool>(new ColumnIdentifier(ColumnKeys_Analysis.Group_IsExpressed.G2Key, contrast.ContrastIndex), false);
                    for (var tcIndex = 0; tcIndex < tcTable.RowCount; tcIndex++)
                    {
                        // Already accepted under an earlier contrast, so it is not checked again.
                        if (tcIDs[tcIndex] != null) continue;
                        var probesets = tcProbesets[tcIndex];
                        if (probesets == null || probesets.Count == 0) continue;

                        bool isExpressed1, isExpressed2;
                        if (expCol1.TryGetValue(tcIndex, out isExpressed1) && expCol2.TryGetValue(tcIndex, out isExpressed2) && isExpressed1 && isExpressed2)
                        {
                            string id;
                            // A kept tc row with no ID is treated as a fatal data error rather
                            // than skipped.
                            if (!tcIDCol.TryGetValue(tcIndex, out id)) throw new Exception(string.Format("Unable to get ID for row {0} in the table {1}.", tcIndex, tcTable.TableName));
                            tcIDs[tcIndex] = Utils.GetTrimmedID(id);
                        }
                    }
                }
            }

            #endregion

            // Builds the per-tc splicing structure once; it is reused across every contrast below.
            var SplicingDataList = new List<TCSplicingRow>();
            for (var tcIndex = 0; tcIndex < tcIDs.Length; tcIndex++)
            {
                var id = tcIDs[tcIndex];
                if (id == null) continue;

                var probesets = tcProbesets[tcIndex];
                if (probesets == null || probesets.Count == 0) continue;

                _cancellationToken.ThrowIfCancellationRequested();
                // The structure is looked up by the trimmed tc ID; clusters with no structure in
                // the map file are skipped.
                var structure = _structureReader.GetStructure(id);
                if (structure == null) continue;

                var data = new TCAnalysis(tcIndex);
                foreach (var pjIndex in probesets)
                {
                    string eachID;
                    if (!pjIDCol.TryGetValue(pjIndex, out eachID)) throw new Exception(string.Format("Unable to get ID for row {0} in the table {1}.", pjIndex, pjTable.TableName));

                    // The ID prefix decides the kind of each pj row: PSR rows and junction rows
                    // are collected, and rows with any other prefix are ignored.
                    if (eachID.StartsWith("PSR", StringComparison.OrdinalIgnoreCase))
                    {
                        data.PSRs.Add(new PsrAnalysis(eachID, pjIndex));
                    }
                    else if (eachID.StartsWith("JUC", StringComparison.OrdinalIgnoreCase))
                    {
                        data.Junctions.Add(new JunctionAnalysis(eachID, pjIndex));
                    }
                }

                // A tc with neither measured PSRs nor measured junctions yields no row.
                if (data.PSRs.Count == 0 && data.Junctions.Count == 0) continue;

                var row = new TCSplicingRow(data, structure.PC, structure.TC);
                SplicingDataList.Add(row);
            }



            // Only normal contrasts get output columns, and each set of three columns is keyed by
            // that contrast's index.
            foreach (var contrast in contrastMatrix.Contrasts)
            {
                if (contrast.ContrastType != ContrastType.Normal) continue;

                var outputType = (ITableColumn<string>)pjTable.AddColumn(new ColumnIdentifier("event_estimation_type_as", contrast.ContrastIndex), "Event Estimation Name", TableColumnType.Normal, TableValueType.String, null, null, true);
                var outputScore = (ITableColumn<float>)pjTable.AddColumn(new ColumnIdentifier("event_estimation_score_as", contrast.ContrastIndex), "Event Estimation Score", TableColumnType.Normal, TableValueType.Float, null, null, null);
                var outputID = (ITableColumn<int>)pjTable.AddColumn(new ColumnIdentifier("event_estimation_id_as", contrast.ContrastIndex), "Event Estimation ID", TableColumnType.Normal, TableValueType.Int, false, null, null);

                // Per-contrast inputs: gene-level fold change and expression flags come from the
                // tc table, and the per-probeset statistics come from the pj table.
                var geneFoldChangeCols = tcTable.GetColumn<float>(new ColumnIdentifier("fold_change", contrast.ContrastIndex), false);
                var exp1Col = tcTable.GetColumn<bool>(new ColumnIdentifier(ColumnKeys_Analysis.Group_IsExpressed.G1Key, contrast.ContrastIndex), false);
                var exp2Col = tcTable.GetColumn<bool>(new ColumnIdentifier(ColumnKeys_Analysis.Group_IsExpressed.G2Key, contrast.ContrastIndex), false);

                var SICol = pjTable.GetColumn<float>(new ColumnIdentifier("splice_index_as", contrast.ContrastIndex), false);
                var avg1Col = pjTable.GetColumn<float>(new ColumnIdentifier(ColumnKeys_Analysis.Group_Avg.G1Key_AS, contrast.ContrastIndex), false);
                var avg2Col = pjTable.GetColumn<float>(new ColumnIdentifier(ColumnKeys_Analysis.Group_Avg.G2Key_AS, contrast.ContrastIndex), false);
                var pvalCol = pjTable.GetColumn<float>(new ColumnIdentifier("contrast_pval_as", contrast.ContrastIndex), false);
                var fdrPvalCol = pjTable.GetColumn<float>(new ColumnIdentifier("contrast_pval_adj_as", contrast.ContrastIndex), false);
                var pjExpCol1 = pjTable.GetColumn<bool>(new ColumnIdentifier(ColumnKeys_Analysis.Group_IsExpressed.G1Key_AS, contrast.ContrastIndex), false);
                var pjExpCol2 = pjTable.GetColumn<bool>(new ColumnIdentifier(ColumnKeys_Analysis.Group_IsExpressed.G2Key_AS, contrast.ContrastIndex), false);


                // Each row object is shared across contrasts, so every field read by the detectors
                // is overwritten here before events are identified for this contrast.
                foreach (var tc in SplicingDataList)
                {
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Set the gene level fold change, splicing index, p-value and pj speffic expression
                    tc.TCData.GeneLvFoldChange = geneFoldChangeCols.GetValue(tc.TCData.RowIndex, float.NaN);

                    // Skip rows that not contain gene level fold changes for the contrast.
                    if (float.IsNaN(tc.TCData.GeneLvFoldChange)) continue;

                    // Missing expression flags count as not expressed.
                    tc.TCData.IsExpressed1 = exp1Col.GetValue(tc.TCData.RowIndex, false);
                    tc.TCData.IsExpressed2 = exp2Col.GetValue(tc.TCData.RowIndex, false);

                    // Skip splicing events identification if none of the groups is expressed.
                    if (!(tc.TCData.IsExpressed1 && tc.TCData.IsExpressed2)) continue;

                    // Rows without data keep whatever values they had before, including
                    // IsExpressed, which starts as false.
                    foreach (var splicingRow in Loop(tc))
                    {
                        // skip the no data rows.
                        if (!splicingRow.HasData) continue;

                        splicingRow.Data.IsExpressed1 = pjExpCol1.GetValue(splicingRow.Data.RowIndex, false);
                        splicingRow.Data.IsExpressed2 = pjExpCol2.GetValue(splicingRow.Data.RowIndex, false);
                        splicingRow.Data.SplicingIndex = SICol.GetValue(splicingRow.Data.RowIndex, float.NaN);
                        splicingRow.Data.PValue = pvalCol.GetValue(splicingRow.Data.RowIndex, float.NaN);
                        splicingRow.Data.AdjPValue = fdrPvalCol.GetValue(splicingRow.Data.RowIndex, float.NaN);
                        splicingRow.Data.Avg1 = avg1Col.GetValue(splicingRow.Data.RowIndex, float.NaN);
                        splicingRow.Data.Avg2 = avg2Col.GetValue(splicingRow.Data.RowIndex, float.NaN);
                        // Clears any event left from the previous contrast, so the save loop below
                        // writes only events found in this pass.
                        splicingRow.EventID = -1;
                        splicingRow.EventName = null;
                        splicingRow.EventScore = 0f;
                        // A probeset counts as expressed if it is expressed in either group. This
                        // differs from the tc-level test above, which needs both groups.
                        splicingRow.IsExpressed = splicingRow.HasData && (splicingRow.Data.IsExpressed1 || splicingRow.Data.IsExpressed2);
                        // Computed after all statistics are loaded, because PassDefaultCriteria
                        // reads SplicingIndex and the p-values set just above.
                        splicingRow.PassDefaultCriteria = PassDefaultCriteria(splicingRow);
                    }

                    // Identify splicing events
                    IdentifySplicingEvents(tc);

                    // Save data to the new talbe
                    foreach (var splicingRow in Loop(tc))
                    {
                        // Written only when a detector has set a positive ID and a name and the
                        // score beats the cutoff. For example, with a cutoff of 0.5 a score of 0.5
                        // is not saved but a score of 0.6 is.
                        if (splicingRow.HasData && splicingRow.EventID > 0 && splicingRow.EventName != null && splicingRow.EventScore > _scoreCutOff)
                        {
                            outputType.SetValue(splicingRow.Data.RowIndex, splicingRow.EventName);
                            outputScore.SetValue(splicingRow.Data.RowIndex, splicingRow.EventScore);
                            outputID.SetValue(splicingRow.Data.RowIndex, splicingRow.EventID);
                        }
                    }
                }

                // Checked before saving, so a cancelled run does not save the columns for this
                // contrast.
                _cancellationToken.ThrowIfCancellationRequested();

                // Save data 
                outputType.Save();
                outputScore.Save();
                outputID.Save();
            }
        }

        /// <summary>
        /// Enumerates every PSR row in index order, then every junction row in creation order.
        /// </summary>
        private IEnumerable<SplicingRow> Loop(TCSplicingRow tc)
        {
            foreach (var row in tc.PSRs)
            {
                yield return row;
            }

            foreach (var row in tc.JUCs)
            {
                yield return row;
            }
        }

        /// <summary>
        /// Runs the detectors in a fixed order. First come single-PSR cassette checks, then
        /// cluster-level cassette, alternative donor/acceptor and intron retention checks. Then
        /// come cassette checks over the PSRs skipped by each junction, with intron retention per
        /// junction, and last mutually exclusive exon checks per cluster.
        /// </summary>
        private void IdentifySplicingEvents(TCSplicingRow tc)
        {
            // A new set of detectors is built for every tc and every contrast, but all of them
            // share the same settings and event counter.
            var CES = new CassetteExonEvent(tc, _analysisOptions, _eventCounter);
            var RI = new IntronRetentionEvent(tc, _analysisOptions, _eventCounter);
            var MES = new MutuallyExclusiveExonEvent(tc, _analysisOptions, _eventCounter);
            var AD = new AlternativeDonorAcceptorEvent(tc, _analysisOptions, _eventCounter);

            foreach (var psr in tc.PSRs)
            {
                CES.IdentifyEvent(psr);
            }

            foreach (var cluster in tc.Clusters)
            {
                CES.IdentifyClusterEvent(cluster, false);
                AD.IdentifyClusterEvent(cluster);
                RI.IdentifyEvent(cluster);
            }

            foreach (var juc in tc.JUCs)
            {
                var leftIndex = juc.LeftPSR.Index;
                var rightIndex = juc.RightPSR.Index;
                // Needs at least two PSRs between the junction's ends. For example, left 3 and
                // right 6 gives the middle PSRs 4 and 5, while left 3 and right 5 would give only
                // PSR 4 and is skipped.
                if (juc.IsValid && rightIndex - leftIndex > 2)
                {
                    // The capacity is the number of indexes strictly between the two ends.
                    var mid = new List<PSRSplicingRow>(rightIndex - leftIndex - 1);


                    for (var mIndex = leftIndex + 1; mIndex < rightIndex; mIndex++)
                    {
                        var m = tc.GetPSRByIndex(mIndex);
                        if (m != null)
                        {
                            mid.Add(m);
                        }
                    }

                    if (mid.Count > 0)
                    {
                        CES.IdentifyClusterEvent(mid, true);
                    }
                }

                // Runs for every junction, whether or not it passed the span check above.
                RI.IdentifyEvent(juc);
            }

            foreach (var cluster in tc.Clusters)
            {
                MES.IdentifyClusterEvent(cluster);
            }
        }

        /// <summary>
        /// Passes when the data is usable, the absolute splicing index is strictly above the cutoff
        /// and, if p-values exist, the ANOVA p-value is strictly below its cutoff. For example,
        /// with cutoffs 2 and 0.05, SI −2.5 with p 0.03 passes, but SI 1.8 fails whatever the
        /// p-value.
        /// </summary>
        private bool PassDefaultCriteria(SplicingRow splicingRow)
        {
            float si;
            float anova;
            float fdr;
            if (GetData(splicingRow, out si, out anova, out fdr))
            {
                if (Math.Abs(si) > _splicingIndexCutoff)
                {
                    if (!_hasPValue) return true;
                    return anova < _anovaPValueCutoff;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false for rows without data, for a NaN splicing index and, when p-values are
        /// present, if either the ANOVA or the adjusted p-value is NaN. The out values are filled
        /// in every case.
        /// </summary>
        private bool GetData(SplicingRow splicingRow, out float si, out float anova, out float fdr)
        {
            if (!splicingRow.HasData)
            {
                si = float.NaN;
                anova = float.NaN;
                fdr = float.NaN;
                return false;
            }

            si = splicingRow.Data.SplicingIndex;
            anova = splicingRow.Data.PValue;
            fdr = splicingRow.Data.AdjPValue;
            return !float.IsNaN(si) && (!_hasPValue || (!float.IsNaN(anova) && !float.IsNaN(fdr)));
        }


    }

    /// <summary>
    /// The splicing view of one transcript cluster: PSR rows in strand order, junction rows between
    /// pairs of those PSRs, and the clusters of neighboring PSRs.
    /// </summary>
    class TCSplicingRow
    {
        public readonly TCAnalysis TCData;
        public readonly TranscriptCluster TranscriptCluster;

        public readonly List<PSRSplicingRow> PSRs = new List<PSRSplicingRow>();
        public readonly List<JUCSplicingRow> JUCs = new List<JUCSplicingRow>();
        public readonly List<PSRSplicingRowCluster> Clusters = new List<PSRSplicingRowCluster>();

        /// <summary>
        /// Builds rows from the structure and attaches measured data by ID. PSRs and junctions
        /// without measurements still get rows, with null Data.
        /// </summary>
        public TCSplicingRow(TCAnalysis tcData, PsrCluster psrCluster, TranscriptCluster transcriptCluster)
        {
            TCData = tcData;
            TranscriptCluster = transcriptCluster;

            // Sort PSRs
            var psrs = psrCluster.Psrs.Where(p => !p.Type.Equals(PsrType.ADDBACK)).ToList();
            psrs.Sort();

            // Reverse genomic PSR order for negative transcript clusters
            if (psrCluster.Strand == Strand.Negative)
            {
                // After the reversal, index 0 is the first PSR in transcript direction on the
                // negative strand.
                psrs.Reverse();
            }

            // Re-index PSRs
            for (var index = 0; index < psrs.Count; index++)
            {
                // Index is written onto the Psr objects themselves, so it reflects this filtered
                // and strand-adjusted order.
                psrs[index].Index = index;
            }

            // Map PSRs that have expression values
            var psrData = new Dictionary<string, PsrAnalysis>(tcData.PSRs.Count);
            foreach (var p in tcData.PSRs)
            {
                psrData[Utils.GetTrimmedID(p.ID)] = p;
            }

            // Map JUCs that have expression values
            var jucData = new Dictionary<string, JunctionAnalysis>(tcData.Junctions.Count);
            foreach (var j in tcData.Junctions)
            {
                jucData[Utils.GetTrimmedID(j.ID)] = j;
            }

            // Create SplicingRows for all PSRs, map PSRs to the PSR row for JUC creation
            var psrMap = new Dictionary<string, PSRSplicingRow>(psrData.Count);
            PSRSplicingRow lastPsrRow = null;
            foreach (var psr in psrs)
            {
                PsrAnalysis data;
                // A PSR with no measured entry gets a null Data, so its row reports HasData false.
                if (!psrData.TryGetValue(psr.ID, out data))
                {
                    data = null;
                }

                var isConstitutive = IsConstitutive(psr);
                var row = new PSRSplicingRow(data, psr.ID, psr.Index, psr.Position, psr.Type, isConstitutive);

                // Links consecutive rows both ways, giving a doubly linked list in index order
                // that GetPSRCluster walks.
                if (lastPsrRow != null)
                {
                    row.Left = lastPsrRow;
                    lastPsrRow.Right = row;
                }

                psrMap[psr.ID] = row;
                PSRs.Add(row);
                lastPsrRow = row;
            }

            // Create SplicingRows for all valid expressed JUCs, linking them to their PSRs
            foreach (var junction in psrCluster.Junctions)
            {
                JunctionAnalysis data;
                if (!jucData.TryGetValue(junction.ID, out data))
                {
                    data = null;
                }

                PSRSplicingRow left = null;
                PSRSplicingRow right = null;

                // A junction whose 5' or 3' PSR is missing or has no row ends up with a null side
                // and is dropped below.
                if (junction.PSR_5 != null && !psrMap.TryGetValue(junction.PSR_5.ID, out left))
                {
                    left = null;
                }

                if (junction.PSR_3 != null && !psrMap.TryGetValue(junction.PSR_3.ID, out right))
                {
                    right = null;
                }

                // Create JUC row even if there is no expression data, so that we can still create and output PSR cluster events
                if (left != null && right != null)
                {
                    // Swaps the ends so that LeftPSR always has the lower index. The overhead test
                    // and the middle-PSR loop in IdentifySplicingEvents rely on this.
                    if (left.Index > right.Index)
                    {
                        var temp = left;
                        left = right;
                        right = temp;
                    }

                    // The same junction row is shared by both flanking PSRs and the JUCs list.
                    var jucRow = new JUCSplicingRow(data, junction.ID, left, right);
                    left.JUCs.Add(jucRow);
                    right.JUCs.Add(jucRow);
                    JUCs.Add(jucRow);
                }
            }

            // Organize PSRs/JUCs into PSR clusters based on genomic position (PSR/JUC neighbor table)
            var pi = 0;
            foreach (var psr in PSRs)
            {
                foreach (var jucRow in JUCs)
                {
                    // A junction lies over a PSR when it strictly spans it. For example, a
                    // junction from index 1 to 4 is an overhead junction of PSRs 2 and 3 only.
                    if (jucRow.LeftPSR.Index < psr.Index && jucRow.RightPSR.Index > psr.Index)
                    {
                        psr.OverheadJUCs.Add(jucRow);
                    }
                }

                // A PSR already placed by an earlier cluster is not clustered again, so every PSR
                // ends up in exactly one cluster.
                if (psr.Cluster != null) continue;

                // Cluster indexes are handed out from 0 upward in the order the clusters are
                // found, which follows PSR index order.
                var cluster = new PSRSplicingRowCluster(pi++, GetPSRCluster(psr));
                foreach (var p in cluster)
                {
                    p.Cluster = cluster;
                }
                Clusters.Add(cluster);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the index is out of range.
        /// </summary>
        public PSRSplicingRow GetPSRByIndex(int index)
        {
            if (index >= 0 && index < PSRs.Count)
            {
                return PSRs[index];
            }
            return null;
        }

        /// <summary>
        /// With isNeighbor true, returns the next PSR in the chosen direction only if it neighbors
        /// the current one, otherwise null. With isNeighbor false, it skips the chain of neighbors
        /// and returns the first PSR that does not neighbor the one before it. For example, if 1, 2
        /// and 3 are neighbors and 4 is not, searching right from 1 returns 4.
        /// </summary>
        public PSRSplicingRow FindAdjacentPSR(PSRSplicingRow current, bool isNeighbor, bool searchLeft)
        {
            const int leftStep = -1;
            const int rightStep = +1;
            var step = (searchLeft ? leftStep : rightStep);
            var index = current.Index;
            var startM = current;

            while (true)
            {
                index += step;
                var m = GetPSRByIndex(index);
                if (m == null) break;
                var innerIsNeighbor = GenomicPosition.IsNeighbor(m.Position, startM.Position);
                if (isNeighbor)
                {
                    if (innerIsNeighbor)
                        return m;
                    break;
                }
                if (!innerIsNeighbor)
                    return m;
                startM = m;
            }

            return null;
        }


        /// <summary>
        /// Walks left and then right along the links while each step stays a genomic neighbor of
        /// the previous PSR, and returns the run sorted by index.
        /// </summary>
        public IEnumerable<PSRSplicingRow> GetPSRCluster(PSRSplicingRow psr)
        {
            var currentLeft = psr;
            var neighbors = new List<PSRSplicingRow>();

            while (true)
            {
                var mNext = currentLeft.Left;
                if (mNext == null || !GenomicPosition.IsNeighbor(currentLeft.Position, mNext.Position))
                    break;
                currentLeft = mNext;
                neighbors.Add(currentLeft);
            }

            neighbors.Add(psr);

            var currentRight = psr;

            while (true)
            {
                var mNext = currentRight.Right;
                if (mNext == null || !GenomicPosition.IsNeighbor(currentRight.Position, mNext.Position))
                    break;
                currentRight = mNext;
                neighbors.Add(currentRight);
            }

            return from n in neighbors orderby n.Index select n;
        }

        /// <summary>
        /// Looks for a valid junction whose left end is left and whose right end is right. If none
        /// exists and left is a SPACER, it retries from the PSR to its left, but only while staying
        /// in the same cluster.
        /// </summary>
        public JUCSplicingRow FindValidInclusionJUC_Left(PSRSplicingRow left, PSRSplicingRow right)
        {
            if (left == null || right == null)
            {
                return null;
            }

            var jucRow = left.JUCs.FirstOrDefault(j => j.IsValid && j.LeftPSR == left && j.RightPSR == right);
            if (jucRow != null)
            {
                return jucRow;
            }

            if (left.PSRType.Equals(PsrType.SPACER))
            {
                var psr = left.Left;
                // Cluster is non-null here because the constructor assigns a cluster to every PSR
                // row.
                if (psr != null && psr.Cluster.ClusterIndex == left.Cluster.ClusterIndex)
                {
                    return FindValidInclusionJUC_Left(psr, right);
                }
            }

            return null;
        }

        /// <summary>
        /// Mirror of FindValidInclusionJUC_Left: here the right end steps rightward past SPACER
        /// PSRs within its cluster.
        /// </summary>
        public JUCSplicingRow FindValidInclusionJUC_Right(PSRSplicingRow left, PSRSplicingRow right)
        {
            if (left == null || right == null)
            {
                return null;
            }

            var jucRow = left.JUCs.FirstOrDefault(j => j.IsValid && j.LeftPSR == left && j.RightPSR == right);
            if (jucRow != null)
            {
                return jucRow;
            }

            if (right.PSRType.Equals(PsrType.SPACER))
            {
                var psr = right.Right;
                if (psr != null && psr.Cluster.ClusterIndex == right.Cluster.ClusterIndex)
                {
                    return FindValidInclusionJUC_Right(left, psr);
                }
            }

            return null;
        }

        private bool IsConstitutive(Psr psr)
        {
            return psr.Mode.Equals(ProbeMode.Constitutive);
        }
    }

    /// <summary>
    /// A PSR row whose Index, links and cluster come from TCSplicingRow; its Data is null when the
    /// PSR has no measurements.
    /// </summary>
    class PSRSplicingRow : SplicingRow
    {
        public readonly int Index;
        public readonly GenomicPosition Position;
        public readonly string PsrID;
        public readonly PsrType PSRType;
        public readonly bool IsConsitutive;

        public PSRSplicingRowCluster Cluster { get; set; }
        public PSRSplicingRow Left { get; set; }
        public PSRSplicingRow Right { get; set; }

        public readonly List<JUCSplicingRow> JUCs = new List<JUCSplicingRow>();
        /// <summary>
        /// Junctions that span this PSR without ending on it, as filled in by the TCSplicingRow
        /// constructor.
        /// </summary>
        public readonly List<JUCSplicingRow> OverheadJUCs = new List<JUCSplicingRow>();

        public PSRSplicingRow(PsrAnalysis psrData, string psrID, int index, GenomicPosition position, PsrType psrType, bool isConstitutive)
            : base(psrData)
        {
            Index = index;
            Position = position;
            PsrID = psrID;
            PSRType = psrType;
            IsConsitutive = isConstitutive;
        }

        public override string ID
        {
            // Falls back to the structure ID when the PSR has no measured data.
            get { return !HasData ? PsrID : Data.ID; }
        }
    }

    /// <summary>
    /// A run of neighboring PSR rows in index order, with the sequential ClusterIndex assigned by
    /// TCSplicingRow.
    /// </summary>
    class PSRSplicingRowCluster : List<PSRSplicingRow>
    {
        public readonly int ClusterIndex;
        public PSRSplicingRowCluster(int clusterIndex)
        {
            ClusterIndex = clusterIndex;
        }
        public PSRSplicingRowCluster(int clusterIndex, IEnumerable<PSRSplicingRow> cluster)
            : base(cluster)
        {
            ClusterIndex = clusterIndex;
        }
    }

    class JUCSplicingRow : SplicingRow
    {
        public readonly PSRSplicingRow LeftPSR;
        public readonly PSRSplicingRow RightPSR;

        public readonly string JucID;

        public JUCSplicingRow(JunctionAnalysis jucData, string jucID, PSRSplicingRow leftPSR, PSRSplicingRow rightPSR)
            : base(jucData)
        {
            JucID = jucID;
            LeftPSR = leftPSR;
            RightPSR = rightPSR;
        }

        /// <summary>
        /// A junction is valid only if it has data and is expressed. It is also invalid when both
        /// flanking PSRs have data and neither is expressed; if either flank lacks data, that
        /// second check is skipped.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!HasData || !IsExpressed)
                {
                    return false;
                }

                if (LeftPSR.HasData && RightPSR.HasData && !LeftPSR.IsExpressed && !RightPSR.IsExpressed)
                {
                    return false;
                }

                return true;
            }
        }

        public override string ID
        {
            get { return !HasData ? JucID : Data.ID; }
        }
    }


    /// <summary>
    /// Per-probeset state that Run refreshes for each contrast and the event detectors read and
    /// write: statistics, expression flag, default-criteria flag and the event result.
    /// </summary>
    abstract class SplicingRow
    {
        public ProbeAnalysis Data { get; private set; }
        public bool IsExpressed { get; set; }
        /// <summary>
        /// Data is fixed at construction, so HasData never changes for a given row.
        /// </summary>
        public bool HasData { get { return Data != null;} }
        public bool PassDefaultCriteria { get; set; }
        public float EventScore { get; set; }
        public string EventName { get; set; }
        public int EventID { get; set; }

        public SplicingRow(ProbeAnalysis data)
        {
            Data = data;
        }

        public abstract string ID { get; }
    }

    /// <summary>
    /// Measured PSRs and junctions for one tc row, plus the tc-level fold change and expression
    /// flags that Run sets for each contrast; RowIndex is the row in the tc table.
    /// </summary>
    public class TCAnalysis
    {
        public float GeneLvFoldChange { get; set; }
        public bool IsExpressed1 { get; set; }
        public bool IsExpressed2 { get; set; }
        public int RowIndex { get; private set; }

        public readonly List<PsrAnalysis> PSRs = new List<PsrAnalysis>();
        public readonly List<JunctionAnalysis> Junctions = new List<JunctionAnalysis>();

        public TCAnalysis(int rowIndex)
        {
            RowIndex = rowIndex;
        }

    }
}
