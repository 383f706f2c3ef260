/*
 * Reads and writes bool column values as single bytes. Every bool counts as valid, so a bool
 * column has no missing-value marker.
 */
using System.IO;

namespace TACLibrary.Table.Columns
{
    class BoolTableValueAccessor : ITableValueAccessor<bool>
    {
        public static readonly BoolTableValueAccessor Instance = new BoolTableValueAccessor();

        public bool IsValueValid(bool value)
        {
			return true;
        }

        public bool ReadValue(BinaryReader reader)
        {
            return reader.ReadBoolean();
        }

        public void WriteValue(BinaryWriter writer, bool value)
        {
            writer.Write(value);
        }
    }
}
