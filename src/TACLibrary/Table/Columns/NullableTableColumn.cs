/*
 * Keeps one nullable value per row for a struct-typed column and persists it row by row through
 * the ResultTableColumnBase load and save loop. On disk each row is a bool presence flag followed
 * by a value written by the accessor. TryGetValue therefore reports absence from the flag, not
 * from the accessor's validity check.
 */
using System;
using System.IO;
using TACLibrary;

namespace TACLibrary.Table.Columns
{
    public class NullableTableColumn<T> : ResultTableColumnBase, ITableColumn<T> where T : struct
    {
        protected readonly T?[] Values;
        protected readonly ITableValueAccessor<T> ValueAccessor;

        public NullableTableColumn(ColumnInfo colInfo, TableInfo tableInfo, TACResult result, ITableValueAccessor<T> valueAccessor)
            : base(colInfo, tableInfo, result)
        {
            Values = new T?[RowCount];
            ValueAccessor = valueAccessor;
        }

        public bool TryGetValue(int rowIndex, out T value)
        {
            T? data = Values[rowIndex];
            if (data.HasValue)
            {
                value = data.Value;
                return true;
            }
            else
            {
                value = default(T);
                return false;
            }
        }

        protected override void ReadRow(BinaryReader reader, int currentRowIndex)
        {
            var hasValue = reader.ReadBoolean();
            // The value is read even when the flag is false, because WriteRow always writes one;
            // skipping it would misalign every later row.
            var value = ValueAccessor.ReadValue(reader);
            if (hasValue)
            {
                Values[currentRowIndex] = value;
            }
            else
            {
                Values[currentRowIndex] = null;
            }
        }

        protected override void WriteRow(BinaryWriter writer, int currentRowIndex)
        {
            var value = Values[currentRowIndex];
            if (value.HasValue)
            {
                writer.Write(true);
                ValueAccessor.WriteValue(writer, value.Value);
            }
            else
            {
                writer.Write(false);
                // A placeholder default value keeps null rows the same width as filled ones.
                ValueAccessor.WriteValue(writer, default(T));
            }
        }

        public void SetValue(int rowIndex, T value)
        {
            Values[rowIndex] = value;
        }

        public void RemoveValue(int rowIndex)
        {
            Values[rowIndex] = null;
        }

        /// <summary>
        /// Throws unless the array has exactly RowCount entries.
        /// </summary>
        public void SetValues(T[] values)
        {
            if (Values.Length != values.Length)
            {
                throw new Exception("input length is not same as rowCount");
            }

            // Values are copied one by one, so later changes to the caller's array do not reach
            // the column, and every row ends up non-null.
            for (int i = 0; i < values.Length; i++)
            {
                Values[i] = values[i];
            }
        }
    }
}
