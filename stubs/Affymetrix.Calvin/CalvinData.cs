// Stand-in for the Affymetrix Calvin/Fusion .NET SDK (namespaces Affymetrix.Data.Calvin and
// Affymetrix.Calvin.ArraySetIO), written from its callers in src/ (CalvinHelper, BlobWriter, BoxPlotDataReader,
// SampleTableHelper, SampleFileUtilities, ARRFileReader): it holds only the types and members they call. The maker's
// SDK reads binary Calvin (AGCC) CEL/CHP files and ARR files; this one reads a plain text rendering of the same model,
// and writes the ARR form (ArraySetWriter); nothing in src/ writes CEL/CHP files, so tests write that text directly.
//
// Both forms: UTF-8 text, one record a line (LF or CR LF), fields separated by one TAB. Blank lines and lines that
// start with '#' are skipped, except inside a block of data rows. A field described as "rest of line" may hold TABs;
// no field can hold a line break. Nothing is trimmed.
//
// CEL / CHP file (read by CalvinProcessor):
//   AFFX-CALVIN-TEXT<TAB>1                      the first line, exactly; any other stream makes OpenCalvinData throw
//   HEADER<TAB>data type id<TAB>file id         opens the file's data header (e.g. affymetrix-quantification-analysis)
//   PARAM<TAB>name<TAB>type<TAB>value           a parameter of the open header; value = rest of line
//   HEADER<TAB>data type id<TAB>file id         inside a header: opens one of its parent data headers (nest freely)
//   END-HEADER                                  closes the open header
//   GROUP<TAB>name                              after the header: a data group; its data sets follow
//   DATASET<TAB>name                            a data set of the last group; its columns follow
//   COLUMN<TAB>name<TAB>type                    a column of the last data set, in row order
//   ROWS<TAB>n                                  closes the data set's columns; exactly n lines follow, each holding
//                                               one value per column, TAB-separated (no comments, no skipped lines)
// Types (CalvinType names, any case) and the CLR type of Parameter.ValueObject and of Column<T>:
//   Int16 short, UInt16 ushort, Int32 int, UInt32 uint, Float float, Ascii string, AsciiEncodedStrings string.
// Numbers are in invariant culture; Float also takes NaN, Infinity and -Infinity. A string value may be empty.
// Example (TABs shown as " | "), a CHP whose parent header is its CEL's:
//   AFFX-CALVIN-TEXT | 1
//   HEADER | affymetrix-quantification-analysis | 7c1e9a52-0001
//   PARAM | affymetrix-algorithm-param-quantification-scale | Ascii | log2
//   PARAM | affymetrix-chipsummary-all_probeset_mean | Float | 6.25
//   HEADER | affymetrix-calvin-intensity | 52b0c2d8-0002
//   PARAM | affymetrix-array-type | Ascii | HTA-2_0
//   PARAM | affymetrix-array-id | Ascii | 5a8c31f0-0003
//   END-HEADER
//   END-HEADER
//   GROUP | Quantification
//   DATASET | Quantification
//   COLUMN | ProbeSetName | Ascii
//   COLUMN | Quantification | Float
//   ROWS | 2
//   TC01000001.hg.1 | 5.25
//   TC01000002.hg.1 | 7.5
// A CEL has the data type id affymetrix-calvin-intensity and the group "Default Group" with the data set "Intensity"
// (column "Intensity", Float), which BoxPlotDataReader reads.
//
// ARR file (read by ArraySetParser, written by ArraySetWriter):
//   AFFX-ARRAYSET-TEXT<TAB>1                    the first line, exactly
//   PROPERTY<TAB>name<TAB>value                 a property of the array set: GUID, CreatedBy, CreatedDateTime,
//                                               CreatedStep, FilePath; value = rest of line
//   ARRAY                                       opens a physical array
//   PROPERTY<TAB>name<TAB>value                 inside ARRAY: a PhysicalArray property (GUID, ArrayName, AffyBarcode,
//                                               LibraryPackageName, CreatedBy, CreatedDateTime, CreatedStep,
//                                               PATAssignmentMethod, MasterFileGUID, MasterFileName, MediaFileGUID,
//                                               MediaFileName, MediaType; MediaRow and MediaCol are integers)
//   ATTRIBUTE<TAB>name<TAB>value                inside ARRAY: an array attribute (e.g. SCAN True); value = rest of line
//   END-ARRAY                                   closes the physical array
//   USER-ATTRIBUTE<TAB>type<TAB>name            a user (sample) attribute, e.g. String; name = rest of line
//   VALUE<TAB>value                             one value of the last user attribute; value = rest of line
// Property names are the C# names (any case). A string property that was never set is not written.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Affymetrix.Data.Calvin
{
	public enum CalvinType
	{
		Int16,
		UInt16,
		Int32,
		UInt32,
		Float,
		Ascii,
		AsciiEncodedStrings
	}

	public interface IParameter
	{
		string Name { get; }

		string ValueString { get; }
	}

	public class Parameter : IParameter
	{
		internal Parameter(string name, CalvinType type, object valueObject, string valueString)
		{
			Name = name;
			Type = type;
			ValueObject = valueObject;
			ValueString = valueString;
		}

		public string Name { get; }

		public CalvinType Type { get; }

		/// <summary>The value as its CLR type: short, ushort, int, uint, float or string (see CalvinType).</summary>
		public object ValueObject { get; }

		/// <summary>The value as the file writes it.</summary>
		public string ValueString { get; }
	}

	public class DataHeader
	{
		private readonly List<IParameter> _parameters = new List<IParameter>();
		private readonly List<DataHeader> _parentDataHeaders = new List<DataHeader>();

		internal DataHeader(string dataTypeIdentifier, string fileIdentifier)
		{
			DataTypeIdentifier = dataTypeIdentifier;
			FileIdentifier = fileIdentifier;
		}

		public string DataTypeIdentifier { get; }

		public string FileIdentifier { get; }

		/// <summary>The header's own parameters (each one a <see cref="Parameter"/>), not those of its parents.</summary>
		public IEnumerable<IParameter> Parameters
		{
			get { return _parameters.AsReadOnly(); }
		}

		/// <summary>The headers of the files this one was made from; never null.</summary>
		public IList<DataHeader> ParentDataHeaders
		{
			get { return _parentDataHeaders.AsReadOnly(); }
		}

		internal void AddParameter(Parameter parameter)
		{
			_parameters.Add(parameter);
		}

		internal void AddParent(DataHeader parent)
		{
			_parentDataHeaders.Add(parent);
		}
	}

	/// <summary>A column of a data set; the object is a <see cref="Column{T}"/> whose T follows <see cref="Type"/>.</summary>
	public abstract class Column
	{
		internal Column(string name, CalvinType type)
		{
			Name = name;
			Type = type;
		}

		public string Name { get; }

		public CalvinType Type { get; }

		internal abstract Array CreateValues(int rowCount);

		internal abstract void SetValue(Array values, int row, string text);

		internal static Column Create(string name, CalvinType type)
		{
			switch (type)
			{
				case CalvinType.Int16:
					return new Column<short>(name, type);
				case CalvinType.UInt16:
					return new Column<ushort>(name, type);
				case CalvinType.Int32:
					return new Column<int>(name, type);
				case CalvinType.UInt32:
					return new Column<uint>(name, type);
				case CalvinType.Float:
					return new Column<float>(name, type);
				default:
					return new Column<string>(name, type);
			}
		}

		internal static object ParseValue(CalvinType type, string text)
		{
			CultureInfo invariant = CultureInfo.InvariantCulture;
			switch (type)
			{
				case CalvinType.Int16:
					return short.Parse(text, NumberStyles.Integer, invariant);
				case CalvinType.UInt16:
					return ushort.Parse(text, NumberStyles.Integer, invariant);
				case CalvinType.Int32:
					return int.Parse(text, NumberStyles.Integer, invariant);
				case CalvinType.UInt32:
					return uint.Parse(text, NumberStyles.Integer, invariant);
				case CalvinType.Float:
					return float.Parse(text, NumberStyles.Float, invariant);
				default:
					return text;
			}
		}
	}

	public sealed class Column<T> : Column
	{
		internal Column(string name, CalvinType type)
			: base(name, type)
		{
		}

		internal override Array CreateValues(int rowCount)
		{
			return new T[rowCount];
		}

		internal override void SetValue(Array values, int row, string text)
		{
			((T[])values)[row] = (T)ParseValue(Type, text);
		}
	}

	public class DataSet
	{
		private readonly List<Column> _columns;

		internal DataSet(List<Column> columns, Array[] values, int rowCount)
		{
			_columns = columns;
			Values = values;
			RowCount = rowCount;
		}

		public IEnumerable<Column> Columns
		{
			get { return _columns.AsReadOnly(); }
		}

		internal IList<Column> ColumnList
		{
			get { return _columns.AsReadOnly(); }
		}

		/// <summary>One typed array (T[] of the column's Column&lt;T&gt;) per column.</summary>
		internal Array[] Values { get; }

		internal int RowCount { get; }
	}

	public class DataGroup
	{
		internal readonly Dictionary<string, DataSet> DataSetsByName = new Dictionary<string, DataSet>();

		public IDictionary<string, DataSet> DataSets
		{
			get { return new ReadOnlyDictionary<string, DataSet>(DataSetsByName); }
		}
	}

	public class CalvinData
	{
		internal readonly Dictionary<string, DataGroup> DataGroupsByName = new Dictionary<string, DataGroup>();

		/// <summary>The file's data header; null when the file was opened with OpenCalvinData_NoHeader.</summary>
		public DataHeader DataHeader { get; internal set; }

		public IDictionary<string, DataGroup> DataGroups
		{
			get { return new ReadOnlyDictionary<string, DataGroup>(DataGroupsByName); }
		}
	}

	/// <summary>Reads a CEL/CHP text file (format at the top of this file) and gives access to its data sets.</summary>
	public class CalvinProcessor
	{
		internal const string Signature = "AFFX-CALVIN-TEXT\t1";

		private readonly CalvinData _data;

		private CalvinProcessor(CalvinData data)
		{
			_data = data;
		}

		/// <summary>Reads the whole file from the stream (left open). Throws InvalidDataException if the stream
		/// does not hold such a file.</summary>
		public static CalvinProcessor OpenCalvinData(Stream stream, out CalvinData data)
		{
			return Open(stream, true, out data);
		}

		/// <summary>Like OpenCalvinData, but the file's header is passed over: data.DataHeader is null and only the
		/// data groups are kept (what BoxPlotDataReader needs from a CEL or CHP).</summary>
		public static CalvinProcessor OpenCalvinData_NoHeader(Stream stream, out CalvinData data)
		{
			return Open(stream, false, out data);
		}

		public uint GetDataSetRowCount(string dataGroupName, string dataSetName)
		{
			return (uint)FindDataSet(dataGroupName, dataSetName).RowCount;
		}

		/// <summary>A cursor over all rows of the data set. rowCount (the SDK's count of rows to have at hand) is
		/// not needed here: every row is in memory. Only reading is supported (readOnly must be true).</summary>
		public DataSetCursor OpenDataSet(string dataGroupName, string dataSetName, uint rowCount, bool readOnly)
		{
			if (!readOnly)
			{
				throw new NotSupportedException("The Calvin stand-in opens data sets for reading only.");
			}

			return new DataSetCursor(FindDataSet(dataGroupName, dataSetName));
		}

		private DataSet FindDataSet(string dataGroupName, string dataSetName)
		{
			DataGroup group;
			DataSet dataSet;
			if (!_data.DataGroupsByName.TryGetValue(dataGroupName, out group))
			{
				throw new KeyNotFoundException("No data group \"" + dataGroupName + "\" in the Calvin file.");
			}

			if (!group.DataSetsByName.TryGetValue(dataSetName, out dataSet))
			{
				throw new KeyNotFoundException("No data set \"" + dataSetName + "\" in data group \"" + dataGroupName + "\".");
			}

			return dataSet;
		}

		private static CalvinProcessor Open(Stream stream, bool keepHeader, out CalvinData data)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			data = new CalvinData();
			using (TextRecordReader reader = new TextRecordReader(stream, Signature))
			{
				string[] fields = reader.NextRecord(3);
				if (fields == null || fields[0] != "HEADER")
				{
					throw reader.Error("the file header (HEADER) must come first");
				}

				DataHeader header = ReadHeader(reader, fields);
				data.DataHeader = keepHeader ? header : null;
				ReadDataGroups(reader, data);
			}

			return new CalvinProcessor(data);
		}

		private static DataHeader ReadHeader(TextRecordReader reader, string[] headerFields)
		{
			if (headerFields.Length != 3)
			{
				throw reader.Error("HEADER needs a data type identifier and a file identifier");
			}

			DataHeader header = new DataHeader(headerFields[1], headerFields[2]);
			while (true)
			{
				string[] fields = reader.NextRecord(4);
				if (fields == null)
				{
					throw reader.Error("END-HEADER missing");
				}

				switch (fields[0])
				{
					case "PARAM":
						if (fields.Length != 4)
						{
							throw reader.Error("PARAM needs a name, a type and a value");
						}

						CalvinType type = reader.ParseType(fields[2]);
						header.AddParameter(new Parameter(fields[1], type, reader.ParseValue(type, fields[3]), fields[3]));
						break;
					case "HEADER":
						header.AddParent(ReadHeader(reader, reader.Split(3)));
						break;
					case "END-HEADER":
						return header;
					default:
						throw reader.Error("PARAM, HEADER or END-HEADER expected");
				}
			}
		}

		private static void ReadDataGroups(TextRecordReader reader, CalvinData data)
		{
			DataGroup group = null;
			string dataSetName = null;
			List<Column> columns = null;
			string[] fields;
			while ((fields = reader.NextRecord(3)) != null)
			{
				switch (fields[0])
				{
					case "GROUP":
						reader.CheckFieldCount(fields, 2);
						if (columns != null)
						{
							throw reader.Error("data set \"" + dataSetName + "\" has no ROWS");
						}

						if (data.DataGroupsByName.ContainsKey(fields[1]))
						{
							throw reader.Error("data group \"" + fields[1] + "\" given twice");
						}

						group = new DataGroup();
						data.DataGroupsByName.Add(fields[1], group);
						break;
					case "DATASET":
						reader.CheckFieldCount(fields, 2);
						if (group == null || columns != null)
						{
							throw reader.Error("DATASET must follow a GROUP or the ROWS of a data set");
						}

						if (group.DataSetsByName.ContainsKey(fields[1]))
						{
							throw reader.Error("data set \"" + fields[1] + "\" given twice");
						}

						dataSetName = fields[1];
						columns = new List<Column>();
						break;
					case "COLUMN":
						reader.CheckFieldCount(fields, 3);
						if (columns == null)
						{
							throw reader.Error("COLUMN outside a data set");
						}

						columns.Add(Column.Create(fields[1], reader.ParseType(fields[2])));
						break;
					case "ROWS":
						reader.CheckFieldCount(fields, 2);
						if (columns == null || columns.Count == 0)
						{
							throw reader.Error("ROWS must follow the COLUMNs of a data set");
						}

						int rowCount;
						if (!int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out rowCount))
						{
							throw reader.Error("ROWS needs a row count");
						}

						group.DataSetsByName.Add(dataSetName, ReadRows(reader, columns, rowCount));
						columns = null;
						break;
					default:
						throw reader.Error("GROUP, DATASET, COLUMN or ROWS expected");
				}
			}

			if (columns != null)
			{
				throw reader.Error("data set \"" + dataSetName + "\" has no ROWS");
			}
		}

		private static DataSet ReadRows(TextRecordReader reader, List<Column> columns, int rowCount)
		{
			Array[] values = new Array[columns.Count];
			for (int c = 0; c < columns.Count; c++)
			{
				values[c] = columns[c].CreateValues(rowCount);
			}

			for (int row = 0; row < rowCount; row++)
			{
				string[] cells = reader.NextLine();
				if (cells == null)
				{
					throw reader.Error("the file ends after " + row + " of " + rowCount + " rows");
				}

				if (cells.Length != columns.Count)
				{
					throw reader.Error(columns.Count + " values expected, " + cells.Length + " found");
				}

				for (int c = 0; c < columns.Count; c++)
				{
					try
					{
						columns[c].SetValue(values[c], row, cells[c]);
					}
					catch (FormatException)
					{
						throw reader.Error("\"" + cells[c] + "\" is not a " + columns[c].Type + " value");
					}
					catch (OverflowException)
					{
						throw reader.Error("\"" + cells[c] + "\" is out of range for " + columns[c].Type);
					}
				}
			}

			return new DataSet(columns, values, rowCount);
		}
	}

	/// <summary>Reads the rows of one data set; set <see cref="Row"/>, then read the columns' values.</summary>
	public sealed class DataSetCursor : IDisposable
	{
		private readonly DataSet _dataSet;
		private int _row;

		internal DataSetCursor(DataSet dataSet)
		{
			_dataSet = dataSet;
		}

		/// <summary>The data set's columns, in row order; each one is a Column&lt;T&gt; (see CalvinType).</summary>
		public IList<Column> Columns
		{
			get { return _dataSet.ColumnList; }
		}

		public uint RowCount
		{
			get { return (uint)_dataSet.RowCount; }
		}

		/// <summary>The current row, from 0 to RowCount - 1.</summary>
		public int Row
		{
			get
			{
				return _row;
			}

			set
			{
				if (value < 0 || value >= _dataSet.RowCount)
				{
					throw new ArgumentOutOfRangeException("value", value, "Row must be from 0 to RowCount - 1.");
				}

				_row = value;
			}
		}

		/// <summary>The column's place in the row (here its index), to hand to GetColumnValue_Fast.</summary>
		public int GetColumnOffset(Column column)
		{
			int offset = _dataSet.ColumnList.IndexOf(column);
			if (offset < 0)
			{
				throw new ArgumentException("The column is not one of this data set's.", "column");
			}

			return offset;
		}

		/// <summary>The column's value in the current row; columnOffset is what GetColumnOffset gave for it.</summary>
		public T GetColumnValue_Fast<T>(Column<T> column, int columnOffset)
		{
			if (columnOffset < 0 || columnOffset >= _dataSet.Values.Length || _dataSet.ColumnList[columnOffset] != column)
			{
				throw new ArgumentException("columnOffset is not the offset of the column.", "columnOffset");
			}

			return ((T[])_dataSet.Values[columnOffset])[_row];
		}

		public void Dispose()
		{
		}
	}

	/// <summary>Reads the records of the stand-in's text files (CEL/CHP and ARR), with line numbers for errors.</summary>
	internal sealed class TextRecordReader : IDisposable
	{
		private readonly StreamReader _reader;
		private string _line;
		private int _lineNumber;

		/// <summary>Reads from the stream, which stays open; throws InvalidDataException unless the first line is
		/// the signature.</summary>
		internal TextRecordReader(Stream stream, string signature)
		{
			_reader = new StreamReader(stream, new UTF8Encoding(false), true, 65536, true);
			if (NextLine() == null || _line != signature)
			{
				_reader.Dispose();
				throw new InvalidDataException("Not a stand-in Calvin text file: the first line must be \""
					+ signature.Replace("\t", "<TAB>") + "\".");
			}
		}

		/// <summary>The next line as it stands, split at every TAB; null at the end.</summary>
		internal string[] NextLine()
		{
			_line = _reader.ReadLine();
			if (_line == null)
			{
				return null;
			}

			_lineNumber++;
			return _line.Split('\t');
		}

		/// <summary>The next line that is not blank nor a comment, split into at most maxFields fields (the last
		/// one is the rest of the line); null at the end.</summary>
		internal string[] NextRecord(int maxFields)
		{
			do
			{
				if (NextLine() == null)
				{
					return null;
				}
			}
			while (_line.Length == 0 || _line[0] == '#');

			return Split(maxFields);
		}

		/// <summary>The current line split again into at most maxFields fields.</summary>
		internal string[] Split(int maxFields)
		{
			return _line.Split(new[] { '\t' }, maxFields);
		}

		internal void CheckFieldCount(string[] fields, int count)
		{
			if (fields.Length != count)
			{
				throw Error(fields[0] + " needs " + (count - 1) + " field(s)");
			}
		}

		internal CalvinType ParseType(string text)
		{
			CalvinType type;
			if (text.Length == 0 || !char.IsLetter(text[0]) || !Enum.TryParse(text, true, out type)
				|| !Enum.IsDefined(typeof(CalvinType), type))
			{
				throw Error("unknown type \"" + text + "\"");
			}

			return type;
		}

		internal object ParseValue(CalvinType type, string text)
		{
			try
			{
				return Column.ParseValue(type, text);
			}
			catch (FormatException)
			{
				throw Error("\"" + text + "\" is not a " + type + " value");
			}
			catch (OverflowException)
			{
				throw Error("\"" + text + "\" is out of range for " + type);
			}
		}

		internal InvalidDataException Error(string message)
		{
			return new InvalidDataException("Line " + _lineNumber + ": " + message + ".");
		}

		public void Dispose()
		{
			_reader.Dispose();
		}
	}
}
