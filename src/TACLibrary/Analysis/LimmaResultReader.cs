/*
 * Reads a limma analysis result from an HDF5 file through GenericH5Reader and loads it into the
 * TACResult's tables and result parts. Read picks a path by analysis type. It writes
 * sources-of-variation parts, then fills a gene-level table "tc_table" and, for exon analyses, a
 * probeset-level table "pj_table", each through ReadData. ReadData walks the contrast matrix and
 * calls AddColumn for each dataset it wants. AddColumn turns an HDF5 dataset into a typed table
 * column, names it through the key-to-name map built in the constructor, and records loaded
 * datasets so a repeat request refers to the first column. Derived columns come from columns
 * already added: a delta fold change for interaction contrasts and, at exon level, an FDR
 * recomputed once both tables exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TACLibrary.Config;
using TACLibrary.H5;
using TACLibrary.Table;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// Meant to be constructed, read once with Read, then disposed. The instance keeps state across
    /// calls (the loaded-dataset map and the event names), so each dataset is read at most once per
    /// instance.
    /// </summary>
    public class LimmaResultReader : IDisposable
    {
        /// <summary>
        /// Created in the constructor and set to null by Dispose, which is why it is not readonly.
        /// Every method that reads datasets needs it still open.
        /// </summary>
        private GenericH5Reader _h5Reader;
        private readonly string _resultFilePath;
        private readonly TACResult _tacResult;
        private readonly ContrastMatrix _contrastMatrix;
        private readonly TACAttributeTable _attributeTable;
        private readonly CancellationToken _cancellationToken;
        private readonly TACAlgorithmSetting _algorithmSettings;

        /// <summary>
        /// Maps column keys to display names. Many keys share one name, such as "P-val" or "Fold
        /// Change", so a name does not identify a column. Keys with no entry fall back to the key
        /// itself in GetColumnName and ReadData.
        /// </summary>
        private readonly Dictionary<string, string> _colKeyToNameMap = new Dictionary<string, string>();
        //To save datasets already built
        private readonly Dictionary<string, ColumnIdentifier> _addedColumnsMappings = new Dictionary<string, ColumnIdentifier>();
        /// <summary>
        /// Event type names, indexed by the integer codes in the event_type datasets. Only
        /// ReadEventNamesTable fills it, so it stays null unless the event algorithm option is Both
        /// or EventPointer.
        /// </summary>
        private string[] _eventNames;

        /// <summary>
        /// The H5 reader is opened here, before any other field is set, and lives until Dispose.
        /// The contrast matrix must be non-null because the name map is built from its contrasts at
        /// the end of the constructor.
        /// </summary>
        public LimmaResultReader(TACResult tacResult, string resultFilePath, ContrastMatrix contrastMatrix, TACAttributeTable attributeTable, CancellationToken cancellationToken, TACAlgorithmSetting algorithmSettings)
        {
            _cancellationToken = cancellationToken;
            _h5Reader = new GenericH5Reader(resultFilePath);

            _tacResult = tacResult;
            _resultFilePath = resultFilePath;
            _contrastMatrix = contrastMatrix;
            _attributeTable = attributeTable;
            _algorithmSettings = algorithmSettings;

            LoadKeyToNameMap();
        }

        /// <summary>
        /// Builds the fixed key-to-name table, then adds group column names for as many groups as
        /// any contrast needs. Exon-level keys carry an "_as" suffix because AddColumn appends it
        /// before looking up a name.
        /// </summary>
        private void LoadKeyToNameMap()
        {
            _colKeyToNameMap["TranscriptClusterID"] = "ID";

            _colKeyToNameMap["contrast_pval"] = "P-val";
            _colKeyToNameMap["contrast_pval_adj"] = "FDR P-val";
            _colKeyToNameMap["fold_change"] = "Fold Change";
            _colKeyToNameMap["overall_pval"] = "Overall F-Test";
            _colKeyToNameMap["overall_pval_adj"] = "Overall FDR F-Test";
            _colKeyToNameMap["factor_pval"] = "F-Test";
            _colKeyToNameMap["factor_pval_adj"] = "FDR F-Test";


            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_FoldChange.G1Key] = "Fold Change";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_FoldChange.G2Key] = "Fold Change";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal.G1Key] = "P-val";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal.G2Key] = "P-val";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal_Adj.G1Key] = "FDR P-val";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal_Adj.G2Key] = "FDR P-val";

            _colKeyToNameMap["PSRJunctionID"] = "PSR/JUC ID";
            _colKeyToNameMap["probeset_index_as"] = "TC Index";
            _colKeyToNameMap["splice_index_as"] = "Splicing Index";
            _colKeyToNameMap["contrast_pval_as"] = "P-val";
            _colKeyToNameMap["contrast_pval_adj_as"] = "FDR P-val";
            _colKeyToNameMap["fold_change_as"] = "Fold Change";
            _colKeyToNameMap["overall_pval_as"] = "Overall F-Test";
            _colKeyToNameMap["overall_pval_adj_as"] = "Overall FDR F-Test";
            _colKeyToNameMap["factor_pval_as"] = "F-Test";
            _colKeyToNameMap["factor_pval_adj_as"] = "FDR F-Test";
            _colKeyToNameMap["event_pval_as"] = "Event Pointer P-val";
            _colKeyToNameMap["event_type_as"] = "Event Pointer Name";
            _colKeyToNameMap["event_id_as"] = "Event Pointer ID";

            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_FoldChange.G1Key_AS] = "Fold Change";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_FoldChange.G2Key_AS] = "Fold Change";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_SplicingIndex.G1Key_AS] = "Splicing Index";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_SplicingIndex.G2Key_AS] = "Splicing Index";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal.G1Key_AS] = "P-val";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal.G2Key_AS] = "P-val";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal_Adj.G1Key_AS] = "FDR P-val";
            _colKeyToNameMap[ColumnKeys_Analysis.SubContrast_PVal_Adj.G2Key_AS] = "FDR P-val";

            // Example: contrasts with 2 and 3 groups plus one interaction give 4, so keys group1
            // to group4 are registered. With only 2-group contrasts, just group1 and group2 are
            // registered.
            var maxNumberOfGroups = 0;
            foreach (var c in _contrastMatrix.Contrasts)
            {
                if (c.Groups.Length > maxNumberOfGroups)
                {
                    maxNumberOfGroups = c.Groups.Length;
                }

                //the max num of group columns is expected to be 4 instead of 2
                if (c.ContrastType == ContrastType.Interaction)
                {
                    // Interaction contrasts store groups 1-2 for the first sub-contrast and 3-4
                    // for the second (see AddSubContrastGroupColumns), so four names are needed
                    // even when Groups is shorter. A later contrast with more groups can still
                    // raise the count.
                    if (maxNumberOfGroups < 4)
                    {
                        maxNumberOfGroups = 4;
                    }
                }
            }
            for (var c = 1; c <= maxNumberOfGroups; c++)
            {
                LoadGroupColumnMappings("group{0}_stdev", c, "Standard Deviation");
                LoadGroupColumnMappings("group{0}_avg", c, "Avg (log2)");
                LoadGroupColumnMappings("group{0}_expressed", c, "Expressed");
                LoadGroupColumnMappings("group{0}_norm_avg", c, "Normalized Avg (log2)");
            }
        }

        /// <summary>
        /// Registers the plain key and its "_as" variant under the same name. For example,
        /// "group{0}_avg" with 3 gives "group3_avg" and "group3_avg_as", both named "Avg (log2)".
        /// </summary>
        private void LoadGroupColumnMappings(string format, int groupNumber, string colName)
        {
            var key = string.Format(format, groupNumber);

            _colKeyToNameMap[key] = colName;
            key += "_as";
            _colKeyToNameMap[key] = colName;
        }

        /// <summary>
        /// Entry point, and the order matters. Event names load before any table so AddColumn can
        /// turn event_type codes into names. CalculateExonFDR runs last because it reads expressed
        /// columns from both tc_table and pj_table. Any other analysis type throws
        /// NotSupportedException before the file is read.
        /// </summary>
        public void Read()
        {
            if (_tacResult.AnalysisType == AnalysisType.GeneExp)
            {
                // Gene-level analyses keep datasets in "sample" and "general", while exon analyses
                // use the "gene_" and "probeset_" prefixes. The two percentage datasets go to
                // separate result parts, and either is skipped when absent.
                ReadSourcesOfVariation("sample", "percent_var_explained", "sources_of_variations.txt");
                ReadSourcesOfVariation("sample", "percent_var_explained_raw", "sources_of_variations_before.txt");
                ReadData(string.Empty, "tc_table", "TranscriptClusterID", "gene_names", false);
            }
            else if (_tacResult.AnalysisType == AnalysisType.GeneExonExp)
            {
                if (_algorithmSettings.EventAlgorithmOption == EventAlgorithmOption.Both || _algorithmSettings.EventAlgorithmOption == EventAlgorithmOption.EventPointer)
                {
                    ReadEventNamesTable();
                }
                ReadSourcesOfVariation("gene_sample", "percent_var_explained", "sources_of_variations.txt");
                ReadSourcesOfVariation("gene_sample", "percent_var_explained_raw", "sources_of_variations_before.txt");
                ReadData("gene_", "tc_table", "TranscriptClusterID", "gene_names", false);
                // For the exon table, isExonLevel true appends "_as" to every column key and adds
                // the probeset_index column, which maps each row to a gene row.
                ReadData("probeset_", "pj_table", "PSRJunctionID", "probeset_ids", true);

                // Only interaction contrasts get a recomputed exon FDR, because for them
                // AddInteractionContrastColumns reads no adjusted p-value at exon level.
                // throwOnNotFound is false, so missing inputs leave the column out.
                foreach (var contrast in _contrastMatrix.Contrasts)
                {
                    if (contrast.ContrastType == ContrastType.Interaction)
                    {
                        CalculateExonFDR(_tacResult.TableManager.GetTableAccessor("tc_table"), _tacResult.TableManager.GetTableAccessor("pj_table"), contrast, false);
                    }
                }
            }
            else
            {
                throw new NotSupportedException(string.Format("The analysis type \"{0}\" is not supported.", _tacResult.AnalysisType));
            }
        }

        /// <summary>
        /// Loads the event type names and rewrites known names to display names. Matching ignores
        /// case and accepts both the "Alernative" and "Alternative" spellings; other names are kept
        /// as read.
        /// </summary>
        private void ReadEventNamesTable()
        {
            _eventNames =_h5Reader.ReadDataset_String("event_general", "event_type_names");
            for (var i = 0; i < _eventNames.Length; i++)
            {
                if ("Alernative 3' Splice Site".Equals(_eventNames[i], StringComparison.OrdinalIgnoreCase)
                    || "Alternative 3' Splice Site".Equals(_eventNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    _eventNames[i] = "Alternative 3' Acceptor Site";
                }
                else if ("Alernative 5' Splice Site".Equals(_eventNames[i], StringComparison.OrdinalIgnoreCase)
                    || "Alternative 5' Splice Site".Equals(_eventNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    _eventNames[i] = "Alternative 5' Donor Site";
                }
                else if ("Retained Intron".Equals(_eventNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    _eventNames[i] = "Intron Retention";
                }
            }
        }

        /// <summary>
        /// Writes one SourcesOfVariation entry per attribute column, pairing the i-th float with
        /// the i-th attribute. Nothing is written when the dataset is missing, null, or its length
        /// differs from the attribute column count.
        /// </summary>
        private void ReadSourcesOfVariation(string dataGroupName, string dataSetName, string resultPartName)
        {
            if (!_h5Reader.HasDataSet(dataGroupName, dataSetName))
            {
                return;
            }
            var anovaTable = _h5Reader.ReadDataset_Float(dataGroupName, dataSetName);

            //total column count of the attribute table should equal to the number of attribute columns in AnovaTable
            if (anovaTable == null || anovaTable.Length != _attributeTable.ColumnCount)
            {
                return;
            }
            var sovList = new List<SourcesOfVariation>(anovaTable.Length);
            for (var i = 0; i < anovaTable.Length; i++)
            {
                var attrCol = _attributeTable.Columns[i];
                sovList.Add(new SourcesOfVariation(attrCol.ColumnName, attrCol.ColumnType, anovaTable[i]));
            }
            SourcesOfVariation.SaveToStream(sovList, _tacResult.GetNewDestinationStream(resultPartName, FileMode.Create, FileAccess.ReadWrite, System.IO.Packaging.CompressionOption.NotCompressed));
        }

        /// <summary>
        /// Builds one table in this order: an ID column from idDataSetName in the
        /// "&lt;prefix&gt;general" group, the overall F-test columns, then contrast columns by type
        /// (normal, interaction, all-factors). Only a missing general group, or a missing dataset
        /// that a normal contrast requires, throws; any other missing dataset is skipped.
        /// </summary>
        private void ReadData(string prefix, string tableName, string idColumnKey, string idDataSetName, bool isExonLevel)
        {
            var generalDataGroupName = prefix + "general";
            // The group is found by name ignoring case. If it is absent, the method throws with a
            // message prefixed by the result file name through WrapException.
            if (_h5Reader.RootGroup.Children.FirstOrDefault(g => generalDataGroupName.Equals(g.Name, StringComparison.OrdinalIgnoreCase)) == null)
            {
                throw WrapException(String.Format("unable to find {0} datagroup", generalDataGroupName));
            }

            var geneIds = _h5Reader.ReadDataset_String(generalDataGroupName, idDataSetName);
            // The table's row count is taken from the ID dataset, so every later dataset is
            // expected to hold one value per ID.
            var tableAccessor = _tacResult.TableManager.CreateNewTable(tableName, idColumnKey, geneIds.Length);
            string colName;
            if (!_colKeyToNameMap.TryGetValue(idColumnKey, out colName))
            {
                colName = idColumnKey;
            }
            // The ID column is added directly, not through AddColumn. It is therefore not recorded
            // in _addedColumnsMappings and gets no "_as" suffix.
            var idColumn = (ITableColumn<string>)tableAccessor.AddColumn(new ColumnIdentifier(idColumnKey), colName, TableColumnType.Normal, TableValueType.String);
            idColumn.SetValues(geneIds);
            idColumn.Save();

            if (isExonLevel)
            {
                // probeset_index is loaded before any contrast so that CalculateExonFDR can find
                // it under "probeset_index_as".
                AddColumn(tableAccessor, null, generalDataGroupName, "probeset_index", "probeset_index_as", isExonLevel, false);
            }
            AddColumn(tableAccessor, null, generalDataGroupName, "ftest_pval", "overall_pval", isExonLevel, false);
            AddColumn(tableAccessor, null, generalDataGroupName, "ftest_pval_adj", "overall_pval_adj", isExonLevel, false);
            // Per-group datasets (averages, deviations, expressed flags) live in "<prefix>sample".
            // Each normal contrast has its own group, named with the prefix plus the contrast ID.
            var groupDataGroupName = prefix + "sample";

            //Normal contrasts
            foreach (var contrast in _contrastMatrix.Contrasts.Where(c => c.ContrastType == ContrastType.Normal))
            {
                AddContrastColumns(tableAccessor, contrast, isExonLevel, prefix + contrast.ID, groupDataGroupName);
            }

            //Contrasts that involved interaction effect
            foreach (var contrast in _contrastMatrix.Contrasts.Where(c => c.ContrastType == ContrastType.Interaction))
            {
                AddInteractionContrastColumns(tableAccessor, contrast, isExonLevel, prefix, groupDataGroupName);
            }

            //Contrasts that are for comparison between a specific factor's levels
            foreach (var contrast in _contrastMatrix.Contrasts.Where(c => c.ContrastType == ContrastType.AllFactors))
            {
                // Finds the position of the factor attribute whose name equals the contrast name,
                // since that position is part of the dataset names below. If no factor matches,
                // attrIndex stays -1 and the names end in "_Attribute_-1"; those datasets are
                // skipped like any other missing one.
                var attrIndex = -1;
                for (var i = 0; i < _attributeTable.Columns.Count; i++)
                {
                    var attrCol = _attributeTable.Columns[i];
                    if (attrCol.ColumnType == TACAttributeColumnType.Factor && attrCol.ColumnName == contrast.ContrastName)
                    {
                        attrIndex = i;
                        break;
                    }
                }

                // Adds one column per group pair, keyed group1, group2 and so on by position. A
                // contrast with 3 group pairs gives group1 to group3 for each statistic.
                for (int groupIndexToLoad = 0; groupIndexToLoad < contrast.GroupPairs.Length; groupIndexToLoad++)
                {
                    AddGroupColumn(tableAccessor, contrast, groupIndexToLoad, groupDataGroupName, "group_ave_", "group{0}_avg", isExonLevel, false);
                    AddGroupColumn(tableAccessor, contrast, groupIndexToLoad, groupDataGroupName, "group_sdev_", "group{0}_stdev", isExonLevel, false);
                    AddGroupColumn(tableAccessor, contrast, groupIndexToLoad, groupDataGroupName, "group_expressed_", "group{0}_expressed", isExonLevel, false);
                    if (isExonLevel)
                    {
                        AddGroupColumn(tableAccessor, contrast, groupIndexToLoad, groupDataGroupName, "group_ave_norm_", "group{0}_norm_avg", isExonLevel, false);
                    }
                }
                // Factor F-test values are read from the general group, not a contrast group. They
                // are tagged with this contrast's index so each factor gets its own column.
                AddColumn(tableAccessor, contrast.ContrastIndex, generalDataGroupName, "factor_ftest_pval_Attribute_" + attrIndex, "factor_pval", isExonLevel, false);
                AddColumn(tableAccessor, contrast.ContrastIndex, generalDataGroupName, "factor_ftest_pval_adj_Attribute_" + attrIndex, "factor_pval_adj", isExonLevel, false);
            }
        }

        /// <summary>
        /// For interaction contrasts, there are 2 sub contrasts with their own Fold change, pvalues; and there is 1 more pvalue.
        /// </summary>
        private void AddInteractionContrastColumns(ITableAccessor tableAccessor, Contrast contrast, bool isExonLevel, string prefix, string groupDataGroupName)
        {
            //For interaction the subcontrasts and the interaction pVal, they all have group fields.
            AddSubContrastGroupColumns(tableAccessor, contrast, groupDataGroupName, "group_expressed_", "group{0}_expressed", isExonLevel, false);
            AddSubContrastGroupColumns(tableAccessor, contrast, groupDataGroupName, "group_ave_", "group{0}_avg", isExonLevel, false);
            AddSubContrastGroupColumns(tableAccessor, contrast, groupDataGroupName, "group_sdev_", "group{0}_stdev", isExonLevel, false);
            if (isExonLevel)
            {
                AddSubContrastGroupColumns(tableAccessor, contrast, groupDataGroupName, "group_ave_norm_", "group{0}_norm_avg", isExonLevel, false);
            }

            // Sub-contrast data normally sits in a group named with the prefix plus the
            // sub-contrast ID. An internal sub-contrast that references another contrast reads
            // that contrast's group instead; a reference to index 0 reads the prefix plus the ID
            // of Contrasts[0].
            var contrastName1 = prefix + contrast.SubContrast1.ID;
            var contrastName2 = prefix + contrast.SubContrast2.ID;
            if (contrast.SubContrast1.InternalSubContrast && contrast.SubContrast1.ContrastIndexReference.HasValue)
            {
                contrastName1 = prefix + _contrastMatrix.Contrasts[contrast.SubContrast1.ContrastIndexReference.Value].ID;
            }
            if (contrast.SubContrast2.InternalSubContrast && contrast.SubContrast2.ContrastIndexReference.HasValue)
            {
                contrastName2 = prefix + _contrastMatrix.Contrasts[contrast.SubContrast2.ContrastIndexReference.Value].ID;
            }

            //Fold change
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName1, "fold_change", ColumnKeys_Analysis.SubContrast_FoldChange.G1Key, isExonLevel, false);//Group1
            // Both sub-contrasts read datasets of the same name from different groups. Distinct G1
            // and G2 keys keep the two columns apart in one table under the same contrast index.
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName2, "fold_change", ColumnKeys_Analysis.SubContrast_FoldChange.G2Key, isExonLevel, false);//Group2

            //PVal            
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName1, "contrast_pval", ColumnKeys_Analysis.SubContrast_PVal.G1Key, isExonLevel, false);//Group1
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName2, "contrast_pval", ColumnKeys_Analysis.SubContrast_PVal.G2Key, isExonLevel, false);//Group2

            //PVal Adj
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName1, "contrast_pval_adj", ColumnKeys_Analysis.SubContrast_PVal_Adj.G1Key, isExonLevel, false);//Group1
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName2, "contrast_pval_adj", ColumnKeys_Analysis.SubContrast_PVal_Adj.G2Key, isExonLevel, false);//Group2

            //Splicing index
            if (isExonLevel)
            {
                // Splicing index exists only for exon tables. Its keys already end in "_as", so
                // AddColumn leaves them unchanged.
                AddColumn(tableAccessor, contrast.ContrastIndex, contrastName1, "splice_index", ColumnKeys_Analysis.SubContrast_SplicingIndex.G1Key_AS, isExonLevel, false);//Group1
                AddColumn(tableAccessor, contrast.ContrastIndex, contrastName2, "splice_index", ColumnKeys_Analysis.SubContrast_SplicingIndex.G2Key_AS, isExonLevel, false);//Group2
            }
            
            // The interaction's own p-value comes from the group named after the interaction
            // contrast itself. Its adjusted p-value is read only at gene level; at exon level Read
            // fills contrast_pval_adj_as later with CalculateExonFDR.
            var contrastName = prefix + contrast.ID;
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastName, "contrast_pval", "contrast_pval", isExonLevel, false);
            if (!isExonLevel)
            {
                AddColumn(tableAccessor, contrast.ContrastIndex, contrastName, "contrast_pval_adj", "contrast_pval_adj", isExonLevel, false);
            }
            // Delta columns need the sub-contrast columns added above, so they come last; if
            // either input is missing, AddDeltaColumn adds nothing. Exon tables get a delta fold
            // change and a delta splicing index, gene tables only a delta fold change.
            if (isExonLevel)
            {
                AddDeltaColumn(tableAccessor, contrast, ColumnKeys_Analysis.SubContrast_FoldChange.G1Key_AS, ColumnKeys_Analysis.SubContrast_FoldChange.G2Key_AS, "fold_change_as", false);
                AddDeltaColumn(tableAccessor, contrast, ColumnKeys_Analysis.SubContrast_SplicingIndex.G1Key_AS, ColumnKeys_Analysis.SubContrast_SplicingIndex.G2Key_AS, "splice_index_as", false);
            }
            else
            {
                AddDeltaColumn(tableAccessor, contrast, ColumnKeys_Analysis.SubContrast_FoldChange.G1Key, ColumnKeys_Analysis.SubContrast_FoldChange.G2Key, "fold_change", false);
            }
            
        }

        /// <summary>
        /// Recomputes the exon-level adjusted p-value for one contrast from contrast_pval_as, after
        /// masking rows that should not count toward the correction. A row's p-value becomes NaN
        /// when its probeset index is negative, when the gene row it points to is not expressed in
        /// every group, or when the exon is expressed in no group. The masked array goes to
        /// FDR.CalculateFDR, and the result is saved as contrast_pval_adj_as for this contrast.
        /// </summary>
        private void CalculateExonFDR(ITableAccessor geneTableAccessor, ITableAccessor exonTableAccessor, Contrast contrast, bool throwOnNotFound)
        {
            var pValColumn = exonTableAccessor.TryGetColumn<float>(new ColumnIdentifier("contrast_pval_as", contrast.ContrastIndex));
            if (pValColumn == null)
            {
                if (throwOnNotFound)
                {
                    throw new Exception(string.Format("The column {0} cannot be found for FDR calculation.", "contrast_pval_as"));
                }
                return;
            }

            // Expressed flags are chosen by contrast index and key pattern. For an interaction
            // contrast this can be group1 to group4 on each table.
            var geneExpressedCols = new List<ITableColumn<bool>>();
            foreach (var col in geneTableAccessor.Columns)
            {
                if (col.ColumnID.ContrastIndex == contrast.ContrastIndex && ColumnKeys_Analysis.Group_IsExpressed.IsExpressedColumn_Gene(col.ColumnID.ColumnKey))
                {
                    geneExpressedCols.Add(geneTableAccessor.GetColumn<bool>(col.ColumnID));
                }
            }

            var exonExpressedCols = new List<ITableColumn<bool>>();
            foreach (var col in exonTableAccessor.Columns)
            {
                if (col.ColumnID.ContrastIndex == contrast.ContrastIndex && ColumnKeys_Analysis.Group_IsExpressed.IsExpressedColumn_Exon(col.ColumnID.ColumnKey))
                {
                    exonExpressedCols.Add(exonTableAccessor.GetColumn<bool>(col.ColumnID));
                }
            }

            // Missing expressed columns skip or throw according to throwOnNotFound. Differing
            // counts between gene and exon, checked next, always throw regardless of that flag.
            if (exonExpressedCols.Count == 0 || geneExpressedCols.Count == 0)
            {
                if (throwOnNotFound)
                {
                    throw new Exception(string.Format("Cannot find the {0} columns for FDR calculation.", "expressed"));
                }
                return;
            }

            if (geneExpressedCols.Count != exonExpressedCols.Count)
            {
                throw new Exception("The number of gene expressed cols don't match the number of exon expressed cols");
            }

            // Each exon row's probeset_index_as value is used as a row number in the gene table,
            // and -1 is the default for an empty cell.
            var probesetIndicesColumn = exonTableAccessor.GetColumn<int>(new ColumnIdentifier("probeset_index_as"));
            var pValues = new float[exonTableAccessor.RowCount];
            var prevIndex = new KeyValuePair<int, bool>(-1, false);
            for (var r = 0; r < exonTableAccessor.RowCount; r++)
            {
                // A missing p-value reads as NaN and stays NaN, so it skips the expression checks
                // below.
                pValues[r] = pValColumn.GetValue(r, float.NaN);
                
                var probesetIndex = probesetIndicesColumn.GetValue(r, -1);
                if(probesetIndex < 0)
                {
                    pValues[r] = float.NaN;
                    continue;
                }

                if (!float.IsNaN(pValues[r]))
                {
                    //Check if the gene is expressed in all groups
                    bool isGeneExpressed;
                    if (prevIndex.Key == probesetIndex)
                    {
                        isGeneExpressed = prevIndex.Value;
                    }
                    else
                    {
                        // Gene test: every gene expressed column must be true at the gene row, and
                        // an unset cell counts as false.
                        isGeneExpressed = true;
                        foreach (var geneExpCol in geneExpressedCols)
                        {
                            if (!geneExpCol.GetValue(probesetIndex, false))
                            {
                                isGeneExpressed = false;
                                break;
                            }
                        }
                    }

                    if (!isGeneExpressed)
                    {
                        pValues[r] = float.NaN;
                        continue;
                    }

                    //Check if the exon is expressed in at least one group
                    var isExonExpressed = false;
                    // Exon test: one true expressed flag for this row is enough. With gene flags
                    // all true, exon flags (false, true) keep the p-value, while (false, false)
                    // set it to NaN.
                    foreach (var exonExpCol in exonExpressedCols)
                    {
                        if (exonExpCol.GetValue(r, false))
                        {
                            isExonExpressed = true;
                            break;
                        }
                    }

                    if (!isExonExpressed)
                    {
                        pValues[r] = float.NaN;
                        continue;
                    }
                }
            }

            var fdrs = FDR.CalculateFDR(pValues);

            // The display name comes from the map ("FDR P-val") and the column is typed PValue.
            var newColumn = (ITableColumn<float>)exonTableAccessor.AddColumn(new ColumnIdentifier("contrast_pval_adj_as", contrast.ContrastIndex), GetColumnName("contrast_pval_adj_as"),
                TableColumnType.PValue, TableValueType.Float, false);
            newColumn.SetValues(fdrs);
            newColumn.Save();
        }

        //Calculate delta fold change for interaction contrast:
        //1) Turn each fold change into a ratio: values <= -1 become 1 / -FC, values between -1 and 1 become 1.
        //2) DFC = FC1 / FC2; a DFC below 1 is given as the negative inverse.
        private void AddDeltaColumn(ITableAccessor tableAccessor, Contrast interactionContrast, string colKey1, string colKey2, string resultColKey, bool throwOnNotFound)
        {
            // Both inputs are looked up under the interaction contrast's index. If either is
            // missing, the method returns or throws according to throwOnNotFound.
            var col1 = tableAccessor.TryGetColumn<float>(new ColumnIdentifier(colKey1, interactionContrast.ContrastIndex));
            var col2 = tableAccessor.TryGetColumn<float>(new ColumnIdentifier(colKey2, interactionContrast.ContrastIndex));
            if (col1 == null || col2 == null)
            {
                if (throwOnNotFound)
                {
                    throw new Exception(string.Format("The column {0} or {1} cannot be found.", colKey1, colKey2));
                }
                return;
            }

            var deltaColumn = new float[tableAccessor.RowCount];
            for (var r = 0; r < tableAccessor.RowCount; r++)
            {
                var fc1 = col1.GetValue(r, float.NaN);
                var fc2 = col2.GetValue(r, float.NaN);

                // NaN in either input gives NaN, so a row with partial data has no delta.
                if (float.IsNaN(fc1) || float.IsNaN(fc2))
                {
                    deltaColumn[r] = float.NaN;
                }
                else
                {
                    //Step 1)
                    fc1 = TransformFoldChange(fc1);
                    fc2 = TransformFoldChange(fc2);

                    //Step 2)
                    var deltaFoldChange = fc1 / fc2;
                    // Worked example: fc1 = 2 and fc2 = -4 become 2 and 0.25, so DFC = 8. With fc1
                    // = -2 and fc2 = 2 they become 0.5 and 2, and the ratio 0.25 is reported as
                    // -4. Equal fold changes give exactly 1.
                    if (deltaFoldChange < 1)
                    {
                        deltaFoldChange = -(1 / deltaFoldChange);
                    }

                    deltaColumn[r] = deltaFoldChange;
                }
            }

            // The column name is "Delta " plus the mapped name, for example "Delta Fold Change" or
            // "Delta Splicing Index".
            var newColumn = (ITableColumn<float>)tableAccessor.AddColumn(new ColumnIdentifier(resultColKey, interactionContrast.ContrastIndex), "Delta " + GetColumnName(resultColKey),
                TableColumnType.FoldChange, TableValueType.Float);
            newColumn.SetValues(deltaColumn);
            newColumn.Save();
        }

        /// <summary>
        /// Maps a signed fold change to a ratio: -4 becomes 0.25 and 3 stays 3. Any value strictly
        /// between -1 and 1, including 0, becomes 1, so the result is never zero and the division
        /// in AddDeltaColumn has a non-zero divisor.
        /// </summary>
        private float TransformFoldChange(float fc)
        {
            if (fc <= -1)
            {
                return 1/ -fc;
            }
            if (fc >= 1)
            {
                return fc;
            }
            return 1;
        }

        /// <summary>
        /// Adds the columns for a two-group contrast. Fold change and both p-values are required
        /// and throw when missing; splice index, event columns and all group columns are optional.
        /// Group columns are keyed group1 and group2, from positions 0 and 1 of GroupPairs.
        /// </summary>
        private void AddContrastColumns(ITableAccessor tableAccessor, Contrast contrast, bool isExonLevel, string contrastDataGroupName, string groupDataGroupName)
        {
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "fold_change", "fold_change", isExonLevel, true);//Does not have interaction effect
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "contrast_pval", "contrast_pval", isExonLevel, true);
            AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "contrast_pval_adj", "contrast_pval_adj", isExonLevel, true);
            if (isExonLevel)
            {
                AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "splice_index", "splice_index_as", isExonLevel, false);
                // Event columns are read under the same condition Read uses to load _eventNames,
                // which AddColumn needs to turn integer event types into names.
                if (_algorithmSettings.EventAlgorithmOption == EventAlgorithmOption.Both || _algorithmSettings.EventAlgorithmOption == EventAlgorithmOption.EventPointer)
                {
                    AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "event_type", "event_type_as", isExonLevel, false);
                    AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "event_pval", "event_pval_as", isExonLevel, false);
                    AddColumn(tableAccessor, contrast.ContrastIndex, contrastDataGroupName, "event_id", "event_id_as", isExonLevel, false);
                }
            }
            AddGroupColumn(tableAccessor, contrast, 0, groupDataGroupName, "group_expressed_", "group{0}_expressed", isExonLevel, false); //Group 1
            AddGroupColumn(tableAccessor, contrast, 1, groupDataGroupName, "group_expressed_", "group{0}_expressed", isExonLevel, false); //Group 2
            AddGroupColumn(tableAccessor, contrast, 0, groupDataGroupName, "group_ave_", "group{0}_avg", isExonLevel, false);
            AddGroupColumn(tableAccessor, contrast, 1, groupDataGroupName, "group_ave_", "group{0}_avg", isExonLevel, false);
            AddGroupColumn(tableAccessor, contrast, 0, groupDataGroupName, "group_sdev_", "group{0}_stdev", isExonLevel, false);
            AddGroupColumn(tableAccessor, contrast, 1, groupDataGroupName, "group_sdev_", "group{0}_stdev", isExonLevel, false);

            if (isExonLevel)
            {
                AddGroupColumn(tableAccessor, contrast, 0, groupDataGroupName, "group_ave_norm_", "group{0}_norm_avg", isExonLevel, false);
                AddGroupColumn(tableAccessor, contrast, 1, groupDataGroupName, "group_ave_norm_", "group{0}_norm_avg", isExonLevel, false);
            }
        }

        /// <summary>
        /// The dataset name is the prefix plus the digit string from GetGroupSuffix, and the key
        /// number is one more than the position. Position 1 with "group{0}_avg" gives key
        /// "group2_avg", read from a dataset such as "group_ave_0100".
        /// </summary>
        private void AddGroupColumn(ITableAccessor tableAccessor, Contrast contrast, int groupIndex, string dataGroupName, string dataSetPrefix, string colKeyFormat, bool isExonLevel, bool throwOnNotFound)
        {
            var suffix = GetGroupSuffix(contrast, groupIndex);
            var dataSetName = dataSetPrefix + suffix;
            var colKey = string.Format(colKeyFormat, groupIndex + 1);
            AddColumn(tableAccessor, contrast.ContrastIndex, dataGroupName, dataSetName, colKey, isExonLevel, throwOnNotFound);
        }

        /// <summary>
        /// Loads four columns from the two sub-contrasts, all tagged with the interaction
        /// contrast's index. Groups 0 and 1 of SubContrast1 become keys 1 and 2, and those of
        /// SubContrast2 become keys 3 and 4.
        /// </summary>
        private void AddSubContrastGroupColumns(ITableAccessor tableAccessor, Contrast contrast, string dataGroupName, string dataSetPrefix, string colKeyFormat, bool isExonLevel, bool throwOnNotFound)
        {
            for (var i = 0; i <= 1; i++)
            {
                var subContrast = i == 0 ? contrast.SubContrast1 : contrast.SubContrast2;
                var groupOffset = i == 0 ? 0 : 2;
                for (var j = 0; j <= 1; j++)
                {
                    var suffix = GetGroupSuffix(subContrast, j);
                    var dataSetName = dataSetPrefix + suffix;
                    var colKey = string.Format(colKeyFormat, groupOffset + j + 1);
                    AddColumn(tableAccessor, contrast.ContrastIndex, dataGroupName, dataSetName, colKey, isExonLevel, throwOnNotFound);
                }
            }
        }

        /// <summary>
        /// Encodes which combinations of the contrast matrix belong to one group as a digit string,
        /// one digit per combination. A digit gets the absolute contrast weight (or 1 when the
        /// contrast has no Values) when a component set of the group matches that combination; the
        /// others stay 0. If all non-zero digits are equal, they are reset to 1.
        /// </summary>
        private string GetGroupSuffix(Contrast contrast, int groupIndex)
        {
            var contrastGroupsForThisContrast = contrast.GroupPairs[groupIndex];

            //We need to turn the groupsThisContrast to "1000", "0010" strings
            var groupSuffix = new int[_contrastMatrix.Combinations.Count];
            for (var j = 0; j < _contrastMatrix.Combinations.Count; j++)
            {
                var combination = _contrastMatrix.Combinations[j];
                var weight = contrast.Values != null ? Math.Abs(contrast.Values[j]) : 1;
                var found = false;
                // A combination matches when its component array is the same object, or when each
                // Level in the group's component set equals the Level at the same index in the
                // combination's components.
                foreach (var groupsForASubSet in contrastGroupsForThisContrast)
                {
                    if (combination.Components == groupsForASubSet)
                    {
                        found = true;
                        break;
                    }

                    var sameGroupFound = true;
                    for (var k = 0; k < groupsForASubSet.Length; k++)
                    {
                        if (groupsForASubSet[k].Level != combination.Components[k].Level)
                        {
                            sameGroupFound = false;
                            break;
                        }
                    }
                    if (sameGroupFound)
                    {
                        found = true;
                        break;
                    }
                }
                
                if (found)
                {
                    groupSuffix[j] = weight;
                }
            }

            //Check if all values are equal, then set the value to 1
            var allValuesEqual = true;
            // Example with four combinations: weights [0, 2, 0, 2] are all equal, so the result is
            // "0101". Weights [2, 1, 0, 0] differ and stay "2100". Zeros are ignored in the
            // comparison.
            var prevNonZeroValue = 0;
            for (var i = 0; i < groupSuffix.Length; i++)
            {
                var current = groupSuffix[i];
                if (current > 0)
                {
                    if (prevNonZeroValue == 0)
                    {
                        prevNonZeroValue = current;
                    }
                    else if (prevNonZeroValue != current)
                    {
                        allValuesEqual = false;
                        break;
                    }
                }
            }
            if (allValuesEqual)
            {
                for (var i = 0; i < groupSuffix.Length; i++)
                {
                    if (groupSuffix[i] > 0)
                    {
                        groupSuffix[i] = 1;
                    }
                }
            }


            // Concatenates the digits with no separator, so [1, 0, 0, 0] gives "1000".
            return string.Join(string.Empty, groupSuffix);
        }

        /// <summary>
        /// Key for _addedColumnsMappings, joining the group and dataset names with "///".
        /// </summary>
        private string GetDatasetIdentifier(string dataGroupName, string dataSetName)
        {
            return dataGroupName + "///" + dataSetName;
        }

        /// <summary>
        /// Falls back to the key when the map has no entry, so an unmapped dataset still gets a
        /// visible name.
        /// </summary>
        private string GetColumnName(string colKey)
        {
            string name;
            if (_colKeyToNameMap.TryGetValue(colKey, out name))
            {
                return name;
            }

            return colKey;
        }

        /// <summary>
        /// Adds one column from an H5 dataset, and a missing dataset throws only when
        /// throwOnNotFound is true. At exon level the key gets "_as" before naming, so
        /// "fold_change" becomes "fold_change_as", named "Fold Change". A dataset already loaded by
        /// this reader is not read again: the new column copies the earlier column's type, value
        /// type and nullability, and passes the earlier identifier as its last argument. Otherwise
        /// the dataset's declared H5 type picks the conversion.
        /// </summary>
        private void AddColumn(ITableAccessor tableAccessor, int? contrastIndex, string dataGroupName, string dataSetName, string colKey, bool isExonLevel, bool throwOnNotFound)
        {
            if (!_h5Reader.HasDataSet(dataGroupName, dataSetName))
            {
                if (throwOnNotFound)
                {
                    throw WrapException(string.Format("The datagroup \"{0}\" and dataset \"{1}\" is not found.", dataGroupName, dataSetName));
                }
                return;
            }

            var datasetIdentifier = GetDatasetIdentifier(dataGroupName, dataSetName);
            if (isExonLevel && !colKey.EndsWith("_as", StringComparison.OrdinalIgnoreCase))
            {
                colKey += "_as";
            }
            var colID = new ColumnIdentifier(colKey, contrastIndex);
            var colName = GetColumnName(colKey);

            ColumnIdentifier addedColumnId;
            if (_addedColumnsMappings.TryGetValue(datasetIdentifier, out addedColumnId))
            {
                var addedColumnInfo = tableAccessor.GetColumnInfo(addedColumnId);
                tableAccessor.AddColumn(colID, colName, addedColumnInfo.ColumnType, addedColumnInfo.ValueType, addedColumnInfo.IsNullable, addedColumnId);
            }
            else
            {
                var datasetType = _h5Reader.GetDatasetType(dataGroupName, dataSetName);
                switch (datasetType.ToLower())
                {
                    case "string":
                        // event_type_as columns are indexed whether they are stored as strings or
                        // as integer codes.
                        var stringColumn = (ITableColumn<string>)tableAccessor.AddColumn(colID, colName, GetColumnType(colKey), TableValueType.String, false, indexed: "event_type_as" == colKey);
                        var stringData = _h5Reader.ReadDataset_String(dataGroupName, dataSetName);
                        stringColumn.SetValues(stringData);
                        stringColumn.Save();
                        break;
                    case "float":
                        var floatColumn = (ITableColumn<float>)tableAccessor.AddColumn(colID, colName, GetColumnType(colKey), TableValueType.Float, false);
                        var floatData = _h5Reader.ReadDataset_Float(dataGroupName, dataSetName);
                        floatColumn.SetValues(floatData);
                        floatColumn.Save();
                        break;
                    case "integer":
                        // Integer event types are codes into _eventNames, so a code of 2 stores
                        // _eventNames[2]. Codes of 0 or less leave the cell unset.
                        if ("event_type_as" == colKey)
                        {
                            var eventNameColumn = (ITableColumn<string>)tableAccessor.AddColumn(colID, colName, GetColumnType(colKey), TableValueType.String, false, indexed: true);
                            var eventIntData = _h5Reader.ReadDataset_Int(dataGroupName, dataSetName);
                            
                            for (var i = 0; i < eventIntData.Length; i++)
                            {
                                var eventIntValue = eventIntData[i];
                                if (eventIntValue > 0)
                                {
                                    eventNameColumn.SetValue(i, _eventNames[eventIntValue]);
                                }
                            }
                            eventNameColumn.Save();
                        }
                        else if (ColumnKeys_Analysis.Group_IsExpressed.IsExpressedColumn(colKey))
                        {
                            // Expressed flags: exactly 1 is true and any other value is false.
                            var boolColumn = (ITableColumn<bool>)tableAccessor.AddColumn(colID, colName, GetColumnType(colKey), TableValueType.Bool, false);
                            var intBoolData = _h5Reader.ReadDataset_Int(dataGroupName, dataSetName);
                            var boolData = new bool[intBoolData.Length];
                            for (var i = 0; i < intBoolData.Length; i++)
                            {
                                boolData[i] = intBoolData[i] == 1;
                            }
                            boolColumn.SetValues(boolData);
                            boolColumn.Save();
                        }
                        else
                        {
                            var intColumn = (ITableColumn<int>)tableAccessor.AddColumn(colID, colName, GetColumnType(colKey), TableValueType.Int, false);
                            var intData = _h5Reader.ReadDataset_Int(dataGroupName, dataSetName);
                            // Event IDs are shifted by one, so stored 0, 1, 2 appear as 1, 2, 3.
                            // The shift is applied to the array just read, before SetValues.
                            if ("event_id_as" == colKey)
                            {
                                //Convert event id from 0, 1, 2, ... to 1, 2, 3, .. (Not change index from 0; 0 is NA if no retained intron)
                                for (var i = 0; i < intData.Length; i++)
                                {
                                    intData[i]++;
                                }
                            }
                            intColumn.SetValues(intData);
                            intColumn.Save();
                        }
                        break;
                    default:
                        // Any other H5 type throws, naming the file through WrapException.
                        throw WrapException(String.Format("The type {0} for the dataSetName {1} is not supported.", datasetType, dataSetName));
                }
                
                // Recorded only after a successful load, so a failed load leaves no mapping. The
                // lookup above keeps the same identifier from being added twice.
                _addedColumnsMappings.Add(datasetIdentifier, colID);
            }
        }

        /// <summary>
        /// Chooses the column kind from the key. Fold change keys (including splice_index_as and
        /// sub-contrast fold changes) become FoldChange, keys accepted by Utils.IsPValue become
        /// PValue, and all others Normal. Fold change is tested first, so it wins if a key matches
        /// both.
        /// </summary>
        private TableColumnType GetColumnType(string columnKey)
        {
            if ("fold_change" == columnKey || "fold_change_as" == columnKey || "splice_index_as" == columnKey || ColumnKeys_Analysis.SubContrast_FoldChange.IsSubContrastFoldChangeColumn(columnKey))
            {
                return TableColumnType.FoldChange;
            }
            if (Utils.IsPValue(columnKey))
            {
                return TableColumnType.PValue;
            }
            return TableColumnType.Normal;
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw
        /// WrapException(...). The message starts with the result file's name only, not its full
        /// path.
        /// </summary>
        private Exception WrapException(string message)
        {
            return new Exception(string.Format("An error occurred while reading {0}: {1}", Path.GetFileName(_resultFilePath), message));
        }

        /// <summary>
        /// Releases the H5 file. A second call does nothing because the reader is set to null, and
        /// Read needs the reader, so it must run before Dispose.
        /// </summary>
        public void Dispose()
        {
            if (_h5Reader != null)
            {
                _h5Reader.Dispose();
                _h5Reader = null;
            }
        }
    }
}
