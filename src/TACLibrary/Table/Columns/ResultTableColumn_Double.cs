/*
 * A double column whose rows all become NaN, the accessor's missing marker, when its part does not
 * exist. TryGetValue then reports every row as missing instead of returning 0.
 */
using TACLibrary;

namespace TACLibrary.Table.Columns
{
    public class ResultTableColumn_Double : ResultTableColumn<double>
    {
        public ResultTableColumn_Double(ColumnInfo colInfo, TableInfo tableInfo, TACResult result, ITableValueAccessor<double> valueAccessor)
            : base(colInfo, tableInfo, result, valueAccessor)
        {
        }

        protected override void OnLoad()
        {
            if (_result.PartExists(GetPartName()))
            {
                base.OnLoad();
            }
            else
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    Values[i] = double.NaN;
                }
            }
        }
    }
}
