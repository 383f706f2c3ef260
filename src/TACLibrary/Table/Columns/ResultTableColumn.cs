/*
 * Holds one plain value per row for a non-nullable column. The accessor decides both the on-disk
 * encoding and which stored values count as missing, such as NaN for floats. The base class's load
 * and save loop reads and writes the rows one at a time.
 */
using System;
using System.IO;

namespace TACLibrary.Table.Columns
{
    public class ResultTableColumn<T> : ResultTableColumnBase, ITableColumn<T>
    {
        protected readonly ITableValueAccessor<T> ValueAccessor;
        protected T[] Values;

        public ResultTableColumn(ColumnInfo colInfo, TableInfo tableInfo, TACResult result, ITableValueAccessor<T> valueAccessor)
            : base(colInfo, tableInfo, result)
        {
            Values = new T[RowCount];
            ValueAccessor = valueAccessor;
        }

        public bool TryGetValue(int rowIndex, out T value)
        {
            value = Values[rowIndex];
            // The raw stored value is output even when the method returns false.
            return ValueAccessor.IsValueValid(value);
        }

        protected override void ReadRow(BinaryReader reader, int currentRowIndex)
        {
            Values[currentRowIndex] = ValueAccessor.ReadValue(reader);
        }

        protected override void WriteRow(BinaryWriter writer, int currentRowIndex)
        {
            ValueAccessor.WriteValue(writer, Values[currentRowIndex]);
        }

        public virtual void SetValue(int rowIndex, T value)
        {
            Values[rowIndex] = value;
        }

        public void RemoveValue(int rowIndex)
        {
            throw new NotSupportedException("Non nullable column cannot remove value.");
        }

        public virtual void SetValues(T[] values)
        {
            if (Values.Length != values.Length)
            {
                throw new Exception("input length is not same as rowCount");
            }

            // The caller's array itself becomes the backing store, so later changes to it show
            // through the column.
            Values = values;
        }
    }
}
