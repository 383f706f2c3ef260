using System.Collections.Generic;

namespace TACLibrary.Table
{
    /// <summary>
    /// Per-column signature. ResultTableAccessor.ColumnsChanged instead reports a batch of changes
    /// as one list.
    /// </summary>
    public delegate void TableAccessorColumnChanged(ITableAccessor accessor, TableAccessorColumnChangeEventArgs args);

    public partial interface ITableAccessor
    {
        /// <summary>
        /// Remvoe the specified column from table accessor.
        /// </summary>
        /// <param name="id">Column identifier.</param>
        void RemoveColumn(ColumnIdentifier id);
        /// <summary>
        /// Get whether this accessor has the specified column.
        /// </summary>
        /// <param name="id">Column identifier.</param>
        bool HasColumn(ColumnIdentifier id);
    }

    /// <summary>
    /// The setters are private, so each instance describes one fixed change to one column.
    /// </summary>
    public class TableAccessorColumnChangeEventArgs
    {
        public ColumnIdentifier ID { get; private set; }
        public TableAccessorColumnEvent EventType { get; private set; }
        public TableColumnType ColumnType { get; private set; }

        public TableAccessorColumnChangeEventArgs(ColumnIdentifier id, TableAccessorColumnEvent eventType, TableColumnType colType)
        {
            ID = id;
            EventType = eventType;
            ColumnType = colType;
        }
    }
}
