using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.ProbesetFilter
{
    /// <summary>
    /// A class that stores multiple FilterBase objects in one filter/container. It determines whether a probeset passes or not 
    /// by evaluating ALL of the filters or any of the filters that are stored in the FilterBase.
    /// </summary>
    public class CombinedFilter : FilterBase
    {
        #region Private Variables
        private readonly List<FilterBase> _filters;
        private readonly FilterRelationship _relationship;
        #endregion

        #region Public Properties
        public List<FilterBase> Filters
        {
            get { return _filters; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// A constructor that sets the filters contained by this combined filter and a relationship model that determines how.
        /// the filters within this combined filter detemines whether a probeset passes or not. 
        /// If the filterRelationship is set to AND, all of the filters in the filter collection must pass for the probeset to pass.
        /// If the filterRelationship is set to OR, any of the filters in the filter collection must pass for the probeset to pass.
        /// </summary>
        /// <param name="filters">Filter collection that are to be contained by this combined filter</param>
        /// <param name="relationship">The relationship between all of the filters to each other</param>
        /// <param name="inverse">Inverse the filter or not.</param>
        public CombinedFilter(List<FilterBase> filters, FilterRelationship relationship, bool inverse)
            : base(inverse)
        {
            _relationship = relationship;
            // The caller's list is stored as is, so later changes to that list change this filter,
            // and Filters exposes the same instance.
            _filters = filters;
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// A procedure that evaluates all of the filters contained within this filter collection and determines whether 
        /// the given probeset passes or not. 
        /// </summary>
        /// <param name="columnValues">Values contained within the probeset row that are to be evaulated.</param>
        /// <returns>True if all filters or any filter pass depending on which filterRelationship is specified, false otherwise.</returns>
        protected override bool PassFilter(List<string> columnValues)
        {
            // Any relationship other than Or is evaluated as And. Both loops stop at the first
            // filter that decides the result, so later filters are not called.
            if (_relationship == FilterRelationship.Or)
            {
                foreach (FilterBase filterBase in _filters)
                {
                    if (filterBase.Pass(columnValues))
                    {
                        return true;
                    }
                }
                // An empty filter list fails under Or but passes under And below.
                return false;
            }

            foreach (FilterBase filterBase in _filters)
            {
                if (!filterBase.Pass(columnValues))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Public Methods
        public override bool IsValid
        {
            get
            {
                // One valid child is enough for the whole filter to be valid. An empty list is
                // invalid.
                return _filters.Any(f => f.IsValid);
            }
        }

        public void RemoveInvalidFilters()
        {
            // Nested filters are pruned first, so a nested filter left with no children reports
            // invalid and is removed by RemoveAll below. This loop only changes nested lists, so
            // enumerating _filters is not disturbed.
            foreach (FilterBase cf in _filters.Where(f => f is CombinedFilter))
            {
                ((CombinedFilter)cf).RemoveInvalidFilters();
            }
            _filters.RemoveAll(f => !f.IsValid);
        }
        #endregion
    }
}
