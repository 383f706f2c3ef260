/*
 * Holds one probe's analysis values: splicing index, ANOVA and adjusted p-values, two condition
 * averages and per-condition expression flags; ID and row index are fixed at construction.
 */
namespace TACLibrary.SplicingAnalysis
{
    public abstract class ProbeAnalysis
    {
        public string ID { get; private set; }
        public int RowIndex { get; private set; }

        public float SplicingIndex { get; set; }
        public float PValue { get; set; }
        public float AdjPValue { get; set; }
        public float Avg1 { get; set; }
        public float Avg2 { get; set; }

        public bool IsExpressed1 { get; set; }
        public bool IsExpressed2 { get; set; }

        public ProbeAnalysis(string id, int rowIndex)
        {
            ID = id;
            RowIndex = rowIndex;
        }
    }
}
