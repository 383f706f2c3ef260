/*
 * Shared machinery for a table column stored as its own part of a TACResult. Metadata properties
 * read through to the column and table info, and the part name is derived from the column GUID.
 * Load and Save loop over RowCount rows, leaving each row's encoding to ReadRow and WriteRow in
 * subclasses. Load runs OnLoad at most once per instance. When the part does not exist, OnLoad
 * reads nothing and the values keep whatever the subclass set up.
 */
using TACLibrary;
using System.IO;
using System.IO.Packaging;

namespace TACLibrary.Table.Columns
{
    public abstract class ResultTableColumnBase : ITableColumn
    {
        protected readonly TACResult _result;
        private readonly ColumnInfo _colInfo;
        private readonly TableInfo _tableInfo;

        /// <summary>
        /// Set only after OnLoad completes, so a load that throws can be tried again.
        /// </summary>
        protected bool _loaded;

        public ColumnIdentifier ColumnID
        {
            get { return _colInfo.ColumnID; }
        }

        public string ColumnName
        {
            get { return _colInfo.ColumnName; }
        }

        public TableColumnType ColumnType
        {
            get { return _colInfo.ColumnType; }
        }

        public TableValueType ValueType
        {
            get { return _colInfo.ValueType; }
        }

        public bool IsNullable
        {
            get { return _colInfo.IsNullable; }
        }

        public int RowCount
        {
            get { return _tableInfo.RowCount; }
        }

        public string TableName
        {
            get { return _tableInfo.TableName; }
        }

        public int? ContrastIndex
        {
            get { return _colInfo.ContrastIndex; }
        }

        public string GUID
        {
            get { return _colInfo.GUID; }
        }

        public ResultTableColumnBase(ColumnInfo colInfo, TableInfo tableInfo, TACResult result)
        {
            _result = result;
            _colInfo = colInfo;
            _tableInfo = tableInfo;
        }

        protected abstract void ReadRow(BinaryReader reader, int currentRowIndex);

        protected abstract void WriteRow(BinaryWriter writer, int currentRowIndex);

        protected string GetPartName()
        {
            return ResultTableAccessor.GetColumnPartName(GUID);
        }

        protected BinaryReader GetColumnBinaryReader()
        {
            // Disposing the returned reader also closes the buffered part stream under it.
            return new BinaryReader(new BufferedStream(_result.GetStreamByName(GetPartName(), FileMode.Open, FileAccess.Read)));
        }

        protected BinaryWriter GetColumnBinaryWriter()
        {
            // String parts are written with fast compression, and all other value types
            // uncompressed.
            CompressionOption compressionOption = _colInfo.ValueType == TableValueType.String ?
                CompressionOption.Fast : CompressionOption.NotCompressed;

            return new BinaryWriter(new BufferedStream(_result.GetNewDestinationStream(GetPartName(), FileMode.OpenOrCreate, FileAccess.Write, compressionOption)));
        }

        public void Load()
        {
            if (_loaded)
            {
                return;
            }

            OnLoad();

            _loaded = true;
        }

        protected virtual void OnLoad()
        {
            if (_result.PartExists(GetPartName()))
            {
                using (var reader = GetColumnBinaryReader())
                {
                    int rowCount = this.RowCount;
                    for (int i = 0; i < rowCount; i++)
                    {
                        ReadRow(reader, i);
                    }
                }
            }
        }

        /// <summary>
        /// Writes exactly RowCount rows in order, which is the count OnLoad expects when it reads
        /// the part back.
        /// </summary>
        public virtual void Save()
        {
            using (var writer = GetColumnBinaryWriter())
            {
                int rowCount = this.RowCount;
                for (int i = 0; i < rowCount; i++)
                {
                    WriteRow(writer, i);
                }
            }
        }

    }
}
