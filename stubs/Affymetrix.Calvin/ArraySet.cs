// Stand-in for the ARR (array set) part of the Affymetrix Calvin SDK (Affymetrix.Calvin.ArraySetIO), written from its
// callers in src/ (ARRFileReader, SampleFileUtilities): only what they call. It reads and writes the plain text ARR
// form described at the top of CalvinData.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Affymetrix.Data.Calvin;

namespace Affymetrix.Calvin.ArraySetIO
{
	public class ArraySetData
	{
		private readonly List<PhysicalArray> _physicalArrays = new List<PhysicalArray>();
		private readonly List<UserAttribute> _userAttributes = new List<UserAttribute>();

		public string GUID { get; set; }

		public string CreatedBy { get; set; }

		public string CreatedDateTime { get; set; }

		public string CreatedStep { get; set; }

		public string FilePath { get; set; }

		public IEnumerable<PhysicalArray> PhysArrayIterator
		{
			get { return _physicalArrays.AsReadOnly(); }
		}

		public IEnumerable<UserAttribute> UserAttrIterator
		{
			get { return _userAttributes.AsReadOnly(); }
		}

		public int UserAttrCount
		{
			get { return _userAttributes.Count; }
		}

		public void AddPhysicalArray(PhysicalArray array)
		{
			_physicalArrays.Add(array);
		}

		public void AddUserAttribute(UserAttribute attribute)
		{
			_userAttributes.Add(attribute);
		}

		public void RemoveUserAttribute(int index)
		{
			_userAttributes.RemoveAt(index);
		}

		/// <summary>Sets attribute to the first user attribute of that name (exact), or to null if there is none.</summary>
		public void FindUserAttribute(string name, ref UserAttribute attribute)
		{
			attribute = _userAttributes.Find(a => a.Name == name);
		}
	}

	public class PhysicalArray
	{
		internal readonly List<ArrayAttribute> ArrayAttributes = new List<ArrayAttribute>();

		public string GUID { get; set; }

		public string ArrayName { get; set; }

		public string AffyBarcode { get; set; }

		public string LibraryPackageName { get; set; }

		public string CreatedBy { get; set; }

		public string CreatedDateTime { get; set; }

		public string CreatedStep { get; set; }

		public string PATAssignmentMethod { get; set; }

		public string MasterFileGUID { get; set; }

		public string MasterFileName { get; set; }

		public string MediaFileGUID { get; set; }

		public string MediaFileName { get; set; }

		public string MediaType { get; set; }

		public int MediaRow { get; set; }

		public int MediaCol { get; set; }

		public void AddArrayAttribute(ArrayAttribute attribute)
		{
			ArrayAttributes.Add(attribute);
		}
	}

	public class ArrayAttribute
	{
		public ArrayAttribute(string name, string value)
		{
			Name = name;
			Value = value;
		}

		internal string Name { get; }

		internal string Value { get; }
	}

	public class UserAttribute
	{
		private readonly List<string> _values = new List<string>();

		public UserAttribute(string name, string type)
		{
			Name = name;
			Type = type;
		}

		public string Name { get; set; }

		public string Type { get; set; }

		public int UserAttrValueCount
		{
			get { return _values.Count; }
		}

		public IEnumerable<string> UserAttrValueIterator
		{
			get { return _values.AsReadOnly(); }
		}

		public void AddUserAttributeValue(string value)
		{
			_values.Add(value);
		}

		public void RemoveAllAttrValues()
		{
			_values.Clear();
		}
	}

	public static class ArraySetParser
	{
		internal const string Signature = "AFFX-ARRAYSET-TEXT\t1";

		// The properties the file holds, in the order ArraySetWriter writes them.
		internal static readonly string[] SetProperties = { "GUID", "CreatedBy", "CreatedDateTime", "CreatedStep", "FilePath" };

		internal static readonly string[] ArrayProperties =
		{
			"GUID", "ArrayName", "AffyBarcode", "LibraryPackageName", "CreatedBy", "CreatedDateTime", "CreatedStep",
			"PATAssignmentMethod", "MasterFileGUID", "MasterFileName", "MediaFileGUID", "MediaFileName", "MediaType",
			"MediaRow", "MediaCol"
		};

		/// <summary>Adds the array set in the file to data; throws if the file is not a stand-in ARR text file.</summary>
		public static void Parse(string filePath, ArraySetData data)
		{
			using (FileStream stream = File.OpenRead(filePath))
			using (TextRecordReader reader = new TextRecordReader(stream, Signature))
			{
				PhysicalArray array = null;
				UserAttribute userAttribute = null;
				string[] fields;
				while ((fields = reader.NextRecord(3)) != null)
				{
					UserAttribute lastUserAttribute = userAttribute;
					userAttribute = null;
					switch (fields[0])
					{
						case "PROPERTY":
							reader.CheckFieldCount(fields, 3);
							SetProperty(reader, array != null ? (object)array : data, fields[1], fields[2]);
							break;
						case "ARRAY":
							reader.CheckFieldCount(fields, 1);
							if (array != null)
							{
								throw reader.Error("END-ARRAY missing before ARRAY");
							}

							array = new PhysicalArray();
							break;
						case "ATTRIBUTE":
							reader.CheckFieldCount(fields, 3);
							if (array == null)
							{
								throw reader.Error("ATTRIBUTE outside ARRAY");
							}

							array.AddArrayAttribute(new ArrayAttribute(fields[1], fields[2]));
							break;
						case "END-ARRAY":
							reader.CheckFieldCount(fields, 1);
							if (array == null)
							{
								throw reader.Error("END-ARRAY without ARRAY");
							}

							data.AddPhysicalArray(array);
							array = null;
							break;
						case "USER-ATTRIBUTE":
							reader.CheckFieldCount(fields, 3);
							if (array != null)
							{
								throw reader.Error("USER-ATTRIBUTE inside ARRAY");
							}

							userAttribute = new UserAttribute(fields[2], fields[1]);
							data.AddUserAttribute(userAttribute);
							break;
						case "VALUE":
							fields = reader.Split(2);
							reader.CheckFieldCount(fields, 2);
							if (lastUserAttribute == null)
							{
								throw reader.Error("VALUE must follow USER-ATTRIBUTE or VALUE");
							}

							lastUserAttribute.AddUserAttributeValue(fields[1]);
							userAttribute = lastUserAttribute;
							break;
						default:
							throw reader.Error("PROPERTY, ARRAY, ATTRIBUTE, END-ARRAY, USER-ATTRIBUTE or VALUE expected");
					}
				}

				if (array != null)
				{
					throw reader.Error("END-ARRAY missing");
				}
			}
		}

		private static void SetProperty(TextRecordReader reader, object target, string name, string value)
		{
			string[] names = target is PhysicalArray ? ArrayProperties : SetProperties;
			string known = Array.Find(names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (known == null)
			{
				throw reader.Error("unknown property \"" + name + "\"");
			}

			PropertyInfo property = target.GetType().GetProperty(known);
			if (property.PropertyType == typeof(int))
			{
				int number;
				if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				{
					throw reader.Error(known + " needs an integer");
				}

				property.SetValue(target, number);
			}
			else
			{
				property.SetValue(target, value);
			}
		}
	}

	public static class ArraySetWriter
	{
		/// <summary>Writes data to the file (replacing it) in the stand-in's ARR text form. Throws ArgumentException
		/// for a value with a line break or a name or type with a TAB, which the form cannot hold.</summary>
		public static void Write(string filePath, ArraySetData data)
		{
			StringBuilder text = new StringBuilder();
			text.Append(ArraySetParser.Signature).Append('\n');
			WriteProperties(text, data, ArraySetParser.SetProperties);
			foreach (PhysicalArray array in data.PhysArrayIterator)
			{
				text.Append("ARRAY\n");
				WriteProperties(text, array, ArraySetParser.ArrayProperties);
				foreach (ArrayAttribute attribute in array.ArrayAttributes)
				{
					Append(text, "ATTRIBUTE", Check(attribute.Name, true), Check(attribute.Value, false));
				}

				text.Append("END-ARRAY\n");
			}

			foreach (UserAttribute attribute in data.UserAttrIterator)
			{
				Append(text, "USER-ATTRIBUTE", Check(attribute.Type, true), Check(attribute.Name, false));
				foreach (string value in attribute.UserAttrValueIterator)
				{
					Append(text, "VALUE", Check(value, false));
				}
			}

			File.WriteAllText(filePath, text.ToString(), new UTF8Encoding(false));
		}

		private static void WriteProperties(StringBuilder text, object source, string[] names)
		{
			foreach (string name in names)
			{
				object value = source.GetType().GetProperty(name).GetValue(source);
				if (value != null)
				{
					Append(text, "PROPERTY", name, Check(Convert.ToString(value, CultureInfo.InvariantCulture), false));
				}
			}
		}

		private static void Append(StringBuilder text, params string[] fields)
		{
			text.Append(string.Join("\t", fields)).Append('\n');
		}

		private static string Check(string field, bool noTab)
		{
			field = field ?? string.Empty;
			if (field.IndexOf('\n') >= 0 || field.IndexOf('\r') >= 0 || (noTab && field.IndexOf('\t') >= 0))
			{
				throw new ArgumentException("An ARR text file cannot hold \"" + field + "\" (line break or TAB).");
			}

			return field;
		}
	}
}
