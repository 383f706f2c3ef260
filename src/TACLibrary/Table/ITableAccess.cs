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

    public interface ITableAccessor
    {
        string TableName { get; }
        string IDColumnKey { get; }
        int RowCount { get; }

        List<ColumnInfo> Columns { get; }

        bool HasColumn(ColumnIdentifier colID);

        void RemoveColumn(ColumnIdentifier colID);

        ITableColumn AddColumn(ColumnIdentifier colID, string colName, TableColumnType colType, TableValueType valType, bool? isNullable = null, ColumnIdentifier aliasID = null, bool? indexed = null);

        ITableColumn GetColumn(ColumnIdentifier colID, bool inverse);

        ColumnInfo GetColumnInfo(ColumnIdentifier colID, bool throwOnNotFound = false);

        ITableColumn<T> GetColumn<T>(ColumnIdentifier colID, bool inverse);

        ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse);

        void RaiseColumnsChangedEvent(List<TableAccessorColumnChangeEventArgs> changes);

        event Action<ITableAccessor, List<TableAccessorColumnChangeEventArgs>> ColumnsChanged;
        void SaveComments();
        Dictionary<string, int> GetMappings();
    }

    public interface ITableColumn
    {
        ColumnIdentifier ColumnID { get; }
        string ColumnName { get; }
        TableColumnType ColumnType { get; }
        TableValueType ValueType { get; }
        bool IsNullable { get; }

        string GUID { get; }

        void Load();

        void Save();
    }

    public interface ITableColumn<T> : ITableColumn
    {
        bool TryGetValue(int rowIndex, out T value);

        void SetValue(int rowIndex, T value);

        void RemoveValue(int rowIndex);

        void SetValues(T[] values);
    }
}
