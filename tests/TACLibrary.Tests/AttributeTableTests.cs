/*
 * Tests the attribute table in three ways. First, a table built from helper columns is serialized
 * into a new result package, saved and reopened. It is then deserialized and compared against what
 * was written: columns, levels, values, file list and rows. Second, it pins down how factor levels
 * are ordered, how rows read and write unknown columns and nulls, repeated column removal, and the
 * error for rows stored out of index order. Third, it checks the display name and limma name that
 * each column type maps to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static TACLibrary.Tests.AnalysisTestData;

namespace TACLibrary.Tests
{
	public class AttributeTableTests
	{
		[Fact]
		public void AnAttributeTableSavedInAResultReadsBack()
		{
			// As the file-list assertion shows, the row with index N refers to /data/sN.CEL.
			var table = AttributeTable(Column("Group", TACAttributeColumnType.Factor, "s10", "s2", "s10"),
				Column("Age", TACAttributeColumnType.RealCovariate, "1.5", null, "3"));
			table.Rows[1].ArrFilePath = "/data/s1.ARR";
			// This changes row 2 after the column was built. The read-back Values must hold "s1"
			// in that position, while the read-back Levels come out in natural order, with s2
			// before s10.
			table.Rows[2]["Group"] = "s1";
			string path;
			// Create hands back the new package path through the out parameter. The using block
			// saves and closes the package before TACResult reopens the same path.
			using (var result = ResultInput.Create(out path))
			{
				table.Serialize(result.GetNewDestinationStream("attribute_table.xml"));
				result.Save();
			}

			using (var result = new TACResult(path))
			{
				var read = TACAttributeTable.Deserialize(result.GetStreamByName("attribute_table.xml"));
				// Column types round-trip as their enum member names.
				Assert.Equal(new[] { "Group Factor", "Age RealCovariate" }, read.Columns.Select(c => c.ColumnName + " " + c.ColumnType));
				Assert.Equal(new[] { "s10", "s2", "s1" }, read.ColumnDict["Group"].Values);
				Assert.Equal(new[] { "s1", "s2", "s10" }, read.ColumnDict["Group"].Levels);
				// A null value written directly into Values stays null through serialization.
				// Writing null through a row indexer behaves differently: it stores "" instead.
				Assert.Equal(new[] { "1.5", null, "3" }, read.Columns[1].Values);
				Assert.Equal(new[] { "/data/s0.CEL", "/data/s1.CEL", "/data/s2.CEL" }, read.GetFileList());
				var row = read.Rows[1];
				// ArrFilePath was set before saving and reads back unchanged. FileName is only the
				// file-name part of the row's path.
				Assert.Equal(new object[] { 1, "s1.CEL", "/data/s1.ARR", "s2", null }, new object[] { row.RowIndex, row.FileName, row.ArrFilePath, row["Group"], row["Age"] });
				// GetAttributes maps each column name to this row's value, which here includes the
				// "s1" written before saving.
				Assert.Equal(new Dictionary<string, string> { { "Group", "s1" }, { "Age", "3" } }, read.Rows[2].GetAttributes());
			}
		}

		[Fact]
		public void RowsAndLevelsFollowTheirRules()
		{
			// levels: the empty level first, then numbers inside names in numeric order; computed once
			var column = Column("Dose", TACAttributeColumnType.Factor, "d10", "d9", null, "d9", "x", "d10b", "", "d09", "d10a");
			// Trace: null and "" collapse into one empty level, which sorts first. The duplicate
			// "d9" appears once. "d9" comes before "d09", and "d10" before "d10a" and "d10b". "x",
			// which has no number, comes last.
			Assert.Equal(new[] { "", "d9", "d09", "d10", "d10a", "d10b", "x" }, column.Levels);
			// This writes straight into Values after Levels was already read, so the level list
			// does not pick up "new".
			column.Values[0] = "new";
			Assert.DoesNotContain("new", column.Levels);

			// a row reads an unknown column as empty, but cannot write one; writing null stores the empty string
			var table = AttributeTable(column);
			Assert.Equal("", table.Rows[0]["Time"]);
			// Reading an unknown name is lenient, but writing one throws KeyNotFoundException, so
			// the column has to exist before a row can set it.
			Assert.Throws<KeyNotFoundException>(() => table.Rows[0]["Time"] = "1");
			// This indexer takes the column object rather than its name.
			table.Rows[1][column] = null;
			Assert.Equal("", column.Values[1]);
			table.Remove(column);
			// Removing a column that is already gone is accepted, and the count still ends at
			// zero.
			table.Remove(column);
			Assert.Equal(0, table.ColumnCount);
			// With no columns left, a row has no attributes at all.
			Assert.Empty(table.Rows[0].GetAttributes());

			// rows must be stored in order
			string xml = "<AttributeTable RowCount=\"2\"><Columns/><Rows><Row FileName=\"b\" FilePath=\"b\" RowIndex=\"1\"/>" +
				"<Row FileName=\"a\" FilePath=\"a\" RowIndex=\"0\"/></Rows></AttributeTable>";
			// The row with RowIndex 1 comes before the row with index 0, so Deserialize rejects
			// the XML with a plain Exception.
			var error = Assert.Throws<Exception>(() => TACAttributeTable.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
			Assert.Equal("Bad row index in TACAttributeTable", error.Message);
		}

		[Fact]
		public void ColumnTypesHaveDisplayAndLimmaNames()
		{
			// Enum.GetValues returns the members in value order; each expected array below has one
			// entry per member, in that order.
			var types = (TACAttributeColumnType[])Enum.GetValues(typeof(TACAttributeColumnType));
			Assert.Equal(new[] { "Comparison", "Batch Effect", "Normalization Group", "Repeated Measure", "Random Factor (Advanced)",
				"Real Covariate (Advanced)", "None" }, types.Select(TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName));
			// Batch Effect and Repeated Measure both map to NonqueryFixed, and Normalization Group
			// maps to Other.
			Assert.Equal(new[] { "QueryFixed", "NonqueryFixed", "Other", "NonqueryFixed", "NonqueryRandom", "RealCovariate", "None" },
				types.Select(TACAttributeColumnTypeNameConverter.GetLimmaColumnName));
			var converter = new TACAttributeColumnTypeNameConverter();
			// Convert only maps enum values to display names. A string holding the member name is
			// not parsed, so it gives null.
			Assert.Equal("Batch Effect", converter.Convert(TACAttributeColumnType.BatchEffect, typeof(string), null, null));
			Assert.Null(converter.Convert("BatchEffect", typeof(string), null, null));
			// A value outside the enum falls back to the display name "Other".
			Assert.Equal("Other", TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName((TACAttributeColumnType)99));
		}
	}
}
