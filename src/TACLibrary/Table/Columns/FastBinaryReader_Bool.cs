/*
 * Decodes one byte per row, treating any non-zero byte as true.
 */
namespace TACLibrary.Table.Columns
{
    public class FastBinaryReader_Bool : FastBinaryReader<bool>
    {
        public FastBinaryReader_Bool(System.IO.Stream stream, int rowCount, int bufferSize = 4096)
           : base(stream, rowCount, 1, bufferSize)
        {
        }

        protected override bool GetCurrentIndexData()
        {
            return _buffer[_currentIndex - _bufferedStartIndex] != 0;
        }
    }
}
