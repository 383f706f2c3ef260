/*
 * Pairs a row's zero-based index within its block with that row's decoded sample values.
 */
namespace TACLibrary.SampleData
{
    public class ProbesetRow<T>
    {
        public readonly T[] Samples;
        public readonly int RowIndex;

        public ProbesetRow(int rowIndex, T[] samples)
        {
            RowIndex = rowIndex;
            Samples = samples;
        }
    }
}
