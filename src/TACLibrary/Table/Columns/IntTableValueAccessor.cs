/*
 * Reads and writes int32 column values. Plain ints are always valid, while event IDs count as
 * present only when they are positive.
 */
using System.IO;

namespace TACLibrary.Table.Columns
{
    class IntTableValueAccessor : ITableValueAccessor<int>
    {
        public static readonly IntTableValueAccessor Instance = new IntTableValueAccessor();

        public virtual bool IsValueValid(int value)
        {
            return true;
        }

        public int ReadValue(BinaryReader reader)
        {
            return reader.ReadInt32();
        }

        public void WriteValue(BinaryWriter writer, int value)
        {
            writer.Write(value);
        }
    }

    class EventIDTableValueAccessor : IntTableValueAccessor
    {
        public static readonly EventIDTableValueAccessor Instance = new EventIDTableValueAccessor();

        /// <summary>
        /// Zero and negatives mark a missing event ID, so TryGetValue on a ResultTableColumn using
        /// this accessor returns false for them.
        /// </summary>
        public override bool IsValueValid(int value)
        {
            return value > 0;
        }
    }
}
