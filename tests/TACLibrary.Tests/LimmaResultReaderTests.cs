/*
 * Runs LimmaResultReader on limma HDF5 fixtures and checks the tables it fills in a fresh
 * TACResult. Read creates the result in a new folder and reads the file against the given
 * contrasts and attribute table. If reading throws, it disposes the result, so callers own the
 * result only when Read returns. The gene test checks transcript-cluster columns, per-contrast
 * group columns that become aliases when a group repeats, factor-contrast p-values and the
 * sources-of-variation part. The gene-exon test adds the exon-level table, event columns and
 * interaction values, and both tests check errors for a wrong file or an unsupported analysis
 * type.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.Table;
using Xunit;
using static TACLibrary.Tests.AnalysisTestData;

namespace TACLibrary.Tests
{
	/// <summary>Reads Data/H5/limma_gene.h5 and limma_exon.h5 (see make_h5.R for their layout and values).</summary>
	public class LimmaResultReaderTests
	{
		private static TACResult Read(AnalysisType type, string h5File, TACAttributeTable table, ContrastMatrix contrasts)
		{
			var result = TACResult.Create(Path.Combine(TestEnvironment.NewFolder(), "result.tacx"), "result", type, "HTA-2_0", table,
				new TACArrayConfigVersion(), TestEnvironment.Home, new TACAlgorithmSetting(), true);
			try
			{
				// The reader is disposed as soon as Read finishes, while the result stays open for
				// the caller.
				using (var reader = new LimmaResultReader(result, H5File(h5File), contrasts, table, CancellationToken.None, result.AlgorithmSetting))
					reader.Read();
				return result;
			}
			catch
			{
				// On failure the result is closed and the exception is rethrown unchanged.
				result.Dispose();
				throw;
			}
		}

		private static float[] Rounded(ITableAccessor table, string key, int? contrastIndex)
		{
			// Missing values read as NaN. Rounding to four decimals lets averages be compared with
			// exact literals.
			return Values(table, key, contrastIndex, float.NaN).Select(v => (float)Math.Round(v, 4)).ToArray();
		}

		private static void AssertAlias<T>(ITableAccessor table, string key, int contrastIndex, string aliasKey, int aliasIndex)
		{
			// An alias column records the ID of the column it repeats and must hold the same
			// values.
			Assert.Equal(new ColumnIdentifier(aliasKey, aliasIndex), table.GetColumnInfo(new ColumnIdentifier(key, contrastIndex)).AliasColumnID);
			Assert.Equal(Values<T>(table, aliasKey, aliasIndex), Values<T>(table, key, contrastIndex));
		}

		private static string[] SourcesOfVariations(TACResult result, string part)
		{
			// Each source is formatted as its factor name, type and value.
			return SourcesOfVariation.ReadFromStream(result.GetStreamByName(part)).Select(s => s.FactorName + " " + s.FactorType + " " + s.Value).ToArray();
		}

		[Fact]
		public void FillsTheGeneTableOfAGeneAnalysis()
		{
			var treatment = Column("Treatment", TACAttributeColumnType.Factor, "A", "A", "B", "B", "C", "C");
			var table = AttributeTable(treatment, Column("Batch", TACAttributeColumnType.BatchEffect, "1", "2", "1", "2", "1", "2"));
			var levels = new FactorLevelPairDictionary();
			var design = DesignMatrixHelper.GenerateDesignMatrix(table, new[] { treatment }, levels);
			var contrasts = ContrastMatrixHelper.GenerateContrastMatrix(design, table, new[] { treatment }, levels);
			// The factor contrast is appended after the three pairwise contrasts (A vs B, A vs C,
			// B vs C), so its index is 3.
			contrasts.Contrasts.Add(FactorContrast(contrasts, treatment));

			using (var result = Read(AnalysisType.GeneExp, "limma_gene.h5", table, contrasts))
			{
				var tc = result.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(new[] { "TC1", "TC2", "TC3" }, Values<string>(tc, "TranscriptClusterID", null));
				Assert.Equal(new[] { 0.01f, 0.2f, 0.03f }, Values<float>(tc, "overall_pval", null));
				// Contrast 1 is A vs C.
				Assert.Equal(new[] { -4f, 3f, 6f }, Values<float>(tc, "fold_change", 1));
				Assert.Equal(new[] { 0.01f, 0.5f, 0.04f }, Values<float>(tc, "contrast_pval", 0));
				var info = tc.GetColumnInfo(new ColumnIdentifier("fold_change", 2));
				Assert.Equal(new object[] { "Fold Change", TableColumnType.FoldChange }, new object[] { info.ColumnName, info.ColumnType });
				Assert.Equal(TableColumnType.PValue, tc.GetColumnInfo(new ColumnIdentifier("contrast_pval_adj", 2)).ColumnType);

				// groups: A = 100, B = 010, C = 001; a group dataset read again becomes an alias column
				Assert.Equal(new[] { 10.01f, 10.02f, 10.03f }, Rounded(tc, "group1_avg", 0));
				Assert.Equal(new[] { 50.01f, 50.02f, 50.03f }, Rounded(tc, "group2_avg", 1));
				// C first appears as contrast 1's group 2, so this column holds real data rather
				// than an alias.
				Assert.Null(tc.GetColumnInfo(new ColumnIdentifier("group2_avg", 1)).AliasColumnID);
				// Contrast 1's group 1 is A again, so it points back to contrast 0's group 1.
				AssertAlias<float>(tc, "group1_avg", 1, "group1_avg", 0);
				// Contrast 2 (B vs C) has B as its group 1, which first appeared as contrast 0's
				// group 2.
				AssertAlias<float>(tc, "group1_stdev", 2, "group2_stdev", 0);
				Assert.Equal(new[] { true, true, false }, Values<bool>(tc, "group2_expressed", 0));

				// the factor contrast: its groups are aliases, its p-values come from factor_ftest_pval[_adj]_Attribute_0
				AssertAlias<float>(tc, "group3_avg", 3, "group2_avg", 1);
				Assert.Equal(new[] { false, true, true }, Values<bool>(tc, "group3_expressed", 3));
				Assert.Equal(new[] { 0.02f, 0.3f, 0.04f }, Values<float>(tc, "factor_pval", 3));
				Assert.Equal("FDR F-Test", tc.GetColumnInfo(new ColumnIdentifier("factor_pval_adj", 3)).ColumnName);

				// percent_var_explained_raw has 3 values for 2 attribute columns: no part
				Assert.Equal(new[] { "Treatment Factor 60", "Batch BatchEffect 10" }, SourcesOfVariations(result, "sources_of_variations.txt"));
				Assert.False(result.PartExists("sources_of_variations_before.txt"));
			}

			// The exon file has no general group, and the wrapped message names that file. Dispose
			// only runs if Read had returned.
			var ex = Assert.Throws<Exception>(() => Read(AnalysisType.GeneExp, "limma_exon.h5", table, contrasts).Dispose());
			Assert.Equal("An error occurred while reading limma_exon.h5: unable to find general datagroup", ex.Message);
			// An unsupported analysis type surfaces as NotSupportedException without being
			// wrapped.
			var notSupported = Assert.Throws<NotSupportedException>(() => Read(AnalysisType.GeneEGA, "limma_gene.h5", table, contrasts).Dispose());
			Assert.Equal("The analysis type \"GeneEGA\" is not supported.", notSupported.Message);
		}

		[Fact]
		public void FillsTheGeneAndExonTablesOfAGeneExonAnalysis()
		{
			var treatment = Column("Treatment", TACAttributeColumnType.Factor, "A", "A", "B", "B");
			var time = Column("Time", TACAttributeColumnType.Factor, "E", "L", "E", "L");
			var table = AttributeTable(treatment, time);
			var levels = new FactorLevelPairDictionary();
			var design = DesignMatrixHelper.GenerateDesignMatrix(table, new[] { treatment, time }, levels);
			// The contrast matrix starts with no contrasts, and the sub and interaction contrasts
			// are added by hand.
			var contrasts = new ContrastMatrix(design);
			var inA = ContrastMatrixHelper.CreateSubContrast(contrasts, design, levels, "E", "L", "A", time, treatment, null);
			var inB = ContrastMatrixHelper.CreateSubContrast(contrasts, design, levels, "E", "L", "B", time, treatment, null);
			contrasts.Contrasts.AddRange(new[] { inA, inB,
				ContrastMatrixHelper.CreateInteractionContrast(contrasts, design, levels, "E", "L", "A", "B", inA, inB, "Time", "Treatment", null) });
			// This gives the hand-built contrasts the Contrast_i IDs and indexes that
			// GenerateContrastMatrix assigns elsewhere.
			for (int i = 0; i < 3; i++)
			{
				contrasts.Contrasts[i].ContrastIndex = i;
				contrasts.Contrasts[i].ID = "Contrast_" + i;
			}

			using (var result = Read(AnalysisType.GeneExonExp, "limma_exon.h5", table, contrasts))
			{
				var tc = result.TableManager.GetTableAccessor("tc_table");
				Assert.Equal(new[] { "TC1", "TC2" }, Values<string>(tc, "TranscriptClusterID", null));
				// The interaction's second sub-contrast is "B: E vs L", which is contrast 1, so
				// its fold change is an alias.
				AssertAlias<float>(tc, "subcontrast2_fold_change", 2, "fold_change", 1);
				// The interaction's group 3 repeats contrast 1's group 1.
				AssertAlias<float>(tc, "group3_avg", 2, "group1_avg", 1);
				Assert.Equal(new[] { 8f, -8f }, Values<float>(tc, "fold_change", 2));
				// For an interaction, the fold-change column is named Delta Fold Change.
				Assert.Equal("Delta Fold Change", tc.GetColumnInfo(new ColumnIdentifier("fold_change", 2)).ColumnName);
				Assert.Equal(new[] { 0.002f, 0.5f }, Values<float>(tc, "contrast_pval_adj", 2));

				var pj = result.TableManager.GetTableAccessor("pj_table");
				// The exon-level table is keyed by PSRJunctionID.
				Assert.Equal("PSRJunctionID", pj.IDColumnKey);
				Assert.Equal(new[] { "PSR1", "PSR2", "PSR3", "PSR4", "JUC5" }, Values<string>(pj, "PSRJunctionID", null));
				Assert.Equal(new[] { 0, 0, 0, 1, -1 }, Values<int>(pj, "probeset_index_as", null));
				Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f }, Values<float>(pj, "overall_pval_as", null));
				Assert.Equal(new[] { -8f, 8f, -3f, -4f, -1f }, Values<float>(pj, "fold_change_as", 1));
				Assert.Equal(new[] { 2f, -3f, 0.5f, 1.25f, 8f }, Values<float>(pj, "splice_index_as", 0));
				// Splicing index columns are typed as fold-change columns.
				Assert.Equal(TableColumnType.FoldChange, pj.GetColumnInfo(new ColumnIdentifier("splice_index_as", 0)).ColumnType);
				Assert.Equal(new[] { true, true, false, true, true }, Values<bool>(pj, "group2_expressed_as", 0));
				Assert.NotNull(pj.GetColumnInfo(new ColumnIdentifier("group1_norm_avg_as", 1)));

				// EventPointer columns: names from event_general/event_type_names (renamed), ids shown + 1
				Assert.Equal(new[] { "Alternative 3' Acceptor Site", null, "Intron Retention", "Cassette Exon", null }, Values<string>(pj, "event_type_as", 0));
				Assert.True(pj.GetColumnInfo(new ColumnIdentifier("event_type_as", 0)).Indexed);
				Assert.Equal(new[] { 1, 1, 5, 2, 1 }, Values<int>(pj, "event_id_as", 1));
				// Event p-values are NaN on exactly the rows whose event type is null.
				Assert.Equal(new[] { 0.05f, float.NaN, 0.2f, 0.01f, float.NaN }, Values(pj, "event_pval_as", 0, float.NaN));

				// interaction: sub-contrast aliases, delta fold change / splicing index, FDR over expressed exons of expressed genes
				AssertAlias<float>(pj, "subcontrast1_splice_index_as", 2, "splice_index_as", 0);
				AssertAlias<bool>(pj, "group4_expressed_as", 2, "group2_expressed_as", 1);
				Assert.Equal(new[] { 32f, -32f, 4.5f, 8f, 1f }, Rounded(pj, "fold_change_as", 2));
				Assert.Equal(new[] { -2f, 2f, 1f, -2f, -2f }, Rounded(pj, "splice_index_as", 2));
				Assert.Equal("Delta Splicing Index", pj.GetColumnInfo(new ColumnIdentifier("splice_index_as", 2)).ColumnName);
				// Rows outside that set get NaN instead of an adjusted p-value.
				Assert.Equal(new[] { 0.02f, 0.04f, float.NaN, float.NaN, float.NaN }, Values(pj, "contrast_pval_adj_as", 2, float.NaN));

				Assert.Equal(new[] { "Treatment Factor 70", "Time Factor 20" }, SourcesOfVariations(result, "sources_of_variations.txt"));
				// A "_before" part is written here, unlike in the gene test.
				Assert.Equal(new[] { "Treatment Factor 40", "Time Factor 50" }, SourcesOfVariations(result, "sources_of_variations_before.txt"));
			}
		}
	}
}
