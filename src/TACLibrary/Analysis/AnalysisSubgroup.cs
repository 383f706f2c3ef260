/*
 * Groups FactorLevelPair items by their Factor into Levels, a list of (factor, pairs) tuples kept
 * in first-seen factor order. The constructor and Add build the same shape. Clone flattens the
 * groups back into one array and rebuilds them through the constructor, which gives a new subgroup
 * with the same name and the same pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.Analysis
{
    [System.Serializable]
    public class AnalysisSubgroup
    {
        /// <summary>
        /// To identify the subgroup. If null then groups will be named automatically.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Each tuple holds a factor name and its pairs, in the order the pairs were added. Levels
        /// stays null after the parameterless constructor.
        /// </summary>
        public List<System.Tuple<string, List<FactorLevelPair>>> Levels { get; set; }

        /// <summary>
        /// The dictionary is only a lookup by factor. It holds the same list objects as the tuples
        /// in Levels, so list.Add fills both. For example, pairs A1, B1, A2 give Levels [(A, [A1,
        /// A2]), (B, [B1])]. A repeated pair is kept here, unlike in Add.
        /// </summary>
        public AnalysisSubgroup(string name, FactorLevelPair[] levels)
        {
            this.Name = name;

            var dict = new Dictionary<string, List<FactorLevelPair>>();
            this.Levels = new List<Tuple<string, List<FactorLevelPair>>>();

            for (int i = 0; i < levels.Length; i++)
            {
                var fl = levels[i];
                List<FactorLevelPair> list;
                if (!dict.TryGetValue(fl.Factor, out list))
                {
                    list = new List<FactorLevelPair>();
                    dict[fl.Factor] = list;
                    this.Levels.Add(new Tuple<string, List<FactorLevelPair>>(fl.Factor, list));
                }

                list.Add(fl);
            }
        }

        public AnalysisSubgroup()
        { }

        /// <summary>
        /// Walking the groups in order gives the constructor back the pairs grouped by factor, so
        /// the new subgroup has the same factor order and the same pair order.
        /// </summary>
        public AnalysisSubgroup Clone()
        {
            var list = new List<FactorLevelPair>();
            foreach (var item in this.Levels)
            {
                foreach (var flp in item.Item2)
                {
                    list.Add(flp);
                }
            }

            return new AnalysisSubgroup(this.Name, list.ToArray());
        }

        /// <summary>
        /// Finds the group by a linear search on the factor name and appends a new group at the end
        /// if none matches.
        /// </summary>
        public void Add(FactorLevelPair flp)
        {
            var found = this.Levels.FirstOrDefault(l => l.Item1 == flp.Factor);
            if (found == null)
            {
                found = new Tuple<string, List<FactorLevelPair>>(flp.Factor, new List<FactorLevelPair>());
                this.Levels.Add(found);
            }

            // A pair whose Level equals one already in the group is skipped, so Add keeps each
            // level at most once per factor.
            if (found.Item2.FirstOrDefault(f => f.Level == flp.Level) == null)
                found.Item2.Add(flp);
        }
    }
}
