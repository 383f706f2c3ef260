/*
 * A float column that fills every row with NaN when its part is missing. Otherwise it loads
 * through FastBinaryReader_Float on little-endian hosts and through the generic row loop on other
 * hosts.
 */
using System;
using System.IO;

namespace TACLibrary.Table.Columns
{
    public class ResultTableColumn_Float : ResultTableColumn<float>
    {
        public ResultTableColumn_Float(ColumnInfo colInfo, TableInfo tableInfo, TACResult result, ITableValueAccessor<float> valueAccessor)
            : base(colInfo, tableInfo, result, valueAccessor)
        {
        }

        protected override void OnLoad()
        {
            if (_result.PartExists(GetPartName()))
            {
                if (BitConverter.IsLittleEndian)
                {
                    // The fast reader is given the part stream and the row count, and it yields
                    // one float per Read call.
                    using (var fastReader = new FastBinaryReader_Float(_result.GetStreamByName(GetPartName(), FileMode.Open, FileAccess.Read), this.RowCount, 2048))
                    {
                        int rowCount = this.RowCount;
                        for (int i = 0; i < rowCount; i++)
                        {
                            Values[i] = fastReader.Read();
                        }
                    }
                }
                else
                {
                    // BinaryReader.ReadSingle decodes little-endian whatever the host, so this
                    // path gives the same values on big-endian machines.
                    base.OnLoad();
                }
            }
            else
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    Values[i] = float.NaN;
                }
            }
        }
    }
}
