/*
 * Checks how an annotation CSV feeds results and filters. CreateAnnotationColumns fills tc_table
 * of a result from ResultInput.Create, and the values are checked after the file is saved and
 * reopened. GetGeneSymbolsToIDMapping groups probeset IDs by symbol. ProbesetFilterHelper applies
 * TACProbesetFilter configs parsed from XML to the annotation ResultInput writes. TACGeneListFile
 * is read, written and read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.XPath;
using TACLibrary.Config;
using TACLibrary.GeneList;
using TACLibrary.ProbesetFilter;
using TACLibrary.Table;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Annotation columns, gene symbol mapping, probeset filters and gene list files.
	/// </summary>
	public class AnnotationTests
	{
		[Fact]
		public void AnnotationColumnsAreAddedToTheTranscriptClusterTable()
		{
			string path;
			using (var tac = ResultInput.Create(out path))
			{
				string csv = Path.Combine(Path.GetDirectoryName(path), ResultInput.AnnotationName);
				// Six rows: TC1 appears twice, TC9 is not matched, and TC4 gets no annotation
				// values; both TC4 and TC9 end up null apart from Group.
				var t = tac.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", 6);
				var ids = (ITableColumn<string>)t.AddColumn(new ColumnIdentifier("TranscriptClusterID"), "ID", TableColumnType.Normal, TableValueType.String);
				ids.SetValues(new[] { "TC1", "TC2", "TC3", "TC4", "TC9", "TC1" });
				ids.Save();
				((ITableColumn<string>)t.AddColumn(new ColumnIdentifier("GeneSymbol"), "Gene Symbol", TableColumnType.Annotation, TableValueType.String)).SetValue(3, "old");
				// This Float column comes back in the returned list, and its values are later read
				// as strings such as "Coding".
				t.AddColumn(new ColumnIdentifier("Group"), "Group", TableColumnType.Normal, TableValueType.Float);
				// gene_assignment parts 0, 1 and 2 feed three columns; a second GeneSymbol comes
				// from gene_symbol, and Category from "CATEGORY".
				var infos = new[] { new AnnotationColumnInfo("gene_assignment", "Public Gene IDs", "PublicGeneIDs", 0), new AnnotationColumnInfo("gene_assignment", "Gene Symbol", "GeneSymbol", 1),
					new AnnotationColumnInfo("gene_assignment", "Description", "Description", 2), new AnnotationColumnInfo("gene_symbol", "Gene Symbol", "GeneSymbol"),
					new AnnotationColumnInfo("CATEGORY", "Category", "Category") };
				var columns = AnnotationColumnCreator.CreateAnnotationColumns(t, csv, true, infos, true, true, CancellationToken.None);
				// GeneSymbol is listed once even though two infos target it, and the location
				// columns follow Category.
				Assert.Equal(new[] { "PublicGeneIDs", "GeneSymbol", "Description", "Category", "Chromosome", "Start", "Stop", "Strand", "Group" }, columns.Select(c => c.ColumnID.ColumnKey));
				// Saved here so the reopened file holds this first run rather than the failing
				// call below.
				tac.Save();

				// Without a probeset_id column, the error message names that column.
				File.WriteAllText(csv, "id,seqname\nTC1,chr1\n");
				Assert.Contains("probeset_id", Assert.ThrowsAny<Exception>(() => AnnotationColumnCreator.CreateAnnotationColumns(t, csv, true, infos, true, true, CancellationToken.None)).Message);
			}
			using (var tac = new TACResult(path))
			{
				var t = tac.TableManager.GetTableAccessor("tc_table");
				// Reads all six rows of a column, giving null where TryGetValue finds no value.
				Func<string, string[]> strings = key => Enumerable.Range(0, 6).Select(i => t.GetColumn<string>(new ColumnIdentifier(key)).TryGetValue(i, out string v) ? v : null).ToArray();
				Func<string, long?[]> longs = key => Enumerable.Range(0, 6).Select(i => t.GetColumn<long>(new ColumnIdentifier(key)).TryGetValue(i, out long v) ? v : (long?)null).ToArray();
				Assert.Equal(new[] { "NR_1", "NM_2; NM_3", "NM_4", null, null, "NR_1" }, strings("PublicGeneIDs"));
				Assert.Equal(new[] { "DDX11L1", "GENE2; GENE2B", "DDX11L1", null, null, "DDX11L1" }, strings("GeneSymbol"));
				Assert.Equal(new[] { "helicase, like 1", "two; two b", "dup", null, null, "helicase, like 1" }, strings("Description"));
				Assert.Equal(new[] { "main", "main", "normgene->intron", null, null, "main" }, strings("Category"));
				Assert.Equal(new[] { "chr1", "chr2", "chr1", null, null, "chr1" }, strings("Chromosome"));
				Assert.True(t.GetColumnInfo(new ColumnIdentifier("Chromosome")).Indexed);
				Assert.Equal(new long?[] { 11869, 29554, null, null, null, 11869 }, longs("Start"));
				Assert.Equal(new long?[] { 14409, 31109, null, null, null, 14409 }, longs("Stop"));
				Assert.Equal(new[] { "+", "-", "+", null, null, "+" }, strings("Strand"));
				// Rows without annotation fall back to "Other" in Group.
				Assert.Equal(new[] { "Coding", "Multiple_Complex", "Other", "Other", "Other", "Coding" }, strings("Group"));
			}
		}

		[Fact]
		public void GeneSymbolsAreMappedToTheirProbesets()
		{
			string dir = TestEnvironment.NewFolder();
			var mapping = AnnotationColumnCreator.GetGeneSymbolsToIDMapping(ResultInput.WriteAnnotation(dir), CancellationToken.None);
			Assert.Equal(new[] { "DDX11L1:TC1,TC3", "GENE2:TC2" }, mapping.Select(p => p.Key + ":" + string.Join(",", p.Value)).OrderBy(s => s));
			string bySymbol = Path.Combine(dir, "b.csv");
			// "A /// B" yields two symbols for P1. The "---" value and the row without a symbol
			// field add nothing.
			File.WriteAllText(bySymbol, "probeset_id,gene_symbol\nP1,A /// B\nP2,---\nP3,A\nP4\n");
			Assert.Equal(new[] { "A:P1,P3", "B:P1" }, AnnotationColumnCreator.GetGeneSymbolsToIDMapping(bySymbol, CancellationToken.None)
				.Select(p => p.Key + ":" + string.Join(",", p.Value)).OrderBy(s => s));
			File.WriteAllText(bySymbol, "probeset_id,seqname\nP1,chr1\n");
			// With no gene symbol column at all, the method throws.
			Assert.Contains("gene symbol", Assert.ThrowsAny<Exception>(() => AnnotationColumnCreator.GetGeneSymbolsToIDMapping(bySymbol, CancellationToken.None)).Message);
		}

		private static TACProbesetFilter Filter(string configs)
		{
			// Wraps the config fragments in a ProbesetFilter root and loads from that node.
			return TACProbesetFilter.Load(new XPathDocument(new StringReader("<ProbesetFilter>" + configs + "</ProbesetFilter>")).CreateNavigator().SelectSingleNode("ProbesetFilter"));
		}

		[Fact]
		public void ProbesetFiltersSelectTheProbesetsOfTheAnnotation()
		{
			string dir = TestEnvironment.NewFolder(), csv = ResultInput.WriteAnnotation(dir), tacx = Path.Combine(dir, "f.tacx");
			// Gives the passing IDs sorted and comma-joined, or null when the helper returns null,
			// meaning no filtering.
			Func<TACProbesetFilter, string> select = filter =>
			{
				var ids = ProbesetFilterHelper.GetProbesetFilter(csv, filter, CancellationToken.None);
				return ids == null ? null : string.Join(",", ids.OrderBy(id => id));
			};
			// The array config's filter, saved in the result and read back: seqname chr2 or a normgene category.
			var config = TACArrayConfigVersion.Load(new MemoryStream(Encoding.UTF8.GetBytes("<ArrayConfigVersion><ProbesetSummarize/><ProbesetFilter>" +
				"<Config AnnotationType=\"*.TRANSCRIPT.csv\"><Filter IsCombined=\"True\" FilterString=\"Or\"><Filter ColumnName=\"seqname\" FilterString=\"chr2\"/>" +
				"<Filter ColumnName=\"category\" FilterString=\"normgene*\"/></Filter></Config></ProbesetFilter></ArrayConfigVersion>")));
			// Creating and disposing the result stores the config version, which the next lines
			// read back.
			using (TACResult.Create(tacx, "f", AnalysisType.GeneExp, "T", ResultInput.Attributes("A"), config, dir, new TACAlgorithmSetting(), false)) { }
			using (var tac = new TACResult(tacx))
				Assert.Equal("TC2,TC3", select(tac.ConfigVersion.ProbesetFilter));
			// Without a filter, the one beside the library: category main.
			Assert.Equal("TC1,TC2,TC4", select(null));
			// category main AND NOT seqname chr1.
			Assert.Equal("TC2,TC4", select(Filter("<Config AnnotationType=\"*\"><Filter IsCombined=\"True\" FilterString=\"And\">" +
				"<Filter ColumnName=\"category\" FilterString=\"main\"/><Filter ColumnName=\"seqname\" FilterString=\"chr1\" Inverse=\"True\"/></Filter></Config>")));
			// The inversion sits on the Config, and "CHR1" still matches chr1, so everything
			// outside chr1 remains.
			Assert.Equal("TC2,TC4", select(Filter("<Config AnnotationType=\"*\" Inverse=\"True\"><Filter ColumnName=\"seqname\" FilterString=\"CHR1\"/></Config>")));
			// A combined filter left with one valid filter hands on its inversion to it.
			Assert.Equal("TC3", select(Filter("<Config AnnotationType=\"*\"><Filter IsCombined=\"True\" Inverse=\"True\">" +
				"<Filter ColumnName=\"category\" FilterString=\"main\"/><Filter ColumnName=\"absent\" FilterString=\"x\"/></Filter></Config>")));
			// No config for this annotation file, a missing column, or no probeset passing: no filtering.
			Assert.Null(select(Filter("<Config AnnotationType=\"*.probeset.csv\"><Filter ColumnName=\"category\" FilterString=\"main\"/></Config>")));
			Assert.Null(select(Filter("<Config AnnotationType=\"*\"><Filter ColumnName=\"absent\" FilterString=\"main\"/></Config>")));
			Assert.Null(select(Filter("<Config AnnotationType=\"*\"><Filter ColumnName=\"category\" FilterString=\"none\"/></Config>")));
		}

		[Fact]
		public void GeneListFilesAreReadAndWrittenWithAndWithoutProbesetIDs()
		{
			// The #% lines give the array type and annotation, and "other" is ignored. The blank
			// line is skipped, and the TC3 row, which has fewer fields than the header, is
			// expected to be left out.
			string dir = TestEnvironment.NewFolder(), path = Path.Combine(dir, "up.gene_list.txt"), copy = Path.Combine(dir, "copy.gene_list.txt");
			File.WriteAllText(path, "#%arrayType=Test-1_0\n#%annotation=a.csv\n#%other=x\nprobeset_id\tgene_symbol\tnote\nTC1\tDDX11L1\tn\n\nTC2\tGENE2\t\nTC3\tshort\n");
			var list = new TACGeneListFile(path);
			// The name is taken from the file name.
			Assert.Equal(new[] { "up.gene_list.txt", "Test-1_0", "a.csv" }, new[] { list.Info.Name, list.Info.ArrayType, list.Info.Annotation });
			Assert.Equal(2, list.Info.Count);
			Assert.Equal(new[] { "TC1", "TC2" }, list.IDs);
			Assert.Equal(new[] { "DDX11L1", "GENE2" }, list.Symbols);
			list.WriteTo(File.Create(copy));
			var read = new TACGeneListFile(copy);
			Assert.Equal(list.IDs, read.IDs);
			Assert.Equal(list.Symbols, read.Symbols);
			Assert.Equal("a.csv", read.Info.Annotation);

			// Without IDs or info, only the gene_symbol column is written, with no #% lines.
			new TACGeneListFile(new TACGeneListInfo(), null, new[] { "A", "B" }).WriteTo(File.Create(copy));
			Assert.Equal("gene_symbol\nA\nB\n", File.ReadAllText(copy).Replace("\r", ""));
			read = new TACGeneListFile(copy);
			Assert.Null(read.IDs);
			Assert.Equal(new[] { "A", "B" }, read.Symbols);
			Assert.Null(read.Info.ArrayType);

			// An ID list and a symbol list of different lengths throw.
			Assert.ThrowsAny<Exception>(() => new TACGeneListFile(new TACGeneListInfo(), new[] { "TC1" }, new[] { "A", "B" }).WriteTo(File.Create(copy)));
			File.WriteAllText(path, "probeset_id\tsymbol\nTC1\tA\n");
			// The header must contain gene_symbol.
			Assert.Contains("gene_symbol", Assert.ThrowsAny<Exception>(() => new TACGeneListFile(path)).Message);
		}
	}
}
