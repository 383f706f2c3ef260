/*
 * Decides whether a comparison design is confounded with blocking columns (batch effect or
 * repeated measure) by comparing matrix ranks. The design's last column is dropped and the
 * blocking columns are appended. Rank is then computed through an SVD regression. If the combined
 * matrix is rank-deficient, the design alone is tested to tell which kind of confounding occurred,
 * and a user message is returned.
 */
using System.Linq;
using CenterSpace.NMath.Core;
using CenterSpace.NMath.Stats;

namespace TACLibrary.Analysis
{
    public static class ConfoundingChecker
    {
        public static bool Check(DesignMatrix designMatrix, DesignMatrix blockingMatrix, TACAttributeTable attributeTable, out string error)
        {
            if (blockingMatrix == null || blockingMatrix.Columns.Count == 0)
            {
                error = null;
                return true; // nothing can be confounded without blocking columns
            }

            // The column types only change the wording of the error message, not the rank test.
            int batchColumnCount = attributeTable.Columns.Where(c => c.ColumnType == TACAttributeColumnType.BatchEffect).Count();
            int repeatedColumnCount = attributeTable.Columns.Where(c => c.ColumnType == TACAttributeColumnType.RepeatedMeasure).Count();
            string messageColumn;
            if (batchColumnCount > 0 && repeatedColumnCount > 0)
            {
                messageColumn = "batch effect and repeated measure";
            }
            else if (repeatedColumnCount > 0)
            {
                messageColumn = "repeated measure";
            }
            else
            {
                messageColumn = "batch effect";
            }

            // Design matrix without its last column. It is used on its own only when the combined
            // test fails and there is more than one comparison.
            double[,] originalData = new double[designMatrix.Rows.Count, designMatrix.Columns.Count - 1];
            for (int r = 0; r < designMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < designMatrix.Columns.Count - 1; c++)
                {
                    // skip intercept column
                    originalData[r, c] = designMatrix.Rows[r].Values[c];
                }
            }

            double[,] data = new double[designMatrix.Rows.Count, designMatrix.Columns.Count - 1 + blockingMatrix.Columns.Count];
            for (int r = 0; r < designMatrix.Rows.Count; r++)
            {
                int cIndex = 0;
                for (cIndex = 0; cIndex < designMatrix.Columns.Count - 1; cIndex++)
                {
                    // skip intercept column
                    data[r, cIndex] = designMatrix.Rows[r].Values[cIndex];
                }

                for (int c = 0; c < blockingMatrix.Columns.Count; c++, cIndex++)
                {
                    data[r, cIndex] = blockingMatrix.Rows[r].Values[c];
                }
            }

            int rankDMandBM = GetRank(data);
            int columnCountDMandBM = data.GetLength(1);
            // Full column rank means no column is a linear combination of the others, so the check
            // passes. Example: 2 comparison columns and 1 blocking column give 3 columns, and a
            // rank of 2 means confounding.
            if (rankDMandBM < columnCountDMandBM)
            {
                // A design with a single comparison column cannot be confounded with itself, so
                // the blocking columns must be the cause.
                if (columnCountDMandBM == blockingMatrix.Columns.Count + 1) // only one comparison
                {
                    error = string.Format("The {0} column(s) are confounded with the comparison(s).", messageColumn);
                    return false;
                }
                else if (columnCountDMandBM > blockingMatrix.Columns.Count + 1) // more than one comparison
                {
                    // If the comparisons alone are already rank-deficient, they are confounded
                    // among themselves. Otherwise the deficiency comes from the blocking columns.
                    int rankDM = GetRank(originalData);
                    if (rankDM < originalData.GetLength(1))
                    {
                        error = "The comparisons are confounded. Remove one or more of the comparisons.";
                        return false;
                    }
                    else
                    {
                        error = string.Format("At least one comparison is confounded with the {0} column(s). Remove confounded comparison or {0}.", messageColumn);
                        return false;
                    }
                }
            }

            error = null;
            return true;
        }

        private static int GetRank(double[,] data)
        {
            // Rank comes from an SVD-based regression with a 1e-11 tolerance, so very small
            // singular values count as zero.
            var regResult = new SVDRegressionCalculation(new DoubleMatrix(data), 1e-11);
            int rank = regResult.Rank;
            return rank;
        }

        private static void Print(string name, double[,] data)
        {
            int rowCount = data.GetLength(0);
            int columnCount = data.GetLength(1);
            for (int r = 0; r < rowCount; r++)
            {
                double[] row = new double[columnCount];
                for (int c = 0; c < columnCount; c++)
                {
                    row[c] = data[r, c];
                }
            }
        }
    }
}
