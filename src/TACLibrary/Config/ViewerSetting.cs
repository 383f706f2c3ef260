/*
 * Stores viewer settings as typed values keyed by string, with named child settings nested to any
 * depth, and saves the tree as XML. Each Set overload records a change only when the value already
 * stored with that exact type differs, and Modified reports a change anywhere in the tree.
 * LoadFromStream fills the dictionaries directly, so a freshly loaded tree reports no change. The
 * XML records each value's full CLR type name, and loading accepts only the seven names cached in
 * the static fields, throwing for any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Media;

namespace TACLibrary.Config
{
	public class ViewerSetting
	{
		/// <summary>
		/// Created lazily by GetSubConfig and null until a child is first requested; once it
		/// exists, saving writes a SubConfigs element.
		/// </summary>
		private Dictionary<string, ViewerSetting> _subConfigs;
		private bool _modified;

		/// <summary>
		/// Returns the existing child for the name, or creates and registers an empty one. Creating
		/// a child does not mark this setting modified, but a later save still writes the empty
		/// child.
		/// </summary>
		public ViewerSetting GetSubConfig(string subConfigName)
		{
			if (_subConfigs == null)
			{
				_subConfigs = new Dictionary<string,ViewerSetting>();
			}
			ViewerSetting config;
			if (!_subConfigs.TryGetValue(subConfigName, out config))
			{
				config = new ViewerSetting();
				_subConfigs[subConfigName] = config;
			}
			return config;
		}

		/// <summary>
		/// A null value removes the key instead of storing null. Storing a string equal to the one
		/// already held does nothing and leaves Modified untouched.
		/// </summary>
		public void Set(string key, string value)
		{
			if (value == null)
			{
				Remove(key);
				return;
			}
			string oldValue;
			if (this.Get<string>(key, out oldValue) && oldValue == value)
				return;

			_dictionary[key] = value;
			_modified = true;
		}

		/// <summary>
		/// The typed overloads share one rule: the write is skipped only if the key already holds a
		/// value of this same type that compares equal. A key holding the string "5" is overwritten
		/// by Set(key, 5), which marks the setting modified.
		/// </summary>
		public void Set(string key, int value)
		{
			int oldValue;
			if (this.Get<int>(key, out oldValue) && oldValue == value)
				return;

			_dictionary[key] = value;
			_modified = true;
		}

		public void Set(string key, double value)
		{
			double oldValue;
			if (this.Get<double>(key, out oldValue) && oldValue == value)
				return;

			_dictionary[key] = value;
			_modified = true;
		}

		public void Set(string key, bool value)
		{
			bool oldValue;
			if (this.Get<bool>(key, out oldValue) && oldValue == value)
				return;

			_dictionary[key] = value;
			_modified = true;
		}

		public void Set(string key, float value)
		{
			float oldValue;
			if (this.Get<float>(key, out oldValue) && oldValue == value)
				return;

			_dictionary[key] = value;
			_modified = true;
		}

		public void Set(string key, Color value)
		{
			Color oldValue;
			if (this.Get<Color>(key, out oldValue) && oldValue == value)
				return;

			_dictionary[key] = value;
			_modified = true;
		}

		/// <summary>
		/// Succeeds only when the stored object is of type T, with no numeric conversion. A value
		/// stored as int reads back false through Get&lt;long&gt;, and value is set to default.
		/// </summary>
		public bool Get<T>(string key, out T value)
		{
			object objValue;
			if (_dictionary.TryGetValue(key, out objValue))
			{
				if (objValue != null && objValue is T)
				{
					value = (T)objValue;
					return true;
				}
			}
			value = default(T);
			return false;
		}

		/// <summary>
		/// Falls back to defaultValue whenever the typed Get fails, whether the key is missing or
		/// holds another type.
		/// </summary>
		public T Get<T>(string key, T defaultValue)
		{
			T value;
			if (this.Get<T>(key, out value))
			{
				return value;
			}
			return defaultValue;
		}

		/// <summary>
		/// Marks the setting modified only when the key actually existed.
		/// </summary>
		public void Remove(string key)
		{
			if (_dictionary.Remove(key))
				_modified = true;
		}

		public void RemoveSubConfig(string subConfigName)
		{
			if (_subConfigs != null && _subConfigs.Remove(subConfigName))
				_modified = true;
		}

		/// <summary>
		/// Recurses into every sub-config, so a change at any depth makes every ancestor report
		/// true.
		/// </summary>
		public bool Modified
		{
			get
			{
				if (_modified)
					return true;

				if (_subConfigs != null)
				{
					if (_subConfigs.Values.Any(c => { return c.Modified; }))
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Disposes the stream. The result starts unmodified because values bypass the Set methods.
		/// </summary>
		public static ViewerSetting LoadFromStream(System.IO.Stream stream)
		{
			using (stream)
			{
				var config = new ViewerSetting();
				var doc = new XPathDocument(stream);
				var nav = doc.CreateNavigator();
				LoadConfigValues(config, nav);
				return config;
			}
		}

		/// <summary>
		/// The same routine handles the root and each SubConfig element, because WriteConfig nests
		/// a complete Config inside every SubConfig, so the relative paths resolve at each level.
		/// Settings with an empty Value are skipped whatever their Type. Parse errors and unknown
		/// types throw and stop the load.
		/// </summary>
		private static void LoadConfigValues(ViewerSetting config, XPathNavigator nav)
		{
			foreach (XPathNavigator settingNav in nav.Select("Config/Settings/Setting"))
			{
				var key = settingNav.GetAttribute("Key", string.Empty);
				var type = settingNav.GetAttribute("Type", string.Empty);
				var value = settingNav.GetAttribute("Value", string.Empty);
				if (!string.IsNullOrEmpty(value))
				{
					if (_stringType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						config._dictionary[key] = value;
					}
					else if (_boolType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						// Boolean.Parse accepts the True/False text that WriteConfig produces.
						config._dictionary[key] = Boolean.Parse(value);
					}
					else if (_floatType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						config._dictionary[key] = float.Parse(value, TACLibrary.Utils.EnglishCulture);
					}
					else if (_doubleType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						config._dictionary[key] = double.Parse(value, TACLibrary.Utils.EnglishCulture);
					}
					else if (_intType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						config._dictionary[key] = int.Parse(value, TACLibrary.Utils.EnglishCulture);
					}
					else if (_longType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						config._dictionary[key] = Int64.Parse(value, TACLibrary.Utils.EnglishCulture);
					}
					else if (_colorType.Equals(type, StringComparison.OrdinalIgnoreCase))
					{
						config._dictionary[key] = TACLibrary.Utils.StringToColor(value);
					}
					else
					{
						throw new NotSupportedException(string.Format("The type {0} is not supported.", type));
					}
				}
			}

			foreach (XPathNavigator subConfigNav in nav.Select("Config/SubConfigs/SubConfig"))
			{
				var subConfigName = subConfigNav.GetAttribute("SubConfigName", string.Empty);
				if (!string.IsNullOrEmpty(subConfigName))
				{
					var subConfig = config.GetSubConfig(subConfigName);
					LoadConfigValues(subConfig, subConfigNav);
				}
			}
		}

		/// <summary>
		/// Disposes destStream. A null encoding makes XmlTextWriter write UTF-8 without an encoding
		/// declaration.
		/// </summary>
		public void SaveToStream(System.IO.Stream destStream)
		{
			using (destStream)
			{
				using (XmlTextWriter writer = new XmlTextWriter(destStream, null))
				{
					writer.Formatting = Formatting.Indented;
					writer.WriteStartDocument();
					WriteConfig(this, writer);
					writer.WriteEndDocument();
				}
			}
		}

		/// <summary>
		/// Each setting's Type attribute is the full name of its runtime type, for example
		/// System.Int32 for an int, which is exactly what the static type-name fields compare
		/// against on load.
		/// </summary>
		private static void WriteConfig(ViewerSetting config, XmlTextWriter writer)
		{
			writer.WriteStartElement("Config");

			// Write settings
			writer.WriteStartElement("Settings");
			foreach (var kvp in config._dictionary)
			{
				var value = kvp.Value;
				if (value == null)
					continue;

				writer.WriteStartElement("Setting");
				writer.WriteAttributeString("Key", kvp.Key);
				var type = value.GetType();
				writer.WriteAttributeString("Type", type.FullName);
				if (type == typeof(string) || type == typeof(bool))
				{
					writer.WriteAttributeString("Value", value.ToString());
				}
				else if (type == typeof(float))
				{
					writer.WriteAttributeString("Value", ((float)value).ToString(TACLibrary.Utils.EnglishCulture));
				}
				else if (type == typeof(double))
				{
					writer.WriteAttributeString("Value", ((double)value).ToString(TACLibrary.Utils.EnglishCulture));
				}
				else if (type == typeof(int))
				{
					writer.WriteAttributeString("Value", ((int)value).ToString(TACLibrary.Utils.EnglishCulture));
				}
				else if (type == typeof(long))
				{
					writer.WriteAttributeString("Value", ((long)value).ToString(TACLibrary.Utils.EnglishCulture));
				}
				else if (type == typeof(Color))
				{
					writer.WriteAttributeString("Value", TACLibrary.Utils.ColorToString((Color)value));
				}
				else
				{
					// Values reach the dictionary only through the Set overloads and loading, and
					// both store only the seven types handled above.
					throw new NotSupportedException(string.Format("The type {0} is not supported.", type.FullName));
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			// Write sub configs
			if (config._subConfigs != null)
			{
				writer.WriteStartElement("SubConfigs");
				foreach (var kvp in config._subConfigs)
				{
					writer.WriteStartElement("SubConfig");
					writer.WriteAttributeString("SubConfigName", kvp.Key);
					WriteConfig(kvp.Value, writer);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Values are stored boxed under their own runtime type, and Get relies on that type to
		/// decide whether a value matches.
		/// </summary>
		private Dictionary<string, object> _dictionary = new Dictionary<string, object>();

		public ViewerSetting()
		{
		}

		/// <summary>
		/// Full type names used to map the XML Type attribute back to a parser; they are matched
		/// ignoring case.
		/// </summary>
		private static string _stringType = typeof(string).FullName;
		private static string _boolType = typeof(bool).FullName;
		private static string _floatType = typeof(float).FullName;
		private static string _doubleType = typeof(double).FullName;
		private static string _intType = typeof(int).FullName;
		private static string _longType = typeof(long).FullName;
		private static string _colorType = typeof(Color).FullName;
	}
}
