/*
 * Lists the serializable kinds of contrast that an analysis can use.
 */
using System;
using TACLibrary.SampleData;

namespace TACLibrary.Analysis
{
    [Serializable]
    public enum ContrastType
    {
        Normal,
        AllFactors,
        Interaction,
    }
}
