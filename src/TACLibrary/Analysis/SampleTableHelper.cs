/*
 * Builds the per-sample table of an analysis result: one row per input file, holding its file
 * name, its attribute values and the chip-summary values read from that file's Calvin data header.
 * It also collects each file's box-plot percentiles and writes them to a binary stream.
 * WriteSampleTable drives the whole flow. GetPercentileInfo parses percentile parameters from a
 * header, and GetPercentilesTable merges them across files, using FilterSteps and GetStepNameOrder
 * to choose and order the steps. OrderColumnsByPlot and SortErccColumns then rearrange the
 * finished column list. The file's position in attributeTable.Rows is the shared key: file i fills
 * row i of every column and entry i of the percentile arrays.
 */
using Affymetrix.Data.Calvin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;

namespace TACLibrary.Analysis
{
    public static class SampleTableHelper
    {
        /// <summary>
        /// When percentiles is non-null it is read by file index, so it needs an entry for every
        /// row; when it is null, the CHP percentiles are read from each file through
        /// BoxPlotDataReader.
        /// </summary>
        public static void WriteSampleTable(TACResult tacResult, TACAttributeTable attributeTable, PercentilesInfo[] percentiles)
        {
            // The table is created with one row per sample, and every column below writes its
            // values by row index.
            var sampleTable = tacResult.TableManager.CreateNewTable("sample_table", "Sample_FileName", attributeTable.RowCount);

            // Write Filename output.
            var filenameColumn = (Table.ITableColumn<string>)sampleTable.AddColumn(new Table.ColumnIdentifier("Sample_FileName"),
                "File Name", Table.TableColumnType.Normal, Table.TableValueType.String);

            for (int iRow = 0; iRow < attributeTable.Rows.Length; iRow++)
            {
                var attrRow = attributeTable.Rows[iRow];
                filenameColumn.SetValue(iRow, attrRow.FileName);
            }
            // Each column is saved once all of its values are set.
            filenameColumn.Save();

            // Attributes.
            foreach (var attr in attributeTable.Columns)
            {
                string attrName = attr.ColumnName;
                // Attribute columns are keyed with an "ATTR_" prefix, but their display name is
                // the bare attribute column name.
                var attrColumn = (Table.ITableColumn<string>)sampleTable.AddColumn(new Table.ColumnIdentifier("ATTR_" + attr.ColumnName),
                    attrName, Table.TableColumnType.Attribute, Table.TableValueType.String);
                attrColumn.SetValues(attr.Values);
                attrColumn.Save();
            }

            // Load percentiles from CEL files.
            var chipSummaryColumns = new Dictionary<string, Table.ITableColumn>();
            // Holds one dictionary per file, keyed by step name, which GetPercentilesTable merges
            // after the loop.
            var percentilesPerFile = new Dictionary<string, PercentilesInfo>[attributeTable.RowCount];
            for (int iFile = 0; iFile < attributeTable.RowCount; iFile++)
            {
                Dictionary<string, PercentilesInfo> allPercentilesForCurrentFile;
                // The header is parsed while the stream is open, and both the chip summaries and
                // the header percentiles come from it.
                using (var chpStream = File.OpenRead(attributeTable.Rows[iFile].FilePath))
                {
                    CalvinData calvinData;
                    CalvinProcessor.OpenCalvinData(chpStream, out calvinData);

                    foreach (var param in calvinData.DataHeader.Parameters)
                    {
                        var calvinParam = (Parameter)param;

                        string paramName = calvinParam.Name;
                        // Only parameters whose names start with "affymetrix-chipsummary-"
                        // (case-insensitive) become columns; the rest of the name after that
                        // prefix serves as the column key.
                        if (!string.IsNullOrEmpty(paramName) && Utils.TrimStart("affymetrix-chipsummary-", ref paramName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(paramName)) // Make sure we did remove the current from there.
                            {
                                // This is a chip summary.
                                Table.ITableColumn newChipSummaryColumn;
                                // A column is created the first time any file has its key, so
                                // files that lack a parameter leave that row unset.
                                if (!chipSummaryColumns.TryGetValue(paramName, out newChipSummaryColumn))
                                {
                                    Table.TableValueType type;
                                    // The column type comes from the first file that has the
                                    // parameter: 16- and 32-bit integers become Int, Float becomes
                                    // Float, and every other Calvin type is stored as a string.
                                    switch (calvinParam.Type)
                                    {
                                        case CalvinType.Int16:
                                        case CalvinType.UInt16:
                                        case CalvinType.Int32:
                                        case CalvinType.UInt32:
                                            type = Table.TableValueType.Int;
                                            break;
                                        case CalvinType.Float:
                                            type = Table.TableValueType.Float;
                                            break;
                                        default:
                                            type = Table.TableValueType.String;
                                            break;
                                    }

                                    // Builds the display name, e.g. key
                                    // "control->affx->ercc->step-ERCCmix1_CT" loses
                                    // "control->affx->" to become "ercc->step-ERCCmix1_CT", then
                                    // loses "ercc->step-" because it contains
                                    // "ercc->step-ERCCmix", giving "ERCCmix1 CT" once underscores
                                    // become spaces.
                                    string display = paramName;
                                    Utils.TrimStart("control->affx->", ref display, StringComparison.OrdinalIgnoreCase);
                                    if (display.IndexOf("ercc->step-ERCCmix", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        Utils.TrimStart("ercc->step-", ref display, StringComparison.OrdinalIgnoreCase);
                                    }

                                    display = display.Replace('_', ' ');
                                    newChipSummaryColumn = sampleTable.AddColumn(new Table.ColumnIdentifier(paramName), display, Table.TableColumnType.ChipSummary,
                                        type, type == Table.TableValueType.Int);
                                    chipSummaryColumns[paramName] = newChipSummaryColumn;
                                }

                                // The switch uses the column's type, fixed by the first file, not
                                // this parameter's type, so a later file whose value has another
                                // type is converted or skipped here.
                                switch (newChipSummaryColumn.ValueType)
                                {
                                    case Table.TableValueType.Int:
                                        var intValue = calvinParam.ValueObject;
                                        // Only values that fit in Int32 are stored; a UInt32 such
                                        // as 3000000000, or a non-integer value, leaves this row
                                        // unset.
                                        if (intValue is Int32 || intValue is Int16 || intValue is UInt16 || (intValue is UInt32 && (UInt32)intValue <= Int32.MaxValue))
                                        {
                                            ((Table.ITableColumn<Int32>)newChipSummaryColumn).SetValue(iFile, Convert.ToInt32(intValue));
                                        }
                                        break;
                                    case Table.TableValueType.Float:
                                        // A value that is not a float is stored as NaN rather than
                                        // left unset.
                                        var floatValue = (calvinParam.ValueObject != null && calvinParam.ValueObject is float) ? (float)calvinParam.ValueObject : float.NaN;
                                        ((Table.ITableColumn<float>)newChipSummaryColumn).SetValue(iFile, floatValue);
                                        break;
                                    case Table.TableValueType.String:
                                        ((Table.ITableColumn<string>)newChipSummaryColumn).SetValue(iFile, calvinParam.ValueString);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }

                    allPercentilesForCurrentFile = GetPercentileInfo(calvinData.DataHeader);
                }

                // The "CHP" step is added after the header steps and replaces any header entry
                // with that name.
                if (percentiles != null)
                {
                    allPercentilesForCurrentFile["CHP"] = percentiles[iFile];
                }
                else
                {
                    allPercentilesForCurrentFile["CHP"] = BoxPlotDataReader.GetPercentiles(attributeTable.Rows[iFile].FilePath);
                }

                percentilesPerFile[iFile] = allPercentilesForCurrentFile;
            }

            // Saving waits until every file is processed, because each chip-summary column
            // collects values across all files.
            foreach (var chipSumCol in chipSummaryColumns.Values)
            {
                chipSumCol.Save();
            }

            // GetPercentilesTable returns null only when there are no files, and then no
            // percentile stream is written.
            var percentilesTable = GetPercentilesTable(percentilesPerFile);
            if (percentilesTable != null)
            {
                PercentilesInfoTable.Serialize(tacResult.GetNewDestinationStream("sample_data_percentiles.bin", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed),
                    percentilesTable);
            }

            // order columns based on plot settings
            foreach (var plot in tacResult.ConfigVersion.Plots)
            {
                // Plots are applied in order, so a later plot can move columns that an earlier
                // plot grouped.
                OrderColumnsByPlot(plot, sampleTable);
            }

            // Put ercc columns last and sort by numeric value, to make sure ercc 9 is before 11.
            var erccColumns1 = new List<Table.ColumnInfo>();
            var erccColumns2 = new List<Table.ColumnInfo>();
            foreach (var col in sampleTable.Columns)
            {
                // A key containing "ERCCmix1" goes to the first group even if it also contains
                // "ERCCmix2".
                if (col.ColumnID.ColumnKey.IndexOf("ERCCmix1") >= 0)
                {
                    erccColumns1.Add(col);
                }
                else if (col.ColumnID.ColumnKey.IndexOf("ERCCmix2") >= 0)
                {
                    erccColumns2.Add(col);
                }
            }
            if (erccColumns1.Count > 0 || erccColumns2.Count > 0)
            {
                // We need to sort them again. The idea is to get this:
                // ERCCmix1CT->step-0, ERCCmix1CT->step-1, ..., ERCCmix1CT->step-9, ERCCmix1CT->step-10, ERCCmix1CT->step-11.
                erccColumns1 = SortErccColumns(erccColumns1);
                erccColumns2 = SortErccColumns(erccColumns2);

                // Remove all columns.
                foreach (var col in erccColumns1)
                {
                    // Removing each group and appending it again moves all ERCC columns to the
                    // end: mix 1 first, then mix 2, each in numeric step order.
                    sampleTable.Columns.Remove(col);
                }
                foreach (var col in erccColumns2)
                {
                    sampleTable.Columns.Remove(col);
                }

                // Add them back sorted by number.
                foreach (var col in erccColumns1)
                {
                    sampleTable.Columns.Add(col);
                }
                foreach (var col in erccColumns2)
                {
                    sampleTable.Columns.Add(col);
                }
            }
        }

        /// <summary>
        /// Sorts by the integer after the last "step" in the column key: "ERCCmix1CT-&gt;step-10"
        /// splits into "ERCCmix1CT-&gt;" and "-10", and after the dash is trimmed this gives 10, so
        /// step 9 sorts before 10. Keys without "step" or without a parsable number get -1 and sort
        /// first, and OrderBy keeps ties in input order.
        /// </summary>
        private static List<Table.ColumnInfo> SortErccColumns(List<Table.ColumnInfo> erccs)
        {
            if (erccs.Count < 2) // Nothing to sort.
            {
                return erccs;
            }
            const string LabelSeparator = "step";

            var erccsWithIntegerNames = new List<Tuple<int, Table.ColumnInfo>>(erccs.Count);
            foreach (var col in erccs)
            {
                string[] nameParts = col.ColumnID.ColumnKey.Split(new[] { LabelSeparator }, StringSplitOptions.RemoveEmptyEntries);

                int? intValue = null;
                if (nameParts.Length >= 2)
                {
                    intValue = Utils.ParseInt_EN(nameParts[nameParts.Length - 1].TrimStart('-'));
                }
                erccsWithIntegerNames.Add(new Tuple<int, Table.ColumnInfo>(intValue.HasValue ? intValue.Value : -1, col));
            }

            return erccsWithIntegerNames.OrderBy(c => c.Item1).Select(c => c.Item2).ToList();
        }

        /// <summary>
        /// plot.Data is a ';'-separated list of column keys matched exactly. The matching columns
        /// are moved into a contiguous block in that order, starting at the smallest index any of
        /// them had. For example, [A,B,C,D] with "D;B" gives minimum index 1, [A,C] after removal,
        /// then [A,D,B,C]. Inserting at that index stays valid because removals only shift columns
        /// after it.
        /// </summary>
        private static void OrderColumnsByPlot(Config.TACPlot plot, Table.ITableAccessor tableAccessor)
        {
            var colNames = plot.Data.Split(';');
            if (colNames.Length < 2)
            {
                return; // No need to order if there is a single name.
            }

            // Save a list keeping initial indices of columns in the accessor.
            var indexedCols = new List<Tuple<int, Table.ColumnInfo>>(tableAccessor.Columns.Count);
            for (int i = 0; i < tableAccessor.Columns.Count; i++)
            {
                indexedCols.Add(new Tuple<int, Table.ColumnInfo>(i, tableAccessor.Columns[i]));
            }

            // Build an indexed list of the columns to order by the plot.
            var targetIndexedCols = new List<Tuple<int, Table.ColumnInfo>>(colNames.Length);
            foreach (var colName in colNames)
            {
                // Names with no matching column are dropped, so only columns that exist take part
                // in the move.
                var indexedCol = indexedCols.FirstOrDefault(c => c.Item2.ColumnID.ColumnKey == colName);
                if (indexedCol != null)
                {
                    targetIndexedCols.Add(indexedCol);
                }
            }

            if (targetIndexedCols.Count < 2)
            {
                return; // No need to do anything if we only have 0-1 columns to order.
            }

            // Get the min index from the original positions of the columns to order.
            int insertIndex = targetIndexedCols.Min(p => p.Item1);

            // First remove all columns that need to be moved.
            foreach (var targetIndexedCol in targetIndexedCols)
            {
                tableAccessor.Columns.Remove(targetIndexedCol.Item2);
            }

            // Then insert them back in the right order at the right position.
            foreach (var targetIndexedCol in targetIndexedCols)
            {
                tableAccessor.Columns.Insert(insertIndex++, targetIndexedCol.Item2);
            }
        }

        /// <summary>
        /// Takes the union of step names across all files, ordered by GetStepNameOrder and narrowed
        /// by FilterSteps. Each file gets an array aligned with StepNames that holds null where the
        /// file lacks a step. For example, steps {CHP, SST, CEL} order to CEL, SST, CHP and then
        /// filter to CEL, CHP.
        /// </summary>
        public static PercentilesInfoTable GetPercentilesTable(Dictionary<string, PercentilesInfo>[] allPercentiles)
        {
            if (allPercentiles == null || allPercentiles.Length == 0)
            {
                return null;
            }

            var allStepNames = new HashSet<string>();
            foreach (var perFile in allPercentiles)
            {
                foreach (string stepName in perFile.Keys)
                {
                    allStepNames.Add(stepName);
                }
            }

            var percentilesTable = new PercentilesInfoTable();
            percentilesTable.StepNames = FilterSteps(allStepNames.OrderBy(s => GetStepNameOrder(s)).ToArray());

            for (int iFile = 0; iFile < allPercentiles.Length; iFile++)
            {
                var perFile = allPercentiles[iFile];
                var perStep = new PercentilesInfo[percentilesTable.StepNames.Length];

                for (int iStep = 0; iStep < perStep.Length; iStep++)
                {
                    PercentilesInfo perStepInfo;
                    if (perFile.TryGetValue(percentilesTable.StepNames[iStep], out perStepInfo) && perStepInfo != null)
                    {
                        // This sets Index on the PercentilesInfo object taken from the caller's
                        // dictionary, so the object itself is changed.
                        perStepInfo.Index = iStep; // Save index within SampleStepPercentiles inside the PercentilesInfo.
                        perStep[iStep] = perStepInfo;
                    }
                }

                percentilesTable.Samples.Add(perStep);
            }

            return percentilesTable;
        }

        /// <summary>
        /// Reads parameters named "probe-boxplotstats-0-&lt;step&gt;-&lt;stat&gt;" with float
        /// values into one PercentilesInfo per step. For example,
        /// "probe-boxplotstats-0-Init-median" sets Percentile_50 of step "CEL". The rest of the
        /// name must split on '-' into exactly two non-empty parts, so step names that contain a
        /// dash are ignored.
        /// </summary>
        public static Dictionary<string, PercentilesInfo> GetPercentileInfo(DataHeader dataHeader)
        {
            var percentilesPerStep = new Dictionary<string, PercentilesInfo>();
            foreach (var param in dataHeader.Parameters)
            {
                var calvinParam = (Parameter)param;

                string paramName = calvinParam.Name;
                if (!string.IsNullOrEmpty(paramName))
                {
                    if (Utils.TrimStart("probe-boxplotstats-0-", ref paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(paramName)) // Make sure we did remove the current from there.
                        {
                            var paramParts = paramName.Split('-');
                            if (paramParts.Length == 2)
                            {
                                string stepName = paramParts[0];
                                string percentileInfoName = paramParts[1];

                                if (!string.IsNullOrEmpty(stepName) && !string.IsNullOrEmpty(percentileInfoName))
                                {
                                    if (calvinParam.ValueObject != null && calvinParam.ValueObject is float)
                                    {
                                        // The header's "Init" step is stored under "CEL", which is
                                        // the name GetStepNameOrder and FilterSteps look for.
                                        if ("Init".Equals(stepName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            stepName = "CEL";
                                        }

                                        float perfValue = (float)calvinParam.ValueObject;
                                        // NaN values are skipped. Negative values are raised to 0
                                        // before the conversion to log scale.
                                        if (!float.IsNaN(perfValue))
                                        {
                                            if (perfValue < 0)
                                            {
                                                perfValue = 0;
                                            }
                                            perfValue = Utils.LinearToLog(perfValue); // Make it log.

                                            PercentilesInfo perfInfo;
                                            // The step entry is created before the stat name is
                                            // checked, so a step that has only unrecognized stat
                                            // names still gets an entry with no fields set.
                                            if (!percentilesPerStep.TryGetValue(stepName, out perfInfo))
                                            {
                                                perfInfo = new PercentilesInfo();
                                                percentilesPerStep[stepName] = perfInfo;
                                            }

                                            if ("median".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_50 = perfValue;
                                            }
                                            else if ("max".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Max = perfValue;
                                            }
                                            else if ("min".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Min = perfValue;
                                            }
                                            else if ("75pct".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_75 = perfValue;
                                            }
                                            else if ("25pct".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_25 = perfValue;
                                            }
                                            else if ("99pct".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_99 = perfValue;
                                            }
                                            else if ("01pct".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_1 = perfValue;
                                            }
                                            else if ("90pct".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_90 = perfValue;
                                            }
                                            else if ("10pct".Equals(percentileInfoName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                perfInfo.Percentile_10 = perfValue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return percentilesPerStep;
        }

        /// <summary>
        /// Gets only the steps used by the plot web service from the given list.
        /// </summary>
        /// <param name="stepNames">The list of step names to get the filtered data from.</param>
        /// <returns>The filtered list of step names.</returns>
        private static string[] FilterSteps(string[] stepNames)
        {
            // Keeps the input order. If neither CEL nor CHP is present, the whole list is returned
            // unchanged.
            var filteredStepNames = stepNames.Where(s => "CEL".Equals(s, StringComparison.OrdinalIgnoreCase) || "CHP".Equals(s, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (filteredStepNames.Length > 0)
            {
                return filteredStepNames;
            }
            return stepNames;
        }

        /// <summary>
        /// Ranks the known steps case-insensitively from 0 for CEL to 4 for CHP. Any other name
        /// gets 5 and sorts after CHP.
        /// </summary>
        private static int GetStepNameOrder(string stepName)
        {
            if ("CEL".Equals(stepName, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if ("GCCN".Equals(stepName, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            if ("SST".Equals(stepName, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            if ("RmaBg".Equals(stepName, StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
            if ("CHP".Equals(stepName, StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }
            return 5;
        }
    }

}
