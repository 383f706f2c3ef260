// Replacement of CenterSpace NMath (commercial, not served): only what TACLibrary calls, which is
// ConfoundingChecker.GetRank: new SVDRegressionCalculation(new DoubleMatrix(double[,]), 1e-11).Rank.
// The singular value decomposition is MathNet.Numerics'. ConfoundingChecker imports both
// CenterSpace.NMath.Core and CenterSpace.NMath.Stats, so each namespace holds one of the two types.
using MathNet.Numerics.LinearAlgebra;

namespace CenterSpace.NMath.Core
{
	/// <summary>A dense matrix of doubles, copied from a rectangular array.</summary>
	public class DoubleMatrix
	{
		public DoubleMatrix(double[,] data)
		{
			if (data == null)
			{
				throw new System.ArgumentNullException("data");
			}
			Values = Matrix<double>.Build.DenseOfArray(data);
		}

		internal Matrix<double> Values { get; private set; }
	}
}

namespace CenterSpace.NMath.Stats
{
	using CenterSpace.NMath.Core;

	/// <summary>The singular value decomposition of a regression matrix, and its rank.</summary>
	public class SVDRegressionCalculation
	{
		/// <summary>
		/// Rank = the number of singular values greater than tolerance, taken as an ABSOLUTE bound (not scaled
		/// by the largest singular value). ConfoundingChecker passes a fixed 1e-11 for design matrices whose
		/// entries are indicator and contrast codes of order 1, so the largest singular value is of the order
		/// of sqrt(rows): the bound lies far above rounding noise (about 1e-15 times that) and far below any
		/// singular value of an independent column, and an absolute or relative reading gives the same rank.
		/// </summary>
		public SVDRegressionCalculation(DoubleMatrix a, double tolerance)
		{
			if (a == null)
			{
				throw new System.ArgumentNullException("a");
			}
			Matrix<double> values = a.Values;
			int rank = 0;
			if (values.RowCount > 0 && values.ColumnCount > 0)
			{
				foreach (double singularValue in values.Svd(false).S)
				{
					if (singularValue > tolerance)
					{
						rank++;
					}
				}
			}
			Rank = rank;
		}

		public int Rank { get; private set; }
	}
}
