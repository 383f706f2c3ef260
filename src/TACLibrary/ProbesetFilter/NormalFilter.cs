using System;
using System.Collections.Generic;

namespace TACLibrary.ProbesetFilter
{
    /// <summary>
    /// Normal filters are filters that consists of a column name and a filter string. 
    /// When Pass is called to check if the given probeset matches the filter, 
    /// the value in the named column will be evaluated against the filter string. 
    /// </summary>
    public class NormalFilter : FilterBase
    {
        /// <summary>
        /// Stays -1 when the column name is not found. IsValid reports this case, and PassFilter
        /// would index with -1 and throw, so check IsValid before filtering.
        /// </summary>
        private readonly int _columnIndex = -1;
        private readonly string _filterString;
        private readonly Predicate<string> _predicate;

        /// <summary>
        /// A constructor that sets the columns to be filtered, the column name, the filter string and the inverse variable of this normal filter.
        /// The column name is used to find the column index.
        /// </summary>
        /// <param name="columns">List of columns (e.g. List of column names like Gene Symbol, probability, etc)</param>
        /// <param name="columnName">Name of the column to be filtered (e.g. Gene Symbol)</param>
        /// <param name="filterString">The string to filter with (e.g. C1QA)</param>
        /// <param name="inverse">Inverse the filter or not.</param>
        public NormalFilter(List<string> columns, string columnName, string filterString, bool inverse)
            : base(inverse)
        {
            // If several columns share the name, ignoring case, the first one wins.
            for (var i = 0; i < columns.Count; i++)
            {
                if (columns[i].Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    _columnIndex = i;
                    break;
                }
            }
            _filterString = filterString;
            // The predicate is built once here, not once for each row.
            _predicate = Utils.GetStringPredicate(filterString);
        }

        /// <summary>
        /// A method that evaluates the given probeset whether it passes the filter or not.
        /// </summary>
        /// <param name="columnValues">Values contained within the probeset row that are to be evaulated.</param>
        /// <returns>True if the value within the probeset row matches the filter string based on the column name and
        /// the filter string which was all set within the constructor. False otherwise.</returns>
        protected override bool PassFilter(List<string> columnValues)
        {
            // columnValues must be in the same column order as the list given to the constructor.
            return _predicate(columnValues[_columnIndex]);
        }

        public override bool IsValid
        {
            get
            {
                return _columnIndex != -1;
            }
        }

    }
}
