/*
 * Reads and writes string column values as length-prefixed strings, using the empty string on disk
 * for null.
 */
using System.IO;

namespace TACLibrary.Table.Columns
{
    class StringTableValueAccessor : ITableValueAccessor<string>
    {
        public bool IsValueValid(string value)
        {
            return value != null;
        }

        public virtual string ReadValue(BinaryReader reader)
        {
            var str = reader.ReadString();
            // Because null is written as empty, an empty string also reads back as null, and a
            // stored "" cannot be told apart from a missing value.
            if (str.Length == 0)
            {
                return null;
            }
            else
            {
                return str;
            }
        }

        public void WriteValue(BinaryWriter writer, string value)
        {
            if (value == null)
            {
                writer.Write(string.Empty);
            }
            else
            {
                writer.Write(value);
            }
        }
    }
}
