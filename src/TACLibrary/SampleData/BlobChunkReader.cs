/*
 * Base for readers that walk one fixed-size block of rows in a sample blob. The constructor opens
 * its own stream from the SampleDataReader, moves it to the block start, works out the byte length
 * of one row, and rejects a block that would run past the stream's end. Subclasses turn each
 * sample's bytes into T through ReadData.
 */
using System;
using System.IO;

namespace TACLibrary.SampleData
{
    public abstract class BlobChunkReader<T> : IDisposable
    {
        protected readonly int _sampleCount;
        protected readonly int _probesetCount;
        protected readonly long _rowByteLength;
        protected readonly long _dataStartOffset;
        protected readonly int _sampleDataSize;
        protected Stream _stream;

        public int ProbesetCount { get { return _probesetCount; } }

        public BlobChunkReader(long dataStartOffset, int probesetCount, int sampleDataSize, SampleDataReader blobReader)
        {
            _stream = blobReader.GetBlobStream();
            _sampleCount = blobReader.SampleCount;
            _probesetCount = probesetCount;
            _dataStartOffset = dataStartOffset;
            _sampleDataSize = sampleDataSize;
            _stream.Seek(dataStartOffset, SeekOrigin.Begin);
            _rowByteLength = _sampleCount * sampleDataSize;

            // Example: 3 samples of 4 bytes give 12-byte rows, so 20 rows starting at offset 148
            // need a stream at least 148 + 240 = 388 bytes long.
            if (_dataStartOffset + _rowByteLength * _probesetCount > _stream.Length)
            {
                throw new Exception("File length does not match the expected length, the file could be corrupted");
            }
        }

        protected abstract T ReadData(byte[] rowBytes, int offset);

        protected virtual float GetFloat(byte[] rowBytes, int offset)
        {
            // BitConverter reads the bytes in host byte order.
            return BitConverter.ToSingle(rowBytes, offset);
        }

        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                // Nulling the stream makes a second Dispose do nothing.
                _stream = null;
            }
        }
    }
}
