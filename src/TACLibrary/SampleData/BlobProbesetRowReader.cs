/*
 * Turns a chunk reader into a row enumerator. MoveNext reads the next row's bytes from wherever
 * the stream now sits into one reused buffer, then decodes each sample into a fresh array. Seek
 * either takes that same sequential step or moves the stream so that the following MoveNext lands
 * on the requested row. Reset puts the stream back at the block start and clears Current, so the
 * first MoveNext yields row 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace TACLibrary.SampleData
{
    public abstract class BlobProbesetRowReader<T> : BlobChunkReader<T>, IProbesetRowReader<T>
    {
        private readonly byte[] _rowBytes;

        private int _currentIndex = -1;

        public BlobProbesetRowReader(long dataStartOffset, int probesetCount, int sampleDataSize, SampleDataReader blobReader)
            : base(dataStartOffset, probesetCount, sampleDataSize, blobReader)
        {
            // One row-sized buffer is shared by every read, but each ProbesetRow gets its own
            // samples array, so returned rows stay valid after later reads.
            _rowBytes = new byte[_rowByteLength];
            Reset();
        }

        public ProbesetRow<T> Current { get; private set; }

        object IEnumerator.Current { get { return Current; } }

        public bool MoveNext()
        {
            if (_currentIndex + 1 >= _probesetCount)
            {
                return false;
            }

            _currentIndex++;
            _stream.Read(_rowBytes, 0, _rowBytes.Length);

            T[] samples = new T[_sampleCount];
            for (int i = 0; i < samples.Length; i++)
            {
                var byteOffset = i * _sampleDataSize;
                samples[i] = ReadData(_rowBytes, byteOffset);
            }

            Current = new ProbesetRow<T>(_currentIndex, samples);
            return true;
        }

        public void Seek(int index)
        {
            if (_currentIndex == index)
            {
                return;
            }

            if (index < 0 || index >= _probesetCount)
            {
                throw new IndexOutOfRangeException();
            }

            // The next row needs no stream seek, because the stream already sits at its start.
            if (_currentIndex == index - 1)
            {
                MoveNext();
                return;
            }

            _currentIndex = index;
            // Example: 12-byte rows starting at offset 508 put row 5 at 508 + 5 * 12 = 568.
            long position = (long)_currentIndex * _rowBytes.Length + _dataStartOffset;
            _stream.Seek(position, SeekOrigin.Begin);
            // Stepping the index back by one lets MoveNext raise it to the requested row while it
            // reads from the new position.
            _currentIndex--;
            MoveNext();
        }

        public void Reset()
        {
            this._currentIndex = -1;
            _stream.Seek(_dataStartOffset, SeekOrigin.Begin);
            Current = null;
        }
    }
}
