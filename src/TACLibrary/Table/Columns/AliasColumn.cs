/*
 * A column view that takes its identity (ID, name, types, GUID) from its own ColumnInfo but
 * forwards every data operation to another column. ResultTableAccessor builds one for each request
 * on a column whose AliasColumnID is set. It is not cached, so it holds no state of its own beyond
 * the two references.
 */
using System;

namespace TACLibrary.Table.Columns
{
    public class AliasColumn<T> : ITableColumn<T>
    {
        private readonly ITableColumn<T> _col;
        private readonly ColumnInfo _colInfo;

        public AliasColumn(ColumnInfo colInfo, ITableColumn<T> col)
        {
            _colInfo = colInfo;
            _col = col;
        }

        /// <summary>
        /// Identity comes from the alias's ColumnInfo, not the target's, so callers see the alias's
        /// name and GUID while the values come from the target.
        /// </summary>
        public ColumnIdentifier ColumnID { get { return _colInfo.ColumnID; } }

        public string ColumnName { get { return _colInfo.ColumnName; } }

        public TableColumnType ColumnType { get { return _colInfo.ColumnType; } }

        public bool IsNullable { get { return _colInfo.IsNullable; } }

        public TableValueType ValueType { get { return _colInfo.ValueType; } }

        public string GUID { get { return _colInfo.GUID; } }

        public void Load()
        {
            _col.Load();
        }

        public void RemoveValue(int rowIndex)
        {
            _col.RemoveValue(rowIndex);
        }

        public void Save()
        {
            _col.Save();
        }

        public void SetValue(int rowIndex, T value)
        {
            _col.SetValue(rowIndex, value);
        }

        public void SetValues(T[] values)
        {
            _col.SetValues(values);
        }

        public bool TryGetValue(int rowIndex, out T value)
        {
            return _col.TryGetValue(rowIndex, out value);
        }
    }
}
