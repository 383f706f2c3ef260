/*
 * These tests check how thresholds in an array config are parsed, filtered, saved and evaluated
 * against sample_table columns. Threshold XML is built with T, and results are shown with Flags as
 * one letter per row. One test runs a full result whose sample table comes from CHP summary
 * parameters. Another round-trips the config XML. The last evaluates every comparison and category
 * on a hand-built four-row table, and covers the cases that are dropped or that throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.Table;
using TACLibrary.Threshold;
using Xunit;
using static TACLibrary.Tests.AnalysisTestData;

namespace TACLibrary.Tests
{
	/// <summary>
	/// A sample threshold holds for a sample when "value2 comparison value1" (value1 names a sample_table column, value2 is
	/// a number or a second column); a category joins its thresholds with and/or.
	/// </summary>
	public class SampleThresholdTests
	{
		/// <summary>
		/// Builds one Threshold element and omits value1 and value2 when they are null. Children
		/// turn it into an open element wrapping them, which is how categories are written.
		/// </summary>
		private static string T(string name, string type, string comparison, string value1 = null, string value2 = null, string children = null)
		{
			return "<Threshold name=\"" + name + "\" thresholdType=\"" + type + "\" comparisonType=\"" + comparison + "\"" +
				(value1 == null ? "" : " value1=\"" + value1 + "\"") + (value2 == null ? "" : " value2=\"" + value2 + "\"") +
				(children == null ? "/>" : ">" + children + "</Threshold>");
		}

		/// <summary>"T"/"F" per row where the column has a value, "-" where not.</summary>
		private static string Flags(ITableColumn<bool> column, int rows)
		{
			return string.Join(" ", Enumerable.Range(0, rows).Select(r => column.TryGetValue(r, out bool flag) ? (flag ? "T" : "F") : "-"));
		}

		[Fact]
		public void ThresholdsOfTheArrayConfigFlagSamplesOfTheSampleTable()
		{
			const string Summary = "affymetrix-chipsummary-";
			string dir = TestEnvironment.NewFolder();
			var attributes = AttributeTable(Column("Group", TACAttributeColumnType.Factor, "A", "B"));
			// Sample 0 has AUC 0.9 and means 5 and 2; sample 1 has AUC 0.6 and means 1 and 2.
			attributes.Rows[0].FilePath = SampleFiles.Chp(Path.Combine(dir, "s0.chp"), new[] { Summary + "pos_vs_neg_auc|Float|0.9",
				Summary + "pos_mean|Float|5", Summary + "neg_mean|Float|2" }, null, new[] { "1" }, new[] { 1f });
			attributes.Rows[1].FilePath = SampleFiles.Chp(Path.Combine(dir, "s1.chp"), new[] { Summary + "pos_vs_neg_auc|Float|0.6",
				Summary + "pos_mean|Float|1", Summary + "neg_mean|Float|2" }, null, new[] { "1" }, new[] { 1f });
			// the last threshold names a column the sample table lacks: it is left out
			var version = ResultInput.ConfigVersion(thresholds: T("Pos vs Neg AUC Threshold", "compareToValue", "greater-than", "pos_vs_neg_auc", "0.7") +
				T("Means", "compareToItem", "greater-than", "pos_mean", "neg_mean") + T("Spikes", "compareToValue", "less-than", "bac_spike", "1"));
			string path = Path.Combine(dir, "result.tacx");
			using (var result = TACResult.Create(path, "result", AnalysisType.GeneExp, "HTA-2_0", attributes, version, dir, new TACAlgorithmSetting(), false))
			{
				SampleTableHelper.WriteSampleTable(result, attributes, null);
				result.Save();
			}

			using (var result = new TACResult(path))
			{
				var table = result.TableManager.GetTableAccessor("sample_table");
				var thresholds = new SampleThresholdTable(result.ConfigVersion, table);
				// The config keeps all three thresholds; only the SampleThresholdTable drops the
				// one whose column is absent.
				Assert.Equal(3, result.ConfigVersion.Thresholds.Count);
				Assert.Equal(new[] { "Pos vs Neg AUC Threshold", "Means" }, thresholds.Thresholds.Select(t => t.Name));
				// The check is value2 op value1: 0.7 > 0.9 is F and 0.7 > 0.6 is T; neg_mean >
				// pos_mean gives 2 > 5 F and 2 > 1 T.
				Assert.Equal(new[] { "F T", "F T" }, thresholds.Thresholds.Select(t => Flags(t.GetColumn(table), 2)));
				// Mappings are keyed by each kept threshold's value1 column.
				Assert.Equal(new[] { "pos_vs_neg_auc", "pos_mean" }, thresholds.Mappings.Keys);
				// The flag column key is "_THRESHOLD_" plus the threshold name with spaces turned
				// into underscores.
				Assert.Equal("_THRESHOLD_Pos_vs_Neg_AUC_Threshold", thresholds.Thresholds[0].GetColumn(table).ColumnID.ColumnKey);
				Assert.Equal("0.7", result.ConfigVersion.GetPosNegAUCThreshold().Value2);
			}
		}

		[Fact]
		public void ThresholdsAreWrittenAsReadAndUnreadableOnesAreDropped()
		{
			// These thresholds survive loading and should be saved back exactly as written here.
			string kept = T("QC", "category", "or", children: T("Low", "compareToValue", "less-than", "a", "1") +
				T("Pair", "compareToItem", "not-equal", "a", "b")) + T("Max", "compareToValue", "greater-than-or-equal", "a", "9.5");
			// These are dropped: an empty name, an unknown comparison ("about"), the type "range",
			// and a category whose only child has an unreadable type.
			string dropped = T("", "compareToValue", "equal", "a", "1") + T("Odd", "compareToValue", "about", "a", "1") +
				T("Range", "range", "and", "a", "1") + T("Empty", "category", "and", children: T("Bad", "size", "and"));
			// The type is capitalized on input but expected back in lower camel case, so the type
			// is read without regard to case and saved in one spelling.
			var version = ResultInput.ConfigVersion(thresholds: kept.Replace("compareToValue", "CompareToValue") + dropped);
			Assert.Equal(new[] { "QC", "Max" }, version.Thresholds.Select(t => t.Name));
			Assert.Equal(2, ((TACCategoryThreshold)version.Thresholds[0]).Thresholds.Count);

			var saved = new MemoryStream();
			version.SaveToStream(saved);
			// Whitespace between tags is removed and " />" is turned into "/>", so the saved XML
			// can be compared character by character with T's output.
			string xml = Regex.Replace(Encoding.UTF8.GetString(saved.ToArray()), @">\s+<", "><").Replace(" />", "/>");
			int start = xml.IndexOf("<Thresholds>");
			// 13 is the length of "</Thresholds>", so the substring ends just after the closing
			// tag.
			Assert.Equal("<Thresholds>" + kept + "</Thresholds>", xml.Substring(start, xml.IndexOf("</Thresholds>") + 13 - start));
		}

		[Fact]
		public void ComparisonsCategoriesAndInvalidThresholds()
		{
			using (var result = ResultInput.Create(out _))
			{
				// Column a has NaN in row 3; b is 2 wherever a has a value, so comparing against b
				// matches comparing against 2. Column n is int, not float.
				var table = result.TableManager.CreateNewTable("sample_table", "Sample_FileName", 4);
				((ITableColumn<float>)table.AddColumn(new ColumnIdentifier("a"), "a", TableColumnType.ChipSummary, TableValueType.Float)).SetValues(new[] { 1f, 2f, 3f, float.NaN });
				((ITableColumn<float>)table.AddColumn(new ColumnIdentifier("b"), "b", TableColumnType.ChipSummary, TableValueType.Float)).SetValues(new[] { 2f, 2f, 2f, 1f });
				((ITableColumn<int>)table.AddColumn(new ColumnIdentifier("n"), "n", TableColumnType.ChipSummary, TableValueType.Int)).SetValues(new[] { 1, 2, 3, 4 });
				// Loads only the first threshold of a one-off config and evaluates it as a flag
				// column over the table.
				Func<string, ITableColumn<bool>> column = xml => SampleThreshold.LoadThreshold(ResultInput.ConfigVersion(thresholds: xml).Thresholds[0]).GetColumn(table);

				// 2 <op> a and b <op> a (b is 2 where a has a value)
				var expected = new[] { "T F F -", "T T F -", "F F T -", "F T T -", "F T F -", "T F T -" };
				var comparisons = new[] { "greater-than", "greater-than-or-equal", "less-than", "less-than-or-equal", "equal", "not-equal" };
				Assert.Equal(expected, comparisons.Select(c => Flags(column(T("v", "compareToValue", c, "a", "2")), 4)));
				Assert.Equal(expected, comparisons.Select(c => Flags(column(T("i", "compareToItem", c, "a", "b")), 4)));

				string children = T("gt", "compareToValue", "greater-than", "a", "2") + T("ne", "compareToValue", "not-equal", "a", "2");
				// Row by row: 2 > a is T F F and 2 ≠ a is T F T, so "or" gives T F T and "and"
				// gives T F F.
				Assert.Equal("T F T -", Flags(column(T("or", "category", "or", children: children)), 4));
				Assert.Equal("T F F -", Flags(column(T("and", "category", "and", children: children)), 4));

				// not loaded (no number, no column name), not valid (no such column, no comparison, a bad child) or not a float column
				var version = ResultInput.ConfigVersion(thresholds: T("NaN", "compareToValue", "less-than", "a", "high") + T("NoKey", "compareToItem", "less-than", "", "b") +
					T("Gone", "compareToItem", "less-than", "a", "c") + T("And", "compareToValue", "and", "a", "1") +
					T("Cat", "category", "or", children: children + T("Gone", "compareToValue", "equal", "c", "1")) + T("Int", "compareToValue", "equal", "n", "1"));
				var thresholds = new SampleThresholdTable(version, table);
				// "Int" is the only one kept, because its column exists; the cast to a float
				// column fails only when GetColumn runs.
				Assert.Equal(new[] { "Int" }, thresholds.Thresholds.Select(t => t.Name));
				var error = Assert.Throws<Exception>(() => thresholds.Thresholds[0].GetColumn(table));
				Assert.StartsWith("Unable to cast the col n from", error.Message);
				// A null config yields an empty list rather than an error.
				Assert.Empty(new SampleThresholdTable(null, table).Thresholds);
			}
		}
	}
}
