/*
 * Opens a small HDF5 fixture with GenericH5Reader and checks the group tree, dataset lookup and
 * dataset types. It reads strings, floats and integers, as one-dimensional data and as a
 * two-dimensional float matrix. Read failures from ReadDataset methods come back as a plain
 * Exception whose message names the file. A type mismatch names the expected and found H5T class.
 * The second test reads a 4x3 float matrix row by row through an enumerator that can be Reset,
 * then reads it whole, both flat and as a 2-D array.
 */
using System;
using System.Linq;
using TACLibrary.H5;
using Xunit;

namespace TACLibrary.Tests
{
	public class H5ReaderTests
	{
		[Fact]
		public void ReadsTheTreeAndOneDimensionalDatasets()
		{
			using (var reader = new GenericH5Reader(AnalysisTestData.H5File("generic.h5")))
			{
				var root = reader.RootGroup;
				// Each child reports its name, and TypeInString tells groups from datasets.
				Assert.Equal(new[] { "general", "root_floats", "sample" }, root.Children.Select(c => c.Name));
				Assert.Equal(new[] { "GROUP", "DATASET", "GROUP" }, root.Children.Select(c => c.TypeInString));
				var nested = root.Children[2].Children.Single(c => c.Name == "nested");
				// Location is the full slash-separated path from the root.
				Assert.Equal("/sample/nested/x", nested.Children.Single().Location);

				// "General" matches the group "general", so group lookup ignores case here. A
				// child group such as "nested" is not counted as a dataset.
				Assert.True(reader.HasDataSet("General", "GENE_NAMES"));
				Assert.False(reader.HasDataSet("sample", "nested"));
				Assert.False(reader.HasDataSet("general", "missing"));
				Assert.Equal(new[] { "STRING", "FLOAT", "INTEGER" },
					new[] { "gene_names", "ftest_pval", "counts" }.Select(d => reader.GetDatasetType("general", d)));

				Assert.Equal(new[] { "TC1", "TC22", "TC333" }, reader.ReadDataset_String("general", "gene_names"));
				// Fixed-length UTF-8 strings decode to accented characters.
				Assert.Equal(new[] { "h\u00e9llo", "\u00f1u" }, reader.ReadDataset_String("general", "utf8"));
				Assert.Equal(new[] { 0.5f, -1.25f, 3f }, reader.ReadDataset_Float("general", "ftest_pval"));
				Assert.Equal(new[] { 7, -8, 100000 }, reader.ReadDataset_Int("general", "counts"));

				var ex = Assert.Throws<Exception>(() => reader.ReadDataset_String("general", "varstr"));
				// The original NotSupportedException is kept as InnerException, while the outer
				// message adds the file name.
				Assert.IsType<NotSupportedException>(ex.InnerException);
				Assert.Equal("An error occurred while reading generic.h5: Variable length string data set is not supported yet.", ex.Message);
				ex = Assert.Throws<Exception>(() => reader.ReadDataset_Int("general", "ftest_pval"));
				// Asking for integers from a float dataset fails with the H5T class it found.
				Assert.EndsWith("Expecting Integer as H5Tclass but found FLOAT", ex.Message);
				ex = Assert.Throws<Exception>(() => reader.ReadDataset_Float("general", "missing"));
				// A missing dataset surfaces the failing native call with the dataset name in
				// parentheses.
				Assert.StartsWith("An error occurred while reading generic.h5: H5Dopen2 failed (missing)", ex.Message);
			}
		}

		[Fact]
		public void ReadsATwoDimensionalFloatDatasetRowByRowAndWhole()
		{
			using (var reader = new GenericH5Reader(AnalysisTestData.H5File("generic.h5")))
			{
				using (var rows = reader.GetFloatDataSetRowEnumerator("sample", "matrix"))
				{
					Assert.Equal(4, rows.RowCount);
					Assert.Equal(3, rows.ColCount);
					// Running two passes proves that Reset rewinds to the first row.
					for (int pass = 0; pass < 2; pass++)
					{
						for (int r = 0; r < 4; r++)
						{
							Assert.True(rows.MoveNext());
							// Row r holds 3r+0.5, 3r+1.5 and 3r+2.5; for example, r = 2 gives 6.5,
							// 7.5 and 8.5.
							Assert.Equal(new[] { 3 * r + 0.5f, 3 * r + 1.5f, 3 * r + 2.5f }, rows.Current);
						}
						Assert.False(rows.MoveNext());
						rows.Reset();
					}
				}

				// A flat read of a 2-D dataset returns all twelve values in row-major order.
				Assert.Equal(Enumerable.Range(0, 12).Select(i => i + 0.5f), reader.ReadDataset_Float("sample", "matrix"));
				Assert.Equal(Enumerable.Range(0, 6), reader.ReadDataset_Int("sample", "int_matrix"));
				var matrix = reader.ReadDataset_Float_2D("sample", "matrix");
				Assert.Equal(new[] { 4, 3 }, new[] { matrix.GetLength(0), matrix.GetLength(1) });
				Assert.Equal(0.5f, matrix[0, 0]);
				Assert.Equal(11.5f, matrix[3, 2]);
				// Element [1, 2] is 3*1 + 2 + 0.5 = 5.5, which confirms [row, column] indexing.
				Assert.Equal(5.5f, matrix[1, 2]);

				var ex = Assert.Throws<Exception>(() => reader.ReadDataset_Float_2D("general", "ftest_pval"));
				// The 2-D reader rejects a one-dimensional dataset and names the group and dataset
				// in the message.
				Assert.Equal("Expecting dimension's length to be equal to 2. DataGroup=general DataSet=ftest_pval", ex.Message);
				ex = Assert.Throws<Exception>(() => reader.GetFloatDataSetRowEnumerator("general", "counts"));
				// The row enumerator checks the type when it is created; this error has no
				// file-name prefix.
				Assert.Equal("Expecting Float as H5Tclass but found INTEGER", ex.Message);
			}
		}
	}
}
