/*
 * Models named thresholds that carry a threshold type, a comparison type and up to two text
 * values; a category threshold instead holds nested thresholds. ReadThreshold validates the name,
 * comparison type and threshold type, and for a category recurses through ReadCategoryThreshold
 * into child Threshold elements. Write emits the same element and attributes. The string/enum
 * helpers translate in both directions between the XML spellings and the enum values, matching
 * case-insensitively when reading.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

// ReSharper disable UseObjectOrCollectionInitializer
namespace TACLibrary.Config
{
    public class TACThreshold
    {
        /// <summary>
        /// Set only through the constructor. ReadThreshold refuses elements whose name is missing
        /// or empty.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Optional text, written only when non-empty. Reading a missing attribute gives an empty
        /// string, so an absent value stays absent after a write/read round trip.
        /// </summary>
        public string Value1 { get; set; }
        public string Value2 { get; set; }

        public TACThresholdType ThresholdType { get; private set; }
        public TACThresholdComparisonType ComparisonType { get; private set; }

        public TACThreshold(string name, TACThresholdType thresholdType, TACThresholdComparisonType comparisonType)
        {
            Name = name;
            ThresholdType = thresholdType;
            ComparisonType = comparisonType;
        }

        /// <summary>
        /// Writes ThresholdType and ComparisonType through the string helpers. A value the helpers
        /// do not map is written under its enum name, such as "unknown", which ReadThreshold then
        /// rejects.
        /// </summary>
        public virtual void Write(MyXmlWriter writer)
        {
            writer.WriteStartElement("Threshold");
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("thresholdType", GetThresholdTypeString(ThresholdType));
            writer.WriteAttributeString("comparisonType", GetComparisonTypeString(ComparisonType));
            if (!string.IsNullOrEmpty(Value1))
            {
                writer.WriteAttributeString("value1", Value1);
            }
            if (!string.IsNullOrEmpty(Value2))
            {
                writer.WriteAttributeString("value2", Value2);
            }

            writer.WriteEndElement();
        }

        // ReSharper disable once AssignNullToNotNullAttribute
        public static TACThreshold ReadThreshold(XPathNavigator thresholdNav)
        {
            // Each failed check returns null rather than throwing, so a bad element is dropped
            // without notice. ReadCategoryThreshold skips such nulls.
            if (thresholdNav == null)
            {
                return null;
            }

            string name = thresholdNav.GetAttribute("name", string.Empty);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var comparisonType = GetComparisonType(thresholdNav.GetAttribute("comparisonType", string.Empty));
            // Both types must be known. The comparison type is tested first. Input like
            // comparisonType="Greater-Than" passes, because matching lower-cases the text first.
            if (comparisonType == TACThresholdComparisonType.unknown)
            {
                return null;
            }

            var thresholdType = GetThresholdType(thresholdNav.GetAttribute("thresholdType", string.Empty));
            if (thresholdType == TACThresholdType.unknown)
            {
                return null;
            }

            // Category thresholds take their content from child elements; value1 and value2 on a
            // category element are not read.
            if (thresholdType == TACThresholdType.category)
            {
                return ReadCategoryThreshold(thresholdNav, name, comparisonType);
            }

            return new TACThreshold(name, thresholdType, comparisonType)
            {
                Value1 = thresholdNav.GetAttribute("value1", string.Empty),
                Value2 = thresholdNav.GetAttribute("value2", string.Empty)
            };
        }

        /// <summary>
        /// The caller has already validated the name and comparison type, so only the children are
        /// checked here.
        /// </summary>
        protected static TACThreshold ReadCategoryThreshold(XPathNavigator thresholdNav, string name, TACThresholdComparisonType comparisonType)
        {
            var t = new TACCategoryThreshold(name, TACThresholdType.category, comparisonType);
            // Each child goes through ReadThreshold, so children can be categories themselves and
            // nest to any depth. Invalid children are left out.
            foreach (XPathNavigator thresholdChild in thresholdNav.Select("Threshold"))
            {
                var childThreshold = ReadThreshold(thresholdChild);
                if (childThreshold != null)
                {
                    t.Thresholds.Add(childThreshold);
                }
            }

            // A category with no valid children is dropped, for example one whose only child lacks
            // a name.
            if (t.Thresholds.Count == 0) { return null; }
            return t;
        }

        /// <summary>
        /// The inverse of GetComparisonType for each known value: underscores in the enum names
        /// become hyphens in the XML text.
        /// </summary>
        protected static string GetComparisonTypeString(TACThresholdComparisonType comparisonType)
        {
            switch (comparisonType)
            {
                case TACThresholdComparisonType.and:
                    return "and";
                case TACThresholdComparisonType.or:
                    return "or";
                case TACThresholdComparisonType.greater_than:
                    return "greater-than";
                case TACThresholdComparisonType.greater_than_or_equal:
                    return "greater-than-or-equal";
                case TACThresholdComparisonType.less_than:
                    return "less-than";
                case TACThresholdComparisonType.less_than_or_equal:
                    return "less-than-or-equal";
                case TACThresholdComparisonType.equal:
                    return "equal";
                case TACThresholdComparisonType.not_equal:
                    return "not-equal";
                default:
                    return comparisonType.ToString();
            }
        }

        protected static TACThresholdComparisonType GetComparisonType(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                // Lower-casing makes the match case-insensitive. An unrecognised or empty string
                // falls through to unknown.
                switch (s.ToLower())
                {
                    case "and":
                        return TACThresholdComparisonType.and;
                    case "or":
                        return TACThresholdComparisonType.or;
                    case "greater-than":
                        return TACThresholdComparisonType.greater_than;
                    case "greater-than-or-equal":
                        return TACThresholdComparisonType.greater_than_or_equal;
                    case "less-than":
                        return TACThresholdComparisonType.less_than;
                    case "less-than-or-equal":
                        return TACThresholdComparisonType.less_than_or_equal;
                    case "equal":
                        return TACThresholdComparisonType.equal;
                    case "not-equal":
                        return TACThresholdComparisonType.not_equal;
                }
            }

            return TACThresholdComparisonType.unknown;
        }

        protected static TACThresholdType GetThresholdType(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                switch (s.ToLower())
                {
                    case "category":
                        return TACThresholdType.category;
                    // Case labels are lower-case because the input is lower-cased, while
                    // GetThresholdTypeString writes the camel-case form. Both spellings read back
                    // to the same value.
                    case "comparetoitem":
                        return TACThresholdType.compareToItem;
                    case "comparetovalue":
                        return TACThresholdType.compareToValue;
                }
            }

            return TACThresholdType.unknown;
        }

        protected static string GetThresholdTypeString(TACThresholdType thresholdType)
        {
            switch (thresholdType)
            {
                case TACThresholdType.category:
                    return "category";
                case TACThresholdType.compareToItem:
                    return "compareToItem";
                case TACThresholdType.compareToValue:
                    return "compareToValue";
                default:
                    return thresholdType.ToString();
            }
        }
    }

    /// <summary>
    /// A category threshold: the base attributes plus an ordered list of child thresholds.
    /// </summary>
    public class TACCategoryThreshold : TACThreshold
    {
        public List<TACThreshold> Thresholds { get; private set; }
        public TACCategoryThreshold(string name, TACThresholdType thresholdType, TACThresholdComparisonType comparisonType)
            : base(name, thresholdType, comparisonType)
        {
            Thresholds = new List<TACThreshold>();
        }

        /// <summary>
        /// Same attributes as the base Write, then each child written in list order inside this
        /// element, which is the layout ReadCategoryThreshold expects.
        /// </summary>
        public override void Write(MyXmlWriter writer)
        {
            writer.WriteStartElement("Threshold");
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("thresholdType", GetThresholdTypeString(ThresholdType));
            writer.WriteAttributeString("comparisonType", GetComparisonTypeString(ComparisonType));
            if (!string.IsNullOrEmpty(Value1))
            {
                writer.WriteAttributeString("value1", Value1);
            }
            if (!string.IsNullOrEmpty(Value2))
            {
                writer.WriteAttributeString("value2", Value2);
            }

            foreach (var t in Thresholds)
            {
                t.Write(writer);
            }

            writer.WriteEndElement();
        }
    }
}
