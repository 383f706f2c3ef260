/*
 * Checks how a result's sample data blob is read. WriteBlob writes the binary part directly into
 * the package. The tests then read rows through SampleReader or a new SampleDataReader, either
 * after reopening or in the same session. A last test builds a whole .tacx from a tab-separated
 * matrix with TextFileAnalysis, then checks its tables and blob and the log that
 * TACResultSpeedTester writes.
 */
using System;
using System.IO;
using System.Linq;
using TACLibrary.Analysis.Test;
using TACLibrary.SampleData;
using TACLibrary.Table;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// The sample data blob of a result, and a result built from a tab-separated matrix.
	/// </summary>
	public class ResultSampleDataTests
	{
		/// <summary>
		/// A blob of 2 samples: gene rows g*10+s, exon rows 100+e*10+s, their DABG rows negated.
		/// </summary>
		private static void WriteBlob(TACResult tac, int geneCount, int exonCount, bool dabg, int missingValues = 0)
		{
			// The header is the magic number, gene count, exon count, sample count 2 and a DABG
			// flag, followed by a long 28.
			using (var writer = new BinaryWriter(tac.GetNewDestinationStream("sample_data_blob.bin")))
			{
				foreach (int v in new[] { SampleDataReader.MAGIC_NUMBER, geneCount, exonCount, 2, dabg ? 1 : 0 })
					writer.Write(v);
				writer.Write(28L);
				// Runs once with sign 1 for the signal block. When dabg is set it runs again with
				// sign -1 for the DABG block, then stops at -3.
				for (int sign = 1; sign >= (dabg ? -1 : 1); sign -= 2)
				{
					// Values are laid out sample by sample within a row: index g is row g/2,
					// sample g%2. Gene row 1 therefore holds 10 and 11.
					for (int g = 0; g < geneCount * 2; g++)
						writer.Write(sign * (g / 2 * 10f + g % 2));
					// missingValues drops values from the end of each exon block, so the part is
					// shorter than its header counts require.
					for (int e = 0; e < exonCount * 2 - missingValues; e++)
						writer.Write(sign * (100 + e / 2 * 10f + e % 2));
				}
			}
		}

		[Fact]
		public void RowReadersReadGeneAndExonSignalAndDABGRowsAndSeek()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
				WriteBlob(tac, 2, 3, true);
			using (var tac = new TACResult(path))
			{
				var blob = tac.SampleReader;
				Assert.Equal(new[] { 2, 2, 3 }, new[] { blob.SampleCount, blob.GeneProbesetCount, blob.ExonProbesetCount });
				Assert.True(blob.HasExonLevel && blob.HasDABG);
				// Two MoveNext calls land on gene row 1, which holds 10 and 11. A third call is
				// false because there are only two gene rows.
				using (var genes = blob.GetProbesetRowReader(false, false))
				{
					Assert.True(genes.MoveNext());
					Assert.True(genes.MoveNext());
					Assert.Equal(1, genes.Current.RowIndex);
					Assert.Equal(new[] { 10f, 11f }, genes.Current.Samples);
					Assert.False(genes.MoveNext());
				}
				using (var exonDabg = blob.GetProbesetRowReader(true, true))
				{
					// Seek moves in either direction. Exon DABG row e holds -(100+e*10) and
					// -(101+e*10), so row 2 is -120, -121. Row 3 is past the three exon rows.
					exonDabg.Seek(2);
					Assert.Equal(new[] { -120f, -121f }, exonDabg.Current.Samples);
					exonDabg.Seek(0);
					Assert.Equal(new[] { -100f, -101f }, exonDabg.Current.Samples);
					exonDabg.Seek(1);
					Assert.Equal(new[] { -110f, -111f }, exonDabg.Current.Samples);
					Assert.Throws<IndexOutOfRangeException>(() => exonDabg.Seek(3));
				}
				// GetProbesetRow reads a single row without a reader. Exon signal row 1 is 110,
				// 111, and gene DABG row 1 is -10, -11.
				Assert.Equal(new[] { 110f, 111f }, blob.GetProbesetRow(true, false, 1).Samples);
				Assert.Equal(new[] { -10f, -11f }, blob.GetProbesetRow(false, true, 1).Samples);
			}
		}

		[Fact]
		public void ABlobWithoutExonsOrDABGOrOfTheWrongSizeIsRefused()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				// SampleReader is null while no blob part exists. After WriteBlob it reads the new
				// part in the same session.
				Assert.Null(tac.SampleReader);
				WriteBlob(tac, 2, 0, false);
				Assert.Equal(new[] { 10f, 11f }, tac.SampleReader.GetProbesetRow(false, false, 1).Samples);
				// Asking for exon or DABG rows from a blob that has none fails with a message
				// naming what is missing.
				Assert.Contains("exon", Assert.ThrowsAny<Exception>(() => tac.SampleReader.GetProbesetRowReader(true, false)).Message);
				Assert.Contains("dabg", Assert.ThrowsAny<Exception>(() => tac.SampleReader.GetProbesetRowReader(false, true)).Message);
				WriteBlob(tac, 2, 3, true, missingValues: 1);
				// The blob with one missing exon value fails the length check. Info.xml fails the
				// magic number check.
				Assert.Contains("expected length", Assert.ThrowsAny<Exception>(() => new SampleDataReader(tac, "sample_data_blob.bin")).Message);
				Assert.Contains("magic", Assert.ThrowsAny<Exception>(() => new SampleDataReader(tac, "Info.xml")).Message);
			}
		}

		[Fact]
		public void TextFileAnalysisBuildsAResultWhoseTablesAndBlobAreReadable()
		{
			string dir = TestEnvironment.NewFolder();
			string input = Path.Combine(dir, "matrix.txt"), output = Path.Combine(dir, "matrix.tacx");
			// The blank line between the rows is skipped: TC1 maps to row 0 and TC2 to row 1.
			File.WriteAllText(input, "ID\tS1\tS2\nTC1\t1.5\t2\n\nTC2\t3\t4.25\n");
			TextFileAnalysis.Create(output, input);
			TACResultSpeedTester.TestTable(output);
			// The speed tester logs each column it reads into Performance.log under the test home.
			string log = File.ReadAllText(Path.Combine(TestEnvironment.Home, "TACX", "Log", "Performance.log"));
			foreach (var column in new[] { "Sample_FileName", "TranscriptClusterID", "S1", "S2" })
				Assert.Contains("Reading column: " + column, log);
			using (var tac = new TACResult(output))
			{
				Assert.Equal(AnalysisType.TextFile, tac.AnalysisType);
				var tc = tac.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(new[] { "TC1:0", "TC2:1" }, tc.GetMappings().Select(p => p.Key + ":" + p.Value));
				var s2 = tc.GetColumn<float>(new ColumnIdentifier("S2"));
				Assert.True(s2.TryGetValue(1, out float v) && v == 4.25f);
				var samples = tac.TableManager.GetTableAccessor("sample_table").GetColumn<string>(new ColumnIdentifier("Sample_FileName"));
				Assert.True(samples.TryGetValue(1, out string name) && name == "S2");
				Assert.Equal(2, tac.SampleReader.SampleCount);
				Assert.Equal(new[] { 3f, 4.25f }, tac.SampleReader.GetProbesetRow(false, false, 1).Samples);
				Assert.False(tac.SampleReader.HasDABG);
			}
			File.WriteAllText(input, "ID\tS1\tS2\n");
			// A header with no data rows fails with exactly this message.
			Assert.Equal("No rows detected", Assert.ThrowsAny<Exception>(() => TextFileAnalysis.Create(output + "2", input)).Message);
		}
	}
}
