/*
 * Defines table access: the kinds of column change events, the column and value types, a marker
 * for custom values, and the accessor contract for adding columns, looking them up and reporting
 * column changes.
 */
using System;
using System.Collections.Generic;
using TACLibrary.Table.Columns;
using TACLibrary.Table;

namespace TACLibrary.Table
{
    public enum TableAccessorColumnEvent
    {
        Added,
        Removed,
        Updated,
        Edited,
    };

    public enum TableColumnType
    {
        Normal,
        FoldChange,
        Annotation,
        Attribute,
        ChipSummary,
        PValue,
        Comment
    }

    public enum TableValueType
    {
        String,
        Float,
        Double,
        Bool,
        Int,
        Long,
        Custom,
    }

    /// <summary>
    /// A value of a TableValueType.Custom column.
    /// </summary>
    public interface ICustomColumnValue
    {
    }

    public partial interface ITableAccessor
    {
        string TableName { get; }
        string IDColumnKey { get; }
        int RowCount { get; }

        List<ColumnInfo> Columns { get; }

        /// <summary>
        /// The nullable optional arguments let a caller leave isNullable, indexed and aliasID
        /// unspecified, which is different from passing false.
        /// </summary>
        ITableColumn AddColumn(ColumnIdentifier colID, string colName, TableColumnType colType, TableValueType valType, bool? isNullable = null, ColumnIdentifier aliasID = null, bool? indexed = null);

        /// <summary>
        /// This overload gives inverse no default, so callers must state it, unlike the generic
        /// GetColumn&lt;T&gt;.
        /// </summary>
        ITableColumn GetColumn(ColumnIdentifier colID, bool inverse);

        /// <summary>
        /// throwOnNotFound defaults to false, so callers must handle a lookup that finds nothing.
        /// </summary>
        ColumnInfo GetColumnInfo(ColumnIdentifier colID, bool throwOnNotFound = false);

        ITableColumn<T> GetColumn<T>(ColumnIdentifier colID, bool inverse = false);

        ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse = false);

        void RaiseColumnsChangedEvent(List<TableAccessorColumnChangeEventArgs> changes);

        /// <summary>
        /// Handlers receive the accessor and a list of changes, so one notification can carry
        /// several column events.
        /// </summary>
        event Action<ITableAccessor, List<TableAccessorColumnChangeEventArgs>> ColumnsChanged;
        void SaveComments();
        Dictionary<string, int> GetMappings();
    }

    public partial interface ITableColumn<T> : ITableColumn
    {
        void RemoveValue(int rowIndex);
    }
}
