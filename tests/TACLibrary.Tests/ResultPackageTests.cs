/*
 * Exercises the .tacx result package from end to end. Each test builds a result with
 * ResultInput.Create, writes parts through GetNewDestinationStream, and saves or disposes the
 * result. It then reopens the path with a new TACResult and checks what comes back. ReadPart and
 * WritePart wrap a part stream in a reader or writer and dispose both, so no part stream is left
 * open between calls. The order matters: a path that is still held throws
 * TACAlreadyOpenedException, so every create or edit must be disposed before the next open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using TACLibrary.Analysis;
using TACLibrary.Config;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// The .tacx package: create, open, parts, viewer settings and serialized parts.
	/// </summary>
	public class ResultPackageTests
	{
		/// <summary>
		/// Reads a whole part as text. Disposing the reader closes the part stream, so the same
		/// part can be rewritten later in the test.
		/// </summary>
		private static string ReadPart(TACResult tac, string partName)
		{
			using (var reader = new StreamReader(tac.GetStreamByName(partName)))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// GetNewDestinationStream serves both new and existing part names, so this helper also
		/// overwrites a part that is already there.
		/// </summary>
		private static void WritePart(TACResult tac, string partName, string text)
		{
			using (var writer = new StreamWriter(tac.GetNewDestinationStream(partName)))
				writer.Write(text);
		}

		[Fact]
		public void CreateWritesInfoSettingsAndConfigWithTheGenomeOfTheAnnotation()
		{
			string path;
			// ResultInput.Create uses groups A, A, B, B and writes the annotation CSV with a
			// species header. The distinct levels joined give FactorNames "A; B".
			using (var tac = ResultInput.Create(out path))
			{
				// Create is expected to write these parts before anything else is added.
				foreach (var part in new[] { "Info.xml", "algorithm_setting.xml", "array_config.xml", "ext.xml", "ext.txt", "ext.bin" })
					Assert.True(tac.PartExists(part), part);
				// Genome version and species are taken from the #% header lines of the annotation
				// CSV in the result's folder.
				Assert.Equal("hg38", tac.GenomeVersion);
				Assert.Equal("Homo sapiens", tac.Organism);
				Assert.Equal(ResultInput.AnnotationName, tac.TranscriptAnnotationFileName);
				// Only the Factor column is listed, with an ATTR_ prefix. Batch is a BatchEffect
				// column and is left out.
				Assert.Equal(new[] { "ATTR_Group" }, tac.FactorColumnKeys);
				Assert.Equal("A; B", tac.FactorNames);
			}
			// Without a species header the organism comes from the genome version; without the annotation file there is no genome.
			using (var tac = ResultInput.Create(out path, species: false))
			{
				Assert.Null(tac.GenomeSpecies);
				Assert.Equal("Homo sapiens", tac.Organism);
			}
			string dir = TestEnvironment.NewFolder();
			// The config names an annotation file that does not exist in dir. Create still
			// succeeds, and GenomeVersion stays null.
			using (var tac = TACResult.Create(Path.Combine(dir, "r.tacx"), "r", AnalysisType.GeneExp, "Test-1_0", ResultInput.Attributes("A", "B"),
				ResultInput.ConfigVersion("missing.transcript.csv"), dir, new TACAlgorithmSetting(), false))
				Assert.Null(tac.GenomeVersion);
		}

		[Fact]
		public void OpenReadsMetadataSettingsContrastsAndOrdersAndRefusesAHeldFile()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				// The contrast matrix and order list are written before Save, so the reopen below
				// can read them back.
				ResultInput.Contrasts().Serialize(tac.GetNewDestinationStream("contrast_matrix.xml"));
				// GetOriginalOrders must return this exact sequence, 2, 0, 3, 1, not a sorted one.
				WritePart(tac, "original_orders.txt", Utils.SerializeInts(new List<int> { 2, 0, 3, 1 }));
				tac.Save();
			}
			using (var tac = new TACResult(path))
			{
				Assert.Equal("result", tac.ResultName);
				Assert.Equal(AnalysisType.GeneExp, tac.AnalysisType);
				Assert.Equal("Test-1_0", tac.ArrayType);
				// A freshly created result carries file version 2.0, and HasPValue is true for
				// this GeneExp result.
				Assert.Equal("2.0", tac.FileVersion);
				Assert.True(tac.HasPValue);
				Assert.Equal(new[] { "ATTR_Group" }, tac.FactorColumnKeys);
				Assert.Equal("hg38 Homo sapiens", tac.GenomeVersion + " " + tac.GenomeSpecies);
				// DateCreated is only checked loosely, within ten minutes of now, because the
				// exact write time is unknown to the test.
				Assert.True((DateTime.Now - tac.DateCreated).TotalMinutes < 10);
				Assert.Equal(1.5f, tac.AlgorithmSetting.GeneFCCutOff);
				Assert.Equal(ResultInput.AnnotationName, tac.ConfigVersion.GetAnnotationFileName("TranscriptAnnotation"));
				// Contrast_1 was built with IsNewInteraction and reads back as Interaction.
				// Contrast_0 reads back as Normal.
				Assert.Equal(new[] { ContrastType.Normal, ContrastType.Interaction }, tac.ContrastMatrix.Contrasts.Select(c => c.ContrastType).ToArray());
				Assert.Equal(new[] { 2, 0, 3, 1 }, tac.GetOriginalOrders());
				// FirstTimeOpen is true on this first reopen. The setting saved below makes the
				// following open report false.
				Assert.True(tac.FirstTimeOpen);

				// A second open while the file is held (FileShare.None; Mono checks it within the process).
				var held = Assert.Throws<TACAlreadyOpenedException>(() => new TACResult(path));
				// The exception wraps the IOException of the sharing violation and names the path
				// that was held.
				Assert.IsAssignableFrom<IOException>(held.InnerException);
				Assert.Equal(path, held.FilePath);

				// The setting is saved through the first handle while it is still open. The third
				// open reads it back.
				tac.Settings.Set("opened", true);
				tac.Save();
			}
			using (var tac = new TACResult(path))
			{
				Assert.False(tac.FirstTimeOpen);
				Assert.True(tac.Settings.Get("opened", false));
				// Once the order part is deleted, GetOriginalOrders returns null rather than an
				// empty array.
				tac.DeletePart("original_orders.txt");
				Assert.Null(tac.GetOriginalOrders());
			}
			// A missing file is not "already opened".
			Assert.Throws<FileNotFoundException>(() => new TACResult(path + ".missing"));
		}

		[Fact]
		public void AnOlderFileVersionIsRefusedUnlessItIsATAC1FileFromAnEnglishSystem()
		{
			string path;
			// Creates the file and releases it at once, so rewriteInfo can open it by path.
			using (ResultInput.Create(out path)) { }
			// Rewrites the FileVersion and OSLanguage attributes of Info.xml with regular
			// expressions. Disposing the result keeps the rewritten part without a Save call.
			Action<string, string> rewriteInfo = (version, language) =>
			{
				using (var tac = new TACResult(path))
				{
					string info = ReadPart(tac, "Info.xml");
					info = Regex.Replace(info, "FileVersion=\"[^\"]*\"", "FileVersion=\"" + version + "\"");
					WritePart(tac, "Info.xml", Regex.Replace(info, "OSLanguage=\"[^\"]*\"", "OSLanguage=\"" + language + "\""));
				}
			};
			// Version 1.0 with English (United States) opens, and FileVersion reports the
			// rewritten value.
			rewriteInfo("1.0", "English (United States)");
			using (var tac = new TACResult(path))
				Assert.Equal("1.0", tac.FileVersion);
			// The same version with another language is refused. The exception carries both the
			// file's version and CURRENT_FILE_VERSION.
			rewriteInfo("1.0", "French (France)");
			var old = Assert.Throws<TACOldFileException>(() => new TACResult(path));
			Assert.Equal(new Version(1, 0), old.FileVersion);
			Assert.Equal(TACResult.CURRENT_FILE_VERSION, old.CurrentTACFileVersion);
			// The failed open released the file: opening it again gives the same answer, not "already opened".
			Assert.Throws<TACOldFileException>(() => new TACResult(path));
		}

		[Fact]
		public void PartsAreAddedReplacedFoundAndDeleted()
		{
			// Two files on disk, a text file and a three-byte binary, are copied into the package
			// with AddFile.
			string dir = TestEnvironment.NewFolder();
			File.WriteAllText(Path.Combine(dir, "a.txt"), "first");
			File.WriteAllBytes(Path.Combine(dir, "b.bin"), new byte[] { 1, 2, 3 });
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				tac.AddFile(Path.Combine(dir, "a.txt"), "a.txt");
				tac.AddFile(Path.Combine(dir, "b.bin"), "b.bin");
				WritePart(tac, "c.txt", "third");
				// Writing an existing part replaces its content. Deleting c.txt removes a part
				// written in the same session. Deleting a part that was never written does not
				// throw.
				WritePart(tac, "a.txt", "replaced");
				tac.DeletePart("c.txt");
				tac.DeletePart("never-written.txt");
				Assert.False(tac.PartExists("c.txt"));
				tac.Flush();
			}
			using (var tac = new TACResult(path))
			{
				// FindParts matches by name ending, and ext.txt and ext.bin come from Create. The
				// .BIN search shows the match ignores case. Results are sorted because the test
				// does not depend on the order FindParts returns.
				Assert.Equal(new[] { "a.txt", "ext.txt" }, tac.FindParts(".txt").OrderBy(p => p));
				Assert.Equal(new[] { "b.bin", "ext.bin" }, tac.FindParts(".BIN").OrderBy(p => p));
				Assert.Equal("replaced", ReadPart(tac, "a.txt"));
				// The stored length equals the three bytes of b.bin.
				using (var stream = tac.GetStreamByName("b.bin"))
					Assert.Equal(3, stream.Length);
				// Reading a deleted part throws. The test does not pin the exception type.
				Assert.ThrowsAny<Exception>(() => tac.GetStreamByName("c.txt"));
			}
		}

		[Fact]
		public void ViewerSettingsIncludingAColorAreSavedAndReadBack()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				// Stores one value of each kind: string, int, double, float, bool, and a Color
				// with alpha. A second color goes into the sub config named plot.
				var s = tac.Settings;
				s.Set("name", "volcano");
				s.Set("count", 3);
				s.Set("ratio", 0.25);
				s.Set("scale", 1.5f);
				s.Set("show", true);
				s.Set("color", Color.FromArgb(0x80, 0x12, 0xAB, 0xFF));
				s.GetSubConfig("plot").Set("color", Color.FromArgb(255, 1, 2, 3));
				Assert.True(s.Modified);
				tac.Save();
				// Colors are written as #AARRGGBB hex. Alpha 0x80, red 0x12, green 0xAB and blue
				// 0xFF give #8012ABFF.
				Assert.Contains("Value=\"#8012ABFF\"", ReadPart(tac, "tac_setting.xml"));
			}
			using (var tac = new TACResult(path))
			{
				var s = tac.Settings;
				// Each Get passes a default of the stored type, and that type selects which stored
				// value is returned.
				Assert.Equal("volcano", s.Get("name", ""));
				Assert.Equal(3, s.Get("count", 0));
				Assert.Equal(0.25, s.Get("ratio", 0.0));
				Assert.Equal(1.5f, s.Get("scale", 0f));
				Assert.True(s.Get("show", false));
				Assert.Equal(Color.FromArgb(0x80, 0x12, 0xAB, 0xFF), s.Get("color", default(Color)));
				Assert.Equal(Color.FromArgb(255, 1, 2, 3), s.GetSubConfig("plot").Get("color", default(Color)));
				// A value of another type is not handed out; setting the same values again changes nothing.
				Assert.False(s.Get("count", out string text));
				// Setting equal values and removing an absent key leave Modified false. Only
				// removing an existing value in the sub config sets it.
				s.Set("count", 3);
				s.GetSubConfig("plot").Set("color", Color.FromArgb(255, 1, 2, 3));
				s.Remove("absent");
				Assert.False(s.Modified);
				s.GetSubConfig("plot").Remove("color");
				Assert.True(s.Modified);
			}

			// a long setting read from a file is written back
			var longSetting = ViewerSetting.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes("<Config><Settings><Setting Key='big' Type='System.Int64' Value='5000000000'/></Settings></Config>")));
			// The round trip must keep both the System.Int64 type and 5000000000, a value beyond
			// the int range.
			var saved = new MemoryStream();
			longSetting.SaveToStream(saved);
			Assert.Equal(5000000000L, ViewerSetting.LoadFromStream(new MemoryStream(saved.ToArray())).Get("big", 0L));
		}

		[Fact]
		public void DesignContrastPercentilesSourcesOfVariationAndSummarizeMethodPartsAreReadBack()
		{
			// A two-row design over levels A and B. Only row 1 gets a 1 in column B, which is
			// checked after the reopen.
			var design = new DesignMatrix(2);
			design.Columns.Add(new DesignMatrixCol { ID = "FactorLevel_0", ColumnName = "A" });
			design.Columns.Add(new DesignMatrixCol { ID = "FactorLevel_1", ColumnName = "B" });
			design.Rows.Add(new DesignMatrixRow(0, "s0.CEL", 2));
			design.Rows.Add(new DesignMatrixRow(1, "s1.CEL", 2));
			design.Rows[1].Values[1] = 1;
			// Percentiles for two samples over the steps CEL and CHP. Sample 1 holds only null
			// entries, and they must survive serialization as nulls.
			var percentiles = new PercentilesInfoTable { StepNames = new[] { "CEL", "CHP" } };
			percentiles.Samples.Add(new[] { new PercentilesInfo { Min = 1, Percentile_50 = 5 }, new PercentilesInfo { Max = 9 } });
			percentiles.Samples.Add(new PercentilesInfo[2]);
			var method = new ProbesetSummarizeMethod("Gene Level - SST-RMA", "rma-gene-full", "apt-probeset-summarize");
			method.Parameters["-a"] = new ProbesetSummarizeParameter("-a", "rma-sketch", null, false);
			// Giving "file" as the third argument marks -p as a file parameter; -a passes null and
			// is not one.
			method.Parameters["-p"] = new ProbesetSummarizeParameter("-p", "x.pgf", "file", false);
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				// Each part is written by its own type's serializer. Disposing the result keeps
				// them without an explicit Save.
				design.Serialize(tac.GetNewDestinationStream("design_matrix.xml"));
				ResultInput.Contrasts().Serialize(tac.GetNewDestinationStream("contrast_matrix.xml"));
				PercentilesInfoTable.Serialize(tac.GetNewDestinationStream("sample_data_percentiles.bin"), percentiles);
				SourcesOfVariation.SaveToStream(new List<SourcesOfVariation> { new SourcesOfVariation("Group", TACAttributeColumnType.Factor, 61.5f),
					new SourcesOfVariation("Batch", TACAttributeColumnType.BatchEffect, 3.25f) }, tac.GetNewDestinationStream("sources_of_variations.txt"));
				method.SaveToStream(tac.GetNewDestinationStream("summarize_method.xml"));
			}
			using (var tac = new TACResult(path))
			{
				var d = DesignMatrix.Deserialize(tac.GetStreamByName("design_matrix.xml"));
				Assert.Equal(new[] { "A", "B" }, d.Columns.Select(c => c.ColumnName));
				Assert.Equal(new[] { 0, 1 }, d.Rows[1].Values);
				var c1 = ContrastMatrix.Deserialize(tac.GetStreamByName("contrast_matrix.xml")).Contrasts[1];
				Assert.Equal(new[] { "AxB", "BxA" }, c1.GroupNames);
				Assert.Equal(ContrastType.Interaction, c1.ContrastType);
				var p = PercentilesInfoTable.Deserialize(tac.GetStreamByName("sample_data_percentiles.bin"));
				Assert.Equal(new[] { "CEL", "CHP" }, p.StepNames);
				Assert.Equal(5f, p.Samples[0][0].Percentile_50);
				Assert.Equal(9f, p.Samples[0][1].Max);
				Assert.Null(p.Samples[1][0]);
				var sources = SourcesOfVariation.ReadFromStream(tac.GetStreamByName("sources_of_variations.txt"));
				// Values are formatted with Utils.EnglishCulture, so the decimal point does not
				// depend on the culture of the test machine.
				Assert.Equal(new[] { "Group:Factor:61.5", "Batch:BatchEffect:3.25" }, sources.Select(s => s.FactorName + ":" + s.FactorType + ":" + s.Value.ToString(Utils.EnglishCulture)));
				var m = ProbesetSummarizeMethod.ReadFromStream(tac.GetStreamByName("summarize_method.xml"));
				Assert.Equal("rma-gene-full", m.ChpFileSuffix);
				Assert.Equal("apt-probeset-summarize", m.ExeName);
				Assert.True(m.Parameters["-p"].IsFile);
				Assert.Equal("rma-sketch", m.Parameters["-a"].Value);

				// Another type in the percentiles part gives null; bad lines of the sources part are skipped; a method without a CHP suffix is null.
				Assert.Null(PercentilesInfoTable.Deserialize(tac.GetStreamByName("design_matrix.xml")));
				// Only the first line is valid. NoSuchType is not a column type, Short has two
				// fields, the blank line is empty, and x is not a number.
				WritePart(tac, "sources_of_variations.txt", "Group\tFactor\t1.5\nBatch\tNoSuchType\t2\nShort\t3\n\nAge\tRealCovariate\tx\n");
				Assert.Single(SourcesOfVariation.ReadFromStream(tac.GetStreamByName("sources_of_variations.txt")));
				WritePart(tac, "summarize_method.xml", "<Method name=\"m\" exeName=\"e\"/>");
				Assert.Null(ProbesetSummarizeMethod.ReadFromStream(tac.GetStreamByName("summarize_method.xml")));
			}
		}
	}
}
