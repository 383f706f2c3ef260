using System.Collections.Generic;

namespace TACLibrary.ProbesetFilter
{
    /// <summary>
    /// The base for NormalFilter and CombinedFilter where it stores an inverse variable if the filter is to be inversed.
    /// </summary>
    public abstract class FilterBase
    {
        private bool _inverse;

        public bool Inverse
        {
            get
            {
                return _inverse;
            }
            // A change here takes effect on the next Pass call.
            set
            {
                _inverse = value;
            }
        }

        public FilterBase(bool inverse)
        {
            _inverse = inverse;
        }

        /// <summary>
        /// Implementations return the uninverted result; Pass applies Inverse.
        /// </summary>
        protected abstract bool PassFilter(List<string> columnValues);

        /// <summary>
        /// A method that determines whether the probeset passes or not. If the inverse variable is set to true, the probeset
        /// will be evaluated by calling the PassFilter method and its result which is inverted and returned.
        /// </summary>
        /// <param name="columnValues">Values contained within the probeset row.</param>
        /// <returns>True if the probeset passes, false otherwise.</returns>
        public bool Pass(List<string> columnValues)
        {
            if (_inverse)
            {
                // Inversion flips the whole result. For a CombinedFilter it flips the combined
                // And/Or outcome, after each child has applied its own Inverse.
                return !PassFilter(columnValues);
            }

            return PassFilter(columnValues);
        }

        public abstract bool IsValid { get; }


    }
}
