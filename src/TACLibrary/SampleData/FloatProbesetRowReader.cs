/*
 * Decodes each sample as a 4-byte float. SampleDataReader picks the _Reverse variant when host
 * byte order differs from the blob's, and that variant flips each float's bytes before converting
 * them.
 */
namespace TACLibrary.SampleData
{
    class FloatProbesetRowReader : BlobProbesetRowReader<float>
    {
        public FloatProbesetRowReader(long dataStartOffset, int probesetCount, SampleDataReader blobReader)
            : base(dataStartOffset, probesetCount, 4, blobReader)
        { }

        protected override float ReadData(byte[] rowBytes, int offset)
        {
            return GetFloat(rowBytes, offset);
        }
    }

    class FloatProbesetRowReader_Reverse : FloatProbesetRowReader
    {
        public FloatProbesetRowReader_Reverse(long dataStartOffset, int probesetCount, SampleDataReader blobReader)
            : base(dataStartOffset, probesetCount, blobReader)
        { }

        protected override float GetFloat(byte[] rowBytes, int offset)
        {
            // Reverses the four bytes in place in the shared row buffer, so A B C D becomes D C B
            // A, and the host-order conversion then gives the stored value.
            var temp = rowBytes[offset];
            rowBytes[offset] = rowBytes[offset + 3];
            rowBytes[offset + 3] = temp;

            temp = rowBytes[offset + 1];
            rowBytes[offset + 1] = rowBytes[offset + 2];
            rowBytes[offset + 2] = temp;

            return base.GetFloat(rowBytes, offset);
        }
    }
}
