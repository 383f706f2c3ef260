/*
 * Immutable metadata for one table column: its identifier, display name, column and value types,
 * nullability, the GUID that names its data part, an optional alias target and whether string
 * values are stored indexed. ResultTableAccessor creates these in AddColumn, and TableManager
 * reads and writes them in table_info.xml.
 */
using System;

namespace TACLibrary.Table
{
    public class ColumnInfo
    {
        public ColumnIdentifier ColumnID { get; private set; }

        public string ColumnName { get; private set; }

        /// <summary>
        /// Derived on every read from ColumnID, so it always matches the identifier and throws if
        /// ColumnID is null.
        /// </summary>
        public int? ContrastIndex { get => ColumnID.ContrastIndex; }

        public TableColumnType ColumnType { get; private set; }

        public TableValueType ValueType { get; private set; }

        public bool IsNullable { get; private set; }

        public string GUID { get; private set; }

        /// <summary>
        /// When non-null, ResultTableAccessor.GetColumn returns an AliasColumn that reads and
        /// writes the column named here instead of this column's own data.
        /// </summary>
        public ColumnIdentifier AliasColumnID { get; private set; }

        public bool Indexed { get; private set; }

        public ColumnInfo(
            ColumnIdentifier colID,
            string columnName,
            TableColumnType columnType,
            TableValueType valueType,
            bool isNullable,
            string guid,
            ColumnIdentifier aliasColumnID,
            bool indexed)
        {
            ColumnID = colID;
            ColumnName = columnName;
            ColumnType = columnType;
            ValueType = valueType;
            IsNullable = isNullable;
            GUID = guid;
            AliasColumnID = aliasColumnID;
            Indexed = indexed;
        }
    }
}
