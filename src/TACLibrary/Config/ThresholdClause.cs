
/*
 * Lists threshold comparison operators, including the logical joins and/or, and the kinds of
 * threshold a clause can hold.
 */
namespace TACLibrary.Config
{
    public enum TACThresholdComparisonType
    {
        /// <summary>
        /// The members are lowercase, so ToString and Enum.Parse use these exact spellings.
        /// </summary>
        and,
        or,
        greater_than,
        greater_than_or_equal,
        less_than,
        less_than_or_equal,
        equal,
        not_equal,
        unknown,
    }

    public enum TACThresholdType
    {
        category,
        compareToItem,
        compareToValue,
        unknown
    }
}
