/*
 * Analysis results for a junction probe, adding nothing to ProbeAnalysis.
 */
namespace TACLibrary.SplicingAnalysis
{
    public class JunctionAnalysis : ProbeAnalysis
    {
        public JunctionAnalysis(string id, int rowIndex)
            : base(id, rowIndex)
        {
        }
    }
}
