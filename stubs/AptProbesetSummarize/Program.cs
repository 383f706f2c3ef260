// Stand-in for the maker's probeset summarisation program of Affymetrix Power Tools (Q_probeset_summarize.x64.exe,
// which TACAnalysis runs from beside the library). It reads the stand-in CEL files (stubs/Affymetrix.Calvin) and writes
// stand-in CHP files computed from them, printing what it does as the real one does.
//
// Arguments read: --analysis-files-path DIR; --cel-files FILE (a header line, then one CEL path a line);
// -o DIR (CHP files go to DIR/cc-chp/<CEL name>.<analysis name>.chp, the CEL name without its extension);
// --set-analysis-name NAME; -a ALGORITHMS (DABG p-values are added when one of them names dabg);
// -p PGF (a file name in the analysis files path). Other arguments are printed and ignored.
//
// PGF (stand-in text form): lines "probeset id<TAB>type<TAB>cell,cell,..." where each cell is a 0-based row of the CEL's
// Intensity data set; '#' lines are comments. Probesets of type "bgp" are background: they give the DABG background and
// are not written.
// Signal of a probeset: log2 of the mean intensity of its cells. DABG p-value: (1 + number of background cells at least
// as bright as that mean) / (1 + number of background cells).
// CHP: data type affymetrix-quantification-analysis (affymetrix-quantification-detection-analysis with DABG), the CEL's
// data header as parent header, one group and data set Quantification (QuantificationDetection) with the columns
// ProbeSetName, Quantification (and Detection).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Affymetrix.Data.Calvin;

namespace AptProbesetSummarize
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				var options = new Dictionary<string, string>();
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i].StartsWith("-"))
						options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : string.Empty;
				}
				Console.WriteLine("Q_probeset_summarize stand-in: " + string.Join(" ", args));

				string libPath = options["--analysis-files-path"];
				string analysisName = options["--set-analysis-name"];
				string algorithms;
				bool dabg = options.TryGetValue("-a", out algorithms) && algorithms.IndexOf("dabg", StringComparison.OrdinalIgnoreCase) >= 0;
				string chpDir = Path.Combine(options["-o"], "cc-chp");
				Directory.CreateDirectory(chpDir);

				var probesets = ReadPgf(Path.Combine(libPath, options["-p"]));
				var background = probesets.Where(p => p.Item2 == "bgp").SelectMany(p => p.Item3).ToArray();
				string[] celFiles = File.ReadAllLines(options["--cel-files"]).Skip(1).Where(l => l.Length > 0).ToArray();
				foreach (string celFile in celFiles)
				{
					Console.WriteLine("Reading " + celFile);
					CalvinData cel;
					float[] intensities;
					using (var stream = File.OpenRead(celFile))
					{
						var processor = CalvinProcessor.OpenCalvinData(stream, out cel);
						using (var cursor = processor.OpenDataSet("Default Group", "Intensity", processor.GetDataSetRowCount("Default Group", "Intensity"), true))
						{
							var column = (Column<float>)cursor.Columns.First(c => c.Name == "Intensity");
							int offset = cursor.GetColumnOffset(column);
							intensities = new float[cursor.RowCount];
							for (int row = 0; row < cursor.RowCount; row++)
							{
								cursor.Row = row;
								intensities[row] = cursor.GetColumnValue_Fast(column, offset);
							}
						}
					}

					string chpFile = Path.Combine(chpDir, Path.GetFileNameWithoutExtension(celFile) + "." + analysisName + ".chp");
					Console.WriteLine("Writing " + chpFile);
					string name = dabg ? "QuantificationDetection" : "Quantification";
					using (var writer = new StreamWriter(chpFile))
					{
						writer.WriteLine("AFFX-CALVIN-TEXT\t1");
						writer.WriteLine("HEADER\taffymetrix-quantification{0}-analysis\t{1}", dabg ? "-detection" : string.Empty, Guid.NewGuid());
						writer.WriteLine("PARAM\taffymetrix-algorithm-name\tAscii\t" + algorithms);
						writer.WriteLine("PARAM\taffymetrix-algorithm-param-quantification-scale\tAscii\tlog2");
						WriteHeader(writer, cel.DataHeader);
						writer.WriteLine("END-HEADER");
						writer.WriteLine("GROUP\t" + name);
						writer.WriteLine("DATASET\t" + name);
						writer.WriteLine("COLUMN\tProbeSetName\tAscii");
						writer.WriteLine("COLUMN\tQuantification\tFloat");
						if (dabg)
							writer.WriteLine("COLUMN\tDetection\tFloat");
						var summarized = probesets.Where(p => p.Item2 != "bgp").ToList();
						writer.WriteLine("ROWS\t" + summarized.Count);
						foreach (var probeset in summarized)
						{
							double mean = probeset.Item3.Average(cell => intensities[cell]);
							string line = probeset.Item1 + "\t" + ((float)Math.Log(mean, 2)).ToString("R", CultureInfo.InvariantCulture);
							if (dabg)
							{
								double p = (1.0 + background.Count(cell => intensities[cell] >= mean)) / (1.0 + background.Length);
								line += "\t" + ((float)p).ToString("R", CultureInfo.InvariantCulture);
							}
							writer.WriteLine(line);
						}
					}
				}
				Console.WriteLine("Done: " + celFiles.Length + " CEL file(s).");
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("FATAL ERROR: " + ex.Message);
				return 1;
			}
		}

		private static List<Tuple<string, string, int[]>> ReadPgf(string pgfFile)
		{
			return File.ReadAllLines(pgfFile).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t'))
				.Select(f => Tuple.Create(f[0], f[1], f[2].Split(',').Select(c => int.Parse(c, CultureInfo.InvariantCulture)).ToArray())).ToList();
		}

		private static void WriteHeader(TextWriter writer, DataHeader header)
		{
			writer.WriteLine("HEADER\t" + header.DataTypeIdentifier + "\t" + header.FileIdentifier);
			foreach (Parameter parameter in header.Parameters)
				writer.WriteLine("PARAM\t" + parameter.Name + "\t" + parameter.Type + "\t" + parameter.ValueString);
			foreach (var parent in header.ParentDataHeaders)
				WriteHeader(writer, parent);
			writer.WriteLine("END-HEADER");
		}
	}
}
