/*
 * A non-nullable bool column whose OnLoad reads one byte per row from the column's part in the
 * result package. If that part does not exist, Values is not touched.
 */
using System.IO;

namespace TACLibrary.Table.Columns
{
    public class ResultTableColumn_Bool : ResultTableColumn<bool>
    {
        public ResultTableColumn_Bool(
            ColumnInfo colInfo, TableInfo tableInfo, TACResult result,  ITableValueAccessor<bool> valueAccessor) : base(colInfo, tableInfo, result, valueAccessor)
        {
        }

        protected override void OnLoad()
        {
            if (_result.PartExists(this.GetPartName()))
            {
                using (var reader = new FastBinaryReader_Bool(
                    _result.GetStreamByName(this.GetPartName(), FileMode.Open, FileAccess.Read),
                    this.RowCount))
                {
                    // Reads exactly RowCount rows in order, which matches the reader's sequential
                    // contract. The using block disposes the part stream afterwards.
                    for (int i = 0, m = this.RowCount; i < m; ++i)
                    {
                        this.Values[i] = reader.Read();
                    }
                }
            }
        }
    }
}
