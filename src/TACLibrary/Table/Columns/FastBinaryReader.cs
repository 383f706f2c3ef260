/*
 * A forward-only reader that decodes fixed-size records from a stream, one row per Read call. It
 * fills a byte buffer of bufferSize rows at a time. Subclasses decode the current row from _buffer
 * using _currentIndex minus _bufferedStartIndex. Rows must be read strictly in order from row 0,
 * and no more than rowCount times.
 */
using System;
using System.IO;

namespace TACLibrary.Table.Columns
{
    public abstract class FastBinaryReader<T> : IDisposable where T : struct
    {
        private Stream _stream;
        protected readonly int _typeSize;
        protected readonly byte[] _buffer;
        protected readonly int _bufferSize;
        protected readonly int _bufferByteSize;
        protected readonly int _totalRowCount;
        /// <summary>
        /// All three start at -1, so the first Read moves to index 0, finds it past
        /// _bufferedEndIndex and fills the buffer.
        /// </summary>
        protected int _bufferedStartIndex = -1;
        protected int _bufferedEndIndex = -1;
        protected int _currentIndex = -1;
        protected abstract T GetCurrentIndexData();

        public FastBinaryReader(
            Stream stream
            , int rowCount
            , int typeSize
            , int bufferSize)
        {
            _stream = stream;
            _typeSize = typeSize;
            _totalRowCount = rowCount;
            _bufferSize = bufferSize;
            _bufferByteSize = _bufferSize * _typeSize;
            _buffer = new byte[_bufferByteSize];
        }

        public T Read()
        {
            ++_currentIndex;
            if (_currentIndex > _bufferedEndIndex)
            {
                _bufferedStartIndex = _currentIndex;
                int bufferSize;
                // The last block is shortened to the remaining rows. With rowCount 10 and
                // bufferSize 4, the refills cover rows 0–3 (end -1+4), 4–7 and 8–9: start 8, 8+4 >
                // 10, diff 2, end 7+2.
                if ((_bufferedStartIndex + _bufferSize) > _totalRowCount)
                {
                    var diff = _totalRowCount - _bufferedStartIndex;
                    _bufferedEndIndex += diff;
                    bufferSize = diff * _typeSize;
                }
                else
                {
                    _bufferedEndIndex += _bufferSize;
                    bufferSize = _bufferByteSize;
                }
                int read = 0;
                // Stream.Read may return fewer bytes than requested, so reading loops until the
                // block is full or the stream returns 0.
                while (read < bufferSize)
                {
                    int count = _stream.Read(_buffer, read, bufferSize - read);
                    if (count <= 0)
                    {
                        break;
                    }
                    read += count;
                }
            }
            return GetCurrentIndexData();
        }

        /// <summary>
        /// The reader owns the stream passed to its constructor and disposes it. Nulling the field
        /// makes a second Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }
    }
}
