/*
 * Wraps a float column so that values cross it with their sign flipped in both directions, while
 * metadata, Load, Save and RemoveValue pass straight through. ResultTableAccessor uses it for
 * fold-change columns requested with inverse set. The wrapped column keeps the stored values, so
 * other users of it see them unflipped.
 */
using System;

namespace TACLibrary.Table.Columns
{
    public class InverseFloatColumn : ITableColumn<float>
    {
        private readonly ITableColumn<float> _col;

        public InverseFloatColumn(ITableColumn<float> col)
        {
            _col = col;
        }

        public ColumnIdentifier ColumnID { get { return _col.ColumnID; } }

        public string ColumnName { get { return _col.ColumnName; } }

        public TableColumnType ColumnType { get { return _col.ColumnType; } }

        public bool IsNullable { get { return _col.IsNullable; } }

        public TableValueType ValueType { get { return _col.ValueType; } }

        public string GUID { get { return _col.GUID; } }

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

        /// <summary>
        /// NaN is skipped explicitly; other values are negated before storing. For example,
        /// SetValue(r, 2.5) stores -2.5, and TryGetValue(r) on this wrapper returns 2.5 again.
        /// </summary>
        public void SetValue(int rowIndex, float value)
        {
            if (!float.IsNaN(value))
            {
                value = -value;
            }
            _col.SetValue(rowIndex, value);
        }
     
        public void SetValues(float[] values)
        {
            // Negates into a new array, so the caller's array is left unchanged.
            float[] invValues = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                var val = values[i];
                if (!float.IsNaN(val))
                {
                    val = -val;
                }
                invValues[i] = val;
            }
            _col.SetValues(invValues);
        }

        public bool TryGetValue(int rowIndex, out float value)
        {
            var res = _col.TryGetValue(rowIndex, out value);
            // Negation happens only on success; on failure the out value is whatever the wrapped
            // column produced.
            if (res)
            {
                value = -value;
            }
            return res;
        }
    }
}
