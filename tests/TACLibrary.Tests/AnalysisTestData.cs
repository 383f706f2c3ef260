/*
 * Builds in-memory inputs for the analysis tests and reads result columns back. AttributeTable
 * fills both the column list and the name dictionary, and every row refers to that dictionary.
 * FactorContrast needs a matrix whose Combinations are already built.
 */
using System;
using System.IO;
using System.Linq;
using TACLibrary.Analysis;
using TACLibrary.Table;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Inputs of the analysis tests: attribute tables, the factor contrast TACAnalysis adds after R, the HDF5 files
	/// of Data/H5 (made by Data/H5/make_h5.R) and reading a result column whole.
	/// </summary>
	public static class AnalysisTestData
	{
		public static string H5File(string name)
		{
			// Resolved against the test run's base directory, so the Data/H5 files have to sit
			// next to the test output.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "H5", name);
		}

		public static TACAttributeColumn Column(string name, TACAttributeColumnType type, params string[] values)
		{
			var column = new TACAttributeColumn(name, type, values.Length);
			values.CopyTo(column.Values, 0);
			return column;
		}

		public static TACAttributeTable AttributeTable(params TACAttributeColumn[] columns)
		{
			// The row count comes from the first column. Every column is expected to have that
			// same length, and a call with no columns fails here.
			var table = new TACAttributeTable(columns[0].Values.Length);
			foreach (var column in columns)
			{
				table.Columns.Add(column);
				table.ColumnDict[column.ColumnName] = column;
			}
			for (int r = 0; r < table.RowCount; r++)
				table.Rows[r] = new TACAttributeRow(r, "s" + r + ".CEL", "/data/s" + r + ".CEL", null, null, null, table.ColumnDict);
			return table;
		}

		/// <summary>The AllFactors contrast of a factor, as TACAnalysis.AddFactorContrasts adds it.</summary>
		public static Contrast FactorContrast(ContrastMatrix matrix, TACAttributeColumn factor)
		{
			// The index is the current number of contrasts, so the contrast fits as the next one
			// appended to the matrix.
			int index = matrix.Contrasts.Count;
			var levels = factor.Levels;
			return new Contrast
			{
				ContrastLevel = -1,
				IsFactorContrast = true,
				ContrastName = factor.ColumnName,
				ContrastIndex = index,
				ID = "Contrast_" + index,
				GroupNames = levels.ToArray(),
				Groups = levels.Select(l => Enumerable.Range(0, factor.Values.Length).Where(i => factor.Values[i] == l).ToArray()).ToArray(),
				GroupPairs = levels.Select(l => matrix.Combinations.Where(c => c.Components.Any(p => p.Factor == factor.ColumnName && p.Level == l))
					.Select(c => c.Components).ToList()).ToArray()
			};
		}

		public static T[] Values<T>(ITableAccessor table, string key, int? contrastIndex, T missing = default(T))
		{
			var column = table.GetColumn<T>(new ColumnIdentifier(key, contrastIndex));
			// Rows with no value get missing, which is the type's default unless a value is given.
			return Enumerable.Range(0, table.RowCount).Select(r => column.GetValue(r, missing)).ToArray();
		}
	}
}
