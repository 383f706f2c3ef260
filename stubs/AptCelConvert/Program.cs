// Stand-in for Affymetrix Power Tools' apt-cel-convert.exe, written from its one caller in src/
// (CalvinHelper.ConvertGCOSCELFile, which runs: apt-cel-convert.exe -f agcc -i --log-file "<log>" "<cel>").
// It rewrites each GCOS-style text CEL given, in place (-i), as a Calvin CEL in the text form of the Calvin SDK
// stand-in (stubs/Affymetrix.Calvin/CalvinData.cs). Only that use is supported: -f agcc with -i.
// Exit code 0 when every file was converted, 1 otherwise (the message goes to the log file and to stderr).
//
// GCOS text CEL read here (sections in this order; lines "key=value"; blank lines skipped; numbers in invariant culture):
//   [CEL]                       the first line, exactly
//   Version=3
//   [HEADER]
//   Cols=<n>                    required, cells per row
//   Rows=<n>                    required, rows of cells
//   ArrayType=<name>            optional, becomes affymetrix-array-type
//   ArrayID=<id>                optional, becomes affymetrix-array-id
//   <key>=<value>               any other key becomes an Ascii parameter of that name
//   [INTENSITY]
//   NumberCells=<n>             must be Cols * Rows
//   CellHeader=X<TAB>Y<TAB>MEAN<TAB>STDV<TAB>NPIXELS
//   <x><TAB><y><TAB><mean><TAB><stdv><TAB><npixels>    one line per cell, any order, each cell once
// The Calvin CEL written: data type affymetrix-calvin-intensity, a new file id, the parameters above plus
// affymetrix-cel-cols and affymetrix-cel-rows (Int32), and the group "Default Group" with the data sets "Intensity"
// (Intensity, Float), "StdDev" (StdDev, Float) and "Pixel" (PixelCount, Int16), cells in the order y * Cols + x.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AptCelConvert
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string format = null;
			string logFile = null;
			bool inPlace = false;
			var celFiles = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "-f" && i + 1 < args.Length)
					format = args[++i];
				else if (args[i] == "--log-file" && i + 1 < args.Length)
					logFile = args[++i];
				else if (args[i] == "-i")
					inPlace = true;
				else
					celFiles.Add(args[i]);
			}

			int exitCode = 0;
			var log = new StringBuilder();
			if (!"agcc".Equals(format, StringComparison.OrdinalIgnoreCase) || !inPlace || celFiles.Count == 0)
			{
				log.AppendLine("error: usage: apt-cel-convert -f agcc -i [--log-file <file>] <cel file>...");
				exitCode = 1;
			}
			else
			{
				foreach (string celFile in celFiles)
				{
					try
					{
						string text = Convert(File.ReadAllLines(celFile));
						File.WriteAllText(celFile, text, new UTF8Encoding(false));
						log.AppendLine("converted: " + celFile);
					}
					catch (Exception ex)
					{
						log.AppendLine("error: " + celFile + ": " + ex.Message);
						exitCode = 1;
					}
				}
			}

			if (exitCode != 0)
				Console.Error.Write(log.ToString());
			if (logFile != null)
				File.AppendAllText(logFile, log.ToString());
			return exitCode;
		}

		private static string Convert(string[] lines)
		{
			if (lines.Length == 0 || lines[0] != "[CEL]")
				throw new InvalidDataException("not a GCOS text CEL file (the first line must be [CEL])");

			var header = new List<KeyValuePair<string, string>>();
			int cols = -1, rows = -1, cellCount = -1, filled = 0;
			string section = "CEL";
			float[] intensity = null, stdDev = null;
			short[] pixels = null;
			bool[] seen = null;
			for (int n = 1; n < lines.Length; n++)
			{
				string line = lines[n];
				if (line.Trim().Length == 0)
					continue;
				if (line.StartsWith("[", StringComparison.Ordinal))
				{
					section = line.Trim('[', ']');
					continue;
				}

				int eq = line.IndexOf('=');
				if (section == "HEADER" && eq > 0)
				{
					string key = line.Substring(0, eq), value = line.Substring(eq + 1);
					if (key == "Cols")
						cols = ParseInt(value, n);
					else if (key == "Rows")
						rows = ParseInt(value, n);
					else
						header.Add(new KeyValuePair<string, string>(key, value));
				}
				else if (section == "INTENSITY" && eq > 0)
				{
					if (line.StartsWith("NumberCells=", StringComparison.Ordinal))
					{
						cellCount = ParseInt(line.Substring(eq + 1), n);
						if (cols < 0 || rows < 0 || cellCount != cols * rows)
							throw new InvalidDataException("line " + (n + 1) + ": NumberCells must be Cols * Rows");
						intensity = new float[cellCount];
						stdDev = new float[cellCount];
						pixels = new short[cellCount];
						seen = new bool[cellCount];
					}
				}
				else if (section == "INTENSITY" && seen != null)
				{
					string[] cells = line.Trim().Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (cells.Length != 5)
						throw new InvalidDataException("line " + (n + 1) + ": X, Y, MEAN, STDV and NPIXELS expected");
					int x = ParseInt(cells[0], n), y = ParseInt(cells[1], n);
					int index = y * cols + x;
					if (x < 0 || x >= cols || y < 0 || y >= rows || seen[index])
						throw new InvalidDataException("line " + (n + 1) + ": cell outside the array or given twice");
					seen[index] = true;
					filled++;
					intensity[index] = ParseFloat(cells[2], n);
					stdDev[index] = ParseFloat(cells[3], n);
					pixels[index] = (short)ParseInt(cells[4], n);
				}
				else if (section != "CEL")
				{
					throw new InvalidDataException("line " + (n + 1) + ": unexpected in section [" + section + "]");
				}
			}

			if (seen == null || filled != cellCount)
				throw new InvalidDataException("the [INTENSITY] section does not hold Cols * Rows cells");

			var text = new StringBuilder();
			text.Append("AFFX-CALVIN-TEXT\t1\n");
			text.Append("HEADER\taffymetrix-calvin-intensity\t").Append(Guid.NewGuid().ToString()).Append('\n');
			text.Append("PARAM\taffymetrix-cel-cols\tInt32\t").Append(cols.ToString(CultureInfo.InvariantCulture)).Append('\n');
			text.Append("PARAM\taffymetrix-cel-rows\tInt32\t").Append(rows.ToString(CultureInfo.InvariantCulture)).Append('\n');
			foreach (var pair in header)
			{
				string name = pair.Key == "ArrayType" ? "affymetrix-array-type" : pair.Key == "ArrayID" ? "affymetrix-array-id" : pair.Key;
				text.Append("PARAM\t").Append(name).Append("\tAscii\t").Append(pair.Value).Append('\n');
			}

			text.Append("END-HEADER\nGROUP\tDefault Group\n");
			AppendDataSet(text, "Intensity", "Intensity\tFloat", intensity);
			AppendDataSet(text, "StdDev", "StdDev\tFloat", stdDev);
			AppendDataSet(text, "Pixel", "PixelCount\tInt16", pixels);
			return text.ToString();
		}

		private static void AppendDataSet(StringBuilder text, string name, string column, Array values)
		{
			text.Append("DATASET\t").Append(name).Append("\nCOLUMN\t").Append(column).Append("\nROWS\t").Append(values.Length).Append('\n');
			foreach (object value in values)
				text.Append(((IFormattable)value).ToString(value is float ? "R" : null, CultureInfo.InvariantCulture)).Append('\n');
		}

		private static int ParseInt(string text, int line)
		{
			int value;
			if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				throw new InvalidDataException("line " + (line + 1) + ": \"" + text + "\" is not an integer");
			return value;
		}

		private static float ParseFloat(string text, int line)
		{
			float value;
			if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				throw new InvalidDataException("line " + (line + 1) + ": \"" + text + "\" is not a number");
			return value;
		}
	}
}
