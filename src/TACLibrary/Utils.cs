/*
 * Shared enums and helpers used across the library. Utils covers several jobs: file and folder
 * helpers that can look beside the library assembly, number parsing and formatting through the
 * en-US culture, and key parsing for numbered group and sub-contrast columns that
 * ColumnKeys_Analysis relies on. It also converts colors, int lists and bytes to and from text.
 * The trailing static classes hold fixed column keys, file extensions and organism names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Security.Cryptography;
using TACLibrary.Table;
using TACLibrary;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;

namespace TACLibrary
{
	public enum ChpFileType { Chp, Combined, AltSplice, Exon }
	
	public enum ProbeMode { Constitutive, Alternative }
	public enum PsrType { PSR, SPACER, ADDBACK }
	/// <summary>
	/// Match Strand.STRAND in C++
	/// </summary>
	public enum Strand { Positive, Negative }
	/// <summary>
	/// Should match TACAnalyze.h ArrayType
	/// </summary>
	public enum AnnotationFileType { miRNA/* = 0*/, Transcript/* = 1*/, Probeset/* = 2*/, Annot/* = 3*/, Unknown/* = 4*/ }
	/// <summary>
	/// TextFile is the type TextFileAnalysis.Create stores for results built from a tab-separated
	/// matrix.
	/// </summary>
	public enum AnalysisType { GeneExp, GeneExonExp, GeneEGA, GeneExonEGA, ProbesetSummarize, TextFile }
	
	public static class Utils
	{
		/// <summary>
		/// Fixed culture for number text: "1.5" parses as one and a half even where the machine
		/// locale uses a comma as decimal separator.
		/// </summary>
		public static CultureInfo EnglishCulture { get; } = CultureInfo.GetCultureInfo("en-US");

		public static string GetAssemblyDirectory()
		{
			return Path.GetDirectoryName(typeof(Utils).Assembly.Location);
		}

		/// <summary>
		/// Path of a file that ships beside the library.
		/// </summary>
		public static string GetAssemblyFilePath(string fileName, bool throwError)
		{
			// Returns null when the file is missing and throwError is false, whereas
			// GetLibraryFilePath returns an empty string in that case.
			string filePath = Path.Combine(GetAssemblyDirectory(), fileName);
			if (!File.Exists(filePath))
			{
				if (throwError)
					throw new FileNotFoundException("File not found: " + filePath, filePath);
				return null;
			}
			return filePath;
		}

		/// <summary>
		/// Looks for the file in the library folder, then beside the library; "" when not found and throwOnNotFound is false.
		/// </summary>
		public static string GetLibraryFilePath(string fileName, string libraryPath, bool throwOnNotFound)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				// libraryPath is tried before the assembly folder, so a copy in the library folder
				// wins. Null or empty folders are skipped, and an empty fileName goes straight to
				// the not-found branch.
				foreach (var dir in new[] { libraryPath, GetAssemblyDirectory() })
				{
					if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, fileName)))
						return Path.Combine(dir, fileName);
				}
			}
			if (throwOnNotFound)
				throw new FileNotFoundException(string.Format("The library file \"{0}\" is not found in the library folder \"{1}\".", fileName, libraryPath), fileName);
			return string.Empty;
		}

		public static string GetApplicationVersion()
		{
			Version ver = Assembly.GetExecutingAssembly().GetName().Version;
			return ver != null ? ver.ToString() : "Unknown";
		}

		public static void CreateDirectoryIfNotExist(string directoryPath)
		{
			if (!Directory.Exists(directoryPath))
				Directory.CreateDirectory(directoryPath);
		}

		public static bool TryDelete(string filePath)
		{
			try
			{
				// A missing file counts as success, and any exception from the delete gives false
				// instead of propagating.
				if (File.Exists(filePath))
					File.Delete(filePath);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool TryDeleteDir(string directoryPath)
		{
			try
			{
				if (Directory.Exists(directoryPath))
					Directory.Delete(directoryPath, true);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static void MoveFile(string source, string destination)
		{
			// File.Move does not overwrite, so an existing destination is deleted first.
			if (File.Exists(destination))
				File.Delete(destination);
			File.Move(source, destination);
		}

		public static void MoveDirectory(string source, string destination)
		{
			// Same approach for folders; the destination is deleted with all its contents.
			if (Directory.Exists(destination))
				Directory.Delete(destination, true);
			Directory.Move(source, destination);
		}

		/// <summary>
		/// File path of a CEL or CHP file without its extensions (e.g. "a.rma-gene-full.chp" gives "a").
		/// </summary>
		public static string GetChpFileNameWithoutExtension(string chpFilePath)
		{
			string fileName = Path.GetFileName(chpFilePath);
			// Cuts at the first dot, so every extension goes. A name starting with a dot, such as
			// ".cel", has dot 0 and is kept whole.
			int dot = fileName.IndexOf('.');
			return Path.Combine(Path.GetDirectoryName(chpFilePath), dot > 0 ? fileName.Substring(0, dot) : fileName);
		}

		/// <summary>
		/// Reads the "#%key=value" header lines (and skips other '#' lines); returns the first other line.
		/// </summary>
		public static string SkipHeaders(StreamReader reader, out Dictionary<string, string> headers)
		{
			headers = new Dictionary<string, string>();
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (!line.StartsWith("#"))
					return line;
				// A line like #%chip_type=X stores chip_type with value X. The check equal > 2
				// rejects an empty key, plain # lines are skipped, and a repeated key keeps its
				// last value. At end of stream the method returns null with the headers read so
				// far.
				int equal = line.IndexOf('=');
				if (line.StartsWith("#%") && equal > 2)
					headers[line.Substring(2, equal - 2)] = line.Substring(equal + 1);
			}
			return null;
		}

		/// <summary>
		/// Splits a delimited line; a field in double quotes may hold the delimiter and doubled quotes.
		/// </summary>
		public static List<string> ParseLine(string line, char delimiter)
		{
			var fields = new List<string>();
			if (line == null)
				return fields;
			var field = new StringBuilder();
			bool quoted = false;
			// Example with ',': a,"b,""c""",d gives a, then b,"c", then d. A quote inside an
			// unquoted field also starts quoting, a trailing delimiter adds an empty last field,
			// and an empty line gives one empty field.
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (quoted)
				{
					if (c != '"')
						field.Append(c);
					else if (i + 1 < line.Length && line[i + 1] == '"')
						field.Append(line[++i]);
					else
						quoted = false;
				}
				else if (c == '"')
					quoted = true;
				else if (c == delimiter)
				{
					fields.Add(field.ToString());
					field.Clear();
				}
				else
					field.Append(c);
			}
			fields.Add(field.ToString());
			return fields;
		}

		/// <summary>
		/// A predicate matching a whole string, case-insensitively, against a pattern with '*' and '?' wildcards.
		/// </summary>
		public static Predicate<string> GetStringPredicate(string pattern)
		{
			// Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and .; the
			// ^ and $ anchors force a whole-string match. Example: *.cel matches a.CEL but not
			// a.cel.bak.
			var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return s => s != null && regex.IsMatch(s);
		}

		public static bool PassSearchPattern(string fileName, string pattern)
		{
			return GetStringPredicate(pattern)(fileName);
		}

		public static bool PassSearchPattern(string fileName, string[] patterns)
		{
			// True if any pattern matches; an empty array gives false.
			return patterns.Any(p => PassSearchPattern(fileName, p));
		}

		/// <summary>
		/// An ID without its trailing version ("PSR01000001.hg.1" gives "PSR01000001.hg").
		/// </summary>
		public static string GetTrimmedID(string id)
		{
			id = id.Trim();
			int dot = id.LastIndexOf('.');
			// Strips only a non-empty, all-digit last part after a dot that is not at position 0.
			// ABC.1 gives ABC, while ABC.hg and .1 stay unchanged; surrounding whitespace is
			// removed first.
			return dot > 0 && dot < id.Length - 1 && id.Substring(dot + 1).All(char.IsDigit) ? id.Substring(0, dot) : id;
		}

		/// <summary>
		/// Index of the group of a group column key ("group2_avg_as" gives 1 and suffix "avg_as"), else -1.
		/// </summary>
		public static int GetGroupColumnIndex(string columnKey, out string suffix)
		{
			return GetNumberedColumnIndex("group", columnKey, out suffix);
		}

		/// <summary>
		/// Index of the sub-contrast of a column key ("subcontrast1_fold_change" gives 0 and suffix "fold_change"), else -1.
		/// </summary>
		public static int GetSubContrastColumnIndex(string columnKey, out string suffix)
		{
			return GetNumberedColumnIndex("subcontrast", columnKey, out suffix);
		}

		private static int GetNumberedColumnIndex(string prefix, string columnKey, out string suffix)
		{
			suffix = null;
			// The digits after the prefix form a one-based number, returned zero-based; everything
			// after the underscore that follows them is the suffix. Example: group12_norm_avg
			// gives 11 and norm_avg. A null key counts as empty, and a non-matching key gives -1
			// with a null suffix. group0_avg also gives -1, but with suffix avg.
			var match = Regex.Match(columnKey ?? string.Empty, "^" + prefix + "([0-9]+)_(.+)$");
			if (!match.Success)
				return -1;
			suffix = match.Groups[2].Value;
			return int.Parse(match.Groups[1].Value, EnglishCulture) - 1;
		}

		public static bool IsPValue(string columnKey)
		{
			// Case-insensitive substring test, so adjusted keys such as contrast_pval_adj also
			// count as p-values.
			return columnKey != null && columnKey.IndexOf("pval", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static bool IsAnyNullOrEmpty(params string[] values)
		{
			// False when called with no arguments.
			return values.Any(string.IsNullOrEmpty);
		}

		public static bool IsASCIIString(string s)
		{
			// True for an empty string; otherwise every char must be below 128.
			return s.All(c => c < 128);
		}

		public static bool TrimStart(string prefix, ref string value, StringComparison comparison)
		{
			// Removes at most one occurrence of prefix; value is left untouched when it does not
			// start with prefix.
			if (!value.StartsWith(prefix, comparison))
				return false;
			value = value.Substring(prefix.Length);
			return true;
		}

		public static bool TrimEnd(string suffix, ref string value, StringComparison comparison)
		{
			if (!value.EndsWith(suffix, comparison))
				return false;
			value = value.Substring(0, value.Length - suffix.Length);
			return true;
		}

		public static float LinearToLog(float value)
		{
			// Base-2 log: 8 gives 3, 0 gives negative infinity and a negative value gives NaN.
			return (float)Math.Log(value, 2);
		}

		public static bool? ParseBool(string s)
		{
			bool value;
			// Accepts true or false in any letter case but not 1 or 0; anything else gives null.
			return bool.TryParse(s, out value) ? value : (bool?)null;
		}

		public static int? ParseInt_EN(string s)
		{
			int value;
			// The Integer style allows surrounding whitespace and a leading sign but no group
			// separators, so "1,000" gives null.
			return int.TryParse(s, NumberStyles.Integer, EnglishCulture, out value) ? value : (int?)null;
		}

		public static long? ParseLong_EN(string s)
		{
			long value;
			return long.TryParse(s, NumberStyles.Integer, EnglishCulture, out value) ? value : (long?)null;
		}

		public static float? ParseFloat_EN(string s)
		{
			float value;
			// The Float style accepts a decimal point and an exponent, e.g. 1.5e3 gives 1500, but
			// no group separators.
			return float.TryParse(s, NumberStyles.Float, EnglishCulture, out value) ? value : (float?)null;
		}

		public static string RoundDoubleToString(double value)
		{
			// Keeps at most two decimals with a point: 1.23456 gives 1.23, and 1.5 gives 1.5
			// rather than 1.50.
			return Math.Round(value, 2).ToString(EnglishCulture);
		}

		public static string SerializeInts(List<int> values)
		{
			return string.Join(",", values.Select(v => v.ToString(EnglishCulture)));
		}

		public static List<int> DeserializeInts(string text)
		{
			// Inverse of SerializeInts. Empty entries are dropped, so an empty string gives an
			// empty list and 1,,2 gives 1 and 2.
			return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v, EnglishCulture)).ToList();
		}

		public static string EncodeBytes(byte[] bytes)
		{
			return Convert.ToBase64String(bytes);
		}

		public static byte[] DecodeBytes(string text)
		{
			return Convert.FromBase64String(text);
		}

		public static string Decrypt(string encrypted)
		{
			return Config.Encryption.Decrypt(encrypted);
		}

		/// <summary>
		/// "#AARRGGBB"
		/// </summary>
		public static string ColorToString(Color color)
		{
			// Alpha comes first, so opaque red gives #FFFF0000.
			return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
		}

		public static Color StringToColor(string text)
		{
			// Reads the hex as one 32-bit ARGB value, so a six-digit string like #FF0000 gets
			// alpha 0 and is fully transparent; every leading # is stripped.
			uint argb = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber, EnglishCulture);
			return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}
	}

	public static class ColumnKeys_PCA
	{
		public static class ID
		{
			public const string Key = "PCA_Table_Key";
			public const string ColumnName = "ID";
		}
	}

	public static class ColumnKeys_SampleTable
	{
		/// <summary>
		/// Prefixed to an attribute name to form a sample-table column key, as WriteSampleTable
		/// does.
		/// </summary>
		public const string Attribute_Prefix			= "ATTR_";
		public const string Threshold_Prefix			= "_THRESHOLD_";
		
		public static class FileName
		{
			public const string Key = "Sample_FileName";
			public const string ColumnName = "File Name";
		}
	}
	
	public static class FileExtensions
	{
		/// <summary>
		/// Same extension as TACArrayConfigExt without the leading dot.
		/// </summary>
		public const string TACArrayConfigExt_NoDot				= "tac_array_config";
		public const string TACArrayConfigExt						= ".tac_array_config";
		public const string TACArrayUserAlgorithmSettingExt		= ".user.algorithm_setting";
		public const string TACResultExt							= ".tacx";
		public const string TACResultGeneListExt					= ".gene_list.bin";
		public const string TACGeneListExt						= ".gene_list.txt";
	}

	public static class Known_Organisms
	{
		public const string Homo_sapiens							= "Homo sapiens";
		public const string Mus_musculus							= "Mus musculus";
		public const string Rattus_norvegicus						= "Rattus norvegicus";
	}
}
