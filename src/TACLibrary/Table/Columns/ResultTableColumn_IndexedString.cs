/*
 * Stores a string column as int indices into a table of distinct strings. Index 0 means null, and
 * each new string gets the next index from 1 upward, in the order first seen. The string overloads
 * of SetValue, SetValues and TryGetValue translate through that table, while the inherited int
 * members see the raw indices. Save writes the string count, the strings in index order and then
 * each row's index, and OnLoad reads them back in the same order so the indices match.
 */
using System;
using System.Collections.Generic;
using TACLibrary;

namespace TACLibrary.Table.Columns
{
    public class ResultTableColumn_IndexedString : ResultTableColumn<int>, ITableColumn<string>
    {
        private readonly Dictionary<string, int> _mappings = new Dictionary<string, int>();
        private readonly List<string> _values = new List<string>();

        public ResultTableColumn_IndexedString(ColumnInfo colInfo, TableInfo tableInfo, TACResult result, ITableValueAccessor<int> valueAccessor)
            : base(colInfo, tableInfo, result, valueAccessor)
        {
        }

        public void SetValue(int rowIndex, string value)
        {
            int valueIndex = GetValueIndex(value);
            Values[rowIndex] = valueIndex;
        }

        private int GetValueIndex(string value)
        {
            if (value == null)
            {
                return 0;
            }

            int valueIndex;
            if (_mappings.TryGetValue(value, out valueIndex))
            {
                return valueIndex;
            }

            // Example: SetValues of a, null, b, a stores 1, 0, 2, 1 and leaves the table as a, b.
            valueIndex = _mappings.Count + 1;
            _mappings[value] = valueIndex;
            _values.Add(value);

            return valueIndex;
        }

        public void SetValues(string[] values)
        {
            if (Values.Length != values.Length)
            {
                throw new Exception("input length is not same as rowCount");
            }

            for (int i = 0; i < values.Length; i++)
            {
                SetValue(i, values[i]);
            }
        }

        public bool TryGetValue(int rowIndex, out string value)
        {
            int valueIndex = Values[rowIndex];
            if (valueIndex == 0)
            {
                value = null;
                return false;
            }

            // Index i sits at position i - 1, because 0 is reserved for null.
            value = _values[valueIndex - 1];
            return true;
        }

        public override void Save()
        {
            using (var writer = GetColumnBinaryWriter())
            {
                // BinaryWriter writes each string with a length prefix, which ReadString in OnLoad
                // reads back.
                writer.Write(_values.Count);
                for (int i = 0; i < _values.Count; ++i)
                {
                    writer.Write(_values[i]);
                }
                int rowCount = this.RowCount;
                for (int i = 0; i < rowCount; i++)
                {
                    WriteRow(writer, i);
                }
            }
        }

        protected override void OnLoad()
        {
            if (_result.PartExists(GetPartName()))
            {
                using (var reader = GetColumnBinaryReader())
                {
                    int valueCount = reader.ReadInt32();
                    // Counting from 1 gives each string the same index it had when it was saved.
                    for (int i = 1; i <= valueCount; i++)
                    {
                        string str = reader.ReadString();
                        _mappings[str] = i;
                        _values.Add(str);
                    }

                    int rowCount = this.RowCount;
                    for (int i = 0; i < rowCount; i++)
                    {
                        ReadRow(reader, i);
                    }
                }
            }
        }
    }
}
