/*
 * Tests ConfoundingChecker.Check on small attribute tables. A Treatment factor and a blocking
 * column are each turned into a design matrix, both built through one FactorLevelPairDictionary,
 * and then checked against each other. The cases are: balanced batches, confounded batches, a
 * repeated measure lined up with a treatment level, a hand-built design whose two comparison
 * columns are identical, and a null blocking matrix.
 */
using TACLibrary.Analysis;
using Xunit;
using static TACLibrary.Tests.AnalysisTestData;

namespace TACLibrary.Tests
{
	public class ConfoundingCheckerTests
	{
		/// <summary>Checks the Treatment design against the blocking column (one indicator column per level each).</summary>
		private static string Check(string[] treatment, TACAttributeColumnType blockingType, string[] blocking, DesignMatrix design = null)
		{
			var factor = Column("Treatment", TACAttributeColumnType.Factor, treatment);
			var block = Column("Block", blockingType, blocking);
			var table = AttributeTable(factor, block);
			// One dictionary is passed to both GenerateDesignMatrix calls, so both matrices draw
			// their factor-level pairs from the same set.
			var levels = new FactorLevelPairDictionary();
			// When a caller supplies a design, only the blocking matrix is generated here.
			design = design ?? DesignMatrixHelper.GenerateDesignMatrix(table, new[] { factor }, levels);
			var blockingMatrix = DesignMatrixHelper.GenerateDesignMatrix(table, new[] { block }, levels);
			string error;
			bool fine = ConfoundingChecker.Check(design, blockingMatrix, table, out error);
			// The return value and the error must agree: Check returns true exactly when error is
			// null.
			Assert.Equal(fine, error == null);
			return error;
		}

		[Fact]
		public void FindsBlockingColumnsAndComparisonsThatAreConfounded()
		{
			string[] ab = { "A", "A", "B", "B" }, abc = { "A", "A", "B", "B", "C", "C" };
			// Each batch holds one A and one B, so the batch split does not follow the treatment
			// split.
			Assert.Null(Check(ab, TACAttributeColumnType.BatchEffect, new[] { "1", "2", "1", "2" }));
			Assert.Null(Check(abc, TACAttributeColumnType.BatchEffect, new[] { "1", "2", "1", "2", "1", "2" }));
			// Batch 1 holds only A and batch 2 only B, so the batches repeat the A vs B
			// comparison.
			Assert.Equal("The batch effect column(s) are confounded with the comparison(s).",
				Check(ab, TACAttributeColumnType.BatchEffect, new[] { "1", "1", "2", "2" }));
			// Block 1 holds only the two A samples, so comparisons involving A line up with the
			// block split.
			Assert.Equal("At least one comparison is confounded with the repeated measure column(s). Remove confounded comparison or repeated measure.",
				Check(abc, TACAttributeColumnType.RepeatedMeasure, new[] { "1", "1", "2", "2", "2", "2" }));

			// two comparison columns (B vs A, C vs A; the last column is the intercept) that are the same
			var design = new DesignMatrix(4);
			var pairs = new FactorLevelPairDictionary();
			foreach (var level in new[] { "B", "C", "Intercept" })
				design.Columns.Add(new DesignMatrixCol(new[] { pairs.GetFactorLevelPair("Treatment", level) }));
			for (int r = 0; r < 4; r++)
			{
				var row = new DesignMatrixRow(r, "s" + r, 3);
				// r / 2 is integer division, so rows 0 and 1 get 0 and rows 2 and 3 get 1 in both
				// comparison columns, which makes those columns identical.
				row.Values[0] = row.Values[1] = r / 2;
				row.Values[2] = 1;
				design.Rows.Add(row);
			}
			Assert.Equal("The comparisons are confounded. Remove one or more of the comparisons.",
				Check(ab, TACAttributeColumnType.BatchEffect, new[] { "1", "2", "1", "2" }, design));

			// no blocking matrix: nothing can be confounded
			string error;
			// The blocking matrix is null, which returns true with no error even for this
			// degenerate design.
			Assert.True(ConfoundingChecker.Check(design, null, AttributeTable(Column("Treatment", TACAttributeColumnType.Factor, ab)), out error));
			Assert.Null(error);
		}
	}
}
