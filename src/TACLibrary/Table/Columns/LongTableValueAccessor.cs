/*
 * Reads and writes 64-bit integer column values. Every value counts as valid, so the column has no
 * missing-value marker.
 */
using System.IO;

namespace TACLibrary.Table.Columns
{
    class LongTableValueAccessor : ITableValueAccessor<long>
    {
        public static readonly LongTableValueAccessor Instance = new LongTableValueAccessor();

        public bool IsValueValid(long value)
        {
            return true;
        }

        public long ReadValue(BinaryReader reader)
        {
            return reader.ReadInt64();
        }

        public void WriteValue(BinaryWriter writer, long value)
        {
            writer.Write(value);
        }
    }
}
