using System;

namespace TACLibrary.Table
{
    /// <summary>
    /// Interface of column of a table accessor.
    /// </summary>
    public partial interface ITableColumn
    {
        /// <summary>
        /// Column identifier.
        /// <para>To differ the same column in different contrasts (specially for volcano plot etc.), columnKey is combined with contrast index.</para>
        /// </summary>
        ColumnIdentifier ColumnID { get; }
        /// <summary>
        /// Column name.
        /// </summary>
        string ColumnName { get; }
        /// <summary>
        /// Column type.
        /// </summary>
        TableColumnType ColumnType { get; }
        /// <summary>
        /// Unique ID.
        /// </summary>
        string GUID { get; }
        /// <summary>
        /// Specified that if the values in this column can be null.
        /// </summary>
        bool IsNullable { get; }
        /// <summary>
        /// Column value type.
        /// </summary>
        TableValueType ValueType { get; }

        /// <summary>
        /// Save the column to disk.
        /// </summary>
        void Save();
        /// <summary>
        /// Load the column from disk.
        /// </summary>
        void Load();
    }

    public partial interface ITableColumn<T> : ITableColumn
    {
        /// <summary>
        /// Row indices run from 0 to the table's row count minus one. SetValues supplies one value
        /// per row.
        /// </summary>
        void SetValue(int rowIndex, T value);
        void SetValues(T[] values);
        /// <summary>
        /// A false result means the cell has no value. Callers must not use the out value in that
        /// case.
        /// </summary>
        bool TryGetValue(int rowIndex, out T value);
    }

    public static class TableColumnExtension
    {
        /// <summary>
        /// A missing cell returns defaultValue rather than throwing. With the default argument, an
        /// int column therefore yields 0 for both a null cell and a stored 0.
        /// </summary>
        public static T GetValue<T>(this ITableColumn<T> col, int rowIndex, T defaultValue = default(T))
        {
            T v;
            if (col.TryGetValue(rowIndex, out v))
            {
                return v;
            }
            return defaultValue;
        }
    }
}
