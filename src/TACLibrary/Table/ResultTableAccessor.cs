/*
 * Gives typed, cached access to the columns of one table stored in a TACResult. Column metadata
 * lives in the shared TableInfo.Columns list, which TableManager persists, and each column's data
 * lives in a package part named by its GUID. GetColumn resolves a request in stages. For an
 * inverse request on a contrast column it may first switch to the mirrored group or subcontrast
 * column. It then follows an alias, serves from a weak-reference cache, or creates the column
 * through LoadColumn and loads it. Comment columns are also held strongly so SaveComments can
 * write their edits.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Xml.XPath;
using TACLibrary.Analysis;
using TACLibrary.Table.Columns;

namespace TACLibrary.Table
{
    public class ResultTableAccessor : ITableAccessor
    {
        /// <summary>
        /// Weak references let loaded column data be collected once no caller holds the column. The
        /// entry for a ColumnID is created once and reused when its target is reset.
        /// </summary>
        private Dictionary<ColumnIdentifier, WeakReference<ITableColumn>> _colReferences = new Dictionary<ColumnIdentifier, WeakReference<ITableColumn>>();
        private readonly TACResult _tacResult;
        private readonly TableInfo _tableInfo;
        /// <summary>
        /// Strong references to every comment column created by LoadColumn. They keep unsaved edits
        /// alive even after the weak cache entry is collected.
        /// </summary>
        private HashSet<ResultCommentColumn> _activeCommentColumns = new HashSet<ResultCommentColumn>();

        public string TableName { get { return _tableInfo.TableName; } }

        public string IDColumnKey { get { return _tableInfo.IDColumnKey; } }

        public int RowCount { get { return _tableInfo.RowCount; } }

        public List<ColumnInfo> Columns { get { return _tableInfo.Columns; } }

        public event Action<ITableAccessor, List<TableAccessorColumnChangeEventArgs>> ColumnsChanged;

        public ResultTableAccessor(TableInfo tableInfo, TACResult tacResult)
        {
            _tacResult = tacResult;
            _tableInfo = tableInfo;
        }

        public bool HasColumn(ColumnIdentifier colID)
        {
            return GetColumnInfo(colID, false) != null;
        }

        /// <summary>
        /// Linear search of the metadata list using ColumnIdentifier's == operator. It returns null
        /// when the column is absent, unless throwErrorOnNotFound is set.
        /// </summary>
        public ColumnInfo GetColumnInfo(ColumnIdentifier colID, bool throwErrorOnNotFound = false)
        {
            var c = Columns.FirstOrDefault(e => e.ColumnID == colID);
            if (throwErrorOnNotFound && c == null)
            {
                throw new Exception(String.Format("The column {0} does not exist.", colID.ID));
            }
            return c;
        }

        /// <summary>
        /// Does nothing for an unknown ID. Otherwise it drops the cache entry, deletes the data
        /// part, removes the metadata and any active comment column, and marks the table modified
        /// so TableManager.Save rewrites table_info.xml.
        /// </summary>
        public void RemoveColumn(ColumnIdentifier colID)
        {
            var colInfo = GetColumnInfo(colID);
            if (colInfo != null)
            {
                _colReferences.Remove(colID);
                _tacResult.DeletePart(GetColumnPartName(colInfo.GUID));
                Columns.Remove(colInfo);
                if (colInfo.ColumnType == TableColumnType.Comment)
                {
                    _activeCommentColumns.RemoveWhere(c => c.ColumnID == colInfo.ColumnID);
                }
                _tableInfo.Modified = true;
            }
        }

        /// <summary>
        /// Registers metadata for a new column and returns it loaded, non-inverted. It throws if
        /// the ID is already present.
        /// </summary>
        public ITableColumn AddColumn(
              ColumnIdentifier colID
            , string colName
            , TableColumnType colType
            , TableValueType valType
            , bool? isNullable = null
            , ColumnIdentifier aliasID = null
            , bool? indexed = null)
        {
            if (GetColumnInfo(colID) != null)
            {
                throw new Exception(String.Format("The column {0} already exists.", colID.ID));
            }
            // A null isNullable means false.
            var nullableValue = isNullable.HasValue && isNullable.Value;
            var indexedValue = false;
            // An explicit indexed value wins. Otherwise only string columns with one of the four
            // listed keys default to indexed.
            if (indexed.HasValue)
            {
                indexedValue = indexed.Value;
            }
            else if (valType == TableValueType.String)
            {
                if (("event_combined_type_as" == colID.ColumnKey) ||
                    ("event_type_as" == colID.ColumnKey) ||
                    ("event_estimation_type_as" == colID.ColumnKey) ||
                    ("Chromosome" == colID.ColumnKey))
                {
                    indexedValue = true;
                }
            }
            // A fresh GUID gives the column its own data part name, see GetColumnPartName.
            var colInfo = new ColumnInfo(colID, colName, colType, valType, nullableValue, Guid.NewGuid().ToString(), aliasID, indexedValue);
            Columns.Add(colInfo);
            _tableInfo.Modified = true;

            return GetColumn(colInfo, false);
        }

        /// <summary>
        /// Throws when the column does not exist.
        /// </summary>
        public ITableColumn GetColumn(ColumnIdentifier colID, bool inverse)
        {
            return GetColumn(GetColumnInfo(colID, true), inverse);
        }

        public ITableColumn<T> GetColumn<T>(ColumnIdentifier colID, bool inverse)
        {
            return GetColumn<T>(GetColumnInfo(colID, true), inverse);
        }

        /// <summary>
        /// Throws when the resolved column is not an ITableColumn&lt;T&gt;, e.g. asking for float
        /// on a string column. Aliases are covered because AliasColumn&lt;T&gt; implements
        /// ITableColumn&lt;T&gt;.
        /// </summary>
        public ITableColumn<T> GetColumn<T>(ColumnInfo colInfo, bool inverse)
        {
            var col = GetColumn(colInfo, inverse);
            if (col is ITableColumn<T>)
            {
                return (ITableColumn<T>)col;
            }
            throw new Exception(string.Format("Unable to cast the col {0} from {1} to {2}.", colInfo.ColumnID.ID, col.GetType(), typeof(T)));
        }

        /// <summary>
        /// Returns null instead of throwing for a missing column or a type mismatch. In the
        /// mismatch case the column has still been loaded and cached.
        /// </summary>
        public ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse)
        {
            var colInfo = GetColumnInfo(colID, false);
            if (colInfo == null)
            {
                return null;
            }
            var col = GetColumn(colInfo, inverse);
            if (col is ITableColumn<T>)
            {
                return (ITableColumn<T>)col;
            }
            return null;
        }

        /// <summary>
        /// Resolves a column by metadata. When inverse is set, it first maps some contrast columns
        /// to their mirrored counterparts. Then it follows aliases, and finally returns the cached
        /// or newly loaded column, wrapped in InverseFloatColumn for inverted fold changes.
        /// </summary>
        public ITableColumn GetColumn(ColumnInfo colInfo, bool inverse)
        {
            // Remapping happens only for contrast columns whose contrast is not AllFactors.
            // Otherwise inverse is kept and only affects fold-change columns further down.
            if (inverse)
            {
                if (colInfo.ContrastIndex != null)
                {
                    var c = _tacResult.ContrastMatrix.Contrasts[colInfo.ContrastIndex.Value];
                    if (c.ContrastType != ContrastType.AllFactors)
                    {
                        if (c.ContrastType == ContrastType.Interaction)
                        {
                            string correctedSuffix = null;
                            int subcontrastIndex;
                            {
                                string suffix;
                                // Subcontrast index 0 maps to key "subcontrast2_"+suffix and 1 to
                                // "subcontrast1_"+suffix. Any non-negative index clears inverse,
                                // so the counterpart is returned as stored.
                                subcontrastIndex = Utils.GetSubContrastColumnIndex(colInfo.ColumnID.ColumnKey, out suffix);
                                if (subcontrastIndex >= 0)
                                {
                                    if (subcontrastIndex == 0)
                                    {
                                        correctedSuffix = "subcontrast" + 2 + "_" + suffix;
                                    }
                                    else if (subcontrastIndex == 1)
                                    {
                                        correctedSuffix = "subcontrast" + 1 + "_" + suffix;
                                    }
                                    inverse = false;
                                }
                            }
                            int groupIndex;
                            {
                                string suffix;
                                // Checked after the subcontrast step, so a group match overwrites
                                // correctedSuffix. The mapping is 0→group3, 1→group4, 2→group1,
                                // 3→group2. With suffix "x", index 1 looks up "group4_x".
                                groupIndex = Utils.GetGroupColumnIndex(colInfo.ColumnID.ColumnKey, out suffix);
                                if (groupIndex >= 0)
                                {
                                    switch (groupIndex)
                                    {
                                        case 0:
                                            correctedSuffix = "group" + 3 + "_" + suffix;
                                            break;
                                        case 1:
                                            correctedSuffix = "group" + 4 + "_" + suffix;
                                            break;
                                        case 2:
                                            correctedSuffix = "group" + 1 + "_" + suffix;
                                            break;
                                        case 3:
                                            correctedSuffix = "group" + 2 + "_" + suffix;
                                            break;
                                    }
                                    inverse = false;
                                }
                            }
                            if (correctedSuffix != null)
                            {
                                // The counterpart keeps the same contrast index and must exist, or
                                // this throws. If it is an alias, inverse is cleared so the alias
                                // target is fetched unnegated.
                                colInfo = GetColumnInfo(
                                    new ColumnIdentifier(correctedSuffix, colInfo.ContrastIndex), true);
                                if (colInfo.AliasColumnID != null)
                                {
                                    inverse = false;
                                }
                            }
                        }
                        else
                        {
                            // Non-interaction contrasts swap only two groups: index 0 →
                            // "group2_"+suffix, 1 → "group1_"+suffix. Unlike the interaction
                            // branch, inverse stays set unless the counterpart is an alias.
                            string correctedSuffix = null;
                            int groupIndex;
                            {
                                string suffix;
                                groupIndex = Utils.GetGroupColumnIndex(colInfo.ColumnID.ColumnKey, out suffix);
                                if (groupIndex >= 0)
                                {
                                    if (groupIndex == 0)
                                    {
                                        correctedSuffix = "group" + 2 + "_" + suffix;
                                    }
                                    else if (groupIndex == 1)
                                    {
                                        correctedSuffix = "group" + 1 + "_" + suffix;
                                    }
                                }
                            }
                            if (correctedSuffix != null)
                            {
                                colInfo = GetColumnInfo(
                                    new ColumnIdentifier(correctedSuffix, colInfo.ContrastIndex), true);
                                if (colInfo.AliasColumnID != null)
                                {
                                    inverse = false;
                                }
                            }
                        }
                    }
                }
            }
            // Alias wrappers are built fresh on each call and not cached. The target is resolved
            // recursively by AliasColumnID with the current inverse flag, and throws if missing.
            // Value types not listed fall through to the cache path.
            if (colInfo.AliasColumnID != null)
            {
                switch (colInfo.ValueType)
                {
                    case TableValueType.String:
                        return new AliasColumn<string>(colInfo, GetColumn<string>(colInfo.AliasColumnID, inverse));
                    case TableValueType.Float:
                        return new AliasColumn<float>(colInfo, GetColumn<float>(colInfo.AliasColumnID, inverse));
                    case TableValueType.Double:
                        return new AliasColumn<double>(colInfo, GetColumn<double>(colInfo.AliasColumnID, inverse));
                    case TableValueType.Bool:
                        return new AliasColumn<bool>(colInfo, GetColumn<bool>(colInfo.AliasColumnID, inverse));
                    case TableValueType.Int:
                        return new AliasColumn<int>(colInfo, GetColumn<int>(colInfo.AliasColumnID, inverse));
                    case TableValueType.Long:
                        return new AliasColumn<long>(colInfo, GetColumn<long>(colInfo.AliasColumnID, inverse));
                }
            }

            WeakReference<ITableColumn> colRef;
            // The first request for an ID creates an empty weak-reference entry, so later requests
            // can reuse it.
            if (!_colReferences.TryGetValue(colInfo.ColumnID, out colRef))
            {
                colRef = new WeakReference<ITableColumn>(null);
                _colReferences[colInfo.ColumnID] = colRef;
            }
            ITableColumn col;
            // Cache hit: the stored column is already loaded. An inverted fold change gets a new
            // InverseFloatColumn around it without reloading.
            if (colRef.TryGetTarget(out col) && col != null)
            {
                if (colInfo.ColumnType == TableColumnType.FoldChange && inverse)
                {
                    col = new InverseFloatColumn((ITableColumn<float>)col);
                }
                return col;
            }
            // Cache miss. The cache always holds the unwrapped column, so later non-inverse
            // requests see stored values. In the inverse case, Load goes through the wrapper,
            // which forwards to the same column.
            col = LoadColumn(colInfo);
            if (colInfo.ColumnType == TableColumnType.FoldChange && inverse)
            {
                colRef.SetTarget(col);
                col = new InverseFloatColumn((ITableColumn<float>)col);
                col.Load();
            }
            else
            {
                col.Load();
                colRef.SetTarget(col);
            }

            return col;
        }

        /// <summary>
        /// Chooses the concrete column class and value accessor from ColumnType, IsNullable,
        /// ValueType and the column key. It only constructs the column; GetColumn calls Load.
        /// </summary>
        private ITableColumn LoadColumn(ColumnInfo colInfo)
        {
            ITableValueAccessor<string> stringAccessor = null;
            if (colInfo.ValueType == TableValueType.String)
            {
                // String values use the interning accessor except for the five listed keys, which
                // use the plain string accessor.
                var intern = true;
                switch (colInfo.ColumnID.ColumnKey)
                {
                    case "TranscriptClusterID":
                    case "PSRJunctionID":
                    case "GeneSymbol":
                    case "Description":
                    case "PublicGeneIDs":
                        intern = false;
                        break;
                    default:
                        break;
                }
                stringAccessor = intern ? (ITableValueAccessor<string>)new InternedStringTableValueAccessor() : (ITableValueAccessor<string>)new StringTableValueAccessor();
            }
            ITableValueAccessor<float> floatAccessor = null;
            ITableValueAccessor<double> doubleAccessor = null;
            if (colInfo.ValueType == TableValueType.Float || colInfo.ValueType == TableValueType.Double)
            {
                // Keys recognised by Utils.IsPValue get per-column p-value accessors. All other
                // float and double columns share the singleton accessors.
                if (Utils.IsPValue(colInfo.ColumnID.ColumnKey))
                {
                    floatAccessor = new PValueFloatTableValueAccessor();
                    doubleAccessor = new PValueDoubleTableValueAccessor();
                }
                else
                {
                    floatAccessor = FloatTableValueAccessor.Instance;
                    doubleAccessor = DoubleTableValueAccessor.Instance;
                }
            }
            ITableValueAccessor<int> intAccessor = IntTableValueAccessor.Instance;
            // The three event-ID keys read ints through EventIDTableValueAccessor. In the
            // non-nullable case that accessor is also handed to indexed string columns.
            if (colInfo.ColumnID.ColumnKey == "event_id_as" || colInfo.ColumnID.ColumnKey == "event_estimation_id_as" || colInfo.ColumnID.ColumnKey == "event_combined_id_as")
            {
                intAccessor = EventIDTableValueAccessor.Instance; 
            }
            // FoldChange and Comment are checked before nullability, so their IsNullable flag is
            // ignored. Each throws unless its value type is float or string respectively.
            if (colInfo.ColumnType == TableColumnType.FoldChange)
            {
                if (colInfo.ValueType != TableValueType.Float)
                {
                    throw new Exception("FoldChange ColumnType must have float as Value Type");
                }
                return new ResultTableColumn<float>(colInfo, _tableInfo, _tacResult, floatAccessor);
            }
            if (colInfo.ColumnType == TableColumnType.Comment)
            {
                if (colInfo.ValueType != TableValueType.String)
                {
                    throw new Exception("Comment ColumnType must have string as Value Type");
                }
                var commentColumn = new ResultCommentColumn(colInfo, _tableInfo, _tacResult, stringAccessor);
                // Registered so SaveComments can reach it after callers let go of it.
                _activeCommentColumns.Add(commentColumn);
                return commentColumn;
            }
            // All other column types are dispatched by value type alone. Nullable indexed strings
            // always use IntTableValueAccessor.Instance, whatever the key.
            if (!colInfo.IsNullable)
            {
                switch (colInfo.ValueType)
                {
                    case TableValueType.String:
                        if (colInfo.Indexed)
                        {
                            return new ResultTableColumn_IndexedString(colInfo, _tableInfo, _tacResult, intAccessor);
                        }
                        else
                        {
                            return new ResultTableColumn<string>(colInfo, _tableInfo, _tacResult, stringAccessor);
                        }
                    case TableValueType.Float:
                        return new ResultTableColumn_Float(colInfo, _tableInfo, _tacResult, floatAccessor);
                    case TableValueType.Double:
                        return new ResultTableColumn_Double(colInfo, _tableInfo, _tacResult, doubleAccessor);
                    case TableValueType.Bool:
                        return new ResultTableColumn_Bool(colInfo, _tableInfo, _tacResult, BoolTableValueAccessor.Instance);
                    case TableValueType.Int:
                        return new ResultTableColumn<int>(colInfo, _tableInfo, _tacResult, intAccessor);
                    case TableValueType.Long:
                        return new ResultTableColumn<long>(colInfo, _tableInfo, _tacResult, LongTableValueAccessor.Instance);
                    default:
                        break;
                }
            }
            else
            {
                switch (colInfo.ValueType)
                {
                    case TableValueType.String:
                        if (colInfo.Indexed)
                        {
                            return new ResultTableColumn_IndexedString(colInfo, _tableInfo, _tacResult, IntTableValueAccessor.Instance);
                        }
                        else
                        {
                            return new ResultTableColumn<string>(colInfo, _tableInfo, _tacResult, stringAccessor);
                        }
                    case TableValueType.Float:
                        return new NullableTableColumn<float>(colInfo, _tableInfo, _tacResult, floatAccessor);
                    case TableValueType.Double:
                        return new NullableTableColumn<double>(colInfo, _tableInfo, _tacResult, doubleAccessor);
                    case TableValueType.Bool:
                        return new NullableTableColumn<bool>(colInfo, _tableInfo, _tacResult, BoolTableValueAccessor.Instance);
                    case TableValueType.Int:
                        return new NullableTableColumn<int>(colInfo, _tableInfo, _tacResult, intAccessor);
                    case TableValueType.Long:
                        return new NullableTableColumn<long>(colInfo, _tableInfo, _tacResult, LongTableValueAccessor.Instance);
                    default:
                        break;
                }
            }

            // Reached only for a value type not handled by either switch.
            throw new NotSupportedException(string.Format(
                "The col type {0} with the value type {1} is not supported.",
                colInfo.ColumnType, colInfo.ValueType));
        }

        /// <summary>
        /// For example, GUID "abc" gives part name "abc.col.bin". RemoveColumn uses it to delete a
        /// column's data.
        /// </summary>
        public static string GetColumnPartName(string columnGuid)
        {
            return columnGuid + ".col.bin";
        }

        public void RaiseColumnsChangedEvent(List<TableAccessorColumnChangeEventArgs> changes)
        {
            // With no subscribers this does nothing.
            if (ColumnsChanged != null)
            {
                ColumnsChanged(this, changes);
            }
        }

        /// <summary>
        /// Covers only comment columns created through this accessor instance. Unmodified ones are
        /// skipped here, and Save also checks Modified.
        /// </summary>
        public void SaveComments()
        {
            foreach (var c in _activeCommentColumns)
            {
                if (c.Modified)
                {
                    c.Save();
                }
            }
        }

        /// <summary>
        /// Maps each ID string in the IDColumnKey column to its row index, loading that column if
        /// needed. It throws if the column is missing or not string-typed.
        /// </summary>
        public Dictionary<string, int> GetMappings()
        {
            var idCol = GetColumn<string>(new ColumnIdentifier(IDColumnKey), false);
            var mappings = new Dictionary<string, int>(RowCount);
            string key;
            for (int i = 0; i < RowCount; i++)
            {
                // Rows whose value cannot be read are skipped. A duplicate ID keeps the last row:
                // IDs ["a","b","a"] give {"a":2, "b":1}.
                if (idCol.TryGetValue(i, out key))
                {
                    mappings[key] = i;
                }
            }
            return mappings;
        }
    }
}
