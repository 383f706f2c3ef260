/*
 * Mutable holder for one table's name, ID column key, fixed row count and column metadata list.
 * Its internal Modified flag is set by ResultTableAccessor when columns change and cleared by
 * TableManager.Save after rewriting table_info.xml.
 */
using System;
using System.Collections.Generic;

namespace TACLibrary.Table
{
    public class TableInfo
    {
        public string TableName { get; private set; }
        public int RowCount { get; private set; }
        public string IDColumnKey { get; private set; }
        public List<ColumnInfo> Columns { get; private set; }
        internal bool Modified { get; set; }

        internal TableInfo(string tableName, string idColumnKey, int rowCount)
        {
            // A null or empty name throws ArgumentNullException, which also stops loading a table
            // element whose TableName attribute is absent.
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException();
            }
            TableName = tableName;
            IDColumnKey = idColumnKey;
            RowCount = rowCount;
            Columns = new List<ColumnInfo>();
        }
    }
}
