/*
 * Chooses And or Or as the relation that joins filter conditions.
 */
using TACLibrary.Config;
using TACLibrary.Table;

namespace TACLibrary.ProbesetFilter
{
    public enum FilterRelationship
    {
        And,
        Or
    }

}
