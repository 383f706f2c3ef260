/*
 * Describes one algorithm parameter: its name, type, whether it is required, and its default and
 * bounds, all as strings.
 */
using System;

namespace TACLibrary.Config
{
    public interface IAlgorithmParameter
    {
        string Name { get; }
        string Description { get; }
        string Type { get; }
        string AlgorithmString { get; }
        bool Required { get; }
        string Default { get; }
        string Min { get; }
        string Max { get; }
    }
}
