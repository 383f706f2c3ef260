/*
 * These are unit tests for small stand-alone helpers: organism lookup by genome version,
 * Benjamini–Hochberg FDR, the alphanumeric sort, the nested performance log, base64 reanalyze
 * payloads, and detection of RMA background errors in an analysis log. Each works without building
 * a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TACLibrary.Analysis;
using TACLibrary.Config;
using Xunit;

namespace TACLibrary.Tests
{
	public class SmallHelpersTests
	{
		[Fact]
		public void OrganismNameFromGenomeVersion()
		{
			var mappings = OrganismMappings.Instance;
			Assert.Equal("Homo sapiens", mappings.GetOrganismName("hg38"));
			// The version match ignores case. Passing true returns the underscore form of the
			// name.
			Assert.Equal("Mus musculus", mappings.GetOrganismName("MM10"));
			Assert.Equal("Homo_sapiens", mappings.GetOrganismName("GRCh38.p13", true));
			Assert.Equal("Mus_musculus", mappings.GetOrganismName("grcm39", true));
			// Unknown and empty versions give null rather than throwing.
			Assert.Null(mappings.GetOrganismName("xenTro9"));
			Assert.Null(mappings.GetOrganismName(""));

			// many threads at once, each version first matched through a wildcard
			var names = new string[200000];
			// 200,000 parallel calls over 50,000 distinct GRCh versions check that concurrent
			// lookups all agree.
			Parallel.For(0, names.Length, i => names[i] = mappings.GetOrganismName("GRCh" + i % 50000));
			Assert.All(names, n => Assert.Equal("Homo sapiens", n));
		}

		[Fact]
		public void FDRIsBenjaminiHochbergAndKeepsNaN()
		{
			float[] fdr = FDR.CalculateFDR(new[] { 0.01f, float.NaN, 0.04f, 0.03f, 0.5f });
			// Four p-values are not NaN, so m = 4. Sorted, they give 0.01×4/1 = 0.04, 0.03×4/2 =
			// 0.06, 0.04×4/3 ≈ 0.053 and 0.5. Taking running minimums from the top lowers 0.06 to
			// 0.053, and NaN keeps its place.
			Assert.Equal(new[] { 0.04f, float.NaN, 0.04f / 3 * 4, 0.04f / 3 * 4, 0.5f }, fdr, new FloatComparer());
			Assert.Equal(new[] { float.NaN }, FDR.CalculateFDR(new[] { float.NaN }));
			Assert.Null(FDR.CalculateFDR(null));
		}

		private class FloatComparer : IEqualityComparer<float>
		{
			/// <summary>
			/// float.Equals treats NaN as equal to NaN, so NaN positions match; otherwise values
			/// within 1e-6 count as equal.
			/// </summary>
			public bool Equals(float x, float y) { return x.Equals(y) || Math.Abs(x - y) < 1e-6; }
			/// <summary>
			/// A constant hash sends every comparison to Equals, which near-equal floats need.
			/// </summary>
			public int GetHashCode(float f) { return 0; }
		}

		[Fact]
		public void AlphaNumericComparerSortsNumbersByValue()
		{
			var names = new List<string> { "a10", "", "b", "a2", "a1b", "a02x", "x123456789012345678901", "x99" };
			names.Sort(new AlphaNumericComparer(1, -1));
			// a2 and a02x tie on the value 2 and a2 comes first. The 21-digit run does not fit a
			// 64-bit integer and lands before x99. The empty string goes last.
			Assert.Equal(new[] { "a1b", "a2", "a02x", "a10", "b", "x123456789012345678901", "x99", "" }, names);
			names.Sort(new AlphaNumericComparer(-1, 1));
			// Swapping the arguments moves the empty string to the front.
			Assert.Equal("", names[0]);
		}

		[Fact]
		public void PerformanceLoggerWritesStepsOnceAllHaveEnded()
		{
			string outer = "outer " + Guid.NewGuid(), inner = "inner " + Guid.NewGuid();
			string log = Path.Combine(Path.GetDirectoryName(ConfigService.Instance.LogFilePath), "Performance.log");
			var logger = PerformanceLogger.Instance;
			// The GUIDs keep these step names unique among lines already in the shared log file.
			logger.WriteLog(outer);
			logger.WriteLog(inner);
			logger.WriteLog(inner);
			// The second inner call ends the inner step and the outer step is still open, so
			// nothing has been written yet.
			Assert.DoesNotContain(outer, File.ReadAllText(log));
			logger.WriteLog(outer);
			var lines = File.ReadAllLines(log).Where(l => l.EndsWith(outer) || l.EndsWith(inner)).ToList();
			// The END lines carry a duration, so only the part from "]" onward is compared; START
			// lines are compared whole.
			Assert.Equal(new[] { "[START] " + outer, "[START] " + inner, "] " + inner, "] " + outer }, lines.Select(l => l.StartsWith("[END ") ? l.Substring(l.IndexOf(']')) : l));
			Assert.Matches(@"^\[END \d+ms\] ", lines[2]);
		}

		[Fact]
		public void ReanalyzePayloadPacksAndUnpacks()
		{
			var payload = new ReanalyzePayload
			{
				Columns = new List<string> { "Tissue", "Sex" },
				Rows = new List<ReanalyzeRow>
				{
					new ReanalyzeRow { FilePath = "/data/a.CEL", KVPs = new List<ReanalyzeAttribute> { new ReanalyzeAttribute("Tissue", "liver"), new ReanalyzeAttribute("Sex", "F") } },
					new ReanalyzeRow { FilePath = "/data/b.CEL", KVPs = new List<ReanalyzeAttribute> { new ReanalyzeAttribute("Tissue", "<brain & co>") } },
				}
			};
			// The second row has only one attribute, and its value holds XML-special characters
			// that must survive the round trip.
			var back = ReanalyzePayload.Deserialize(payload.SerializeToBase64());
			Assert.Equal(payload.Columns, back.Columns);
			Assert.Equal(new[] { "/data/a.CEL:Tissue=liver,Sex=F", "/data/b.CEL:Tissue=<brain & co>" },
				back.Rows.Select(r => r.FilePath + ":" + string.Join(",", r.KVPs.Select(kv => kv.Key + "=" + kv.Value))));
			// Text that is not base64, and base64 that does not hold a payload, both give null
			// instead of an exception.
			Assert.Null(ReanalyzePayload.Deserialize("not base64!"));
			Assert.Null(ReanalyzePayload.Deserialize(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
		}

		[Fact]
		public void RMABackgroundErrorIsFoundInTheAnalysisLog()
		{
			string dir = TestEnvironment.NewFolder();
			const string error = ") - RmaBg subtraction not performed because probe distribution is not valid for RmaBg calculation.";
			string log = ConfigTestData.Write(dir, "analysis.log", "10:00:01\tStarted\n10:00:02\tRmaBg::ProcessOne(/data/cel/first.CEL" + error + "\nRmaBg::ProcessOne(/data/cel/second.CEL" + error + "\n");
			// With two failing CEL files, the first one logged is reported, by file name only.
			Assert.True(RMABackgroundErrorChecker.Check(log, out string cel));
			Assert.Equal("first.CEL", cel);

			ConfigTestData.Write(dir, "ok.log", "10:00:01\tRmaBg::ProcessOne(/data/cel/a.CEL) - done.\n");
			Assert.False(RMABackgroundErrorChecker.Check(Path.Combine(dir, "ok.log"), out cel));
			Assert.Null(cel);
			// A log file that does not exist returns false rather than throwing.
			Assert.False(RMABackgroundErrorChecker.Check(Path.Combine(dir, "missing.log"), out cel));
		}
	}
}
