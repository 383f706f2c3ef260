/*
 * Reads an XML description of algorithm parameters into an object tree. The constructor parses the
 * whole stream and hands each top-level AlgorithmConfig/Parameter element to SelectParameter.
 * SelectParameter picks a concrete class from the type attribute: SimpleParameter for scalar
 * kinds, ListParameter with its NameValuePair options, or CategoryParameter. A CategoryParameter's
 * child Parameter elements go through SelectParameter again, so categories can nest to any depth.
 * All parameter classes share BaseParameter, which keeps each attribute as the raw string read
 * from the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;

namespace TACLibrary.Config
{
    public class AlgorithmConfig
    {
        /// <summary>
        /// Top-level parameters in document order; nested parameters sit under their
        /// CategoryParameter and are not listed here.
        /// </summary>
        public List<IAlgorithmParameter> Parameters { get; private set; }

        /// <summary>
        /// Takes ownership of the stream: the using block disposes it when parsing ends, whether or
        /// not it succeeds. Any exception from SelectParameter escapes the constructor, so one bad
        /// element rejects the whole configuration.
        /// </summary>
        public AlgorithmConfig(Stream stream)
        {
            Parameters = new List<IAlgorithmParameter>();
            using (stream)
            {
                XPathDocument doc = new XPathDocument(stream);
                XPathNavigator nav = doc.CreateNavigator();

                // The path is relative to the document root, so only Parameter elements directly
                // under a root AlgorithmConfig element are read.
                foreach (XPathNavigator parameterNav in nav.Select("AlgorithmConfig/Parameter"))
                {
                    Parameters.Add(SelectParameter(parameterNav));
                }
            }
        }

        /// <summary>
        /// Builds one parameter from a Parameter element. GetAttribute returns an empty string for
        /// an absent attribute, so min, max, default and the other optional values are simply empty
        /// when not written.
        /// </summary>
        private IAlgorithmParameter SelectParameter(XPathNavigator parameterNav)
        {
            string paramaterName = parameterNav.GetAttribute("name", string.Empty);
            string parameterDescription = parameterNav.GetAttribute("description", string.Empty);
            string parameterType = parameterNav.GetAttribute("type", string.Empty);
            string algorithmString = parameterNav.GetAttribute("algorithmString", string.Empty);
            string defaultString = parameterNav.GetAttribute("default", string.Empty);
            string minString = parameterNav.GetAttribute("min", string.Empty);
            string maxString = parameterNav.GetAttribute("max", string.Empty);
            // required falls back to true and hidden to false when the attribute is absent or not
            // a boolean word; for example required="no" leaves required at true.
            bool required = ParseBool(parameterNav.GetAttribute("required", string.Empty), true);
            bool hidden = ParseBool(parameterNav.GetAttribute("hidden", string.Empty), false);

            // Only name and type are mandatory; every other attribute may be empty.
            if ((string.IsNullOrEmpty(paramaterName)) || (string.IsNullOrEmpty(parameterType)))
            {
                throw new ArgumentNullException("name or type cannot be null cannot be null for parameter");
            }

            // Matching is case-insensitive, so type="INT" selects SimpleParameter, but the Type
            // property keeps the spelling as written.
            switch (parameterType.ToLower())
            {
                case "none":
                case "file":
                case "real":
                case "bool":
                case "string":
                case "int":
                    return new SimpleParameter(paramaterName, parameterDescription, parameterType, algorithmString, required,
                        defaultString, minString, maxString, hidden);
                case "list":
                    ListParameter param = new ListParameter(paramaterName, parameterDescription, parameterType, algorithmString, required, 
                        defaultString, minString, maxString, hidden);
                    // Only direct NameValuePair children become options, in document order;
                    // repeated names are kept as separate entries.
                    foreach (XPathNavigator nameValuePairNav in parameterNav.Select("NameValuePair"))
                    {
                        string name = nameValuePairNav.GetAttribute("name", string.Empty);
                        string value = nameValuePairNav.GetAttribute("value", string.Empty);
                        if ((string.IsNullOrEmpty(name)) || (string.IsNullOrEmpty(value)))
                        {
                            throw new ArgumentNullException("name or value cannot be null for NameValuePair");
                        }
                        param.Options.Add(new NameValuePair(name, value));
                    }
                    return param;
                // The three container kinds share one class and differ only in the stored Type
                // string.
                case "category":
                case "single-category":
                case "container":
                    CategoryParameter categoryParameter = new CategoryParameter(paramaterName, parameterDescription, parameterType, algorithmString,
                        required, defaultString, minString, maxString, hidden, parameterNav.GetAttribute("separator", string.Empty));
                    // Each child goes through the same method, so a child with an unknown type
                    // throws and aborts the whole load.
                    foreach (XPathNavigator parameterNavUnderCategory in parameterNav.Select("Parameter"))
                    {
                        categoryParameter.Parameters.Add(SelectParameter(parameterNavUnderCategory));
                    }
                    return categoryParameter;
                default:
                    throw new NotSupportedException(
                        string.Format("The parameter type {0} is not supported.", parameterType));
            }
        }

        /// <summary>
        /// Returns defaultValue for null, empty or unparsable text; bool.TryParse accepts "true"
        /// and "false" in any letter case.
        /// </summary>
        private bool ParseBool(string boolString, bool defaultValue)
        {
            bool result;
            if (boolString != null && bool.TryParse(boolString, out result))
                return result;
            return defaultValue;            
        }
    }

    /// <summary>
    /// Holds the attribute values as given; nothing here parses min, max or default or checks them
    /// against the type. All properties are set once by the constructor.
    /// </summary>
    public abstract class BaseParameter : IAlgorithmParameter
    {
        #region IAlgorithmParameter Members

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Type { get; private set; }
        public string AlgorithmString { get; private set; }
        public bool Required { get; private set; }
        public string Default { get; private set; }
        public string Min { get; private set; }
        public string Max { get; private set; }
        public bool Hidden { get; private set; }

        #endregion

        public BaseParameter(string name, string desc, string type, string algorithmString, 
            bool required, string defaultString, string min, string max, bool hidden)
        {
            Name = name;
            Description = desc;
            Type = type;
            AlgorithmString = algorithmString;
            Required = required;
            Default = defaultString;
            Min = min;
            Max = max;
            Hidden = hidden;
        }
    }

    public class SimpleParameter : BaseParameter
    {
        public SimpleParameter(string name, string desc, string type, string algorithmString, 
            bool required, string defaultString, string min, string max, bool hidden)
            : base(name, desc, type, algorithmString, required, defaultString, min, max, hidden)
        {
        }
    }

    public class ListParameter : BaseParameter
    {
        /// <summary>
        /// Filled by SelectParameter after construction, in the order the NameValuePair elements
        /// appear.
        /// </summary>
        public List<NameValuePair> Options { get; private set; }

        public ListParameter(string name, string desc, string type, string algorithmString, 
            bool required, string defaultString, string min, string max, bool hidden)
            : base(name, desc, type, algorithmString, required, defaultString, min, max, hidden)
        {
            Options = new List<NameValuePair>();
        }
    }

    public class NameValuePair
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public class CategoryParameter : BaseParameter
    {
        public string Separator { get; private set; }
        public List<IAlgorithmParameter> Parameters { get; private set; }

        public CategoryParameter(string name, string desc, string type, string algorithmString, 
            bool required, string defaultString, string min, string max, bool hidden, string separator)
            : base(name, desc, type, algorithmString, required, defaultString, min, max, hidden)
        {
            this.Separator = separator;
            Parameters = new List<IAlgorithmParameter>();
        }
    }
}
