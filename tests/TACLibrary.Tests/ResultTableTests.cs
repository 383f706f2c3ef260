/*
 * Covers the table storage of a .tacx and the gene lists saved in it. Add creates a column, fills
 * it with SetValues and calls Save so the values are kept. Read fetches every row through
 * TryGetValue and uses default(T) where a row has no value, so NaN and unset rows both read as 0
 * or null. Each test writes through one TACResult, saves or disposes it, and reopens the path to
 * check the stored parts. That includes inverse reads, which flip the sides of a contrast.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using TACLibrary.Table;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Tables and columns of a .tacx, and the gene lists saved in it.
	/// </summary>
	public class ResultTableTests
	{
		/// <summary>
		/// A null contrast means the column belongs to no contrast.
		/// </summary>
		private static ColumnIdentifier Id(string key, int? contrast = null)
		{
			return new ColumnIdentifier(key, contrast);
		}

		/// <summary>
		/// The display name is the key plus " name". nullable and indexed are passed through
		/// unchanged.
		/// </summary>
		private static void Add<T>(ITableAccessor table, ColumnIdentifier id, TableColumnType type, TableValueType valueType, T[] values, bool? nullable = null, bool? indexed = null)
		{
			var column = (ITableColumn<T>)table.AddColumn(id, id.ColumnKey + " name", type, valueType, nullable, null, indexed);
			column.SetValues(values);
			column.Save();
		}

		private static T[] Read<T>(ITableAccessor table, ColumnIdentifier id, bool inverse = false)
		{
			var column = table.GetColumn<T>(id, inverse);
			return Enumerable.Range(0, table.RowCount).Select(i => column.TryGetValue(i, out T v) ? v : default(T)).ToArray();
		}

		[Fact]
		public void ColumnsOfEveryKindAreWrittenAndReadBackAfterReopening()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				// A three-row table keyed by TranscriptClusterID. The key column is added like any
				// other column.
				var t = tac.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", 3);
				Add(t, Id("TranscriptClusterID"), TableColumnType.Normal, TableValueType.String, new[] { "TC1", "TC2", "TC3" });
				Add(t, Id("score"), TableColumnType.Normal, TableValueType.Float, new[] { 1.5f, float.NaN, -2f });
				// The PValue column stores 0, 0.5 and NaN. After reopening these read as
				// double.Epsilon, 0.5 and 0.
				Add(t, Id("overall_pval"), TableColumnType.PValue, TableValueType.Double, new[] { 0, 0.5, double.NaN });
				Add(t, Id("count"), TableColumnType.Normal, TableValueType.Int, new[] { 1, 2, 3 });
				Add(t, Id("size"), TableColumnType.Normal, TableValueType.Long, new[] { 1L << 40, 2, 3 });
				Add(t, Id("flag"), TableColumnType.Normal, TableValueType.Bool, new[] { true, false, true });
				Add(t, Id("note"), TableColumnType.Annotation, TableValueType.String, new[] { "x", null, "z" }, nullable: true);
				// Chromosome is not asked to be indexed, yet its info reports Indexed after
				// reopening.
				Add(t, Id("Chromosome"), TableColumnType.Annotation, TableValueType.String, new[] { "chr1", "chr2", "chr1" });
				Add(t, Id("kind"), TableColumnType.Annotation, TableValueType.String, new[] { "a", null, "a" }, nullable: true, indexed: true);
				// Start is created nullable, and only rows 0 and 2 get values. Row 1 has no value
				// and reads as 0 through Read.
				var start = (ITableColumn<long>)t.AddColumn(Id("Start"), "Start", TableColumnType.Annotation, TableValueType.Long, true);
				start.SetValue(0, 10);
				start.SetValue(2, 30);
				start.Save();
				// The alias stores no values of its own. It reads the values of note under the
				// name Note.
				t.AddColumn(Id("note_alias"), "Note", TableColumnType.Annotation, TableValueType.String, aliasID: Id("note"));
				((ITableColumn<string>)t.AddColumn(Id("comment"), "Comment", TableColumnType.Comment, TableValueType.String)).SetValue(1, "check");
				// Twelve columns are saved in all, counting the alias and the comment column.
				tac.Save();
			}
			using (var tac = new TACResult(path))
			{
				Assert.Equal(new[] { "tc_table" }, tac.TableManager.Tables.Select(i => i.TableName));
				var t = tac.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(12, t.Columns.Count);
				Assert.Equal(3, t.RowCount);
				Assert.Equal(new[] { "TC1", "TC2", "TC3" }, Read<string>(t, Id("TranscriptClusterID")));
				Assert.Equal(new[] { 1.5f, 0f, -2f }, Read<float>(t, Id("score")));
				Assert.False(t.GetColumn<float>(Id("score")).TryGetValue(1, out float nan));
				Assert.Equal(new[] { double.Epsilon, 0.5, 0 }, Read<double>(t, Id("overall_pval")));
				Assert.Equal(new[] { 1, 2, 3 }, Read<int>(t, Id("count")));
				Assert.Equal(new[] { 1L << 40, 2, 3 }, Read<long>(t, Id("size")));
				Assert.Equal(new[] { true, false, true }, Read<bool>(t, Id("flag")));
				Assert.Equal(new[] { "x", null, "z" }, Read<string>(t, Id("note")));
				Assert.True(t.GetColumnInfo(Id("Chromosome")).Indexed);
				Assert.Equal(new[] { "chr1", "chr2", "chr1" }, Read<string>(t, Id("Chromosome")));
				Assert.Equal(new[] { "a", null, "a" }, Read<string>(t, Id("kind")));
				Assert.Equal(new[] { 10L, 0, 30 }, Read<long>(t, Id("Start")));
				Assert.False(t.GetColumn<long>(Id("Start")).TryGetValue(1, out long none));
				Assert.Equal(new[] { "x", null, "z" }, Read<string>(t, Id("note_alias")));
				Assert.Equal("Note", t.GetColumn(Id("note_alias"), false).ColumnName);
				Assert.Equal(new[] { null, "check", null }, Read<string>(t, Id("comment")));
				// GetMappings pairs each key value with its row index.
				Assert.Equal(new[] { "TC1:0", "TC2:1", "TC3:2" }, t.GetMappings().Select(p => p.Key + ":" + p.Value));
				Assert.NotNull(t.TryGetColumn<int>(Id("count")));
				// TryGetColumn returns null for both a wrong value type and an absent key.
				// GetColumn throws in both cases.
				Assert.Null(t.TryGetColumn<int>(Id("score")));
				Assert.Null(t.TryGetColumn<int>(Id("absent")));
				Assert.ThrowsAny<Exception>(() => t.GetColumn<int>(Id("score")));
				Assert.ThrowsAny<Exception>(() => t.GetColumn<float>(Id("absent")));
			}
		}

		[Fact]
		public void InverseReadsNegateFoldChangesAndSwapGroupsAndSubContrasts()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				ResultInput.Contrasts().Serialize(tac.GetNewDestinationStream("contrast_matrix.xml"));
				// Two rows, with fold changes and group averages for contrast 0 (B vs A) and
				// contrast 1 (the interaction).
				var t = tac.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", 2);
				Add(t, Id("fold_change", 0), TableColumnType.FoldChange, TableValueType.Float, new[] { 2f, float.NaN });
				Add(t, Id("fold_change", 1), TableColumnType.FoldChange, TableValueType.Float, new[] { -3f, 4f });
				// group1 and group2 are tied to contrast 0; group3 and group4 get no contrast.
				for (int g = 1; g <= 4; g++)
					Add(t, Id("group" + g + "_avg", g <= 2 ? (int?)0 : null), TableColumnType.Normal, TableValueType.Float, new[] { g, g * 10f });
				// Contrast 1 has four group averages, with row 0 holding 101 to 104.
				for (int g = 1; g <= 4; g++)
					Add(t, Id("group" + g + "_avg", 1), TableColumnType.Normal, TableValueType.Float, new[] { 100f + g, 0 });
				Add(t, Id("subcontrast1_fold_change", 1), TableColumnType.FoldChange, TableValueType.Float, new[] { 5f, 6f });
				Add(t, Id("subcontrast2_fold_change", 1), TableColumnType.FoldChange, TableValueType.Float, new[] { 7f, 8f });
				tac.Save();
			}
			using (var tac = new TACResult(path))
			{
				var t = tac.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(new[] { 2f, 0f }, Read<float>(t, Id("fold_change", 0)));
				// An inverse read negates the fold change, so 2 becomes -2. The NaN row still has
				// no value.
				Assert.Equal(new[] { -2f, 0f }, Read<float>(t, Id("fold_change", 0), true));
				Assert.False(t.GetColumn<float>(Id("fold_change", 0), true).TryGetValue(1, out float nan));
				// For contrast 0 an inverse read swaps group1 and group2, so group1 returns 2 and
				// 20.
				Assert.Equal(new[] { 2f, 20f }, Read<float>(t, Id("group1_avg", 0), true));
				Assert.Equal(new[] { 1f, 10f }, Read<float>(t, Id("group2_avg", 0), true));
				// For the interaction the fold change is negated too: -3 and 4 become 3 and -4.
				// The averages swap 1 with 3 and 2 with 4, giving 103, 104, 101, 102.
				Assert.Equal(new[] { 3f, -4f }, Read<float>(t, Id("fold_change", 1), true));
				Assert.Equal(new[] { 103f, 104f, 101f, 102f }, Enumerable.Range(1, 4).Select(g => Read<float>(t, Id("group" + g + "_avg", 1), true)[0]));
				// The two sub-contrast fold changes swap with each other without being negated.
				Assert.Equal(new[] { 7f, 8f }, Read<float>(t, Id("subcontrast1_fold_change", 1), true));
				Assert.Equal(new[] { 5f, 6f }, Read<float>(t, Id("subcontrast2_fold_change", 1), true));
				// Columns without a contrast are read as they are.
				Assert.Equal(new[] { 3f, 30f }, Read<float>(t, Id("group3_avg"), true));
			}
		}

		[Fact]
		public void ColumnsAndTablesAreRemovedAndMistakesAreRefused()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				var t = tac.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", 2);
				Add(t, Id("TranscriptClusterID"), TableColumnType.Normal, TableValueType.String, new[] { "TC1", "TC2" });
				Add(t, Id("a"), TableColumnType.Normal, TableValueType.Float, new[] { 1f, 2f });
				Add(t, Id("b"), TableColumnType.Normal, TableValueType.Float, new[] { 3f, 4f });
				var pj = tac.TableManager.CreateNewTable("pj_table", "PSRJunctionID", 1);
				Add(pj, Id("PSRJunctionID"), TableColumnType.Normal, TableValueType.String, new[] { "PSR1" });
				// These calls are refused: a second table named pj_table, a second column with key
				// a, a value array shorter than the row count, and removing a value from a column
				// not created nullable.
				Assert.ThrowsAny<Exception>(() => tac.TableManager.CreateNewTable("pj_table", "x", 1));
				Assert.ThrowsAny<Exception>(() => t.AddColumn(Id("a"), "a", TableColumnType.Normal, TableValueType.Float));
				Assert.ThrowsAny<Exception>(() => t.GetColumn<float>(Id("b")).SetValues(new[] { 1f }));
				Assert.ThrowsAny<Exception>(() => t.GetColumn<float>(Id("b")).RemoveValue(0));
				// A Custom value type throws NotSupportedException. Removing that column, which
				// was never added, does not throw.
				Assert.Throws<NotSupportedException>(() => t.AddColumn(Id("custom"), "c", TableColumnType.Normal, TableValueType.Custom));
				t.RemoveColumn(Id("custom"));
				tac.Save();
				// Four column parts exist: three in tc_table and one in pj_table.
				Assert.Equal(4, tac.FindParts(".col.bin").Count);
			}
			using (var tac = new TACResult(path))
			{
				var t = tac.TableManager.GetTableAccessor("tc_table");
				t.RemoveColumn(Id("a"));
				// Removing an absent column or table is silent.
				t.RemoveColumn(Id("absent"));
				tac.TableManager.RemoveTable("pj_table");
				tac.TableManager.RemoveTable("absent");
				tac.Save();
			}
			using (var tac = new TACResult(path))
			{
				Assert.Equal(new[] { "tc_table" }, tac.TableManager.Tables.Select(i => i.TableName));
				var t = tac.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(new[] { "TranscriptClusterID", "b" }, t.Columns.Select(c => c.ColumnID.ColumnKey));
				Assert.False(t.HasColumn(Id("a")));
				Assert.Equal(new[] { 3f, 4f }, Read<float>(t, Id("b")));
				// Removing a column and a table deletes their column parts as well, leaving only
				// the key column and b.
				Assert.Equal(2, tac.FindParts(".col.bin").Count);
				Assert.ThrowsAny<Exception>(() => tac.TableManager.GetTableAccessor("pj_table"));
			}
		}

		[Fact]
		public void GeneListsAreAddedUpdatedAndDeletedAndSurviveReopening()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				var genes = tac.GeneListManager;
				var up = genes.AddGeneList("up", new[] { 0, 2 });
				genes.AddGeneList("down", new[] { 1 });
				genes.AddGeneList("gone", new[] { 3 });
				// Lookup ignores case by default. An Ordinal comparison does not match UP with up,
				// and throwOnNotFound turns a miss into an exception.
				Assert.Same(up, genes.FindGeneList("UP"));
				Assert.Null(genes.FindGeneList("UP", StringComparison.Ordinal));
				Assert.ThrowsAny<Exception>(() => genes.FindGeneList("none", throwOnNotFound: true));
				// up ends as {2, 5}: the 2 that is already there is not duplicated, and 0 is
				// removed.
				up.AddRows(new[] { 2, 5 });
				up.RemoveRows(new[] { 0 });
				// Update renames down to down2 and replaces its rows with 1 and 4.
				genes.FindGeneList("down").Update("down2", new[] { 1, 4 });
				genes.DeleteGeneList("gone");
				// Deleting a null name does not throw.
				genes.DeleteGeneList(null);
				// A part that is not a gene list is left out when the lists are read.
				using (var stream = tac.GetNewDestinationStream("broken.gene_list.bin"))
					stream.WriteByte(7);
			}
			// Trim(100) removes every entry of the default cache before the reopen, so nothing
			// cached in the first session is reused.
			MemoryCache.Default.Trim(100);
			using (var tac = new TACResult(path))
			{
				var lists = tac.GeneListManager.SavedGeneLists.ToList();
				// With gone deleted the order indexes are 0 and 1, and a new list gets 2. The
				// broken part does not appear among the lists.
				Assert.Equal(new[] { "up", "down2" }, lists.Select(g => g.Info.Name));
				Assert.Equal(new[] { 0, 1 }, lists.Select(g => g.Info.OrderIndex));
				Assert.Equal(new[] { 2, 5 }, lists[0].GetRows().OrderBy(r => r));
				Assert.Equal(new[] { 1, 4 }, lists[1].GetRows());
				// Each saved list records the array type and annotation file name of its result.
				Assert.Equal("Test-1_0", lists[0].Info.ArrayType);
				Assert.Equal(ResultInput.AnnotationName, lists[0].Info.Annotation);
				Assert.Equal(2, tac.GeneListManager.AddGeneList("new", new int[0]).Info.OrderIndex);
			}
		}
	}
}
