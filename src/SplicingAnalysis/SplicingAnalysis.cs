using TACLibrary.Analysis;
using TACLibrary.SampleData;
using TACLibrary.ProbesetTranscript;
using TACLibrary.PValue;
using TACLibrary.Analysis.PostHoc;
using TACLibrary;
using TACLibrary.Variance;
using TACLibrary.ProbesetFilter;
using TACLibrary.Config;
using Affymetrix.Common.Utils;
using TACLibrary.SampleData.Parser;
using TACLibrary.Common;
using TACLibrary.Table;
using TACLibrary.AffyAnnotation;
using TACLibrary.Table.Columns;
using System.Runtime.CompilerServices;

namespace TACLibrary.SplicingAnalysis
{
    internal enum SplicingIndexMode
    {
        Up,
        Down
    }
}
