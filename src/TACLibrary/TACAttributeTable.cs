/*
 * Keeps string attributes for a list of files. Rows hold one entry per file, and columns hold one
 * value per row position. A row keeps no values of its own: it reads and writes through the column
 * dictionary it shares with the table, at its RowIndex. The table is written to XML and read back,
 * with row order checked on load. A WPF converter turns column types into display names and into
 * the names used for Limma.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using System.Windows.Data;

namespace TACLibrary
{
    public class TACAttributeTable
    {

        public List<TACAttributeColumn> Columns { get; private set; }

        public Dictionary<string, TACAttributeColumn> ColumnDict { get; private set; }

        public TACAttributeRow[] Rows { get; private set; }

        public int RowCount { get; private set; }

        public int ColumnCount
        {
            get { return Columns.Count; }
        }

        /// <summary>
        /// Rows starts filled with nulls and is filled by Deserialize; each column built for this
        /// table needs rowCount values.
        /// </summary>
        public TACAttributeTable(int rowCount)
        {
            RowCount = rowCount;
            Columns = new List<TACAttributeColumn>();
            ColumnDict = new Dictionary<string, TACAttributeColumn>();
            Rows = new TACAttributeRow[rowCount];
        }

        /// <summary>
        /// Nothing happens when the column is not in the list. Rows that share ColumnDict then
        /// return an empty string for the removed name.
        /// </summary>
        public void Remove(TACAttributeColumn col)
        {
            if (!Columns.Contains(col))
                return;

            Columns.Remove(col);
            ColumnDict.Remove(col.ColumnName);

        }

        /// <summary>
        /// Every row has to be set, because each FilePath is read with no null check.
        /// </summary>
        public string[] GetFileList()
        {
            var fileList = new string[RowCount];
            for (int i = 0; i < RowCount; i++)
            {
                fileList[i] = Rows[i].FilePath;
            }

            return fileList;
        }

        #region Serialization

        /// <summary>
        /// Null values are written as empty strings, and Deserialize reads empty strings back as
        /// null. Counts are formatted with Utils.EnglishCulture so the XML reads the same under any
        /// culture. The stream is disposed at the end.
        /// </summary>
        public void Serialize(Stream stream)
        {
            using (stream)
            {
                MyXmlWriter xw = new MyXmlWriter();
                xw.WriteStartElement("AttributeTable");
                xw.WriteAttributeString("RowCount", RowCount.ToString(Utils.EnglishCulture));
                xw.WriteStartElement("Columns");

                foreach (var col in Columns)
                {
                    xw.WriteStartElement("Column");
                    xw.WriteAttributeString("ColumnName", col.ColumnName);
                    // The enum is written by its name, which Deserialize reads back with
                    // Enum.Parse.
                    xw.WriteAttributeString("ColumnType", col.ColumnType.ToString());

                    xw.WriteStartElement("Values");
                    foreach (string val in col.Values)
                    {
                        xw.WriteStartElement("Value");
                        xw.WriteAttributeString("s", val == null ? String.Empty : val);
                        xw.WriteEndElement();
                    }
                    xw.WriteEndElement();

                    xw.WriteEndElement();
                }

                xw.WriteEndElement();
                xw.WriteStartElement("Rows");

                foreach (var row in Rows)
                {
                    xw.WriteStartElement("Row");
                    xw.WriteAttributeString("FileName", row.FileName);
                    xw.WriteAttributeString("FilePath", row.FilePath);
                    
                    // RowIndex is stored so that Deserialize can check that rows come back in
                    // array order.
                    xw.WriteAttributeString("RowIndex", row.RowIndex.ToString(Utils.EnglishCulture));
                    
                    xw.WriteAttributeString("ArrayID", row.ArrayID);
                    
                    xw.WriteAttributeString("FileID", row.FileID);
                    
                    xw.WriteAttributeString("ArrFilePath", row.ArrFilePath);
                    
                    xw.WriteEndElement();
                }

                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.Finish();

                xw.SaveToStream(stream);
            }
        }

        /// <summary>
        /// The XML must have an AttributeTable root with a RowCount attribute; the column and row
        /// sections are read in that order.
        /// </summary>
        public static TACAttributeTable Deserialize(Stream stream)
        {
            using (stream)
            {
                XPathDocument xdoc = new XPathDocument(stream);

                var rootNav = xdoc.CreateNavigator().SelectSingleNode("AttributeTable");
                TACAttributeTable attTable = new TACAttributeTable(int.Parse(rootNav.GetAttribute("RowCount", String.Empty), Utils.EnglishCulture));

                foreach (XPathNavigator colNav in rootNav.Select("Columns/Column"))
                {
                    // Values is sized to RowCount, so more Value elements than RowCount throws
                    // IndexOutOfRangeException; fewer leaves the extra entries null.
                    TACAttributeColumn col = new TACAttributeColumn(colNav.GetAttribute("ColumnName", String.Empty),
                        (TACAttributeColumnType)Enum.Parse(typeof(TACAttributeColumnType), colNav.GetAttribute("ColumnType", String.Empty)),
                        attTable.RowCount);

                    int index = 0;
                    foreach (XPathNavigator valNav in colNav.Select("Values/Value"))
                    {
                        string s = valNav.GetAttribute("s", String.Empty);
                        col.Values[index] = String.IsNullOrEmpty(s) ? null : s;
                        index++;
                    }

                    // If two columns share a name, the dictionary keeps the later one while
                    // Columns keeps both.
                    attTable.ColumnDict[col.ColumnName] = col;
                    attTable.Columns.Add(col);
                }

                int i = 0;
                foreach (XPathNavigator rowNav in rootNav.Select("Rows/Row"))
                {
                    // Each row gets the table's own ColumnDict, so later column changes are seen
                    // through the row's indexer.
                    TACAttributeRow row = new TACAttributeRow(int.Parse(rowNav.GetAttribute("RowIndex", String.Empty), Utils.EnglishCulture),
                                                              rowNav.GetAttribute("FileName", String.Empty),
                                                              rowNav.GetAttribute("FilePath", String.Empty),
                                                              rowNav.GetAttribute("ArrayID", String.Empty),
                                                              rowNav.GetAttribute("FileID", String.Empty),
                                                              rowNav.GetAttribute("ArrFilePath", String.Empty),
                                                              attTable.ColumnDict);
                    // Rows must be numbered 0, 1, 2 and so on in document order. More rows than
                    // RowCount overflows the array, and fewer leaves the trailing entries null.
                    if (row.RowIndex != i)
                        throw new Exception("Bad row index in TACAttributeTable");
                    attTable.Rows[i] = row;
                    i++;
                }

                return attTable;
            }
        }

        #endregion
    }

    /// <summary>
    /// A view of one row position across every column in the shared dictionary.
    /// </summary>
    public class TACAttributeRow
    {
        private readonly Dictionary<string, TACAttributeColumn> _columns;

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public string ArrayID { get; set; }

        public string FileID { get; set; }

        public string ArrFilePath { get; set; }

        public int RowIndex { get; private set; }

        public TACAttributeRow(int rowIndex, string fileName, string filePath, string arrayID, string fileID, string arrFilePath, Dictionary<string, TACAttributeColumn> columns)
        {
            RowIndex = rowIndex;
            FileName = fileName;
            FilePath = filePath;
            _columns = columns;
            ArrayID = arrayID;
            FileID = fileID;
            ArrFilePath = arrFilePath;
        }

        /// <summary>
        /// Values read as null stay null in the result; names come from the shared dictionary.
        /// </summary>
        public Dictionary<string, string> GetAttributes()
        {
            var dict = new Dictionary<string, string>(_columns.Count);
            foreach (var col in _columns.Values)
                dict[col.ColumnName] = this[col];

            return dict;
        }

        public string this[TACAttributeColumn column]
        {
            get { return this[column.ColumnName]; }
            set { this[column.ColumnName] = value; }
        }

        /// <summary>
        /// Reading an unknown column gives an empty string, but writing one throws
        /// KeyNotFoundException. A write stores null as an empty string and drops that column's
        /// cached levels.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                TACAttributeColumn col;
                if (_columns.TryGetValue(columnName, out col))
                    return col.Values[RowIndex];
                else
                    return String.Empty;
            }
            set
            {
                if (value == null)
                    value = String.Empty;

                _columns[columnName].Values[RowIndex] = value;
                _columns[columnName].ClearLevels();
            }
        }
    }

    public class TACAttributeColumn
    {
        private List<string> _levels = null;

        public string ColumnName { get; private set; }

        public TACAttributeColumnType ColumnType { get; set; }

        public string[] Values { get; private set; }

        /// <summary>
        /// The distinct values are found and sorted once, then kept until ClearLevels is called.
        /// Null counts as an empty string; for example, {"b", null, "a", "b"} gives the three
        /// values "b", "" and "a" before sorting. Writing straight into Values does not reset the
        /// cache; only the row indexer's setter does.
        /// </summary>
        public List<string> Levels
        {
            get
            {
                if (_levels == null)
                {
                    HashSet<string> set = new HashSet<string>();
                    foreach (string val in Values)
                    {
                        string s = val;
                        if (s == null) s = String.Empty;
                        set.Add(s);
                    }

                    _levels = set.ToList();
                    _levels.Sort(new AlphaNumericComparer(-1, 1));
                }

                return _levels;
            }
        }

        public TACAttributeColumn(string columnName, TACAttributeColumnType colType, int rowCount)
        { 
            ColumnName = columnName;
            ColumnType = colType;
            Values = new string[rowCount];
        }

        /// <summary>
        /// Drops the levels read before, so that a changed value is seen by the next read.
        /// </summary>
        internal void ClearLevels()
        {
            _levels = null;
        }
    }


    /// <summary>
    /// A one-way converter from column type to display text.
    /// </summary>
    public class TACAttributeColumnTypeNameConverter : IValueConverter
    {
        public static string GetTACAttributeColumnName(TACAttributeColumnType colType)
        {
            switch (colType)
            {
                case TACAttributeColumnType.Factor:
                    return "Comparison";
                case TACAttributeColumnType.BatchEffect:
                    return "Batch Effect";
                case TACAttributeColumnType.NormalizationGroup:
                    return "Normalization Group";
                case TACAttributeColumnType.RepeatedMeasure:
                    return "Repeated Measure";
                case TACAttributeColumnType.NonqueryRandom:
                    return "Random Factor (Advanced)";
                case TACAttributeColumnType.RealCovariate:
                    return "Real Covariate (Advanced)";
                case TACAttributeColumnType.None:
                    return "None";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// BatchEffect and RepeatedMeasure both map to NonqueryFixed. NormalizationGroup and any
        /// other value fall through to "Other".
        /// </summary>
        public static string GetLimmaColumnName(TACAttributeColumnType colType)
        {
            switch (colType)
            {
                case TACAttributeColumnType.Factor:
                    return "QueryFixed";
                case TACAttributeColumnType.BatchEffect:
                    return "NonqueryFixed";
                case TACAttributeColumnType.RepeatedMeasure:
                    return "NonqueryFixed";
                case TACAttributeColumnType.NonqueryRandom:
                    return "NonqueryRandom";
                case TACAttributeColumnType.RealCovariate:
                    return "RealCovariate";
                case TACAttributeColumnType.None:
                    return "None";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// Values that are not a TACAttributeColumnType give null.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is TACAttributeColumnType)
                return GetTACAttributeColumnName((TACAttributeColumnType)value);
            return null;
        }

        /// <summary>
        /// Converting back is not supported and always gives null.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
