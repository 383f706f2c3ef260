/*
 * Loads a tab-separated table that maps genome versions to species names from a file next to the
 * assembly, and answers lookups from it through a lazily created shared instance. Plain versions
 * go into a dictionary keyed by the lower-cased version. Versions containing '*' become
 * predicates, tried in file order. A wildcard hit is written back into the dictionary, so later
 * lookups for the same version skip the predicate scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TACLibrary.Config
{
    public class OrganismMappings
    {
        private const string _TACOrganismConfig = "organism.tac_mapping_configuration";
        private const string _KEY_genomeVersion = "genome-version";
        private const string _KEY_species = "genome-species";
        private static readonly char[] _tabSeparator = { '\t' };

        private static readonly object _lock = new object();
        private static OrganismMappings _instance;
        /// <summary>
        /// Double-checked locking: the lock is taken only while _instance is still null. The second
        /// check stops two threads that both passed the first one from each building an instance
        /// and each reading the file.
        /// </summary>
        public static OrganismMappings Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new OrganismMappings();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Besides the constructor, GetOrganismName adds wildcard hits here at run time, from
        /// whichever thread calls it, so the dictionary is written after construction too.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _mappings = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Pattern predicates with their species, in file order. Only the constructor adds to this
        /// list.
        /// </summary>
        private readonly List<Tuple<Predicate<string>, string>> _wildcards = new List<Tuple<Predicate<string>, string>>();

        public OrganismMappings()
        {
            string tableFilePath = Utils.GetAssemblyFilePath(_TACOrganismConfig, true);

            using (var reader = new StreamReader(tableFilePath))
            {
                Dictionary<string, string> directivesDict;
                // SkipHeaders returns the column-header line. The directives it also reads are not
                // used here.
                string tableHeaders = Utils.SkipHeaders(reader, out directivesDict);
                string[] cols = tableHeaders.Split(_tabSeparator);

                int genomeVersionIdx = -1;
                int speciesIdx = -1;

                // Determine the indexes
                for (int i = 0; i < cols.Length; i++)
                {
                    // Header names match ignoring case. If a name appears twice, the later column
                    // wins, because the loop keeps overwriting the index.
                    if (_KEY_genomeVersion.Equals(cols[i], StringComparison.OrdinalIgnoreCase))
                    {
                        genomeVersionIdx = i;
                        continue;
                    }

                    if (_KEY_species.Equals(cols[i], StringComparison.OrdinalIgnoreCase))
                    {
                        speciesIdx = i;
                        continue;
                    }
                }

                if (genomeVersionIdx == -1)
                {
                    throw new Exception(string.Format("The col {0} is not found in {1}.", _KEY_genomeVersion, _TACOrganismConfig));
                }

                if (speciesIdx == -1)
                {
                    throw new Exception(string.Format("The col {0} is not found in {1}.", _KEY_species, _TACOrganismConfig));
                }

                while (!reader.EndOfStream)
                {
                    string tableLine = reader.ReadLine();
                    if (string.IsNullOrEmpty(tableLine))
                    {
                        continue;
                    }

                    string[] vals = tableLine.Split(_tabSeparator);
                    string genomeVersion = null;
                    string species = null;

                    // A short row with fewer cells than the needed index leaves the value null,
                    // and the row is then skipped below.
                    if (genomeVersionIdx < vals.Length)
                    {
                        genomeVersion = vals[genomeVersionIdx];
                    }

                    if (speciesIdx < vals.Length)
                    {
                        species = vals[speciesIdx];
                    }

                    if (string.IsNullOrEmpty(genomeVersion) || string.IsNullOrEmpty(species))
                    {
                        continue;
                    }

                    // Check if the genome version is a wild card.
                    if (genomeVersion.Contains('*'))
                    {
                        // The predicate is later called with the lower-cased version being looked
                        // up.
                        _wildcards.Add(new Tuple<Predicate<string>, string>(Utils.GetStringPredicate(genomeVersion), species));
                    }
                    else
                    {
                        // Exact versions are stored lower-cased. If two rows give the same
                        // version, the later row's species replaces the earlier one.
                        _mappings[genomeVersion.ToLowerInvariant()] = species;
                    }
                }
            }
        }

        public string GetOrganismName(string genomeVersion)
        {
            if (string.IsNullOrEmpty(genomeVersion))
            {
                // Nothing to do.
                return null;
            }

            // Lower-casing here matches how keys were stored, so "HG19" and "hg19" resolve alike.
            genomeVersion = genomeVersion.ToLowerInvariant();
            string organismName;
            if (_mappings.TryGetValue(genomeVersion, out organismName))
            {
                return organismName;
            }

            // If nothing is found, then look through all our wild cards.
            foreach (var t in _wildcards)
            {
                // The first matching wildcard in file order wins, even if a later pattern would
                // also match.
                if (t.Item1(genomeVersion))
                {
                    // Found a match! Insert it so next time we don't need to
                    // loop through the wild cards again.
                    _mappings[genomeVersion] = t.Item2;
                    return t.Item2;
                }
            }

            // Else return null.
            return null;
        }

        public string GetOrganismName(string genomeVersion, bool useUnderScore)
        {
            var organismName = GetOrganismName(genomeVersion);
            if (!useUnderScore || string.IsNullOrEmpty(organismName))
            {
                return organismName;
            }

            // Only spaces become underscores: "Homo sapiens" gives "Homo_sapiens". Null or empty
            // names pass through unchanged.
            return organismName.Replace(' ', '_');
        }
    }
}
