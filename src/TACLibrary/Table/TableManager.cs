/*
 * Keeps the list of tables in a TACResult, read from the table_info.xml part when constructed, and
 * hands out one ResultTableAccessor per table name. Column changes go through the accessors, which
 * edit the shared TableInfo objects and set their Modified flags. Save rewrites table_info.xml
 * only when a table was added or removed or any TableInfo is modified. It then always asks every
 * accessor created so far to save its edited comment columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using TACLibrary.Analysis;

namespace TACLibrary.Table
{
    public class TableManager
    {
        /// <summary>
        /// Accessors are created lazily on first request and reused, so every caller shares one
        /// column cache per table.
        /// </summary>
        private Dictionary<string, ITableAccessor> _tables = new Dictionary<string, ITableAccessor>();

        public List<TableInfo> Tables { get; private set; }

        private readonly TACResult _tacResult;

        /// <summary>
        /// Covers changes to the table list itself; column changes are tracked by
        /// TableInfo.Modified.
        /// </summary>
        private bool _tableAddedOrRemoved = false;

        public TableManager(TACResult tacResult)
        {
            _tacResult = tacResult;
            Tables = new List<TableInfo>();
            Load();
        }

        /// <summary>
        /// Throws on a duplicate name. The new table has no columns and is written to
        /// table_info.xml only on Save.
        /// </summary>
        public ITableAccessor CreateNewTable(string tableName, string idColumnKey, int rowCount)
        {
            if (Tables.Any(t => t.TableName == tableName))
            {
                throw new Exception(string.Format("The table {0} already exists.", tableName));
            }
            var tableInfo = new TableInfo(tableName, idColumnKey, rowCount);
            Tables.Add(tableInfo);
            _tableAddedOrRemoved = true;

            return GetTableAccessor(tableInfo);
        }

        /// <summary>
        /// An unknown name is a no-op.
        /// </summary>
        public void RemoveTable(string tableName)
        {
            var tableInfo = Tables.FirstOrDefault(t => t.TableName == tableName);
            if (tableInfo != null)
            {
                var table = GetTableAccessor(tableInfo);
                // Remove all associated columns
                foreach (var col in table.Columns.ToList())
                {
                    // Goes through the accessor so each column's data part is deleted. The ToList
                    // copy is needed because RemoveColumn removes entries from the same Columns
                    // list during the loop.
                    table.RemoveColumn(col.ColumnID);
                }
                // Remove table
                _tables.Remove(tableInfo.TableName);
                Tables.Remove(tableInfo);
                _tableAddedOrRemoved = true;
            }
        }

        /// <summary>
        /// Keyed by table name, not by TableInfo instance.
        /// </summary>
        public ITableAccessor GetTableAccessor(TableInfo tableInfo)
        {
            ITableAccessor accessor;
            if (!_tables.TryGetValue(tableInfo.TableName, out accessor))
            {
                accessor = new ResultTableAccessor(tableInfo, _tacResult);
                _tables[tableInfo.TableName] = accessor;
            }
            return accessor;
        }

        public ITableAccessor GetTableAccessor(string tableName)
        {
            var tableInfo = Tables.FirstOrDefault(t => t.TableName == tableName);
            if (tableInfo == null)
            {
                // Unlike RemoveTable, a missing name throws here.
                throw new Exception(String.Format("The table {0} does not exists.", tableName));
            }
            return GetTableAccessor(tableInfo);
        }

        public void Save()
        {
            // The XML part is recreated in full, not patched. Numbers are written with
            // Utils.EnglishCulture so Load parses them with the same culture.
            if (_tableAddedOrRemoved || Tables.Any(t => t.Modified))
            {
                using (var ds = _tacResult.GetNewDestinationStream("table_info.xml", System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, CompressionOption.NotCompressed))
                using (var writer = new XmlTextWriter(ds, null))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Tables");
                    foreach (var tableInfo in Tables)
                    {
                        writer.WriteStartElement("Table");
                        writer.WriteAttributeString("TableName", tableInfo.TableName);
                        writer.WriteAttributeString("IDColumnKey", tableInfo.IDColumnKey);
                        writer.WriteAttributeString("RowCount", tableInfo.RowCount.ToString(Utils.EnglishCulture));

                        writer.WriteStartElement("Columns");
                        foreach (var colInfo in tableInfo.Columns)
                        {
                            writer.WriteStartElement("Column");
                            writer.WriteAttributeString("ColumnName", colInfo.ColumnName);
                            writer.WriteAttributeString("ColumnKey", colInfo.ColumnID.ColumnKey);
                            // A null contrast index is written as an empty attribute, which Load
                            // passes to Utils.ParseInt_EN.
                            writer.WriteAttributeString("ContrastIndex", colInfo.ContrastIndex == null ? string.Empty : colInfo.ContrastIndex.Value.ToString(Utils.EnglishCulture));
                            writer.WriteAttributeString("ColumnType", colInfo.ColumnType.ToString());
                            writer.WriteAttributeString("ValueType", colInfo.ValueType.ToString());
                            writer.WriteAttributeString("IsNullable", colInfo.IsNullable.ToString(Utils.EnglishCulture));
                            writer.WriteAttributeString("GUID", colInfo.GUID);
                            // Alias attributes are written only for alias columns. Load treats a
                            // missing or empty AliasColumnKey as no alias.
                            if (colInfo.AliasColumnID != null)
                            {
                                writer.WriteAttributeString("AliasColumnKey", colInfo.AliasColumnID.ColumnKey);
                                writer.WriteAttributeString("AliasContrastIndex", colInfo.AliasColumnID.ContrastIndex == null ? string.Empty : colInfo.AliasColumnID.ContrastIndex.Value.ToString(Utils.EnglishCulture));
                            }
                            writer.WriteAttributeString("Indexed", colInfo.Indexed.ToString());
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                // Flags are cleared only after the writer has finished without throwing.
                _tableAddedOrRemoved = false;
                foreach (var tableInfo in Tables)
                {
                    tableInfo.Modified = false;
                }
            }
            // Comments are saved even when no metadata changed, since comment edits do not set
            // TableInfo.Modified.
            foreach (var table in _tables.Values)
            {
                table.SaveComments();
            }
        }

        /// <summary>
        /// If table_info.xml is absent, the manager starts with no tables. Loaded tables start with
        /// Modified false, so an immediate Save writes nothing.
        /// </summary>
        private void Load()
        {
            if (_tacResult.PartExists("table_info.xml"))
            {
                using (var ds = _tacResult.GetStreamByName("table_info.xml", FileMode.Open, FileAccess.Read))
                {
                    var doc = new XPathDocument(ds);
                    var nav = doc.CreateNavigator();
                    foreach (XPathNavigator tableElement in nav.Select("Tables/Table"))
                    {
                        var tableInfo = new TableInfo(
                            tableElement.GetAttribute("TableName", string.Empty),
                            tableElement.GetAttribute("IDColumnKey", string.Empty),
                            int.Parse(tableElement.GetAttribute("RowCount", string.Empty), Utils.EnglishCulture));

                        foreach (XPathNavigator columnElement in tableElement.Select("Columns/Column"))
                        {
                            ColumnIdentifier aliasColumnKey = null;
                            var aliasColumnKeyStr = columnElement.GetAttribute("AliasColumnKey", string.Empty);
                            if (!string.IsNullOrEmpty(aliasColumnKeyStr))
                            {
                                aliasColumnKey = new ColumnIdentifier(aliasColumnKeyStr, Utils.ParseInt_EN(columnElement.GetAttribute("AliasContrastIndex", string.Empty)));
                            }
                            // A null result from Utils.ParseBool is treated as not indexed.
                            var indexed = Utils.ParseBool(columnElement.GetAttribute("Indexed", string.Empty));
                            // Enum names are parsed case-insensitively. IsNullable uses bool.Parse
                            // and throws if the attribute is missing or not a boolean.
                            tableInfo.Columns.Add(new ColumnInfo(
                                new ColumnIdentifier(columnElement.GetAttribute("ColumnKey", string.Empty), Utils.ParseInt_EN(columnElement.GetAttribute("ContrastIndex", string.Empty))),
                                columnElement.GetAttribute("ColumnName", string.Empty),
                                (TableColumnType)Enum.Parse(typeof(TableColumnType), columnElement.GetAttribute("ColumnType", string.Empty), true),
                                (TableValueType)Enum.Parse(typeof(TableValueType), columnElement.GetAttribute("ValueType", string.Empty), true),
                                bool.Parse(columnElement.GetAttribute("IsNullable", string.Empty)),
                                columnElement.GetAttribute("GUID", string.Empty),
                                aliasColumnKey,
                                indexed != null ? indexed.Value : false));
                        }
                        Tables.Add(tableInfo);
                    }
                }
            }
        }
    }
}
