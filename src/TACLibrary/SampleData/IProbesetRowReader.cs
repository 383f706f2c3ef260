/*
 * Enumerates typed probeset rows and adds a total count and positioning by row index.
 */
using System.Collections;
using System.Collections.Generic;

namespace TACLibrary.SampleData
{
    public interface IProbesetRowReader<T> : IEnumerator<ProbesetRow<T>>
    {
        int ProbesetCount { get; }
        void Seek(int index);
    }
}
