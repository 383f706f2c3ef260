/*
 * Opens a sample-data blob inside a TACResult, checks its header and works out where each float
 * block starts. It then hands out row readers, and each reader opens its own stream on the blob.
 * The blocks follow DataStartOffset back to back, each holding SampleCount floats per probeset.
 * The order is gene signal, then exon signal if exon probesets exist, then gene DABG and exon DABG
 * if the DABG flag is set. GetProbesetRowReader picks the block and probeset count for the
 * requested level and kind, and picks the byte-reversing reader when host endianness differs from
 * _isLittleEndian.
 */
using System;
using System.IO;

namespace TACLibrary.SampleData
{
    public class SampleDataReader
    {
        public const int MAGIC_NUMBER = 457982139;

        private readonly TACResult _tacResult;
        private readonly bool _reverseBytes;
        private readonly string _blobName;

        public int SampleCount { get; private set; }
        public int GeneProbesetCount { get; private set; }
        public int ExonProbesetCount { get; private set; }
        public bool HasExonLevel { get { return ExonProbesetCount > 0; } }
        public bool HasDABG { get; private set; }
        public long DataStartOffset { get; private set; }
        public bool IsLittleEndian { get { return _isLittleEndian; } }
        private bool _isLittleEndian = true;

        /// <summary>
        /// An offset stays -1 when the blob lacks that block; GetProbesetRowReader rejects those
        /// combinations before it uses the offset.
        /// </summary>
        private readonly long _geneSignalStart = -1;
        private readonly long _geneDabgStart = -1;
        private readonly long _exonSignalStart = -1;
        private readonly long _exonDabgStart = -1;

        public SampleDataReader(TACResult tacResult, string blobName)
        {
            _tacResult = tacResult;
            _blobName = blobName;
            ReadHeader();

            _geneSignalStart = DataStartOffset;

            // Example with 3 samples, 10 gene and 20 exon probesets, DABG present and data at 28:
            // gene signal at 28, exon signal at 28 + 4*3*10 = 148, gene DABG at 148 + 4*3*20 =
            // 388, exon DABG at 388 + 120 = 508.
            if (HasExonLevel)
            {
                _exonSignalStart = _geneSignalStart + (long)sizeof(float) * SampleCount * GeneProbesetCount;
                if (HasDABG)
                {
                    _geneDabgStart = _exonSignalStart + (long)sizeof(float) * SampleCount * ExonProbesetCount;
                    _exonDabgStart = _geneDabgStart + (long)sizeof(float) * SampleCount * GeneProbesetCount;
                }
            }
            else if (HasDABG)
            {
                // Without exon data, the gene DABG block directly follows the gene signal block.
                _geneDabgStart = _geneSignalStart + (long)sizeof(float) * SampleCount * GeneProbesetCount;
            }

            _reverseBytes = BitConverter.IsLittleEndian != _isLittleEndian;
        }

        /// <summary>
        /// Each call opens a new read-only stream, so each caller owns the stream it gets and must
        /// dispose it.
        /// </summary>
        public Stream GetBlobStream()
        {
            return _tacResult.GetStreamByName(_blobName, FileMode.Open, FileAccess.Read);
        }

        private void ReadHeader()
        {
            try
            {
                using (var stream = GetBlobStream())
                using (var reader = new BinaryReader(stream))
                {
                    // The header, read by BinaryReader as little-endian, is an int32 magic number,
                    // gene count, exon count, sample count, an int32 DABG flag where only 1 means
                    // true, and then an int64 data offset.
                    if (reader.ReadInt32() != MAGIC_NUMBER)
                    {
                        throw new Exception("Invalid magic number");
                    }

                    GeneProbesetCount = reader.ReadInt32();
                    ExonProbesetCount = reader.ReadInt32();
                    SampleCount = reader.ReadInt32();
                    HasDABG = reader.ReadInt32() == 1;
                    DataStartOffset = reader.ReadInt64();

                    long actualLength = stream.Length - DataStartOffset;
                    // The blob must end exactly where its blocks end. In the example above,
                    // 4*(10+20)*3 = 360, doubled to 720 for DABG, must equal the stream length
                    // minus 28.
                    long expectedLength = (long)sizeof(float) * GeneProbesetCount * SampleCount + (long)sizeof(float) * ExonProbesetCount * SampleCount;
                    if (HasDABG)
                    {
                        expectedLength *= 2;
                    }

                    if (expectedLength != actualLength)
                    {
                        throw new Exception(string.Format("expected length = {0}, actual length = {1}", expectedLength, actualLength));
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including the magic-number and length checks, is rethrown wrapped
                // in a message that names the blob.
                throw WrapException(e);
            }
        }

        /// <summary>
        /// Reads count strings, each stored as an int32 character count followed by that many
        /// characters, decoded with the reader's encoding.
        /// </summary>
        public static string[] ReadStrings(int count, BinaryReader reader)
        {
            string[] result = new string[count];
            for (int i = 0; i < count; i++)
            {
                int length = reader.ReadInt32();
                char[] charArray = reader.ReadChars(length);
                result[i] = new string(charArray);
            }
            return result;
        }

        private Exception WrapException(Exception ex)
        {
            return new Exception(string.Format("An error occurred while reading {0}: {1}", _blobName, ex.Message), ex);
        }

        public ProbesetRow<float> GetProbesetRow(bool exonLevel, bool dabg, int index)
        {
            // The reader exists only for this one row and is disposed before returning; the
            // returned row keeps its own samples array.
            using (var r = GetProbesetRowReader(exonLevel, dabg))
            {
                // Seek throws IndexOutOfRangeException for an index outside the block.
                r.Seek(index);
                return r.Current;
            }
        }

        /// <summary>
        /// Gets a probeset row reader.
        /// </summary>
        public IProbesetRowReader<float> GetProbesetRowReader(bool exonLevel, bool dabg)
        {
            if (exonLevel && !HasExonLevel)
            {
                throw WrapException(new Exception("Unable to get exon level reader because there is no exon level information."));
            }
            if (dabg && !HasDABG)
            {
                throw WrapException(new Exception("Unable to get dabg reader because there is no dabg information."));
            }

            long start; int count;
            if (exonLevel)
            {
                start = dabg ? _exonDabgStart : _exonSignalStart;
                count = ExonProbesetCount;
            }
            else
            {
                start = dabg ? _geneDabgStart : _geneSignalStart;
                count = GeneProbesetCount;
            }

            if (_reverseBytes)
            {
                return new FloatProbesetRowReader_Reverse(start, count, this);
            }
            else
            {
                return new FloatProbesetRowReader(start, count, this);
            }
        }
    }
}
