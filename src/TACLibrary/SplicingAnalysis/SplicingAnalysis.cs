/*
 * Internal enum that gives the splicing index direction, Up or Down, and is visible only within
 * this assembly.
 */
using TACLibrary.Analysis;
using TACLibrary.SampleData;
using TACLibrary;
using TACLibrary.ProbesetFilter;
using TACLibrary.Config;
using TACLibrary.Table;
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
