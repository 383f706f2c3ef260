/*
 * Each test gets its own folder holding a small generated library: an array config, a PGF, a
 * transcript annotation, a map file and an event file. The shared ConfigService is pointed at that
 * library. NewAnalysis then writes six samples and builds a Group-only design before the test runs
 * TACAnalysis. The Signals table drives all expected numbers: its rows are written directly into
 * CHP files, or are expanded into probe intensities in CEL files that the summariser must turn
 * back into the same signals. xUnit builds a new instance for every test, so the constructor
 * resets the static ConfigService.Instance each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.Table;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Runs TACAnalysis as a caller does: a library folder with an array config, sample files, an attribute table,
	/// design and contrast matrices from the helpers, then reads the .tacx back.
	/// </summary>
	public class AnalysisTests
	{
		// log2 signals of 4 transcript clusters in 6 samples (3 of group A, then 3 of group B)
		private static readonly float[,] Signals =
		{
			{ 8.1f, 7.9f, 8.0f, 6.0f, 6.1f, 5.9f },
			{ 5.0f, 5.2f, 4.9f, 5.1f, 5.0f, 5.1f },
			{ 9.0f, 9.4f, 9.2f, 10.0f, 10.4f, 10.2f },
			{ 3.0f, 3.2f, 3.1f, 3.1f, 2.9f, 3.0f },
		};
		/// <summary>
		/// Row i of Signals belongs to TCs[i]. The PGF and the transcript annotation use these IDs
		/// as written, while the map and event files use the same clusters without the trailing
		/// ".1".
		/// </summary>
		private static readonly string[] TCs = { "TC01000001.hg.1", "TC01000002.hg.1", "TC01000003.hg.1", "TC01000004.hg.1" };

		/// <summary>
		/// A fresh folder per test instance, so files such as out/analysis.log or S1.ARR from one
		/// test cannot satisfy another test's asserts.
		/// </summary>
		private readonly string _dir = TestEnvironment.NewFolder();
		/// <summary>
		/// WriteSample reads _ids and _signals for CHP files only. The exon test swaps both before
		/// calling NewAnalysis, and their row counts must match.
		/// </summary>
		private string[] _ids = TCs;
		private float[,] _signals = Signals;
		/// <summary>
		/// Receives every status message whenever NewAnalysis is given no callback of its own. The
		/// gene test looks for the "STEP=" entries here.
		/// </summary>
		private readonly List<string> _status = new List<string>();

		public AnalysisTests()
		{
			// Must be set before NewAnalysis calls GetArrayConfig, which reads TestArray from this
			// folder.
			ConfigService.Instance.LibraryPath = WriteLibrary(Path.Combine(_dir, "Library"));
			// ProbesetSummarizeWritesChpFilesPerNormalizationGroup switches this on in the shared
			// config, so every test starts from false again.
			ConfigService.Instance.SetConfigValue("KeepAllTempFiles", false);
		}

		private static string WriteLibrary(string libDir)
		{
			Directory.CreateDirectory(libDir);
			// The method's chpFileSuffix rma-gene-full fixes the CHP names, both those written by
			// WriteSample and those the summariser writes (S1.rma-gene-full.chp). The -p PGF is
			// typed as a file, and each annotation entry names one of the files written below.
			File.WriteAllText(Path.Combine(libDir, "TestArray.tac_array_config"),
@"<ArrayConfig arrayType=""TestArray"" version=""1.0"">
  <ArrayConfigVersion version=""r1"">
    <ProbesetSummarize>
      <MethodGroup exeName=""Q_probeset_summarize.exe"">
        <Parameter name=""-p"" value=""TestArray.r1.pgf"" type=""file"" />
        <Method name=""Gene Level"" chpFileSuffix=""rma-gene-full"">
          <Parameter name=""-a"" value=""rma-sketch,dabg"" />
        </Method>
      </MethodGroup>
    </ProbesetSummarize>
    <Annotations>
      <Annotation fileType=""TranscriptAnnotation"" fileName=""TestArray.r1.transcript.csv"" />
      <Annotation fileType=""MapFile"" fileName=""TestArray.r1.map"" />
      <Annotation fileType=""EventFile"" fileName=""TestArray.r1.events.txt"" />
    </Annotations>
  </ArrayConfigVersion>
</ArrayConfig>");
			// each transcript cluster has 3 cells; cells 12-15 are background
			File.WriteAllLines(Path.Combine(libDir, "TestArray.r1.pgf"), TCs.Select((tc, i) => tc + "\tmain\t" + (3 * i) + "," + (3 * i + 1) + "," + (3 * i + 2))
				.Concat(new[] { "BGP1\tbgp\t12,13,14,15" }));
			// The first field of gene_assignment becomes PublicGeneIDs, the second the symbol and
			// the third the description. For i = 0 the row is chr1, 1000 to 1500, "NM_1 // GENE1
			// // gene 1", which is why the gene test expects GENE1.
			File.WriteAllLines(Path.Combine(libDir, "TestArray.r1.transcript.csv"), new[]
			{
				"#%genome-version=hg38",
				"\"probeset_id\",\"seqname\",\"strand\",\"start\",\"stop\",\"gene_assignment\",\"locus type\"",
			}.Concat(TCs.Select((tc, i) => string.Format("\"{0}\",\"chr1\",\"+\",\"{1}\",\"{2}\",\"NM_{3} // GENE{3} // gene {3}\",\"Coding\"", tc, 1000 * (i + 1), 1000 * (i + 1) + 500, i + 1))));
			// TC01000001 has the PSRs 1-3 and the junction 1 that skips PSR 2; TC01000003 has PSR 4
			File.WriteAllText(Path.Combine(libDir, "TestArray.r1.map"), string.Join("\n",
				"#%map-file-format-version=1.0",
				"#%headerTC=transcript_cluster_id\tgenomic position\tstrand",
				"#%headerEX=exon_id\tgenomic position",
				"#%headerPSR=psr_id\tgenomic position\tconstitutive\\/alternative\ttype",
				"#%headerJUC=junction_id\t5'psr_to_3'psr",
				"#%headerTR=transcript_id\tgenomic position\tpublic identifiers\texons",
				"TC01000001.hg\t1000_1499\t+", "EX01000001.hg\t1000_1099", "EX01000002.hg\t1200_1299", "EX01000003.hg\t1400_1499",
				"PSR01000001.hg\t1000_1099\tconstitutive\tpass", "PSR01000002.hg\t1200_1299\talternative\tpass",
				"PSR01000003.hg\t1400_1499\tconstitutive\tpass", "JUC01000001.hg\tPSR01000001.hg_to_PSR01000003.hg",
				"TR01000001.hg\t1000_1499\tNM_1\tEX01000001.hg|EX01000002.hg|EX01000003.hg",
				"TC01000002.hg\t2000_2499\t+", "TC01000003.hg\t3000_3499\t+", "PSR01000004.hg\t3000_3099\tconstitutive\tpass",
				"TC01000004.hg\t4000_4499\t+") + "\n");
			// The single Cassette Exon event of TC01000001 has path_1 on PSR 2 and path_2 on the
			// junction that skips it. The EventPointer run expects this event type on PSR 2's row.
			File.WriteAllText(Path.Combine(libDir, "TestArray.r1.events.txt"),
				"event_id\ttranscript_cluster_id\tevent_type\tpath_1\tpath_2\nEV01\tTC01000001.hg\tCassette Exon\tPSR01000002.hg\tJUC01000001.hg\n");
			return libDir;
		}

		/// <summary>
		/// A stand-in Calvin CHP (signals and DABG p-values) or CEL (intensities of the probes) of sample s.
		/// </summary>
		private string WriteSample(int s, bool cel)
		{
			// Entries take the form name|Ascii|value. The array type must equal the config's
			// "TestArray", and the array id differs for each sample.
			string[] parameters = { "affymetrix-array-type|Ascii|TestArray", "affymetrix-array-id|Ascii|array-" + s };
			if (cel)
			{
				// Index i is probe i % 3 of cluster i / 3. Its intensity is 2^signal times 0.9,
				// 1.0 or 1.1, for example 2^8.1 × 0.9 for i = 0 in S1. The factor depends only on
				// the probe, so the group difference of 2 log2 units stays in the data. The CEL
				// branch always reads Signals, never _signals.
				var intensities = Enumerable.Range(0, 3 * TCs.Length).Select(i => (float)(Math.Pow(2, Signals[i / 3, s]) * (0.9 + 0.1 * (i % 3))));
				// The four extra values fill the background cells 12 to 15 that the PGF declares.
				return SampleFiles.Cel(Path.Combine(_dir, "S" + (s + 1) + ".CEL"), parameters, intensities.Concat(new float[] { 10, 12, 9, 11 }).ToArray());
			}
			// Sample s is column s, taken row by row in _ids order.
			float[] signals = Enumerable.Range(0, _ids.Length).Select(r => _signals[r, s]).ToArray();
			// DABG is 0.001 above a signal of 4 and 0.5 otherwise. TC01000004 (about 3) is
			// therefore detected in no sample, which the gene test checks through
			// group1_expressed.
			return SampleFiles.Chp(Path.Combine(_dir, "S" + (s + 1) + ".rma-gene-full.chp"), null, parameters, _ids, signals, signals.Select(v => v > 4 ? 0.001f : 0.5f).ToArray());
		}

		/// <summary>
		/// Builds the attribute table with Group A,A,A,B,B,B and writes the six samples into it. It
		/// then applies the optional event method and EGA gene list to the array config's algorithm
		/// setting, and derives the design and contrast matrices from the Group factor alone.
		/// </summary>
		private TACAnalysis NewAnalysis(AnalysisType analysisType, bool cel, string tacxPath, CancellationToken token, string normalizationGroups = null, Action<string> status = null, string option = null, string geneList = null)
		{
			var group = AnalysisTestData.Column("Group", TACAttributeColumnType.Factor, "A", "A", "A", "B", "B", "B");
			// One character per sample becomes the NormalizationGroup column "Batch"; for example
			// "112122" puts S1, S2 and S4 in batch 1 and S3, S5 and S6 in batch 2.
			var table = normalizationGroups == null ? AnalysisTestData.AttributeTable(group) : AnalysisTestData.AttributeTable(group,
				AnalysisTestData.Column("Batch", TACAttributeColumnType.NormalizationGroup, normalizationGroups.Select(c => c.ToString()).ToArray()));
			// Six samples, matching the six Signals columns and the six Group values.
			for (int s = 0; s < 6; s++)
			{
				table.Rows[s].FilePath = WriteSample(s, cel);
				table.Rows[s].FileName = Path.GetFileName(table.Rows[s].FilePath);
			}

			var arrayConfig = ConfigService.Instance.GetArrayConfig("TestArray", true);
			var version = arrayConfig.Versions[0];
			// Only the exon test passes an option, which is one of EventPointer, EventEstimation
			// or Both.
			if (option != null)
				arrayConfig.AlgorithmSetting.Parameters["eventAlgorithmMethod"].CurrentValue = option;
			// Added as a new EGA parameter, because the array config defines no EGAGeneList.
			if (geneList != null)
				arrayConfig.AlgorithmSetting.Parameters["EGAGeneList"] = new TACAlgorithmParameter { Key = "EGAGeneList", Category = "EGA", CurrentValue = geneList };
			// Runs after both edits and before the setting is handed to TACAnalysis.
			arrayConfig.AlgorithmSetting.UpdateCurrentValues();
			var factors = new[] { group };
			var levels = new FactorLevelPairDictionary();
			var design = DesignMatrixHelper.GenerateDesignMatrix(table, factors, levels);
			var contrasts = ContrastMatrixHelper.GenerateContrastMatrix(design, table, factors, levels);
			// Without a callback, messages go to _status. Outputs go to _dir/out, which holds
			// analysis.log, apt_output and the temporary files the tests check.
			return new TACAnalysis(token, status ?? _status.Add, "TestArray", analysisType, ConfigService.Instance.LibraryPath, table, "Result", tacxPath,
				Path.Combine(_dir, "out"), arrayConfig.AlgorithmSetting, version, version.ProbesetSummarize.Methods[0], design, contrasts, null, levels, null);
		}

		[Fact]
		public void GeneLevelAnalysisOfChpFilesWritesTheLimmaResults()
		{
			string tacx = Path.Combine(_dir, "genes.tacx");
			using (var analysis = NewAnalysis(AnalysisType.GeneExp, false, tacx, CancellationToken.None))
				analysis.RunAnalysis();

			using (var result = new TACResult(tacx))
			{
				var tc = result.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(4, tc.RowCount);
				// Picks the normal contrast whose first group contains factor level 0, that is A
				// against B; its ContrastIndex keys the per-contrast columns.
				var contrast = result.ContrastMatrix.Contrasts.Single(c => c.ContrastType == ContrastType.Normal && c.Groups[0].Contains(0));
				var ids = tc.GetColumn<string>(new ColumnIdentifier("TranscriptClusterID"));
				var fold = tc.GetColumn<float>(new ColumnIdentifier("fold_change", contrast.ContrastIndex));
				var pval = tc.GetColumn<float>(new ColumnIdentifier("contrast_pval", contrast.ContrastIndex));
				// Rows are found by ID, since the tests assume no row order in tc_table.
				int first = Enumerable.Range(0, 4).Single(r => ids.GetValue(r) == TCs[0]);
				int second = Enumerable.Range(0, 4).Single(r => ids.GetValue(r) == TCs[1]);
				// group A averages 8.0 and group B 6.0 in log2: a fold change of 2^2
				Assert.Equal(4f, fold.GetValue(first), 3);
				// TC01000001 differs by 2 log2 units with replicates within 0.1 of each other,
				// while TC01000002 has about equal group means.
				Assert.True(pval.GetValue(first) < 0.001 && pval.GetValue(second) > 0.05);
				var expressed = tc.GetColumn<bool>(new ColumnIdentifier("group1_expressed", contrast.ContrastIndex));
				// TC01000004 has DABG 0.5 in every sample, so group A counts as not expressed.
				Assert.False(expressed.GetValue(Enumerable.Range(0, 4).Single(r => ids.GetValue(r) == TCs[3])));
				Assert.Equal("GENE1", tc.GetColumn<string>(new ColumnIdentifier("GeneSymbol")).GetValue(first));

				Assert.Equal(6, result.TableManager.GetTableAccessor("sample_table").RowCount);
				Assert.Equal(4, result.SampleReader.GeneProbesetCount);
				Assert.True(result.PartExists("expression_summary.bin") && result.PartExists("attribute_table.xml"));
			}
			// An ARR file is expected beside each sample in _dir, not in out.
			Assert.True(File.Exists(Path.Combine(_dir, "S1.ARR")));
			Assert.Contains("STEP=Running Expression Analysis", _status);
			Assert.Contains("STEP=Running Expression Analysis", File.ReadAllText(Path.Combine(_dir, "out", "analysis.log")));
			// With KeepAllTempFiles false, the limma output file is gone once the run has
			// finished.
			Assert.False(File.Exists(Path.Combine(_dir, "out", "limma-output.h5")));
		}

		[Fact]
		public void GeneLevelAnalysisOfCelFilesRunsTheSummariserFirst()
		{
			string tacx = Path.Combine(_dir, "cel.tacx");
			using (var analysis = NewAnalysis(AnalysisType.GeneExp, true, tacx, CancellationToken.None))
				analysis.RunAnalysis();

			// The summariser's CHP keeps the CEL base name and adds the method's suffix under
			// out/apt_output/cc-chp.
			Assert.True(File.Exists(Path.Combine(_dir, "out", "apt_output", "cc-chp", "S1.rma-gene-full.chp")));
			using (var result = new TACResult(tacx))
			{
				var tc = result.TableManager.GetTableAccessor("tc_table");
				var contrast = result.ContrastMatrix.Contrasts.Single(c => c.ContrastType == ContrastType.Normal && c.Groups[0].Contains(0));
				var ids = tc.GetColumn<string>(new ColumnIdentifier("TranscriptClusterID"));
				int first = Enumerable.Range(0, 4).Single(r => ids.GetValue(r) == TCs[0]);
				// Only 2 decimal places are required here, against 3 in the CHP test, because the
				// signals are recovered from probe intensities.
				Assert.Equal(4f, tc.GetColumn<float>(new ColumnIdentifier("fold_change", contrast.ContrastIndex)).GetValue(first), 2);
				Assert.True(result.PartExists("cel_files.txt") && result.PartExists("summarize_method.xml"));
			}
		}

		[Fact]
		public void ProbesetSummarizeWritesChpFilesPerNormalizationGroup()
		{
			string tacx = Path.Combine(_dir, "summarize.tacx");
			// Keeps out/cel_files_1.txt and the per-batch apt_output folders on disk for the
			// asserts below.
			ConfigService.Instance.SetConfigValue("KeepAllTempFiles", true);
			using (var analysis = NewAnalysis(AnalysisType.ProbesetSummarize, true, tacx, CancellationToken.None, "112122"))
				analysis.RunAnalysis();
			Assert.True(File.Exists(Path.Combine(_dir, "out", "cel_files_1.txt")));

			// S1 is in batch 1 and S3 in batch 2, so each batch gets its own numbered output
			// folder.
			Assert.True(File.Exists(Path.Combine(_dir, "out", "apt_output_1", "cc-chp", "S1.rma-gene-full.chp")));
			Assert.True(File.Exists(Path.Combine(_dir, "out", "apt_output_2", "cc-chp", "S3.rma-gene-full.chp")));
			using (var result = new TACResult(tacx))
			{
				Assert.Equal(AnalysisType.ProbesetSummarize, result.AnalysisType);
				Assert.Equal(6, result.TableManager.GetTableAccessor("sample_table").RowCount);
			}
		}

		[Fact]
		public void CancellingKillsTheChildAndAFailureIsLogged()
		{
			var cancel = new CancellationTokenSource();
			// Cancels once the expression step starts. Because this callback replaces _status,
			// nothing is collected there in this test.
			Action<string> status = msg => { if (msg == "STEP=Running Expression Analysis") cancel.Cancel(); };
			using (var analysis = NewAnalysis(AnalysisType.GeneExp, false, Path.Combine(_dir, "cancel.tacx"), cancel.Token, status: status))
			{
				// The cancellation surfaces as OperationCanceledException, and Failed is set as
				// well.
				Assert.Throws<OperationCanceledException>(() => analysis.RunAnalysis());
				Assert.True(analysis.Failed);
			}
			// The input blob does not remain in out after a cancelled run.
			Assert.False(File.Exists(Path.Combine(_dir, "out", "input_blob.bin")));

			// a library file that is missing makes the summariser fail; its message reaches analysis.log
			File.Delete(Path.Combine(ConfigService.Instance.LibraryPath, "TestArray.r1.pgf"));
			using (var analysis = NewAnalysis(AnalysisType.ProbesetSummarize, true, Path.Combine(_dir, "failed.tacx"), CancellationToken.None))
			{
				// The summariser's exit code appears in the exception message.
				Assert.Contains("ExitCode=1", Assert.Throws<Exception>(() => analysis.RunAnalysis()).Message);
				Assert.True(analysis.Failed);
			}
			Assert.Contains("TestArray.r1.pgf", File.ReadAllText(Path.Combine(_dir, "out", "analysis.log")));
		}

		[Fact]
		public void GeneExonAnalysisFillsPjTableWithSplicingAndEvents()
		{
			// gene rows, then the probesets: PSR 2 is skipped in group B (3 below its gene), where the junction that skips it
			// is used (3 below its gene in group A)
			_ids = TCs.Concat(new[] { "PSR01000001.hg.1", "PSR01000002.hg.1", "PSR01000003.hg.1", "JUC01000001.hg.1", "PSR01000004.hg.1" }).ToArray();
			// Rows 0 to 3 are the gene signals and rows 4 to 8 the five probesets in _ids order.
			_signals = new float[9, 6];
			for (int s = 0; s < 6; s++)
			{
				for (int t = 0; t < 4; t++)
					_signals[t, s] = Signals[t, s];
				// PSR 2 is 3 below its gene in group B, and the junction is 3 below it in group A.
				// The other PSRs sit within 0.1 of their gene.
				float[] offsets = { 0.1f, s < 3 ? 0f : -3f, -0.1f, s < 3 ? -3f : 0f, 0.05f };
				for (int p = 0; p < 5; p++)
					_signals[4 + p, s] = Signals[p == 4 ? 2 : 0, s] + offsets[p] + 0.02f * ((s * 7 + p) % 3);
			}
			// Maps each eventAlgorithmMethod value to the per-contrast column it should add to
			// pj_table.
			var keys = new Dictionary<string, string>
			{
				{ "EventPointer", "event_type_as" }, { "EventEstimation", "event_estimation_type_as" }, { "Both", "event_combined_type_as" },
			};
			foreach (var option in keys)
			{
				string tacx = Path.Combine(_dir, option.Key + ".tacx");
				using (var analysis = NewAnalysis(AnalysisType.GeneExonExp, false, tacx, CancellationToken.None, option: option.Key))
					analysis.RunAnalysis();
				using (var result = new TACResult(tacx))
				{
					var pj = result.TableManager.GetTableAccessor("pj_table");
					// pj_table holds the five probesets, while tc_table keeps the four gene rows.
					Assert.Equal(5, pj.RowCount);
					Assert.Equal(4, result.TableManager.GetTableAccessor("tc_table").RowCount);
					var contrast = result.ContrastMatrix.Contrasts.Single(c => c.ContrastType == ContrastType.Normal && c.Groups[0].Contains(0));
					var ids = pj.GetColumn<string>(new ColumnIdentifier("PSRJunctionID"));
					int skipped = Enumerable.Range(0, 5).Single(r => ids.GetValue(r) == "PSR01000002.hg.1");
					// PSR 2 relative to its gene is about 0 in group A and about -3 in group B,
					// and 2^(0 - (-3)) = 8.
					Assert.Equal(8f, pj.GetColumn<float>(new ColumnIdentifier("splice_index_as", contrast.ContrastIndex)).GetValue(skipped), 0);
					Assert.Equal(0, pj.GetColumn<int>(new ColumnIdentifier("probeset_index_as")).GetValue(skipped));
					// Proves that the selected option wrote its own event column.
					Assert.NotNull(pj.TryGetColumn<string>(new ColumnIdentifier(option.Value, contrast.ContrastIndex)));
					if (option.Key == "EventPointer")
						Assert.Equal("Cassette Exon", pj.GetColumn<string>(new ColumnIdentifier("event_type_as", contrast.ContrastIndex)).GetValue(skipped));
					Assert.Equal(5, result.SampleReader.ExonProbesetCount);
				}
			}

			// an exon analysis needs the library's map file
			File.Delete(Path.Combine(ConfigService.Instance.LibraryPath, "TestArray.r1.map"));
			using (var analysis = NewAnalysis(AnalysisType.GeneExonExp, false, Path.Combine(_dir, "nomap.tacx"), CancellationToken.None))
				Assert.Contains("TestArray.r1.map", Assert.Throws<FileNotFoundException>(() => analysis.RunAnalysis()).Message);
		}

		[Fact]
		public void ExploratoryGroupingAddsAClusterColumn()
		{
			string tacx = Path.Combine(_dir, "ega.tacx");
			string geneList = Path.Combine(_dir, "list.gene_list.txt");
			using (var stream = File.Create(geneList))
				new GeneList.TACGeneListFile(new GeneList.TACGeneListInfo { ArrayType = "TestArray" }, new[] { TCs[0], TCs[2] }, new[] { "GENE1", "GENE3" }).WriteTo(stream);
			using (var analysis = NewAnalysis(AnalysisType.GeneEGA, false, tacx, CancellationToken.None, geneList: geneList))
				analysis.RunAnalysis();
			using (var result = new TACResult(tacx))
			{
				var table = TACAttributeTable.Deserialize(result.GetStreamByName("attribute_table.xml"));
				var clusters = table.ColumnDict["Cluster_1"];
				Assert.Equal(TACAttributeColumnType.Factor, clusters.ColumnType);
				// The clusters follow the groups exactly: A samples in C1 and B samples in C2.
				Assert.Equal(new[] { "C1", "C1", "C1", "C2", "C2", "C2" }, clusters.Values);
				// One line per sample.
				Assert.Equal(6, new StreamReader(result.GetStreamByName("cluster_distance_matrix.txt")).ReadToEnd().Trim().Split('\n').Length);
				Assert.True(result.PartExists("cluster_coord.txt") && result.PartExists("ega_parameters.txt"));
			}

			// a gene list of another array type goes through its symbols, which must be in the annotation
			using (var stream = File.Create(geneList))
				new GeneList.TACGeneListFile(new GeneList.TACGeneListInfo { ArrayType = "OtherArray" }, null, new[] { "NOSUCHGENE" }).WriteTo(stream);
			using (var analysis = NewAnalysis(AnalysisType.GeneEGA, false, Path.Combine(_dir, "ega2.tacx"), CancellationToken.None, geneList: geneList))
				Assert.Contains("No associating probesets", Assert.Throws<Exception>(() => analysis.RunAnalysis()).Message);
		}
	}
}
