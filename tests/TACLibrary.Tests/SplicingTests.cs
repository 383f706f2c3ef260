/*
 * Tests four parts of the splicing and summary code: reading transcript-cluster map files,
 * estimating splicing events per pj_table row, combining those estimates with EventPointer scores,
 * and counting regulated genes per contrast. The helpers write a small map file from compact
 * cluster descriptions (Tc, WriteMap) and build a fresh TACResult with hand-filled tc_table and
 * pj_table columns (NewResult, Col). They also supply a contrast matrix whose last contrast is a
 * factor contrast (Matrix) and read pj_table columns back (Get). Most tests save the result and
 * reopen it from its file, so the assertions check what was persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.SplicingAnalysis;
using TACLibrary.Table;
using Xunit;

namespace TACLibrary.Tests
{
	public class SplicingTests
	{
		/// <summary>
		/// A format string whose {0} is the map-file version. The header lines name the
		/// tab-separated columns of each record kind, and "\\/" writes a literal backslash before
		/// the slash.
		/// </summary>
		private const string Header = "#%map-file-format-version={0}\n#%headerTC=transcript_cluster_id\tgenomic position\tstrand\n#%headerEX=exon_id\tgenomic position\n"
			+ "#%headerPSR=psr_id\tgenomic position\tconstitutive\\/alternative\ttype\n#%headerJUC=junction_id\t5'psr_to_3'psr\n"
			+ "#%headerTR=transcript_id\tgenomic position\tpublic identifiers\texons\n";

		/// <summary>
		/// One transcript cluster of a map file. psrs: "start_end[ type[ mode]]"; exons: "start_end"; transcripts: exon numbers
		/// joined by '|'; junctions: "5'psr>3'psr" links joined by '|'. Numbers count from 1; IDs are e.g. PSR{n:D2}{k:D6}.hg.
		/// </summary>
		private static string Tc(int n, char strand, string[] psrs, string[] exons, string[] trs, params string[] jucs)
		{
			// Builds an ID from the kind, the cluster number in two digits and the item number in
			// six; for example, id("PSR", 3) in cluster 1 gives PSR01000003.hg.
			Func<string, object, string> id = (kind, k) => string.Format("{0}{1:D2}{2:D6}.hg", kind, n, k);
			// Spans "start_end" strings from the smallest start to the largest end; for example,
			// 1000_1099 and 1200_1399 give 1000_1399.
			Func<IEnumerable<string>, string> span = ps => ps.Min(p => long.Parse(p.Split('_')[0])) + "_" + ps.Max(p => long.Parse(p.Split('_')[1]));
			// The cluster line takes its position from the exons, not the PSRs.
			var lines = new List<string> { id("TC", 1) + "\t" + span(exons) + "\t" + strand };
			lines.AddRange(exons.Select((e, i) => id("EX", i + 1) + "\t" + e));
			// Appending " pass constitutive" fills in a missing type and mode. "1200_1299 pass
			// alternative" splits into [pos, pass, alternative, pass, constitutive], so p[1] is
			// the type and p[2] the mode, while a bare "1000_1099" becomes type pass, mode
			// constitutive. Mode is written before type to match the header.
			lines.AddRange(psrs.Select(p => (p + " pass constitutive").Split(' ')).Select((p, i) => id("PSR", i + 1) + "\t" + p[0] + "\t" + p[2] + "\t" + p[1]));
			// Each "a>b" link becomes "<PSR a>_to_<PSR b>" with both IDs in this cluster, and the
			// links of one junction are rejoined with '|'.
			lines.AddRange(jucs.Select((j, i) => id("JUC", i + 1) + "\t" + string.Join("|", j.Split('|').Select(l => id("PSR", int.Parse(l.Split('>')[0])) + "_to_" + id("PSR", int.Parse(l.Split('>')[1]))))));
			// A transcript's position spans the exons it lists, and exon numbers index the exons
			// array from 1. Its public ID is "NM_" followed by the cluster number and the 0-based
			// transcript index, so transcript 2 of cluster 1 gets NM_11.
			lines.AddRange(trs.Select((t, i) => id("TR", i + 1) + "\t" + span(t.Split('|').Select(e => exons[int.Parse(e) - 1])) + "\tNM_" + n + i + "\t" + string.Join("|", t.Split('|').Select(e => id("EX", int.Parse(e))))));
			// The trailing newline keeps the next concatenated cluster on its own line.
			return string.Join("\n", lines) + "\n";
		}

		private static string WriteMap(string dir, string version, params string[] tcs)
		{
			string path = Path.Combine(dir, "test.map");
			// The file name is fixed, so a second WriteMap into the same folder overwrites the
			// first.
			File.WriteAllText(path, string.Format(Header, version) + string.Concat(tcs));
			return path;
		}

		private static TACResult NewResult(string dir)
		{
			return TACResult.Create(Path.Combine(dir, "r.tacx"), "r", AnalysisType.GeneExonExp, "HTA-2_0", new TACAttributeTable(0), new TACArrayConfigVersion(), dir, new TACAlgorithmSetting(), true);
		}

		/// <summary>
		/// Normal contrasts C0..C(normals-1), then an all-factors contrast that the jobs skip (it has no columns).
		/// </summary>
		private static ContrastMatrix Matrix(int normals)
		{
			// Normal contrasts are indexed 0..normals-1, so Matrix(1) holds contrast 0 and a
			// factor contrast at index 1.
			var contrasts = Enumerable.Range(0, normals).Select(i => new Contrast { ContrastIndex = i, ContrastName = "G" + i }).ToList();
			contrasts.Add(new Contrast { ContrastIndex = normals, ContrastName = "factors", IsFactorContrast = true });
			return new ContrastMatrix { Contrasts = contrasts };
		}

		private static void Col<T>(ITableAccessor table, string key, int? contrast, TableValueType type, params T[] values)
		{
			// The cast requires T to match the value type: string for String, float for Float, int
			// for Int and bool for Bool. The values only persist after Save.
			var col = (ITableColumn<T>)table.AddColumn(new ColumnIdentifier(key, contrast), key, TableColumnType.Normal, type);
			col.SetValues(values);
			col.Save();
		}

		/// <summary>
		/// The values of a pj_table column, default(T) where a row has none.
		/// </summary>
		private static T[] Get<T>(TACResult r, string key, int? contrast = 0)
		{
			// The contrast defaults to 0, the only normal contrast in Matrix(1).
			var col = r.TableManager.GetTableAccessor("pj_table").GetColumn<T>(new ColumnIdentifier(key, contrast));
			return Enumerable.Range(0, r.TableManager.GetTableAccessor("pj_table").RowCount).Select(i => col.GetValue(i)).ToArray();
		}

		[Fact]
		public void MapFileReaderWalksEveryClusterAndFindsOneById()
		{
			string dir = TestEnvironment.NewFolder();
			// Cluster 1 uses version 1.3 and mixes PSR types. Its second junction has two links,
			// and the first of those starts at the add-back PSR 4.
			string path = WriteMap(dir, "1.3",
				Tc(1, '+', new[] { "1000_1099", "1200_1299 pass alternative", "1300_1399 not_short alternative", "1500_1599 addback_overfragged_exon constitutive" },
					new[] { "1000_1099", "1200_1399", "1000_1399" }, new[] { "1|2", "3" }, "1>2", "4>3|2>3"),
				Tc(2, '-', new[] { "5100_5199", "5000_5099" }, new[] { "5000_5199" }, new[] { "1" }, "1>2"));

			var walked = new List<SplicingStructure>();
			// The reader walks the clusters in file order through MoveNext and Current.
			using (var reader = new TranscriptClusterStructureReader(path, true))
				while (reader.MoveNext())
					walked.Add(reader.Current);

			Assert.Equal(new[] { "TC01000001.hg", "TC02000001.hg" }, walked.Select(s => s.TC.ID));
			var one = walked[0];
			Assert.Equal(Strand.Positive, one.TC.Strand);
			Assert.Equal(new GenomicPosition(1000, 1399), one.TC.Position);
			// The test expects "pass" to map to PSR, "not_short" to SPACER and
			// "addback_overfragged_exon" to ADDBACK.
			Assert.Equal("PSR PSR SPACER ADDBACK", string.Join(" ", one.PC.Psrs.Select(p => p.Type)));
			Assert.Equal(ProbeMode.Alternative, one.PC.Psrs[1].Mode);
			Assert.Equal(new GenomicPosition(1200, 1399), one.TC.Transcripts[0].Exons[1].Position);
			// Transcript 2's public ID is "NM_11", which the test expects to be classified by its
			// NM_ prefix.
			Assert.Equal(TranscriptSource.RefSeq, one.TC.Transcripts[1].PublicIDs.Single().Source);
			// Exon 3 (1000_1399) belongs only to transcript 2, yet it is counted, so AllExons
			// holds the exons of every transcript.
			Assert.Equal(3, one.TC.AllExons.Count);
			// The second junction's first link touches the add-back PSR, so its second link is taken.
			Assert.Equal(new[] { "PSR01000001.hg>PSR01000002.hg", "PSR01000002.hg>PSR01000003.hg" }, one.PC.Junctions.Select(j => j.PSR_5.ID + ">" + j.PSR_3.ID));
			Assert.Equal(Strand.Negative, walked[1].PC.Strand);

			// This reader looks clusters up by ID instead of walking them, and an unknown ID gives
			// null.
			var byId = new SplicingStructureReader(path);
			var two = byId.GetStructure("TC02000001.hg");
			// PSRs keep file order rather than position order: on the minus strand, 5100_5199
			// stays first.
			Assert.Equal(new GenomicPosition(5100, 5199), two.PC.Psrs[0].Position);
			Assert.Equal("PSR02000001.hg>PSR02000002.hg", two.PC.Junctions.Select(j => j.PSR_5.ID + ">" + j.PSR_3.ID).Single());
			Assert.Equal(2, byId.GetStructure("TC01000001.hg").PC.Junctions.Count);
			Assert.Null(byId.GetStructure("TC09000001.hg"));

			// Version 1.3 passes the check; the 2.0 file below is rejected with a "not supported"
			// message.
			TranscriptClusterStructureReader.VerifyMapFileVersion(path);
			string newer = WriteMap(TestEnvironment.NewFolder(), "2.0", Tc(1, '+', new[] { "1_9" }, new[] { "1_9" }, new[] { "1" }));
			Assert.Contains("not supported", Assert.Throws<Exception>(() => new SplicingStructureReader(newer)).Message);
			Assert.Contains("does not exist", Assert.Throws<Exception>(() => new SplicingStructureReader(Path.Combine(dir, "none.map"))).Message);
		}

		[Fact]
		public void EventEstimationFindsCassetteDonorIntronRetentionAndMutuallyExclusiveExons()
		{
			string dir = TestEnvironment.NewFolder();
			// Cluster numbers 1 to 4 match tc_table rows 0 to 3, and each pj row points to its
			// cluster row through probeset_index_as.
			string map = WriteMap(dir, "1.0",
				// cassette: PSR2 is an exon that the second transcript skips; junctions 1>2, 2>3 include it, 1>3 skips it
				Tc(1, '+', new[] { "1000_1099", "1200_1299", "1400_1499" }, new[] { "1000_1099", "1200_1299", "1400_1499" }, new[] { "1|2|3", "1|3" }, "1>2", "2>3", "1>3"),
				// alternative 5' donor: the exon ends at 2249 or 2299; PSR3 is the extension
				Tc(2, '+', new[] { "2000_2099", "2200_2249", "2250_2299", "2400_2499" }, new[] { "2000_2099", "2200_2249", "2200_2299", "2400_2499" }, new[] { "1|2|4", "1|3|4" }),
				// intron retention: PSR2 is the intron between exons 1 and 2 that exon 3 keeps
				Tc(3, '+', new[] { "3000_3099", "3100_3199", "3200_3299" }, new[] { "3000_3099", "3200_3299", "3000_3299" }, new[] { "1|2", "3" }),
				// mutually exclusive exons 2 and 3, on the minus strand
				Tc(4, '-', new[] { "4000_4099", "4200_4299", "4400_4499", "4600_4699" }, new[] { "4000_4099", "4200_4299", "4400_4499", "4600_4699" }, new[] { "1|2|4", "1|3|4" }));

			// "ID tcRow SI"; |SI| 4 passes with p 0.001, SI 1 does not (p 0.5). TC09 is not in the map file.
			string[] rows = { "PSR01000001 0 1", "PSR01000002 0 4", "PSR01000003 0 1", "JUC01000001 0 4", "JUC01000002 0 4", "JUC01000003 0 -4",
				"PSR02000001 1 1", "PSR02000002 1 1", "PSR02000003 1 4", "PSR02000004 1 1", "PSR03000001 2 1", "PSR03000002 2 4", "PSR03000003 2 1",
				"PSR04000001 3 1", "PSR04000002 3 4", "PSR04000003 3 -4", "PSR04000004 3 1", "PSR09000001 4 4" };
			var f = rows.Select(r => r.Split(' ')).ToArray();
			// The p-value comes from SI alone: |SI| > 2 gives 0.001, otherwise 0.5. So SI ±4 is
			// significant and SI 1 is not.
			float[] si = f.Select(r => float.Parse(r[2])).ToArray(), p = si.Select(s => Math.Abs(s) > 2 ? 0.001f : 0.5f).ToArray();
			bool[] yes = Enumerable.Repeat(true, rows.Length).ToArray();
			// Table IDs carry ".hg.1", while the map-file IDs end in ".hg".
			string[] ids = f.Select(x => x[0] + ".hg.1").ToArray();
			// A lambda rather than a one-off setup, so the same tables can be rebuilt in a new
			// folder. Because it captures the ids array, the later ids[7] = null shows up in the
			// second build.
			Func<string, TACResult> build = folder =>
			{
				var r = NewResult(folder);
				var tc = r.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", 5);
				// Row 4 holds TC09, which has no cluster in the map file, so pj row 17 that points
				// to it gets no event.
				Col(tc, "TranscriptClusterID", null, TableValueType.String, new[] { 1, 2, 3, 4, 9 }.Select(n => "TC0" + n + "000001.hg.1").ToArray());
				Col(tc, "fold_change", 0, TableValueType.Float, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f);
				Col(tc, "group1_expressed", 0, TableValueType.Bool, yes.Take(5).ToArray());
				Col(tc, "group2_expressed", 0, TableValueType.Bool, yes.Take(5).ToArray());
				var pj = r.TableManager.CreateNewTable("pj_table", "PSRJunctionID", rows.Length);
				Col(pj, "PSRJunctionID", null, TableValueType.String, ids);
				Col(pj, "probeset_index_as", null, TableValueType.Int, f.Select(x => int.Parse(x[1])).ToArray());
				Col(pj, "splice_index_as", 0, TableValueType.Float, si);
				Col(pj, "contrast_pval_as", 0, TableValueType.Float, p);
				Col(pj, "contrast_pval_adj_as", 0, TableValueType.Float, p);
				foreach (var key in new[] { "group1_avg_as", "group2_avg_as" })
					Col(pj, key, 0, TableValueType.Float, si.Select(s => 5f).ToArray());
				foreach (var key in new[] { "group1_expressed_as", "group2_expressed_as" })
					Col(pj, key, 0, TableValueType.Bool, yes);
				return r;
			};
			string path;
			using (var r = build(dir))
			{
				// The estimation runs against the map file for contrast 0 only, because the factor
				// contrast has no columns.
				new SplicingEventsAlgorithm(r.AlgorithmSetting, map, CancellationToken.None, 0.2f).Run(r, Matrix(1));
				r.Save();
				path = r.FilePath;
			}

			using (var r = new TACResult(path))
			{
				var types = Get<string>(r, "event_estimation_type_as");
				var scores = Get<float>(r, "event_estimation_score_as");
				var eventIds = Get<int>(r, "event_estimation_id_as");
				// Keys are pj row indices: 1 is the skipped cassette PSR, 8 the donor extension,
				// 11 the retained intron, and 14 and 15 the two exclusive exons. Junction rows get
				// no type.
				var expected = new Dictionary<int, string> { { 1, "Cassette Exon" }, { 8, "Alternative 5' Donor Site" }, { 11, "Intron Retention" }, { 14, "Mutually Exclusive Exons" }, { 15, "Mutually Exclusive Exons" } };
				Assert.Equal(Enumerable.Range(0, rows.Length).Select(i => expected.ContainsKey(i) ? expected[i] : null), types);
				Assert.Equal(new[] { 1f, 0.55f, 0.999f, 0.5f, 0.5f }, expected.Keys.Select(i => (float)Math.Round(scores[i], 3)));
				// An event ID above 0 appears exactly on the rows that have a type.
				Assert.True(Enumerable.Range(0, rows.Length).All(i => expected.ContainsKey(i) == (eventIds[i] > 0)));
				// Rows 14 and 15 form one event, so five typed rows yield four distinct IDs.
				Assert.Equal(4, expected.Keys.Select(i => eventIds[i]).Distinct().Count());
				Assert.Equal(eventIds[14], eventIds[15]);
				// Nothing is written for the factor contrast at index 1.
				Assert.False(r.TableManager.GetTableAccessor("pj_table").HasColumn(new ColumnIdentifier("event_estimation_type_as", 1)));
			}

			// A pj row of an expressed TC without an ID: the error names that row.
			ids[7] = null;
			// Row 7 is PSR02000002, whose cluster TC02 is expressed, so the missing ID stops the
			// run and the message gives that row number.
			using (var r = build(TestEnvironment.NewFolder()))
				Assert.Equal("Unable to get ID for row 7 in the table pj_table.", Assert.Throws<Exception>(() => new SplicingEventsAlgorithm(r.AlgorithmSetting, map, CancellationToken.None, 0.2f).Run(r, Matrix(1))).Message);
		}

		[Fact]
		public void AggregatorCombinesEventPointerAndEstimationScores()
		{
			// rows: both (estimation wins), both (EventPointer wins), EventPointer only, estimation only (same event as row 0),
			// estimation only below the cutoff, a junction, and a PSR without splice index (filtered).
			string[] ids = { "PSR1", "PSR2", "PSR3", "PSR4", "PSR5", "JUC6", "PSR7" };
			// NaN marks a row with no value, as for a missing EventPointer p-value, estimation
			// score or splice index.
			float n = float.NaN;
			using (var r = NewResult(TestEnvironment.NewFolder()))
			{
				var pj = r.TableManager.CreateNewTable("pj_table", "PSRJunctionID", ids.Length);
				Col(pj, "PSRJunctionID", null, TableValueType.String, ids);
				Col(pj, "splice_index_as", 0, TableValueType.Float, 4f, -2f, 4f, 4f, 4f, 4f, n);
				Col(pj, "event_pval_as", 0, TableValueType.Float, 1e-10f, 1e-20f, 1e-16f, n, n, 1e-10f, 1e-10f);
				Col(pj, "event_type_as", 0, TableValueType.String, "Cassette Exon", "Alternative 3' Acceptor Site", "Cassette Exon", null, null, "Cassette Exon", "Cassette Exon");
				Col(pj, "event_id_as", 0, TableValueType.Int, 7, 7, 8, 0, 0, 9, 9);
				Col(pj, "event_estimation_score_as", 0, TableValueType.Float, 0.8f, 0.4f, n, 0.9f, 0.3f, 0.9f, 0.9f);
				Col(pj, "event_estimation_type_as", 0, TableValueType.String, "Intron Retention", "Cassette Exon", null, "Intron Retention", "Cassette Exon", "Cassette Exon", "Cassette Exon");
				Col(pj, "event_estimation_id_as", 0, TableValueType.Int, 7, 5, 0, 7, 3, 9, 9);

				// Combines the EventPointer columns and the estimation columns of contrast 0 into
				// the event_combined_* columns.
				EventAlgorithmAggregator.Aggregate(r, Matrix(1), 0.2f);

				// In each row the source with the higher score supplies the type. Row 0: pointer
				// 0.5 < estimation 0.8, so Intron Retention. Row 1: pointer 1.0 > estimation 0.4,
				// so the acceptor type.
				Assert.Equal(new[] { "Intron Retention", "Alternative 3' Acceptor Site", "Cassette Exon", "Intron Retention", null, null, null }, Get<string>(r, "event_combined_type_as"));
				// (pointer score + estimation score) / 2 - 1e-4 + 5e-6 * log2|SI|; pointer score = log10(p) / -20
				var scores = Get<float>(r, "event_combined_score_as");
				// Row 0: log10(1e-10)/-20 = 0.5; (0.5 + 0.8)/2 = 0.65; 0.65 - 1e-4 + 5e-6·log2(4)
				// = 0.64991. A missing score counts as 0: row 2 gives 0.8/2 - 1e-4 + 1e-5 =
				// 0.39991.
				Assert.Equal(new[] { 0.64991, 0.699905, 0.39991, 0.44991 }, scores.Take(4).Select(s => Math.Round(s, 6)));
				// Rows without a combined event keep score 0.
				Assert.Equal(new float[3], scores.Skip(4));
				// estimation ID 7 and EventPointer ID 7 are different events; rows 0 and 3 share one
				Assert.Equal(new[] { 1, 2, 3, 1, 0, 0, 0 }, Get<int>(r, "event_combined_id_as"));
			}
		}

		[Fact]
		public void ExpressionSummaryCountsRegulatedGenesPerContrastAndMakesDefaultLists()
		{
			string path;
			using (var r = NewResult(TestEnvironment.NewFolder()))
			{
				// Six clusters with two normal contrasts, checked against what is counted as
				// regulated.
				var tc = r.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", 6);
				Col(tc, "TranscriptClusterID", null, TableValueType.String, "TC1", "TC2", "TC3", "TC4", "TC5", "TC6");
				// C0: up, down, p too high, fold change too small, no fold change, up
				Col(tc, "fold_change", 0, TableValueType.Float, 3f, -4f, 3f, 1.5f, float.NaN, 2.5f);
				Col(tc, "contrast_pval", 0, TableValueType.Float, 0.01f, 0.001f, 0.2f, 0.01f, 0.01f, 0.04f);
				Col(tc, "fold_change", 1, TableValueType.Float, -3f, 4f, -3f, -1.5f, float.NaN, -2.5f);
				Col(tc, "contrast_pval", 1, TableValueType.Float, 0.01f, 0.5f, 0.01f, 0.01f, 0.01f, 0.01f);

				// Matrix(2) gives contrasts G0 and G1, plus the factor contrast, which has no
				// columns.
				ExpressionSummary.CreateExpressionSummary(r, Matrix(2));
				r.Save();
				path = r.FilePath;
			}

			using (var r = new TACResult(path))
			{
				// The summary is stored as a named stream inside the result file.
				var summaries = ExpressionSummary.Deserialize(r.GetStreamByName("expression_summary.bin"));
				// C0 counts TC1 and TC6 up and TC2 down. TC3 (p 0.2), TC4 (fold change 1.5) and
				// TC5 (NaN) are left out. C1 counts TC1, TC3 and TC6 down, and TC2 (p 0.5) is left
				// out.
				Assert.Equal(new[] { "0: 2 up 1 down", "1: 0 up 3 down" }, summaries.Select(s => s.ContrastIndex + ": " + s.UpRegulated + " up " + s.DownRegulated + " down"));
				// Each contrast gets a default gene list of its regulated tc_table row indices, in
				// row order.
				Assert.Equal(new[] { "G0 (Default): 0 1 5", "G1 (Default): 0 2 5" }, r.GeneListManager.SavedGeneLists.Select(g => g.Info.Name + ": " + string.Join(" ", g.GetRows())));
				// Bytes that are not a summary give null rather than an exception.
				Assert.Null(ExpressionSummary.Deserialize(new MemoryStream(new byte[] { 1, 2, 3 })));
			}
		}
	}
}
