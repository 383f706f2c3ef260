/*
 * Reads a comma-separated annotation file and writes its values into string annotation columns of
 * a table. Rows are matched by probeset or transcript cluster ID. Header names pick which file
 * columns feed which AnnotationColumnInfo. The method also reserves table columns for Chromosome,
 * Start, Stop, Strand and Group, taken either from an "alignments" field or from separate columns.
 * Each data line is split into "///" entries and "//" subfields, and the distinct values are
 * joined into one cell. At the end the Start and Stop columns are rebuilt as long columns, and
 * every column is saved. A second method reads the same kind of file to map each gene symbol to
 * the probeset IDs that carry it.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using TACLibrary.Table;

namespace TACLibrary
{
    /// <summary>
    /// Info for an annotation loader to create a TAC table column.
    /// </summary>
    public class AnnotationColumnInfo
    {
        public readonly string ColumnName; // column name in annotation file

        public readonly string ColumnDisplayName; // column display name in TAC table
        public readonly int SubfieldIndex; // -1 meaning all subfields are included

        public readonly string ColumnKey; // column key in TAC table

        public readonly int FilterSubfieldIndex; // -1 meaning no filter
        public readonly string FilterText;

        internal int ColumnIndex { get; set; } // index ov column in annotation file

        internal int ColumnIndex2 { get; set; } // index of data column in the creator

        /// <summary>
        /// Position of this column in the array returned by CreateAnnotationColumns, because that
        /// array is indexed by ColumnIndex2.
        /// </summary>
        public int DataIndex => this.ColumnIndex2;

        /// <summary>
        /// ColumnIndex starts at -1, meaning the column has not been found; CreateAnnotationColumns
        /// sets it from the file header and drops infos that are still at -1. Both index properties
        /// are written on the caller's objects.
        /// </summary>
        public AnnotationColumnInfo(string columnName, string columnDisplayName, string columnKey, int subfieldIndex = -1, int filterSubfieldIndex = -1, string filterText = null)
        {
            this.ColumnName = columnName;
            this.ColumnDisplayName = columnDisplayName;
            this.ColumnKey = columnKey;
            this.SubfieldIndex = subfieldIndex;
            this.ColumnIndex = -1;

            this.FilterSubfieldIndex = filterSubfieldIndex;
            this.FilterText = filterText;
        }
    }

    public static class AnnotationColumnCreator
    {
        public static string[] ENTRIES_SEPARATOR = { "///" }; // separator between annotation entries
        public static string[] SUBFIELD_SEPARATOR = { "//" }; // separator within an annotation record

        /// <summary>
        /// Placeholder the file uses for a missing value; IsNonEmpty and the subfield step treat it
        /// as no value.
        /// </summary>
        private const string EMPTY_ANNOTATION = "---";

        /// <summary>
        /// Character for separating multiple annotations.
        /// </summary>
        public const char TAC_ANNOTATION_ENTRY_SEPARATOR = ';';

        /// <summary>
        /// Joins several distinct values that end up in one cell, giving "a; b".
        /// </summary>
        private static string ENTRY_SEPARATOR = TAC_ANNOTATION_ENTRY_SEPARATOR + " ";

        /// <summary>
        /// Fills or creates one string column for each matched annotation and for each reserved
        /// special column, then returns them in data-index order. Start and Stop columns are
        /// returned as long columns. Throws if the file has no probeset ID header. Cancellation is
        /// checked once per data line.
        /// </summary>
        public static ITableColumn[] CreateAnnotationColumns(
            ITableAccessor tableAccessor, string annotationFilePath, bool isTC,
            IEnumerable<AnnotationColumnInfo> annotations,
            bool includeAllEntries, bool includeSpecialDefaultColumns,
            CancellationToken cancellToken)
        {
            // An empty table returns no columns, and the file is never opened.
            if (tableAccessor.RowCount <= 0)
                return new ITableColumn[0];

            var probesetOrTCIDColumn = tableAccessor.GetColumn<string>(new ColumnIdentifier(isTC ? "TranscriptClusterID" : "PSRJunctionID", null), false); // !!!! assume PSR
            // The first row that has each ID goes into this map; later rows with the same ID go
            // into repeatedIDMapping and receive copies of that row's values after each file line
            // is applied.
            var probesetOrTCIDMapping = new Dictionary<string, int>(tableAccessor.RowCount);
            var repeatedIDMapping = new Dictionary<string, List<int>>();
            for (int i = 0; i < tableAccessor.RowCount; i++)
            {
                if (probesetOrTCIDColumn.TryGetValue(i, out string probesetOrTCID))
                {
                    if (probesetOrTCIDMapping.ContainsKey(probesetOrTCID))
                    {
                        if (!repeatedIDMapping.TryGetValue(probesetOrTCID, out List<int> rowIndices))
                        {
                            rowIndices = new List<int>();
                            repeatedIDMapping.Add(probesetOrTCID, rowIndices);
                        }
                        rowIndices.Add(i);
                    }
                    else 
                        probesetOrTCIDMapping.Add(probesetOrTCID, i);
                }
            }

            // Setting the map to null lets the per-line copy step skip the lookup when no ID
            // repeats.
            if (repeatedIDMapping.Count == 0)
                repeatedIDMapping = null;

            using (StreamReader reader = new StreamReader(new FileStream(annotationFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                var headers = Utils.ParseLine(Utils.SkipHeaders(reader, out _), ',');

                int probesetIDIndex = -1; // column index of probeset id in the annotation file, both genome and exon
                int seqnameIndex = -1; // column index of seqname in genome annotation file
                int startIndex = -1; // column index of start in genome annotation file
                int stopIndex = -1; // column index in stop in genome annotation file
                int strandIndex = -1; // column index of strand in genome annotation file
                int geneAssignmentIndex = -1; // column index of alignments, a special annotation column in genome, contains also Chromsome, Start and Stop
                int locusTypeIndex = -1; // column index of locus_type in exon annotation file, means the same as group in genome annotation

                // Header names are matched to annotation infos without regard to case; if two
                // headers share a name, the later index wins.
                for (int i = 0; i < headers.Count; ++i)
                {
                    foreach (var info in annotations)
                    {
                        if (info.ColumnName.Equals(headers[i], StringComparison.OrdinalIgnoreCase))
                        {
                            info.ColumnIndex = i;
                        }
                    }

                    // The special columns are found by their lowercase header names; "stop" and
                    // "end" both give the stop column.
                    switch (headers[i].ToLower())
                    {
                        case "probe set id":
                        case "probeset_id":
                            probesetIDIndex = i;
                            break;
                        case "seqname":
                            seqnameIndex = i;
                            break;
                        case "start":
                            startIndex = i;
                            break;
                        case "stop":
                        case "end":
                            stopIndex = i;
                            break;
                        case "strand":
                            strandIndex = i;
                            break;
                        case "alignments":
                            geneAssignmentIndex = i;
                            break;
                        case "locus type":
                            locusTypeIndex = i;
                            break;
                    }

                    if (headers[i].Equals("probe set id", StringComparison.OrdinalIgnoreCase) || headers[i].Equals("probeset_id", StringComparison.OrdinalIgnoreCase))
                        probesetIDIndex = i;
                }

                if (probesetIDIndex == -1)
                    throw new Exception("Cannot find the column \"probeset_id\"");

                // need to check columns that actually appear in the file
                annotations = RemoveDuplicates(annotations.Where(a => a.ColumnIndex >= 0));
                // group by column index
                var annotationGroups = annotations.GroupBy(a => a.ColumnIndex).ToArray();
                // Item1 is the file column index, Item2 tells whether any info in the group reads
                // a "//" subfield, and Item3 holds the infos that share that file column.
                var annotationGroupInfos = annotationGroups.Select(g => new Tuple<int, bool, AnnotationColumnInfo[]>(g.Key, g.Any(a => a.SubfieldIndex >= 0), g.ToArray())).ToArray();

                // Data indexes are assigned in group order; for example, groups {column 3: A, B}
                // and {column 5: C} give A=0, B=1, C=2, so numData becomes 3.
                int dataIndex = 0;
                foreach (var t in annotationGroupInfos)
                {
                    foreach (var g in t.Item3)
                    {
                        g.ColumnIndex2 = dataIndex++;
                    }
                }
                int numData = annotationGroupInfos.Select(t => t.Item3.Length).Sum();
                int chromIndex = -1;
                int startIndex2 = -1;
                int stopIndex2 = -1;
                int strandIndex2 = -1;
                int groupIndex = -1;

                // Special columns get the indexes after the annotation data. With an alignments
                // field all four are reserved, since all four are parsed from it. Without one,
                // only those whose source header exists are reserved. For example, with numData 3
                // and only seqname and start present, Chromosome gets 3, Start gets 4, and numData
                // becomes 5.
                if (includeSpecialDefaultColumns)
                {
                    // add info text columns first
                    if (geneAssignmentIndex == -1)
                    {
                        if (seqnameIndex != -1)
                            chromIndex = numData++;
                        if (startIndex != -1)
                            startIndex2 = numData++;
                        if (stopIndex != -1)
                            stopIndex2 = numData++;
                        if (strandIndex != -1)
                            strandIndex2 = numData++;
                    }
                    else
                    {
                        chromIndex = numData++;
                        startIndex2 = numData++;
                        stopIndex2 = numData++;
                        strandIndex2 = numData++;
                    }
                    if (locusTypeIndex != -1)
                        groupIndex = numData++;
                } else if (annotationGroupInfos.Length == 0) // None annotation selected and no default annotation, so no annotation to add
                    return new ITableColumn[0];

                // Infos are added in the same order their data indexes were assigned, so list
                // index i equals ColumnIndex2, which the loop below relies on.
                var annotationColumns = new List<AnnotationColumnInfo>(numData);
                foreach (var t in annotationGroupInfos)
                {
                    foreach (var col in t.Item3)
                        annotationColumns.Add(col);
                }

                if (chromIndex != -1)
                    annotationColumns.Add(new AnnotationColumnInfo("Chromosome", "Chromosome", "Chromosome", -1) { ColumnIndex2 = chromIndex });
                if (startIndex2 != -1)
                    annotationColumns.Add(new AnnotationColumnInfo("Start", "Start", "Start", -1) { ColumnIndex2 = startIndex2 });
                if (stopIndex2 != -1)
                    annotationColumns.Add(new AnnotationColumnInfo("Stop", "Stop", "Stop", -1) { ColumnIndex2 = stopIndex2 });
                if (strandIndex2 != -1)
                    annotationColumns.Add(new AnnotationColumnInfo("Strand", "Strand", "Strand", -1) { ColumnIndex2 = strandIndex2 });
                if (groupIndex != -1)
                    annotationColumns.Add(new AnnotationColumnInfo("Group", "Group", "Group", -1) { ColumnIndex2 = groupIndex });

                var tableColumns = new ITableColumn<string>[numData];

                // An existing string column is reused but cleared to null, so rows missing from
                // this file keep no older values; a column of another value type is removed and
                // recreated as a string column.
                for (int i = 0; i < numData; i++)
                {
                    var c = annotationColumns[i];
                    var columnID = new ColumnIdentifier(c.ColumnKey, null);
                    if (tableAccessor.HasColumn(columnID))
                    {
                        var col = tableAccessor.GetColumn(columnID, false);
                        if (col.ValueType == TableValueType.String)
                        {
                            var stringCol = (ITableColumn<string>)col;
                            for (int row = 0; row < tableAccessor.RowCount; row++)
                            {
                                stringCol.SetValue(row, null);
                            }

                            tableColumns[i] = stringCol;
                        }
                        else
                        {
                            tableAccessor.RemoveColumn(columnID);
                            tableColumns[i] = (ITableColumn<string>)tableAccessor.AddColumn(columnID, c.ColumnDisplayName, TableColumnType.Annotation, TableValueType.String, false);
                        }
                    }
                    else
                        tableColumns[i] = (ITableColumn<string>)tableAccessor.AddColumn(columnID, c.ColumnDisplayName, TableColumnType.Annotation, TableValueType.String, false);
                }

                while (!reader.EndOfStream)
                {
                    cancellToken.ThrowIfCancellationRequested();

                    var strings = Utils.ParseLine(reader.ReadLine(), ',');
                    // Lines whose field count differs from the header, and lines whose ID is not
                    // in the table, are skipped.
                    if (strings.Count == headers.Count)
                    {
                        string transcriptGroupID = strings[probesetIDIndex];
                        if (probesetOrTCIDMapping.TryGetValue(transcriptGroupID, out int rowIndex))
                        {
                            foreach (var t in annotationGroupInfos)
                            {
                                var group = strings[t.Item1];
                                if (IsNonEmpty(group))
                                {
                                    // A cell longer than 3000 characters that contains "WARNING"
                                    // is skipped for every info sharing that file column.
                                    if (group.Length > 3000 && group.Contains("WARNING"))
                                        continue;

                                    var entries = group.Split(ENTRIES_SEPARATOR, StringSplitOptions.RemoveEmptyEntries); // separated by ///, e.g. for annotation file

                                    bool hasSubfields = t.Item2;
                                    var colInfos = t.Item3;

                                    int nEntriesRead = 0;

                                    // One set per info removes duplicate values within the cell
                                    // before they are joined.
                                    var stringSets = new HashSet<string>[colInfos.Length];
                                    for (int i = 0; i < colInfos.Length; i++)
                                        stringSets[i] = new HashSet<string>();

                                    foreach (string entry in entries)
                                    {
                                        string trimmedEntry = entry.Trim();
                                        if (IsNonEmpty(trimmedEntry))
                                        {
                                            // An info with a subfield index takes that trimmed
                                            // subfield. It gets nothing if the entry has too few
                                            // subfields, if the value is "---", or if the filter
                                            // subfield differs from FilterText. The filter is
                                            // applied only when its index is within range. For
                                            // example, the entry "NM_1 // ABC // title" with
                                            // SubfieldIndex 1 gives "ABC". Infos with index -1
                                            // take the whole trimmed entry.
                                            if (hasSubfields)
                                            {
                                                // need further split by "//"
                                                var subfields = trimmedEntry.Split(SUBFIELD_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);

                                                for (int i = 0; i < colInfos.Length; i++)
                                                {
                                                    var c = colInfos[i];
                                                    if (c.SubfieldIndex >= 0)
                                                    {
                                                        if (c.SubfieldIndex < subfields.Length)
                                                        {
                                                            bool filterOK = true;
                                                            if (c.FilterSubfieldIndex >= 0 && c.FilterSubfieldIndex < subfields.Length)
                                                            {
                                                                filterOK = subfields[c.FilterSubfieldIndex].Trim().Equals(c.FilterText, StringComparison.OrdinalIgnoreCase);
                                                            }

                                                            var subfield = subfields[c.SubfieldIndex].Trim();
                                                            if (subfield != EMPTY_ANNOTATION && filterOK)
                                                            {
                                                                stringSets[i].Add(subfield);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        stringSets[i].Add(trimmedEntry);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                for (int i = 0; i < colInfos.Length; i++)
                                                {
                                                    stringSets[i].Add(trimmedEntry);
                                                }
                                            }

                                            nEntriesRead++;

                                            // nEntriesRead was just incremented, so this test is
                                            // true; when includeAllEntries is false, only the
                                            // first non-empty entry is read.
                                            if (!includeAllEntries && nEntriesRead > 0) // only one value is included
                                                break;
                                        }
                                    }

                                    for (int i = 0; i < stringSets.Length; i++)
                                    {
                                        var c = colInfos[i];
                                        var set = stringSets[i];

                                        // An empty set leaves the cell null from the earlier
                                        // clearing step.
                                        if (set.Count > 0)
                                        {
                                            if (set.Count == 1)
                                                tableColumns[c.ColumnIndex2].SetValue(rowIndex, set.First());
                                            else
                                                tableColumns[c.ColumnIndex2].SetValue(rowIndex, string.Join(ENTRY_SEPARATOR, set));
                                        }
                                    }
                                }
                            }

                            if (includeSpecialDefaultColumns)
                            {
                                if (geneAssignmentIndex != -1)
                                {
                                    string geneAssignment = strings[geneAssignmentIndex];
                                    if (IsNonEmpty(geneAssignment))
                                    {
                                        // will ignore other entries like gene symbol, gene title, etc.
                                        var geneSubfields = geneAssignment.Split(SUBFIELD_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                                        if (geneSubfields.Length > 0)
                                        {
                                            // The first subfield is parsed as chromosome,
                                            // start-stop and a strand in parentheses. For example,
                                            // "chr1:100-200 (+)" gives "chr1", "100", "200" and
                                            // "+". Chromosome and start/stop need both a colon and
                                            // a space, and the strand is read separately.
                                            string geneSubfield = geneSubfields[0]; // first subfield is chrom:start-stop
                                            int colonIndex = geneSubfield.LastIndexOf(':');
                                            int spaceIndex = geneSubfield.IndexOf(' ');
                                            int parenthIndex1 = geneSubfield.IndexOf('(');
                                            int parenthIndex2 = geneSubfield.IndexOf(')');

                                            if (colonIndex > -1 && spaceIndex > -1)
                                            {
                                                string chrom = geneSubfield.Substring(0, colonIndex);

                                                if (chromIndex != -1)
                                                    tableColumns[chromIndex].SetValue(rowIndex, chrom);

                                                if (startIndex2 != -1 && stopIndex2 != -1)
                                                {
                                                    // The text between the last colon and the first
                                                    // space must split into exactly two parts on '-', or
                                                    // neither start nor stop is set.
                                                    var startStop = geneSubfield.Substring(colonIndex + 1, spaceIndex - colonIndex - 1).Split('-');
                                                    if (startStop.Length == 2)
                                                    {
                                                        tableColumns[startIndex2].SetValue(rowIndex, startStop[0]);
                                                        tableColumns[stopIndex2].SetValue(rowIndex, startStop[1]);
                                                    }
                                                }
                                            }

                                            if (strandIndex2 != -1 && parenthIndex1 > -1 && parenthIndex2 > -1 && parenthIndex1 < parenthIndex2)
                                            {
                                                string strand = geneSubfield.Substring(parenthIndex1 + 1, parenthIndex2 - parenthIndex1 - 1);
                                                tableColumns[strandIndex2].SetValue(rowIndex, strand);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without an alignments field, the separate seqname, start,
                                    // stop and strand values are copied as they are when
                                    // non-empty.
                                    if (chromIndex != -1 && seqnameIndex != -1)
                                    {
                                        string s = strings[seqnameIndex];
                                        if (IsNonEmpty(s))
                                            tableColumns[chromIndex].SetValue(rowIndex, s);
                                    }

                                    if (startIndex2 != -1 && startIndex != -1)
                                    {
                                        string s = strings[startIndex];
                                        if (IsNonEmpty(s))
                                            tableColumns[startIndex2].SetValue(rowIndex, s);
                                    }

                                    if (stopIndex2 != -1 && stopIndex != -1)
                                    {
                                        string s = strings[stopIndex];
                                        if (IsNonEmpty(s))
                                            tableColumns[stopIndex2].SetValue(rowIndex, s);
                                    }

                                    if (strandIndex2 != -1 && strandIndex != -1)
                                    {
                                        string s = strings[strandIndex];
                                        if (IsNonEmpty(s))
                                            tableColumns[strandIndex2].SetValue(rowIndex, s);
                                    }
                                }

                                if (groupIndex != -1 && locusTypeIndex != -1)
                                {
                                    string s = strings[locusTypeIndex];
                                    if (IsNonEmpty(s))
                                        tableColumns[groupIndex].SetValue(rowIndex, s);
                                }
                            }

                            // Runs after all columns for this line are set, copying each value
                            // from the first row with this ID to its duplicate rows. For example,
                            // an ID at rows 2 and 7 has its row 2 values copied to row 7.
                            if (repeatedIDMapping != null &&repeatedIDMapping.TryGetValue(transcriptGroupID, out var repeatedRowIndices) )
                            {
                                for (int colIndex = 0; colIndex < numData; colIndex++)
                                {
                                    var column = tableColumns[colIndex];
                                    if (column.TryGetValue(rowIndex, out var value))
                                    {
                                        foreach (int repeatedRowIndex in repeatedRowIndices)
                                        {
                                            column.SetValue(repeatedRowIndex, value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Rows that got no locus type, including table rows absent from the file, are set
                // to "Other".
                if (groupIndex != -1) // replaced null value with "Other"
                {
                    var groupColumn = tableColumns[groupIndex];
                    for (int i = 0; i < tableAccessor.RowCount; i++)
                    {
                        if (!groupColumn.TryGetValue(i,out var value) || value == null)
                            groupColumn.SetValue(i, "Other");
                    }
                }

                var resultColumns = tableColumns.ToArray<ITableColumn>();
                // save and make sure long values are converted to numbers for faster filtering by "Start" and "Stop"
                for (int i = 0; i < resultColumns.Length; i++)
                {
                    var stringTableCol = (ITableColumn<string>)resultColumns[i];
                    // These four keys are rebuilt as long columns. Values that Utils.ParseLong_EN
                    // cannot turn into a long stay unset. The array slot is replaced, so callers
                    // cannot assume every returned column holds strings.
                    if (stringTableCol.ColumnID.ColumnKey == "Start" || stringTableCol.ColumnID.ColumnKey == "Stop" || stringTableCol.ColumnID.ColumnKey == "_EXON_Start" || stringTableCol.ColumnID.ColumnKey == "_EXON_Stop")
                    {
                        tableAccessor.RemoveColumn(stringTableCol.ColumnID);
                        var longCol = (ITableColumn<long>)tableAccessor.AddColumn(stringTableCol.ColumnID, stringTableCol.ColumnName, TableColumnType.Annotation, TableValueType.Long, true);
                        for (int row = 0; row < tableAccessor.RowCount; row++)
                        {
                            if (stringTableCol.TryGetValue(row, out string s))
                            {
                                if (Utils.ParseLong_EN(s) is long v)
                                    longCol.SetValue(row, v);
                            }
                        }

                        longCol.Save();
                        resultColumns[i] = longCol;
                    }
                    else
                    {
                        stringTableCol.Save();
                    }
                }

                return resultColumns;
            }
        }

        /// <summary>
        /// Returns false for null, "" and "---".
        /// </summary>
        static bool IsNonEmpty(string value)
        {
            if (string.IsNullOrEmpty(value) || value == EMPTY_ANNOTATION) // some code assumes the the column always has value, so need to convert empty string and "---" to null value
                return false;
            return true;
        }

        /// <summary>
        /// Keeps the first info for each display name, compared without regard to case, and
        /// preserves input order.
        /// </summary>
        static IEnumerable<AnnotationColumnInfo> RemoveDuplicates(IEnumerable<AnnotationColumnInfo> columns)
        {
            var result = new List<AnnotationColumnInfo>();
            foreach (var col in columns.ToArray())
            {
                if (!result.Any(c => c.ColumnDisplayName.Equals(col.ColumnDisplayName, StringComparison.OrdinalIgnoreCase)))
                    result.Add(col);
            }

            return result;
        }

        /// <summary>
        /// Gene symbols can appear in several probesets.
        /// </summary>
        public static Dictionary<string, List<string>> GetGeneSymbolsToIDMapping(string annotationFilePath, CancellationToken cancellationToken)
        {
            using (var reader = new StreamReader(new FileStream(annotationFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                var headers = Utils.ParseLine(Utils.SkipHeaders(reader, out _), ',');

                int probesetIDIndex = -1; // column index of probeset id in the annotation file, both genome and exon
                int geneAssignmentIndex = -1; // column index of alignments, a special annotation column in genome, contains also Chromsome, Start and Stop
                int geneSymbolIndex = -1;

                for (int i = 0; i < headers.Count; ++i)
                {
                    switch (headers[i].ToLower())
                    {
                        case "probe set id":
                        case "probeset_id":
                            probesetIDIndex = i;
                            break;
                        case "gene_assignment":
                            geneAssignmentIndex = i;
                            break;
                        case "gene_symbol":
                        case "gene symbol":
                            geneSymbolIndex = i;
                            break;
                    }

                    if (headers[i].Equals("probe set id", StringComparison.OrdinalIgnoreCase) || headers[i].Equals("probeset_id", StringComparison.OrdinalIgnoreCase))
                        probesetIDIndex = i;
                }

                if (probesetIDIndex == -1)
                    throw new Exception("Cannot find the column \"probeset_id\"");
                // Throws when neither a gene symbol column nor a gene_assignment column exists.
                if (geneAssignmentIndex == -1 && geneSymbolIndex == -1)
                    throw new Exception("No gene symbol column found in annotation file.");

                var geneSymbolsMap = new Dictionary<string, List<string>>();

                while (!reader.EndOfStream)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var strings = Utils.ParseLine(reader.ReadLine(), ',');
                    if (strings.Count == headers.Count)
                    {
                        string probesetID = strings[probesetIDIndex];
                        // Lines with an empty probeset ID are skipped.
                        if (!string.IsNullOrEmpty(probesetID))
                        {
                            string geneSymbol = null;
                            if (geneSymbolIndex != -1)
                                geneSymbol = strings[geneSymbolIndex].Trim();
                            else
                            {
                                var geneSubfields = strings[geneAssignmentIndex].Split(SUBFIELD_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
                                if (geneSubfields.Length >= 2)
                                    geneSymbol = geneSubfields[1].Trim();
                            }

                            if (IsNonEmpty(geneSymbol))
                            {
                                foreach (string sym in geneSymbol.Split(ENTRIES_SEPARATOR, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                                {
                                    if (IsNonEmpty(sym))
                                    {
                                        if (!geneSymbolsMap.TryGetValue(sym, out var probesets))
                                        {
                                            probesets = new List<string>();
                                            geneSymbolsMap[sym] = probesets;
                                        }
                                        probesets.Add(probesetID);
                                    }
                                }
                            }
                        }
                    }
                }

                return geneSymbolsMap;
            }
        }
    }
}
