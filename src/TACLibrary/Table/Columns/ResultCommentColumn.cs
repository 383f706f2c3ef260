/*
 * A string column for user comments that records whether it was edited since the last save. Every
 * SetValue or SetValues sets Modified, and Save writes only when Modified is set, then clears it.
 * ResultTableAccessor keeps these columns in a set so that SaveComments can flush them.
 */
namespace TACLibrary.Table.Columns
{
    public class ResultCommentColumn : ResultTableColumn<string>
    {
        public ResultCommentColumn(
            ColumnInfo colInfo, TableInfo tableInfo, TACResult result, ITableValueAccessor<string> valueAccessor) : base(colInfo, tableInfo, result, valueAccessor)
        {
        }

        public bool Modified { get; private set; }

        public override void SetValues(string[] values)
        {
            this.Modified = true;
            base.SetValues(values);
        }

        public override void SetValue(int rowIndex, string value)
        {
            this.Modified = true;
            base.SetValue(rowIndex, value);
        }

        /// <summary>
        /// Modified is cleared only after base.Save returns, so a failing save leaves the column
        /// marked for another attempt.
        /// </summary>
        public override void Save()
        {
            if (this.Modified)
            {
                base.Save();
                this.Modified = false;
            }
        }
    }
}
