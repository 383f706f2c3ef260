using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Affymetrix.Data.Calvin;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Writes CEL/CHP files in the Calvin stand-in's text form (stubs/Affymetrix.Calvin/CalvinData.cs).
	/// </summary>
	internal static class SampleFiles
	{
		public const string Quantification = "affymetrix-quantification-analysis";
		public const string Detection = "affymetrix-quantification-detection-analysis";
		public const string Expression = "affymetrix-expression-probeset-analysis";
		public const string Intensity = "affymetrix-calvin-intensity";

		/// <summary>
		/// A file of the data type whose file id is its name. Parameters are "name|Type|value"; parentParameters (if any)
		/// make a parent CEL header; dataSet is "group/set" or "name" for both; columns are "Name|Type", one array each.
		/// </summary>
		public static string Write(string path, string dataType, string[] parameters, string[] parentParameters,
			string dataSet, string[] columns, params Array[] values)
		{
			// The file id written here is the file name; tests compare against it.
			var text = new StringBuilder("AFFX-CALVIN-TEXT|1\nHEADER|" + dataType + "|" + Path.GetFileName(path) + "\n");
			foreach (string p in parameters ?? new string[0])
				text.Append("PARAM|" + p + "\n");
			// The parent header is nested inside the file's header, before that header's
			// END-HEADER.
			if (parentParameters != null)
				text.Append("HEADER|" + Intensity + "|parent-" + Path.GetFileName(path) + "\n"
					+ string.Concat(parentParameters.Select(p => "PARAM|" + p + "\n")) + "END-HEADER\n");
			// With no '/', the one name serves as both group and data set.
			string[] names = dataSet.Split('/');
			text.Append("END-HEADER\nGROUP|" + names[0] + "\nDATASET|" + names[names.Length - 1] + "\n");
			// values[0] sets the row count, so every array must be at least as long.
			text.Append(string.Concat(columns.Select(c => "COLUMN|" + c + "\n")) + "ROWS|" + values[0].Length + "\n");
			for (int r = 0; r < values[0].Length; r++)
				text.Append(string.Join("|", values.Select(v => Convert.ToString(v.GetValue(r), CultureInfo.InvariantCulture))) + "\n");
			// Every '|' becomes a tab, including any inside a value, so values must not contain
			// '|'.
			File.WriteAllText(path, text.Replace('|', '\t').ToString());
			return path;
		}

		public static string Cel(string path, string[] parameters, params float[] intensities)
		{
			return Write(path, Intensity, parameters, null, "Default Group/Intensity", new[] { "Intensity|Float" }, intensities);
		}

		/// <summary>
		/// A quantification CHP; with p-values a quantification-detection CHP with a Detection column.
		/// </summary>
		public static string Chp(string path, string[] parameters, string[] parentParameters, string[] ids, float[] signals, float[] pValues = null)
		{
			if (pValues == null)
				return Write(path, Quantification, parameters, parentParameters, "Quantification",
					new[] { "ProbeSetName|Ascii", "Quantification|Float" }, ids, signals);
			return Write(path, Detection, parameters, parentParameters, "QuantificationDetection",
				new[] { "ProbeSetName|Ascii", "Quantification|Float", "Detection|Float" }, ids, signals, pValues);
		}

		public static CalvinData Open(string path)
		{
			using (Stream stream = File.OpenRead(path))
			{
				CalvinProcessor.OpenCalvinData(stream, out CalvinData data);
				return data;
			}
		}

		/// <summary>
		/// A new empty result to write parts into.
		/// </summary>
		public static TACResult NewResult(string folder, TACAttributeTable attributeTable)
		{
			// SampleFileTests reopens the result by the name "result.tacx" in the same folder.
			return TACResult.Create(Path.Combine(folder, "result.tacx"), "result", AnalysisType.GeneExp, "HTA-2_0", attributeTable,
				new Config.TACArrayConfigVersion(), folder, new Config.TACAlgorithmSetting(), false);
		}
	}
}
