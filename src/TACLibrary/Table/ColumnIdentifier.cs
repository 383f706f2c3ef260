/*
 * Identifies a table column by a key, optionally tied to a contrast index. Identifiers are
 * compared and hashed only by their combined ID string.
 */
namespace TACLibrary.Table
{
    public class ColumnIdentifier
    {
        public readonly string ColumnKey;
        public readonly int? ContrastIndex;
        public readonly string ID;

        public ColumnIdentifier(string colKey, int? contrastIndex = null)
        {
            ColumnKey = colKey;
            ContrastIndex = contrastIndex;
            // For key "pval" and index 2 the ID is "C2_pval"; without an index the ID is the key
            // itself.
            ID = contrastIndex.HasValue ? ("C" + contrastIndex + "_" + colKey) : colKey;
        }

        public override bool Equals(object obj)
        {
            ColumnIdentifier id = obj as ColumnIdentifier;
            if (id == null) return false;

            return ID == id.ID;
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Handles null on either side without dereferencing it: two nulls are equal, and one null
        /// is not. Since only ID is compared, key "C2_pval" with no index equals key "pval" with
        /// index 2.
        /// </summary>
        public static bool operator ==(ColumnIdentifier id1, ColumnIdentifier id2)
        {
            if ((object)id1 == (object)id2)
            {
                return true;
            }
            if ((object)id1 == null || (object)id2 == null)
            {
                return false;
            }
            return id1.ID == id2.ID;
        }

        public static bool operator !=(ColumnIdentifier id1, ColumnIdentifier id2)
        {
            return !(id1 == id2);
        }

        public override string ToString()
        {
            return ID;
        }
    }
}
