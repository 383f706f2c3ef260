/*
 * Analysis results for a PSR probe, adding nothing to ProbeAnalysis.
 */
namespace TACLibrary.SplicingAnalysis
{
    public class PsrAnalysis : ProbeAnalysis
    {
        public PsrAnalysis(string id, int rowIndex)
            : base(id, rowIndex)
        {
           
        }
    }
}
