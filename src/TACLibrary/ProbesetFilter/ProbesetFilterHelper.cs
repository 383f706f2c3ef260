/*
 * Builds the set of probe set ids in a comma-separated annotation file that pass a configured
 * filter. The filter definition comes from the caller or, failing that, from probesetfilter.config
 * beside the assembly; the first configuration whose annotation-type pattern matches the file name
 * is turned into a tree of normal and combined filters over the file's header columns. Each data
 * line is then tested and its id collected. A null result means no filtering can be done: no
 * definition, no matching or valid filter, no id column, or no passing line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.XPath;
using TACLibrary.Config;

namespace TACLibrary.ProbesetFilter
{
    public static class ProbesetFilterHelper
    {
        private static TACProbesetFilter GetDefaultProbesetFilter()
        {
            try
            {
                // Any failure opening or parsing the default configuration yields null, which the
                // caller treats as having no filter.
                using (var fs = File.OpenRead(Utils.GetAssemblyFilePath("probesetfilter.config", true)))
                {
                    return TACProbesetFilter.Load(new XPathDocument(fs).CreateNavigator().SelectSingleNode("ProbesetFilter"));
                }
            }
            catch
            {
                return null;
            }
        }

        public static HashSet<string> GetProbesetFilter(string annotationFilePath, TACProbesetFilter probesetFilter, CancellationToken cancellationToken)
        {
            // if the filter definition does not exist, we cannot filter
            if (probesetFilter == null)
                probesetFilter = GetDefaultProbesetFilter();
            if (probesetFilter == null)
                return null;

            using (var reader = new StreamReader(new FileStream(annotationFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                Dictionary<string, string> metadata; // not used but not to omit an argument
                var line = Utils.SkipHeaders(reader, out metadata);
                var annotationColumns = Utils.ParseLine(line, ',');
                // Probeset filter extraction
                var filter = GetFilter(annotationFilePath, probesetFilter, annotationColumns, out bool inverse);
                if (filter == null || !filter.IsValid)
                    return null;

                // use ``Probe set id'' column as the probeset identifier
                int probesetIdIndex = -1;
                // The loop does not stop at the first match, so if both header spellings occur the
                // later column is used; the comparison ignores case.
                for (int i = 0; i < annotationColumns.Count; i++)
                    if (annotationColumns[i].ToLower() == "probe set id" || annotationColumns[i].ToLower() == "probeset_id")
                        probesetIdIndex = i;
                if (probesetIdIndex == -1)
                    return null;

                // Probeset filtering
                var probesetIds = new HashSet<string>();
                while (!reader.EndOfStream)
                {
                    // Cancellation is checked once per data line and surfaces as an
                    // OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();
                    var probeset = Utils.ParseLine(reader.ReadLine(), ',');
                    // The configuration-level inverse collects lines the filter rejects; it is
                    // separate from the Inverse flags inside the filter tree.
                    if (!inverse)
                    {
                        if (filter.Pass(probeset))
                            probesetIds.Add(probeset[probesetIdIndex]);
                    }
                    else
                    {
                        if (!filter.Pass(probeset))
                            probesetIds.Add(probeset[probesetIdIndex]);
                    }
                }
                // if no line passes the filter, we cannot filter
                return probesetIds.Count == 0 ? null : probesetIds;
            }
        }

        private static FilterBase GetFilter(string annotationFilePath, TACProbesetFilter probesetFilter, List<string> annotationColumns, out bool inverse)
        {
            string annotationFileName = Path.GetFileName(annotationFilePath);
            // Configurations with an empty annotation type are skipped, and only the first pattern
            // match is used even if later ones also match.
            var filterConfig = probesetFilter.Configs.FirstOrDefault(c => !string.IsNullOrEmpty(c.AnnotationType) && Utils.PassSearchPattern(annotationFileName, new string[] { c.AnnotationType }));
            if (filterConfig == null || filterConfig.Filter == null)
            {
                inverse = false;
                return null;
            }

            inverse = filterConfig.Inverse;
            return ReadFilter(filterConfig.Filter, annotationColumns);
        }

        private static FilterBase ReadFilter(TACProbesetFilterInfo filterInfo, List<string> annotationColumns)
        {
            if (filterInfo == null) return null;
            return filterInfo.IsCombined ? ReadCombinedFilter(filterInfo, annotationColumns) : ReadNormalFilter(filterInfo, annotationColumns);
        }

        private static FilterBase ReadCombinedFilter(TACProbesetFilterInfo filterInfo, List<string> annotationColumns)
        {
            // Any filter string other than "And" in any casing, including null, combines children
            // with Or.
            var combineRelationship = ("And".Equals(filterInfo.FilterString, StringComparison.OrdinalIgnoreCase)) ? FilterRelationship.And : FilterRelationship.Or;
            var childFilters = new List<FilterBase>(filterInfo.Children != null ? filterInfo.Children.Count : 0);
            if (filterInfo.Children != null)
            {
                foreach (var childFilterInfo in filterInfo.Children)
                {
                    var childFilter = ReadFilter(childFilterInfo, annotationColumns);
                    if (childFilter != null && childFilter.IsValid)
                        childFilters.Add(childFilter);
                }
            }
            var combinedFilter = new CombinedFilter(childFilters, combineRelationship, filterInfo.Inverse);
            combinedFilter.RemoveInvalidFilters();
            // A combination left with one child is replaced by that child, moving the
            // combination's inverse onto it: an inverted group around filter A with Inverse false
            // becomes A with Inverse true.
            if (combinedFilter.Filters.Count == 1)
            {
                if (combinedFilter.Inverse)
                    combinedFilter.Filters[0].Inverse = !combinedFilter.Filters[0].Inverse;
                return(combinedFilter.Filters[0]);
            }
            return combinedFilter;
        }

        private static FilterBase ReadNormalFilter(TACProbesetFilterInfo filterInfo, List<string> annotationColumns)
        {
            // A leaf without a column name yields no filter, so its parent combination leaves it
            // out.
            if (filterInfo == null || String.IsNullOrEmpty(filterInfo.ColumnName)) return null;

            var normalFilter = new NormalFilter(annotationColumns, filterInfo.ColumnName, filterInfo.FilterString, filterInfo.Inverse);
            return normalFilter;
        }
    }
}
