/*
 * Reads, writes and validates values of type T through binary streams.
 */
using System.IO;

namespace TACLibrary.Table.Columns
{
    public interface ITableValueAccessor<T>
    {
        void WriteValue(BinaryWriter writer, T value);
        T ReadValue(BinaryReader reader);
        bool IsValueValid(T value);
    }
}
