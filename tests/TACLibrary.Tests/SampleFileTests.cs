/*
 * Each test writes small CEL and CHP files through SampleFiles into a fresh folder, runs one
 * reader or writer on them, and checks the exact strings, columns, values or messages it produces.
 * The areas covered are header lookups (array info and signal dataset), the sample table and its
 * percentiles part inside a saved and reopened result, box-plot percentiles, the packed signal and
 * p-value blob, ARR attribute files, and GCOS-to-Calvin conversion. Results are joined into one
 * string so a single assert pins many values; Stats flattens a percentile set the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TACLibrary.ARR;
using TACLibrary.Analysis;
using TACLibrary.Calvin;
using TACLibrary.Table;
using Xunit;

namespace TACLibrary.Tests
{
	public class SampleFileTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test writes into its own folder and
		/// file names such as a.CEL can repeat across tests.
		/// </summary>
		private readonly string _dir = TestEnvironment.NewFolder();
		/// <summary>
		/// Three probeset names shared by most CHPs here, so the blob writer sees matching
		/// probesets across samples.
		/// </summary>
		private static readonly string[] Ids = { "TC1", "TC2", "TC3" };

		private string PathOf(string name)
		{
			return Path.Combine(_dir, name);
		}

		/// <summary>
		/// The nine values go in this fixed order: Min, Max, then the 1st, 10th, 25th, 50th, 75th,
		/// 90th and 99th percentiles. Each is rounded to three decimals and printed with the
		/// invariant culture, so NaN prints as "NaN" and 1.04 never becomes "1,04".
		/// </summary>
		private static string Stats(PercentilesInfo p)
		{
			var values = new[] { p.Min, p.Max, p.Percentile_1, p.Percentile_10, p.Percentile_25, p.Percentile_50, p.Percentile_75, p.Percentile_90, p.Percentile_99 };
			return string.Join(" ", values.Select(v => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture)));
		}

		[Fact]
		public void GetArrayInfoAndSignalDatasetInfoReadTheHeaders()
		{
			string cel = SampleFiles.Cel(PathOf("a.CEL"), new[] { "affymetrix-array-type|Ascii|HTA-2_0", "affymetrix-array-id|Ascii|id-a" }, 1f);
			// the CHP's own array id comes first; the array type is found in its parent (CEL) header
			string chp = SampleFiles.Chp(PathOf("b.rma-gene.chp"), new[] { "affymetrix-array-id|Ascii|id-b" },
				new[] { "affymetrix-array-id|Ascii|id-cel", "affymetrix-array-type|Ascii|MTA-1_0" }, Ids, new[] { 1f, 2f, 3f });
			string text = PathOf("notes.CEL");
			File.WriteAllText(text, "not a sample file");

			// For a CEL, the file id is the name SampleFiles wrote into the header, and type and
			// id come from its own parameters.
			Assert.True(CalvinHelper.GetArrayInfo(cel, out string type, out string fileId, out string arrayId));
			Assert.Equal("HTA-2_0 a.CEL id-a", type + " " + fileId + " " + arrayId);
			// The CHP's array id comes from its own header (id-b, not the parent's id-cel), while
			// the type comes only from the parent CEL header.
			Assert.True(CalvinHelper.GetArrayInfo(chp, out type, out fileId, out arrayId));
			Assert.Equal("MTA-1_0 b.rma-gene.chp id-b", type + " " + fileId + " " + arrayId);
			// A file that is not in the sample format returns false and leaves the out values null
			// rather than throwing.
			Assert.False(CalvinHelper.GetArrayInfo(text, out type, out fileId, out arrayId));
			Assert.Null(type);

			// Each tuple holds the data type, the scale parameter and the expected "group set
			// column linear". The scale match ignores case ("LINEAR" gives True), and an
			// expression file reports linear even with log2.
			var cases = new[]
			{
				Tuple.Create(SampleFiles.Quantification, "log2", "Quantification Quantification Quantification False"),
				Tuple.Create(SampleFiles.Quantification, "linear", "Quantification Quantification Quantification True"),
				Tuple.Create(SampleFiles.Detection, "LINEAR", "QuantificationDetection QuantificationDetection Quantification True"),
				Tuple.Create(SampleFiles.Expression, "log2", "Expression Results Expression Results Signal True"),
			};
			foreach (var c in cases)
			{
				// the scale parameter is found in the parent header
				string file = SampleFiles.Write(PathOf("s.chp"), c.Item1, null, new[] { "affymetrix-algorithm-param-quantification-scale|Ascii|" + c.Item2 },
					"x", new[] { "ProbeSetName|Ascii" }, Ids);
				// The data set in these files is named "x", yet the group and set reported are
				// fixed by the data type, so the names come from the type and not from the file's
				// contents.
				CalvinHelper.GetSignalDatasetInfo(SampleFiles.Open(file), out string group, out string set, out string column, out bool linear);
				Assert.Equal(c.Item3, string.Join(" ", group, set, column, linear));
			}

			// An intensity (CEL) file has no signal dataset, so the call throws, naming the
			// unknown data type in the message.
			var error = Assert.Throws<Exception>(() => CalvinHelper.GetSignalDatasetInfo(SampleFiles.Open(cel), out _, out _, out _, out _));
			Assert.Equal("Unknown Chp File Type: " + SampleFiles.Intensity, error.Message);
		}

		[Fact]
		public void WriteSampleTableBuildsTheSampleTableAndPercentiles()
		{
			// ERCC parameter prefix; the step number is appended. s1 adds step-10 before step-9 to
			// show how the columns get ordered.
			const string Ercc = "affymetrix-chipsummary-control->affx->ercc->step-ERCCmix1CT->step-";
			var chps = new[]
			{
				SampleFiles.Chp(PathOf("s1.rma-gene.chp"), new[] { Ercc + "10|Float|1.5", Ercc + "9|Float|2.5", "affymetrix-chipsummary-all_probeset_mean|Float|6.25",
					"affymetrix-chipsummary-pm_count|Int32|7", "affymetrix-chipsummary-|Float|1", "probe-boxplotstats-0-Init-median|Float|64",
					"probe-boxplotstats-0-Init-max|Float|256", "probe-boxplotstats-0-Init|Float|2" }, null, Ids, new[] { 1f, 2f, 3f }),
				SampleFiles.Chp(PathOf("s2.rma-gene.chp"), new[] { "affymetrix-chipsummary-all_probeset_mean|Float|7.5",
					"affymetrix-chipsummary-pm_count|UInt16|8", "probe-boxplotstats-0-Init-median|Float|32" }, null, Ids, new[] { 4f, 6f, 5f }),
			};
			var attributes = new TACAttributeTable(2);
			var group = new TACAttributeColumn("Group", TACAttributeColumnType.Factor, 2);
			attributes.Columns.Add(group);
			// The column goes into both Columns and ColumnDict; each row is built over ColumnDict
			// and is filled by name on the next lines.
			attributes.ColumnDict.Add(group.ColumnName, group);
			for (int i = 0; i < 2; i++)
			{
				attributes.Rows[i] = new TACAttributeRow(i, Path.GetFileName(chps[i]), chps[i], null, null, null, attributes.ColumnDict);
				attributes.Rows[i]["Group"] = i == 0 ? "ctrl" : "treated";
			}

			// The table is written and saved, then the result is disposed so the second block
			// reads only what was persisted to result.tacx.
			using (TACResult result = SampleFiles.NewResult(_dir, attributes))
			{
				SampleTableHelper.WriteSampleTable(result, attributes, null);
				result.Save();
			}

			using (var result = new TACResult(PathOf("result.tacx")))
			{
				ITableAccessor table = result.TableManager.GetTableAccessor("sample_table");
				// The chip-summary keys lose the "affymetrix-chipsummary-" prefix, the attribute
				// gets "ATTR_", and step-9 sorts before step-10. The parameter with an empty name
				// and the box-plot statistics produce no columns.
				Assert.Equal(new[] { "Sample_FileName", "ATTR_Group", "all_probeset_mean", "pm_count", "control->affx->ercc->step-ERCCmix1CT->step-9",
					"control->affx->ercc->step-ERCCmix1CT->step-10" }, table.Columns.Select(c => c.ColumnID.ColumnKey));
				// Display names swap underscores for spaces and drop the "control->affx->ercc->"
				// part of the ERCC keys.
				Assert.Equal(new[] { "File Name", "Group", "all probeset mean", "pm count", "ERCCmix1CT->step-9", "ERCCmix1CT->step-10" },
					table.Columns.Select(c => c.ColumnName));
				Assert.Equal(TableColumnType.ChipSummary, table.Columns[2].ColumnType);
				// The value helper reads a cell through whichever typed column interface the
				// column implements: float, then int, otherwise string.
				Func<string, int, object> value = (key, row) =>
				{
					var column = table.GetColumn(new ColumnIdentifier(key), false);
					switch (column)
					{
						case ITableColumn<float> f: return f.GetValue(row);
						case ITableColumn<int> n: return n.GetValue(row);
						default: return ((ITableColumn<string>)column).GetValue(row);
					}
				};
				// pm_count is read as int for both samples even though s2 stores it as UInt16. The
				// ERCC value exists only for s1, so only row 0 is checked.
				Assert.Equal(new object[] { "s1.rma-gene.chp", "s2.rma-gene.chp", "ctrl", "treated", 6.25f, 7.5f, 7, 8, 2.5f },
					new[] { "Sample_FileName", "ATTR_Group", "all_probeset_mean", "pm_count" }.SelectMany(k => new[] { value(k, 0), value(k, 1) })
						.Concat(new[] { value("control->affx->ercc->step-ERCCmix1CT->step-9", 0) }));

				// CEL step from the header's box plot statistics (log2), CHP step from the signals
				PercentilesInfoTable percentiles = PercentilesInfoTable.Deserialize(result.GetStreamByName("sample_data_percentiles.bin"));
				Assert.Equal(new[] { "CEL", "CHP" }, percentiles.StepNames);
				// Samples are indexed [sample][step]. For s1, the CEL max 256 and median 64 become
				// log2 values 8 and 6; there are no other statistics, so the rest are NaN.
				Assert.Equal("NaN 8 NaN NaN NaN 6 NaN NaN NaN", Stats(percentiles.Samples[0][0]));
				Assert.Equal("NaN NaN NaN NaN NaN 5 NaN NaN NaN", Stats(percentiles.Samples[1][0]));
				// s2's signals 4, 6, 5 sort to 4, 5, 6, and the percentiles interpolate linearly:
				// P1 = 4 + 0.01×2 = 4.02, and P25 = 4.5.
				Assert.Equal("4 6 4.02 4.2 4.5 5 5.5 5.8 5.98", Stats(percentiles.Samples[1][1]));
			}
		}

		[Fact]
		public void GetPercentilesReadsACelAndAChpInLinearAndLogScale()
		{
			// These are the percentiles of the values 1 to 5 under linear interpolation, for
			// example P10 = 1 + 0.1×4 = 1.4 and P99 = 1 + 0.99×4 = 4.96.
			const string Stats1To5 = "1 5 1.04 1.4 2 3 4 4.6 4.96";
			// CEL intensities are taken to log2, so 2, 32, 8, 4, 16 become 1, 5, 3, 2, 4, the same
			// set as logChp.
			string cel = SampleFiles.Cel(PathOf("a.CEL"), null, 2f, 32f, 8f, 4f, 16f);
			string logChp = SampleFiles.Chp(PathOf("b.chp"), null, null, new[] { "1", "2", "3", "4", "5" }, new[] { 5f, 1f, 3f, 2f, 4f });
			// Marked linear, so these signals are also converted by log2 and give the same 1 to 5.
			string linearChp = SampleFiles.Chp(PathOf("c.chp"), new[] { "affymetrix-algorithm-param-quantification-scale|Ascii|linear" }, null,
				new[] { "1", "2", "3", "4", "5" }, new[] { 2f, 32f, 8f, 4f, 16f });
			string emptyChp = SampleFiles.Chp(PathOf("d.chp"), null, null, new string[0], new float[0]);

			Assert.Equal(Stats1To5, Stats(BoxPlotDataReader.GetPercentiles(cel)));
			Assert.Equal(Stats1To5, Stats(BoxPlotDataReader.GetPercentiles(logChp)));
			Assert.Equal(Stats1To5, Stats(BoxPlotDataReader.GetPercentiles(linearChp)));
			// With no signals there is nothing to summarize, and the result is null rather than a
			// set of NaNs.
			Assert.Null(BoxPlotDataReader.GetPercentiles(emptyChp));
		}

		[Fact]
		public void BlobWriterPacksSignalsAndPValuesThatSampleDataReaderReadsBack()
		{
			// the third CHP is in linear scale: its signals are stored as log2
			var chps = new[]
			{
				SampleFiles.Chp(PathOf("s1.chp"), null, null, Ids, new[] { 1f, 2f, 3f }, new[] { 0.01f, 0.02f, 0.03f }),
				SampleFiles.Chp(PathOf("s2.chp"), null, null, Ids, new[] { 4f, 5f, 6f }, new[] { 0.04f, 0.05f, 0.06f }),
				SampleFiles.Chp(PathOf("s3.chp"), new[] { "affymetrix-algorithm-param-quantification-scale|Ascii|linear" }, null, Ids,
					new[] { 128f, 256f, 512f }, new[] { 0.07f, 0.08f, 0.09f }),
			};
			string blob = PathOf("input_blob.bin");
			PercentilesInfo[] percentiles;
			using (var writer = new BlobWriter(chps, blob, CancellationToken.None, _ => { }))
			{
				percentiles = writer.Write();
			}

			// The linear sample is converted by log2: 128 and 512 become 7 and 9.
			Assert.Equal("7 9", percentiles[2].Min + " " + percentiles[2].Max);
			BlobWriter.Verify(blob, chps);

			using (TACResult result = SampleFiles.NewResult(_dir, new TACAttributeTable(0)))
			{
				result.AddFile(blob, "sample_data_blob.bin");
				var reader = result.SampleReader;
				// The values are the sample count, the probeset count, HasExonLevel and HasDABG;
				// p-values in every CHP make HasDABG true.
				Assert.Equal("3 3 False True", string.Join(" ", reader.SampleCount, reader.GeneProbesetCount, reader.HasExonLevel, reader.HasDABG));
				foreach (bool dabg in new[] { false, true })
				{
					var rows = new List<string>();
					// Rows come probeset by probeset, each listing that probeset's value from
					// every sample in CHP order; with dabg true they hold the p-values.
					using (var rowReader = reader.GetProbesetRowReader(false, dabg))
					{
						while (rowReader.MoveNext())
							rows.Add(rowReader.Current.RowIndex + ":" + string.Join(",", rowReader.Current.Samples.Select(v => v.ToString(CultureInfo.InvariantCulture))));
					}

					Assert.Equal(dabg ? new[] { "0:0.01,0.04,0.07", "1:0.02,0.05,0.08", "2:0.03,0.06,0.09" } : new[] { "0:1,4,7", "1:2,5,8", "2:3,6,9" }, rows);
				}

				// Random access to probeset 1 returns the same signals as the second row read in
				// sequence.
				Assert.Equal(new[] { 2f, 5f, 8f }, reader.GetProbesetRow(false, false, 1).Samples);
			}

			// a damaged blob (the last p-value changed) is rejected
			using (var stream = File.OpenWrite(blob))
			{
				// File.OpenWrite keeps the existing length, so seeking 4 bytes back from the end
				// overwrites only the last float of the blob.
				stream.Seek(-4, SeekOrigin.End);
				stream.Write(BitConverter.GetBytes(0.5f), 0, 4);
			}

			Assert.Equal("dabg mismatch", Assert.Throws<Exception>(() => BlobWriter.Verify(blob, chps)).Message);

			// one sample without p-values: the blob holds none, and it is verified on its signals
			chps[1] = SampleFiles.Chp(PathOf("s2.chp"), null, null, Ids, new[] { 4f, 5f, 6f });
			using (var writer = new BlobWriter(chps, blob, CancellationToken.None, _ => { }))
			{
				writer.Write();
			}
			// The rewritten blob has no p-values, so Verify passes even though the other two CHPs
			// still carry some.
			BlobWriter.Verify(blob, chps);

			// samples with different probesets cannot share a blob
			chps[1] = SampleFiles.Chp(PathOf("s2.chp"), null, null, new[] { "TC1", "TC2" }, new[] { 4f, 5f }, new[] { 0.04f, 0.05f });
			using (var writer = new BlobWriter(chps, PathOf("bad_blob.bin"), CancellationToken.None, _ => { }))
			{
				// The probeset count check happens in Write, not in the constructor.
				Assert.StartsWith("The imported chp files don't have same number of probesets.", Assert.Throws<Exception>(() => writer.Write()).Message);
			}
		}

		[Fact]
		public void SaveAttributesWritesArrFilesThatARRFileReaderFinds()
		{
			Func<string, string[]> cel = id => new[] { "affymetrix-array-type|Ascii|HTA-2_0", "affymetrix-array-barcode|Ascii|bc-" + id, "affymetrix-array-id|Ascii|id-" + id };
			string chpA = SampleFiles.Chp(PathOf("a.rma-gene.chp"), null, cel("a"), Ids, new[] { 1f, 2f, 3f });
			string chpB = SampleFiles.Chp(PathOf("b.rma-gene.chp"), null, cel("b"), Ids, new[] { 1f, 2f, 3f });
			string chpC = SampleFiles.Chp(PathOf("c.rma-gene.chp"), null, null, Ids, new[] { 1f, 2f, 3f });
			// Everything after the first dot of the CHP name is replaced, so "a.rma-gene.chp" maps
			// to "a.ARR" beside it.
			string arrA = SampleFileUtilities.GetDefaultARRFilePath(chpA);
			Assert.Equal(PathOf("a.ARR"), arrA);

			SampleFileUtilities.SaveAttributes(chpA, arrA, new Dictionary<string, string> { { "Group", "ctrl" }, { "Age", "30" } });
			// The GUID and barcode come from the parent CEL header; the master file name is the
			// array type plus ".MASTER".
			Assert.Contains("PROPERTY\tGUID\tid-a\n", File.ReadAllText(arrA));
			Assert.Contains("PROPERTY\tAffyBarcode\tbc-a\nPROPERTY\tLibraryPackageName\tUnknown\n", File.ReadAllText(arrA));
			Assert.Contains("PROPERTY\tMasterFileName\tHTA-2_0.MASTER\n", File.ReadAllText(arrA));
			// updated: the attributes are replaced, empty values left out
			SampleFileUtilities.SaveAttributes(chpA, arrA, new Dictionary<string, string> { { "Group", "treated" }, { "Age", "" }, { "Dose", "2" } });
			// an ARR under another name, found by scanning the folder
			SampleFileUtilities.SaveAttributes(chpB, PathOf("batch.ARR"), new Dictionary<string, string> { { "Group", "ctrl" } });
			// no attributes and no file: nothing is written
			SampleFileUtilities.SaveAttributes(chpC, PathOf("c.ARR"), new Dictionary<string, string>());
			// With no attributes given and no ARR present, SaveAttributes creates no file.
			Assert.False(File.Exists(PathOf("c.ARR")));

			var reader = new ARRFileReader();
			// The second save replaced the attributes: Age was dropped as empty, and the order
			// follows the latest dictionary.
			Assert.Equal("Group=treated Dose=2", string.Join(" ", reader.GetAttributes(chpA, out string arr).Select(p => p.Key + "=" + p.Value)));
			Assert.Equal(arrA, arr);
			Assert.Equal("Group=ctrl", string.Join(" ", new ARRFileReader().GetAttributes(chpB, out arr).Select(p => p.Key + "=" + p.Value)));
			Assert.Equal(PathOf("batch.ARR"), arr);
			// The lookup is by array id alone: x.CEL does not exist, yet id-b finds batch.ARR.
			Assert.Equal("ctrl", new ARRFileReader().GetAttributes(PathOf("x.CEL"), "id-b", out arr)["Group"]);
			Assert.Equal(PathOf("batch.ARR"), arr);
			// a sample without an array id has no attributes
			Assert.Null(reader.GetAttributes(chpC, out arr));
		}

		[Fact]
		public void ConvertGCOSCELFileRewritesTheCelAsCalvinAndRestoresAFailedOne()
		{
			// The GCOS text CEL lists the cells of a 2×2 grid out of order, with intensities 16, 2
			// and 4; cel adds the fourth cell (0,1) at 8.
			const string Gcos = "[CEL]\nVersion=3\n\n[HEADER]\nCols=2\nRows=2\nArrayType=HTA-2_0\nArrayID=id-g\n\n[INTENSITY]\nNumberCells=4\n"
				+ "CellHeader=X\tY\tMEAN\tSTDV\tNPIXELS\n1\t1\t16.0\t1.5\t9\n0\t0\t2.0\t0.5\t9\n1\t0\t4.0\t0.5\t9\n";
			string cel = PathOf("g.CEL");
			File.WriteAllText(cel, Gcos + "0\t1\t8.0\t1.0\t9\n");
			string bad = PathOf("bad.CEL");
			File.WriteAllText(bad, Gcos);

			Assert.True(CalvinHelper.ConvertGCOSCELFile(cel));
			Assert.True(CalvinHelper.GetArrayInfo(cel, out string type, out _, out string arrayId));
			Assert.Equal("HTA-2_0 id-g", type + " " + arrayId);
			// The log2 values are 4, 1, 2, 3, so sorted they run from 1 to 4: P1 = 1 + 0.01×3 =
			// 1.03, and the median is 2.5.
			Assert.Equal("1 4 1.03 1.3 1.75 2.5 3.25 3.7 3.97", Stats(BoxPlotDataReader.GetPercentiles(cel)));

			// a cell missing: the conversion fails and the file is left as it was
			Assert.False(CalvinHelper.ConvertGCOSCELFile(bad));
			// bad lists three cells where NumberCells says four.
			Assert.Equal(Gcos, File.ReadAllText(bad));
			// an error message longer than a pipe holds (it quotes the bad value): the converter still ends at once
			File.WriteAllText(bad, Gcos.Replace("Cols=2", "Cols=" + new string('x', 100000)));
			// Running on a task and waiting at most 60 seconds turns a hang into a test failure
			// instead of a stuck run.
			var conversion = Task.Run(() => CalvinHelper.ConvertGCOSCELFile(bad));
			Assert.True(conversion.Wait(60000));
			Assert.False(conversion.Result);
			// After both failed conversions, only the two CEL files remain in the folder, with no
			// leftover files.
			Assert.Equal(new[] { bad, cel }, Directory.GetFiles(_dir).OrderBy(f => f));
		}
	}
}
