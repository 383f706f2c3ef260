/*
 * Holds analysis settings as a key-indexed set of string-valued parameters and turns them into
 * typed values. Each TACAlgorithmParameter keeps a current and a default string. The Get* methods
 * read the current value, fall back to the default and then to a caller-given fallback.
 * LoadCommonParameters caches the common cutoffs as properties, so it has to run again after
 * Parameters changes; Load, Clone, Merge and UpdateCurrentValues each end by calling it. Settings
 * round-trip through XML with Save and Load, and layered settings are built by cloning a base and
 * merging another setting's values into it by key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml.XPath;
using System.IO;

namespace TACLibrary.Config
{
    /// <summary>
    /// One setting entry. Values are kept as strings and parsed only when read, so any text can be
    /// stored.
    /// </summary>
    public class TACAlgorithmParameter
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string CurrentValue { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Min and Max are carried through load, clone and save, but nothing here checks values
        /// against them.
        /// </summary>
        public float? Min { get; set; }
        public float? Max { get; set; }
        public bool Editable { get; set; }

        /// <summary>
        /// For float and int types the values are compared as numbers, so "0.050" and "0.05" count
        /// as equal. If either side fails to parse, or the type is anything else, the strings are
        /// compared exactly, so "True" and "true" differ.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                if ("float".Equals(Type, StringComparison.OrdinalIgnoreCase))
                {
                    float? cf = Utils.ParseFloat_EN(this.CurrentValue);
                    float? df = Utils.ParseFloat_EN(this.DefaultValue);
                    if (cf.HasValue && df.HasValue)
                        return cf.Value == df.Value;
                }
                else if ("int".Equals(Type, StringComparison.OrdinalIgnoreCase))
                {
                    int? ci = Utils.ParseInt_EN(this.CurrentValue);
                    int? di = Utils.ParseInt_EN(this.DefaultValue);
                    if (ci.HasValue && di.HasValue)
                        return ci.Value == di.Value;
                }
                return CurrentValue == DefaultValue;
            }
        }

        /// <summary>
        /// Copies every property into a new instance; the list subclass overrides this so that
        /// Options are copied too.
        /// </summary>
        public virtual TACAlgorithmParameter Clone()
        {
            return new TACAlgorithmParameter()
            {
                Name = this.Name,
                Key = this.Key,
                Category = this.Category,
                Type = this.Type,
                CurrentValue = this.CurrentValue,
                DefaultValue = this.DefaultValue,
                Editable = this.Editable,
                Max = this.Max,
                Min = this.Min
            };
        }
    }

    public class TACAlgorithmParameter_List : TACAlgorithmParameter
    {
        public List<Tuple<string, string>> Options { get; private set; }

        public TACAlgorithmParameter_List() : base()
        {
            Options = new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Creates new Tuple entries for the copy, so the clone's Options list can be changed
        /// without touching this one.
        /// </summary>
        public override TACAlgorithmParameter Clone()
        {
            TACAlgorithmParameter_List clone = new TACAlgorithmParameter_List()
            {
                Name = this.Name,
                Key = this.Key,
                Category = this.Category,
                Type = this.Type,
                CurrentValue = this.CurrentValue,
                DefaultValue = this.DefaultValue,
                Editable = this.Editable,
                Max = this.Max,
                Min = this.Min
            };

            foreach (var t in this.Options)
                clone.Options.Add(new Tuple<string, string>(t.Item1, t.Item2));
            return clone;
        }
    }

    public class TACAlgorithmSetting
    {
        public const string PARAMETER_EGA_GENELIST = "EGAGeneList";

        public const string GENE_FILTER_CATEGORY = "geneFilter";
        public const string EXON_FILTER_CATEGORY = "exonFilter";
        public const string EXPRESSED_CATEGORY = "expressed";
        public const string LIMMA_CATEGORY = "limma";
        public const string EVENT_ALGORITHM_CATEGORY = "eventAlgorithm";
        public const string EGA_CATEGORY = "EGA";
        public const string POSNEG_AUC_THRESHOLD_CATEGORY = "posNegAucThreshold";

        public const string KEY_GeneFCCutOff = "geneFCCutoff";
        public const string KEY_GenePCutOff = "genePCutoff";
        public const string KEY_GenePFDRCutOff = "geneFDRCutoff";
        public const string KEY_GeneUseFDR = "geneUseFDR";
        public const string KEY_ExonSICutOff = "exonSICutoff";
        public const string KEY_ExonPCutOff = "exonPCutoff";
        public const string KEY_ExonPFDRCutOff = "exonFDRCutoff";
        public const string KEY_ExonUseFDR = "exonUseFDR";
        public const string KEY_DABGThreshold = "dabg_thresh";
        public const string KEY_PercentageSampleThreshold = "cond_percent_threshold";
        public const string KEY_LimmaAnovaOption = "limma_anova_method";
        public const string KEY_EventAlgorithmMethod = "eventAlgorithmMethod";
        public const string KEY_EventPointerPCutOff = "eventPointerPCutoff";
        public const string KEY_EventScoreCutOff = "eventScoreCutoff";
        public const string KEY_CustomPosNegAUCThreshold = "custom_pos_neg_auc_threshold";

        /// <summary>
        /// Cache behind InstalledSetting, filled on first access.
        /// </summary>
        private static TACAlgorithmSetting _installedSetting = null;

        /// <summary>
        /// Keyed by each parameter's Key; in Load a later entry with the same key replaces an
        /// earlier one.
        /// </summary>
        public Dictionary<string, TACAlgorithmParameter> Parameters { get; private set; }

        /// <summary>
        /// These typed properties are snapshots taken by LoadCommonParameters and do not follow
        /// later edits to Parameters until it runs again.
        /// </summary>
        public float GeneFCCutOff { get; private set; }
        public float GenePCutOff { get; private set; }
        public float GenePFDRCutOff { get; private set; }
        public bool GeneUseFDR { get; private set; }
        public float ExonSICutOff { get; private set; }
        public float ExonPCutOff { get; private set; }
        public float ExonPFDRCutOff { get; private set; }
        public bool ExonUseFDR { get; private set; }

        public float DABGThreshold { get; private set; }
        public float PercentageSampleThreshold { get; private set; }
        public string LimmaAnovaOption { get; private set; }
        public EventAlgorithmOption EventAlgorithmOption { get; private set; }
        public float EventPointerPCutOff { get; private set; }

        /// <summary>
        /// Loads common parameters over an empty dictionary, so every typed property gets its
        /// built-in fallback, such as 2.0 for GeneFCCutOff.
        /// </summary>
        public TACAlgorithmSetting() : this(true)
        {
        }

        /// <summary>
        /// Passing false leaves the float and bool properties at zero and false until
        /// LoadCommonParameters runs. Load and Clone pass false because they fill Parameters first.
        /// </summary>
        public TACAlgorithmSetting(bool loadCommonParameters)
        {
            // Gives the option a value even when common parameters are not loaded here.
            EventAlgorithmOption = EventAlgorithmOption.Both;

            Parameters = new Dictionary<string, TACAlgorithmParameter>();

            if (loadCommonParameters)
                LoadCommonParameters();
        }

        /// <summary>
        /// Chooses the three result column keys for the current EventAlgorithmOption; the default
        /// branch is reached only for a value outside the three named cases.
        /// </summary>
        public void GetEventAlgorithmColumnKeys(out string eventNameColKey, out string eventScoreColKey, out string eventIDColKey)
        {
            switch (this.EventAlgorithmOption)
            {
                case EventAlgorithmOption.EventPointer:
                eventNameColKey = "event_type_as";
                eventScoreColKey = "event_pval_as";
                eventIDColKey = "event_id_as";
                break;
                case EventAlgorithmOption.EventEstimation:
                eventNameColKey = "event_estimation_type_as";
                eventScoreColKey = "event_estimation_score_as";
                eventIDColKey = "event_estimation_id_as";
                break;
                case EventAlgorithmOption.Both:
                    eventNameColKey = "event_combined_type_as";
                    eventScoreColKey = "event_combined_score_as";
                    eventIDColKey = "event_combined_id_as";
                    break;
                default:
                    throw new NotSupportedException("unknown event algorithm option: " + this.EventAlgorithmOption.ToString());
            }
        }

        /// <summary>
        /// True only when every parameter is at its default by the rules of
        /// TACAlgorithmParameter.IsDefault; a setting with no parameters counts as default.
        /// </summary>
        public bool IsDefault()
        {
            foreach (var p in Parameters.Values)
            {
                if (!p.IsDefault) return false;
            }
            return true;
        }

        /// <summary>
        /// Fills each empty current value with its default, so such parameters then report
        /// IsDefault, and afterwards refreshes the typed properties.
        /// </summary>
        public void UpdateCurrentValues()
        {
            foreach (var p in Parameters.Values)
            {
                if (string.IsNullOrEmpty(p.CurrentValue))
                    p.CurrentValue = p.DefaultValue;
            }
            LoadCommonParameters();
        }

        /// <summary>
        /// Each property reads its key through the Get* helpers. The second argument applies only
        /// when the key is missing or neither its current nor its default value is usable.
        /// </summary>
        private void LoadCommonParameters()
        {
            GeneFCCutOff = GetFloat(KEY_GeneFCCutOff, 2.0f);
            GenePCutOff = GetFloat(KEY_GenePCutOff, 0.05f);
            GenePFDRCutOff = GetFloat(KEY_GenePFDRCutOff, 0.05f);
            GeneUseFDR = GetBool(KEY_GeneUseFDR, false);
            ExonSICutOff = GetFloat(KEY_ExonSICutOff, 2.0f);
            ExonPCutOff = GetFloat(KEY_ExonPCutOff, 0.05f);
            ExonPFDRCutOff = GetFloat(KEY_ExonPFDRCutOff, 0.05f);
            ExonUseFDR = GetBool(KEY_ExonUseFDR, false);
            DABGThreshold = GetFloat(KEY_DABGThreshold, 0.05f);
            PercentageSampleThreshold = GetFloat(KEY_PercentageSampleThreshold, 50.0f);
            LimmaAnovaOption = GetString(KEY_LimmaAnovaOption, "eBayes");
            // Passing null makes a missing or empty method string end up as Both.
            EventAlgorithmOption = GetEventAlgorithmOption(GetString(KEY_EventAlgorithmMethod, null));
            EventPointerPCutOff = GetFloat(KEY_EventPointerPCutOff, 0.1f);
        }

        /// <summary>
        /// Parses case-insensitively, so "eventpointer" gives EventPointer; null, empty or
        /// unrecognised text gives Both.
        /// </summary>
        public static EventAlgorithmOption GetEventAlgorithmOption(string s)
        {
            EventAlgorithmOption result;
            if (string.IsNullOrEmpty(s) || !Enum.TryParse<EventAlgorithmOption>(s, true, out result))
                result = EventAlgorithmOption.Both;
            return result;
        }

        /// <summary>
        /// Returns the current value unless it is null or empty, then the stored default, then
        /// defaultValue. For example, current "" with default "eBayes" returns "eBayes".
        /// </summary>
        public string GetString(string key, string defaultValue)
        {
            TACAlgorithmParameter parameter;
            if (this.Parameters.TryGetValue(key, out parameter))
            {
                if (!string.IsNullOrEmpty(parameter.CurrentValue))
                    return parameter.CurrentValue;
                if (!string.IsNullOrEmpty(parameter.DefaultValue))
                    return parameter.DefaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Like GetString, but it also falls through on text that does not parse, so current "abc"
        /// with default "0.05" returns 0.05.
        /// </summary>
        public float GetFloat(string key, float defaultValue)
        {
            TACAlgorithmParameter parameter;
            if (this.Parameters.TryGetValue(key, out parameter))
            {
                float? v;
                v = Utils.ParseFloat_EN(parameter.CurrentValue);
                if (v.HasValue) return v.Value;
                v = Utils.ParseFloat_EN(parameter.DefaultValue);
                if (v.HasValue) return v.Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Same order as GetFloat; bool.TryParse accepts true or false in any letter case, so
        /// "TRUE" reads as true.
        /// </summary>
        public bool GetBool(string key, bool defaultValue)
        {
            TACAlgorithmParameter parameter;
            if (this.Parameters.TryGetValue(key, out parameter))
            {
                bool v;
                if (!string.IsNullOrEmpty(parameter.CurrentValue) && bool.TryParse(parameter.CurrentValue, out v))
                    return v;
                if (!string.IsNullOrEmpty(parameter.DefaultValue) && bool.TryParse(parameter.DefaultValue, out v))
                    return v;
            }
            return defaultValue;
        }

        /// <summary>
        /// Writes every parameter as a Parameter element under a TACAlgorithmSetting root and
        /// disposes the stream at the end. A parameter at its default is saved with an empty
        /// currentValue. Load reads that back as empty, and UpdateCurrentValues later turns it into
        /// the default again.
        /// </summary>
        public void Save(Stream stream)
        {
            using (stream)
            {
                MyXmlWriter writer = new MyXmlWriter();
                writer.WriteStartElement("TACAlgorithmSetting");
                foreach (TACAlgorithmParameter p in this.Parameters.Values)
                {
                    writer.WriteStartElement("Parameter");
                    writer.WriteAttributeString("category", p.Category);
                    writer.WriteAttributeString("name", p.Name);
                    writer.WriteAttributeString("key", p.Key);
                    writer.WriteAttributeString("currentValue", p.IsDefault ? string.Empty : p.CurrentValue);
                    writer.WriteAttributeString("defaultValue", p.DefaultValue);
                    writer.WriteAttributeString("type", p.Type);
                    // Numbers are written with Utils.EnglishCulture, the same culture used when
                    // they are parsed on load.
                    if (p.Min.HasValue)
                        writer.WriteAttributeString("min", p.Min.Value.ToString(Utils.EnglishCulture));
                    if (p.Max.HasValue)
                        writer.WriteAttributeString("max", p.Max.Value.ToString(Utils.EnglishCulture));
                    // editable is written only when false, as "False". Load treats anything but a
                    // case-insensitive "false" as editable, so an absent attribute means true.
                    if (!p.Editable)
                        writer.WriteAttributeString("editable", p.Editable.ToString());

                    // List options are written as Option child elements, the form Load reads back.
                    if ("list".Equals(p.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var t in ((TACAlgorithmParameter_List)p).Options)
                        {
                            writer.WriteStartElement("Option");
                            writer.WriteAttributeString("name", t.Item1);
                            writer.WriteAttributeString("value", t.Item2);
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Finish();
                writer.SaveToStream(stream);
            }
        }

        private static float GetFloat(XPathNavigator nav, string attributeName)
        {
            return float.Parse(nav.GetAttribute(attributeName, string.Empty), Utils.EnglishCulture);
        }

        private static bool GetBool(XPathNavigator nav, string attributeName)
        {
            return bool.Parse(nav.GetAttribute(attributeName, string.Empty));
        }

        /// <summary>
        /// Builds a setting from the Parameter children of the given node. The constructor gets
        /// false because Parameters is still empty; LoadCommonParameters runs at the end, once all
        /// entries are in.
        /// </summary>
        public static TACAlgorithmSetting Load(XPathNavigator algorithmSettingNav)
        {
            TACAlgorithmSetting setting = new TACAlgorithmSetting(false);
            foreach (XPathNavigator nav in algorithmSettingNav.Select("Parameter"))
            {
                var category = nav.GetAttribute("category", string.Empty);
                var name = nav.GetAttribute("name", string.Empty);
                var key = nav.GetAttribute("key", string.Empty);
                var defaultValue = nav.GetAttribute("defaultValue", string.Empty);
                var type = nav.GetAttribute("type", string.Empty);
                // Entries lacking any of these five attributes are skipped without an error;
                // currentValue, min, max and editable may be absent.
                if (Utils.IsAnyNullOrEmpty(category, name, key, defaultValue, type))
                    continue;
                var currentValue = nav.GetAttribute("currentValue", string.Empty);
                // min and max stay null when absent or not a number.
                float? min = Utils.ParseFloat_EN(nav.GetAttribute("min", string.Empty));
                float? max = Utils.ParseFloat_EN(nav.GetAttribute("max", string.Empty));
                bool editable = !"false".Equals(nav.GetAttribute("editable", string.Empty), StringComparison.OrdinalIgnoreCase);

                bool isList = "list".Equals(type, StringComparison.OrdinalIgnoreCase);
                TACAlgorithmParameter p;
                if (isList)
                    p = new TACAlgorithmParameter_List();
                else
                    p = new TACAlgorithmParameter();
                p.Category = category;
                p.Name = name;
                p.Key = key;
                p.CurrentValue = currentValue;
                p.DefaultValue = defaultValue;
                p.Type = type;
                p.Min = min;
                p.Max = max;
                p.Editable = editable;

                if (isList)
                {
                    TACAlgorithmParameter_List pList = (TACAlgorithmParameter_List)p;
                    // Option names and values are taken as they are, even when empty.
                    foreach (XPathNavigator optionNav in nav.Select("Option"))
                    {
                        pList.Options.Add(new Tuple<string, string>(
                            optionNav.GetAttribute("name", string.Empty),
                            optionNav.GetAttribute("value", string.Empty)));
                    }
                }
                // A later entry with the same key replaces an earlier one.
                setting.Parameters[p.Key] = p;
            }
            setting.LoadCommonParameters();
            return setting;
        }

        /// <summary>
        /// Expects a TACAlgorithmSetting root element and disposes the stream when done.
        /// </summary>
        public static TACAlgorithmSetting Load(Stream stream)
        {
            using (stream)
            {
                 var navigator = new XPathDocument(stream).CreateNavigator();
                var settingNav = navigator.SelectSingleNode("TACAlgorithmSetting");
                return Load(settingNav);
            }
        }

        /// <summary>
        /// Loads the tac_default_algorithm_setting.config file located by Utils.GetAssemblyFilePath
        /// on first read and returns that same instance afterwards. Any change made to it is seen
        /// by every later caller, which is why TACArrayConfig works on a Clone.
        /// </summary>
        public static TACAlgorithmSetting InstalledSetting
        {
            get
            {
                if (_installedSetting == null)
                {
                    var stream = File.OpenRead(Utils.GetAssemblyFilePath("tac_default_algorithm_setting.config", true));
                    _installedSetting = TACAlgorithmSetting.Load(stream);
                }
                return _installedSetting;
            }
        }

        /// <summary>
        /// Returns a copy of dest in which each parameter whose key also exists in source takes the
        /// source's current value, and also its default when overrideDefault is true. Keys found
        /// only in source are ignored, and dest itself is left unchanged. An empty source current
        /// value is copied as well, so it clears the value in the result.
        /// </summary>
        public static TACAlgorithmSetting Merge(TACAlgorithmSetting source, TACAlgorithmSetting dest,
            bool overrideDefault)
        {
            var result = dest.Clone();
            foreach (var p in source.Parameters.Values)
            {
                TACAlgorithmParameter np;
                if (result.Parameters.TryGetValue(p.Key, out np))
                {
                    np.CurrentValue = p.CurrentValue;
                    if (overrideDefault)
                        np.DefaultValue = p.DefaultValue;
                }
            }
            result.LoadCommonParameters();
            return result;
        }

        /// <summary>
        /// Deep copy: each parameter goes through its virtual Clone, then the typed properties are
        /// rebuilt from the copies.
        /// </summary>
        public TACAlgorithmSetting Clone()
        {
            var result = new TACAlgorithmSetting(false);
            foreach (var p in this.Parameters.Values)
            {
                result.Parameters[p.Key] = p.Clone();
            }
            result.LoadCommonParameters();
            return result;
        }
    }
}
