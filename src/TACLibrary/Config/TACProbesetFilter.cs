/*
 * Holds probeset filter settings and converts them to and from XML: a ProbesetFilter element with
 * Config children, each of which may hold a Filter tree. Load and GetFilterInfo read the same
 * element and attribute names that Write and TACProbesetFilterInfo.Write emit. Booleans are
 * written with bool.ToString, so GetBool can parse them back.
 */
using System.Collections.Generic;
using System.Xml.XPath;

// ReSharper disable UseObjectOrCollectionInitializer
namespace TACLibrary.Config
{
    public class TACProbesetFilter
    {
        /// <summary>
        /// Never null after construction. Load returns null rather than an instance with an empty
        /// list.
        /// </summary>
        public List<TACProbesetFilterConfig> Configs { get; private set; }
        public TACProbesetFilter()
        {
            Configs = new List<TACProbesetFilterConfig>();
        }

        public void Write(MyXmlWriter writer)
        {
            writer.WriteStartElement("ProbesetFilter");

            foreach (var config in Configs)
            {
                writer.WriteStartElement("Config");
                writer.WriteAttributeString("AnnotationType", config.AnnotationType);
                writer.WriteAttributeString("Inverse", config.Inverse.ToString());
                // A config without a filter is written as an empty Config element, which Load
                // reads back with Filter null.
                if (config.Filter != null)
                {
                    config.Filter.Write(writer);
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        public static TACProbesetFilter Load(XPathNavigator probesetFilterNav)
        {
            if (probesetFilterNav == null)
            {
                return null;
            }

            var f = new TACProbesetFilter();
            foreach (XPathNavigator configNav in probesetFilterNav.Select("Config"))
            {
                // XPathNavigator.GetAttribute gives an empty string for a missing attribute, so
                // AnnotationType is never null here.
                var config = new TACProbesetFilterConfig {AnnotationType = configNav.GetAttribute("AnnotationType", string.Empty), Inverse = GetBool(configNav, "Inverse")};
                config.Filter = GetFilterInfo(configNav.SelectSingleNode("Filter"));
                f.Configs.Add(config);
            }

            // A ProbesetFilter element with no Config children is treated the same as no element
            // at all.
            if (f.Configs.Count == 0) { return null; }
            return f;
        }

        private static TACProbesetFilterInfo GetFilterInfo(XPathNavigator filterNav)
        {
            if (filterNav == null) { return null; }
            var filterInfo = new TACProbesetFilterInfo {IsCombined = GetBool(filterNav, "IsCombined"), FilterString = filterNav.GetAttribute("FilterString", string.Empty), Inverse = GetBool(filterNav, "Inverse"), ColumnName = filterNav.GetAttribute("ColumnName", string.Empty)};
            // Nested Filter elements are read only for combined filters. Under a non-combined
            // filter they are ignored and Children stays null.
            if (filterInfo.IsCombined)
            {
                filterInfo.Children = new List<TACProbesetFilterInfo>();
                foreach (XPathNavigator child in filterNav.Select("Filter"))
                {
                    // Recurses to any depth, and each level reads its own IsCombined flag.
                    var childFilter = GetFilterInfo(child);
                    if (childFilter != null)
                    {
                        filterInfo.Children.Add(childFilter);
                    }
                }
            }

            return filterInfo;
        }

        /// <summary>
        /// Missing, empty or unparseable values such as "yes" yield defaultValue. bool.TryParse
        /// accepts "True" or "false" in any letter case.
        /// </summary>
        private static bool GetBool(XPathNavigator nav, string attributeName, bool defaultValue = false)
        {
            string val = nav.GetAttribute(attributeName, string.Empty);
            if (!string.IsNullOrEmpty(val))
            {
                bool v;
                if (bool.TryParse(val, out v))
                {
                    return v;
                }
            }

            return defaultValue;
        }
    }

    public class TACProbesetFilterConfig
    {
        public string AnnotationType { get; set; }
        public bool Inverse { get; set; }
        public TACProbesetFilterInfo Filter { get; set; }
    }

    public class TACProbesetFilterInfo
    {
        public bool IsCombined { get; set; }
        public bool Inverse { get; set; }
        public string FilterString { get; set; }
        public string ColumnName { get; set; }
        public List<TACProbesetFilterInfo> Children { get; set; }

        public void Write(MyXmlWriter writer)
        {
            writer.WriteStartElement("Filter");

            writer.WriteAttributeString("IsCombined", IsCombined.ToString());
            writer.WriteAttributeString("FilterString", FilterString);
            writer.WriteAttributeString("Inverse", Inverse.ToString());
            writer.WriteAttributeString("ColumnName", ColumnName);
            // Children of a non-combined filter are not written, matching what GetFilterInfo
            // reads.
            if (IsCombined && Children != null)
            {
                foreach (var child in Children)
                {
                    child.Write(writer);
                }
            }

            writer.WriteEndElement();
        }
    }
}
