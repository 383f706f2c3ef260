/*
 * Decodes 4-byte single-precision floats, 2048 rows per buffer by default.
 */
namespace TACLibrary.Table.Columns
{
    public class FastBinaryReader_Float : FastBinaryReader<float>
    {
        public FastBinaryReader_Float(System.IO.Stream stream, int rowCount, int bufferSize = 2048)
            : base(stream, rowCount, 4, bufferSize)
        {
        }

        protected unsafe override float GetCurrentIndexData()
        {
            // Row offset in bytes; e.g. _currentIndex 2050 with _bufferedStartIndex 2048 gives
            // (2050-2048)*4 = 8.
            int offset = ((_currentIndex - _bufferedStartIndex) * _typeSize);
            fixed (byte* pData = &(_buffer[offset]))
            {
                // Reinterprets the four bytes in the machine's native byte order.
                return *((float*)pData);
            }
        }
    }
}
