/*
 * Turns threshold settings from the configuration into boolean columns that mark, row by row,
 * whether a sample passes. LoadThreshold builds a tree of CompareToValueThreshold,
 * CompareToItemThreshold and CategorySampleThreshold objects from a TACThreshold, and IsValid
 * checks that tree against a table accessor. GetColumn then wraps the accessor's float columns in
 * read-only SampleThresholdColumn objects that compute each row on request. SampleThresholdTable
 * does this for a whole config version, keeps only thresholds that load and are valid, and indexes
 * leaf thresholds by their Value1 key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;
using TACLibrary.Table;

namespace TACLibrary.Threshold
{
    public abstract class SampleThreshold
    {
        protected readonly TACThreshold _threshold;

        public string Name { get { return _threshold.Name; } }
        public TACThresholdType ThresholdType { get { return _threshold.ThresholdType; } }
        public TACThresholdComparisonType ComparisonType { get { return _threshold.ComparisonType; } }
        public ColumnIdentifier ColID { get; private set; }
        public string Value1 { get { return _threshold.Value1; } }
        public string Value2 { get { return _threshold.Value2; } }

        public SampleThreshold(TACThreshold threshold)
        {
            _threshold = threshold;
            // A name like "High FC" becomes "_THRESHOLD_High_FC". No contrast index is given, so
            // the ID equals that key.
            ColID = new ColumnIdentifier("_THRESHOLD_" + Name.Replace(" ", "_"), null);
        }

        public abstract ITableColumn<bool> GetColumn(ITableAccessor table);
        public abstract bool IsValid(ITableAccessor table);

        /// <summary>
        /// Returns null when a setting cannot be used: an unhandled type, a missing Value1 or
        /// Value2, a Value2 that Utils.ParseFloat_EN yields no number for, or a category none of
        /// whose children load. Children are loaded recursively, and a child that fails is dropped
        /// without failing its parent.
        /// </summary>
        public static SampleThreshold LoadThreshold(TACThreshold threshold)
        {
            switch (threshold.ThresholdType)
            {
                case TACThresholdType.category:
                    // The type tag and the runtime class are checked separately, so a category tag
                    // on an object of another class falls through to null.
                    TACCategoryThreshold cat = threshold as TACCategoryThreshold;
                    if (cat != null)
                    {
                        CategorySampleThreshold catSam = new CategorySampleThreshold(threshold);
                        foreach (TACThreshold child in cat.Thresholds)
                        {
                            SampleThreshold newThreshold = LoadThreshold(child);
                            if (newThreshold != null)
                            {
                                catSam.Thresholds.Add(newThreshold);
                            }
                        }
                        if (catSam.Thresholds.Count > 0)
                        {
                            return catSam;
                        }
                    }
                    break;
                case TACThresholdType.compareToValue:
                    // Value1 is the column key and Value2 is the constant to compare against.
                    if (!string.IsNullOrEmpty(threshold.Value1) && !string.IsNullOrEmpty(threshold.Value2))
                    {
                        float? val = Utils.ParseFloat_EN(threshold.Value2);
                        if (val.HasValue)
                        {
                            return new CompareToValueThreshold(
                                threshold, threshold.Value1, val.Value);
                        }
                    }
                    break;
                case TACThresholdType.compareToItem:
                    // Both values are column keys here, and neither is parsed.
                    if (!string.IsNullOrEmpty(threshold.Value1) && !string.IsNullOrEmpty(threshold.Value2))
                    {
                        return new CompareToItemThreshold(
                            threshold, threshold.Value1, threshold.Value2);
                    }
                    break;
            }
            return null;
        }
    }

    public class CompareToValueThreshold : SampleThreshold
    {
        private readonly ColumnIdentifier _key;
        private readonly float _value;

        public CompareToValueThreshold(TACThreshold threshold, string key, float value)
            : base(threshold)
        {
            _key = new ColumnIdentifier(key, null);
            _value = value;
        }

        public override ITableColumn<bool> GetColumn(ITableAccessor table)
        {
            return new CompareToValueThresholdColumn(Name, ColID, 
                ComparisonType, table.GetColumn<float>(_key), _value);
        }

        /// <summary>
        /// Only the six relational comparison types are accepted, so a leaf with any other type,
        /// such as or, is rejected.
        /// </summary>
        public override bool IsValid(ITableAccessor tableAccessor)
        {
            return tableAccessor.HasColumn(_key) &&
                (ComparisonType == TACThresholdComparisonType.equal ||
                ComparisonType == TACThresholdComparisonType.greater_than ||
                ComparisonType == TACThresholdComparisonType.greater_than_or_equal ||
                ComparisonType == TACThresholdComparisonType.less_than ||
                ComparisonType == TACThresholdComparisonType.less_than_or_equal ||
                ComparisonType == TACThresholdComparisonType.not_equal);
        }
    }

    public class CompareToItemThreshold : SampleThreshold
    {
        private readonly ColumnIdentifier _key1;
        private readonly ColumnIdentifier _key2;

        public CompareToItemThreshold(TACThreshold threshold, string key1, string key2)
            : base(threshold)
        {
            _key1 = new ColumnIdentifier(key1, null);
            _key2 = new ColumnIdentifier(key2, null);
        }

        public override ITableColumn<bool> GetColumn(ITableAccessor table)
        {
            return new CompareToItemThresholdColumn(Name, ColID, ComparisonType,
                table.GetColumn<float>(_key1), table.GetColumn<float>(_key2));
        }

        public override bool IsValid(ITableAccessor table)
        {
            // Both keys must exist in the table, and the same six comparison types as in
            // CompareToValueThreshold are accepted.
            return table.HasColumn(_key1) && table.HasColumn(_key2) &&
                (ComparisonType == TACThresholdComparisonType.equal ||
                ComparisonType == TACThresholdComparisonType.greater_than ||
                ComparisonType == TACThresholdComparisonType.greater_than_or_equal ||
                ComparisonType == TACThresholdComparisonType.less_than ||
                ComparisonType == TACThresholdComparisonType.less_than_or_equal ||
                ComparisonType == TACThresholdComparisonType.not_equal);
        }
    }

    public class CategorySampleThreshold : SampleThreshold
    {
        /// <summary>
        /// Filled by LoadThreshold, and children may themselves be categories.
        /// </summary>
        public List<SampleThreshold> Thresholds { get; private set; }

        public CategorySampleThreshold(TACThreshold threshold)
            : base(threshold)
        {
            Thresholds = new List<SampleThreshold>();
        }

        public override ITableColumn<bool> GetColumn(ITableAccessor table)
        {
            // Child columns are built immediately from the same table, so each child's source
            // columns are looked up during this call.
            var columns = Thresholds.Select(t => t.GetColumn(table)).ToList();
            return new CategorySampleThresholdColumn(Name, ColID, ComparisonType, columns);
        }

        public override bool IsValid(ITableAccessor table)
        {
            // An empty category is never valid, and one invalid child invalidates the whole
            // category. The category's own comparison type is not checked.
            if (Thresholds.Count <= 0)
            {
                return false;
            }
            foreach (SampleThreshold child in Thresholds)
            {
                if (!child.IsValid(table))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A computed boolean column whose values come only from TryGetValue; Load, Save and the
    /// setters do nothing. IsNullable is true because a row whose source values are missing yields
    /// no value.
    /// </summary>
    public abstract class SampleThresholdColumn : ITableColumn<bool>
    {
        protected readonly TACThresholdComparisonType _comparisonType;

        public SampleThresholdColumn(string name, ColumnIdentifier colID,
            TACThresholdComparisonType comparisonType)
        {
            _comparisonType = comparisonType;
            ColumnID = colID;
            ColumnName = name;
        }

        public ColumnIdentifier ColumnID { get; private set; }

        public string ColumnName { get; private set; }

        public TableColumnType ColumnType
        {
            get { return TableColumnType.Normal; }
        }

        public string GUID
        {
            get { return null; }
        }

        public bool IsNullable
        {
            get { return true; }
        }

        public TableValueType ValueType
        {
            get { return TableValueType.Bool; }
        }

        public abstract bool TryGetValue(int rowIndex, out bool value);

        public void Load()
        { }

        public void RemoveValue(int rowIndex)
        { }

        public void Save()
        { }

        public void SetValue(int rowIndex, bool value)
        { }

        public void SetValues(bool[] values)
        { }
    }

    public class CompareToValueThresholdColumn : SampleThresholdColumn
    {
        private readonly ITableColumn<float> _col;
        private readonly float _threshold;

        public CompareToValueThresholdColumn(string name, ColumnIdentifier colID, 
            TACThresholdComparisonType comparisonType, ITableColumn<float> col,
            float threshold)
            : base(name, colID, comparisonType)
        {
            _col = col;
            _threshold = threshold;
        }
        
        public override bool TryGetValue(int rowIndex, out bool value)
        {
            float val;
            // The threshold is the left operand: with greater_than, threshold 2 and cell value
            // 1.5, the result is true because 2 > 1.5. A missing cell, or a comparison type
            // outside the six cases, gives false with value false.
            if (_col.TryGetValue(rowIndex, out val))
            {
                switch(_comparisonType)
                {
                    case TACThresholdComparisonType.greater_than:
                        value = _threshold > val;
                        return true;
                    case TACThresholdComparisonType.less_than:
                        value = _threshold < val;
                        return true;
                    case TACThresholdComparisonType.greater_than_or_equal:
                        value = _threshold >= val;
                        return true;
                    case TACThresholdComparisonType.less_than_or_equal:
                        value = _threshold <= val;
                        return true;
                    case TACThresholdComparisonType.equal:
                        value = _threshold == val;
                        return true;
                    case TACThresholdComparisonType.not_equal:
                        value = _threshold != val;
                        return true;
                }
            }
            value = false;
            return false;
        }
    }

    public class CompareToItemThresholdColumn : SampleThresholdColumn
    {
        private readonly ITableColumn<float> _col1;
        private readonly ITableColumn<float> _col2;

        public CompareToItemThresholdColumn(string name, ColumnIdentifier colID, 
            TACThresholdComparisonType comparisonType,
            ITableColumn<float> col1, ITableColumn<float> col2)
            : base(name, colID, comparisonType)
        {
            _col1 = col1;
            _col2 = col2;
        }
        
        public override bool TryGetValue(int rowIndex, out bool value)
        {
            float val1, val2;
            // The second column is read only if the first has a value. The Value2 column is the
            // left operand: with greater_than, key1 value 3 and key2 value 5, the result is true
            // because 5 > 3.
            if (_col1.TryGetValue(rowIndex, out val1) && _col2.TryGetValue(rowIndex, out val2))
            {
                switch (_comparisonType)
                {
                    case TACThresholdComparisonType.greater_than:
                        value = val2 > val1;
                        return true;
                    case TACThresholdComparisonType.less_than:
                        value = val2 < val1;
                        return true;
                    case TACThresholdComparisonType.greater_than_or_equal:
                        value = val2 >= val1;
                        return true;
                    case TACThresholdComparisonType.less_than_or_equal:
                        value = val2 <= val1;
                        return true;
                    case TACThresholdComparisonType.equal:
                        value = val2 == val1;
                        return true;
                    case TACThresholdComparisonType.not_equal:
                        value = val2 != val1;
                        return true;
                }
            }
            value = false;
            return false;
        }
    }

    public class CategorySampleThresholdColumn : SampleThresholdColumn
    {
        private readonly List<ITableColumn<bool>> _columns;

        public CategorySampleThresholdColumn(string name, ColumnIdentifier colID, 
            TACThresholdComparisonType comparisonType, List<ITableColumn<bool>> columns)
            : base(name, colID, comparisonType)
        {
            _columns = columns;
        }

        public override bool TryGetValue(int rowIndex, out bool value)
        {
            // Under OR, if some children had values but none was true, the result is a known
            // false. If no child had a value, there is no value. For example, children (no value,
            // false) give a known false.
            if (_comparisonType == TACThresholdComparisonType.or)
            {
                // Stop at the first column whose value is true
                bool hasValue = false;
                foreach (var col in _columns)
                {
                    if (col.TryGetValue(rowIndex, out value))
                    {
                        if (value)
                        {
                            return true;
                        }
                        hasValue = true;
                    }
                }
                value = false;
                return hasValue;
            }
            else
            {
                // Every other comparison type is treated as AND, checked in column order. The
                // first false child gives a known false, since value is already false from
                // TryGetValue. A missing child met before any false one gives no value. For
                // example, (true, missing, false) gives no value, while (false, missing) gives
                // false.
                foreach (var col in _columns)
                {
                    if (col.TryGetValue(rowIndex, out value))
                    {
                        if (!value)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        value = false;
                        return false;
                    }
                }
                // An empty column list also ends here with true, but IsValid rejects empty
                // categories before SampleThresholdTable keeps them.
                value = true;
                return true;
            }
        }
    }

    public class SampleThresholdTable
    {
        public List<SampleThreshold> Thresholds { get; private set; }
        /// <summary>
        /// Maps a leaf threshold's Value1, its first column key, to that threshold. Nested
        /// categories are flattened, so only leaves appear.
        /// </summary>
        public Dictionary<string, SampleThreshold> Mappings { get; private set; }

        public SampleThresholdTable(TACArrayConfigVersion configVersion, ITableAccessor table)
        {
            Thresholds = new List<SampleThreshold>();
            Mappings = new Dictionary<string, SampleThreshold>();
            // A null config version or a null threshold list leaves both collections empty.
            if (configVersion != null && configVersion.Thresholds != null)
            {
                foreach (TACThreshold threshold in configVersion.Thresholds)
                {
                    SampleThreshold th = SampleThreshold.LoadThreshold(threshold);
                    // A threshold that fails to load, or whose columns or comparison type do not
                    // fit this table, is skipped.
                    if (th != null && th.IsValid(table))
                    {
                        UpdateMappings(th);
                        Thresholds.Add(th);
                    }
                }
            }
        }

        /// <summary>
        /// A category's own Value1 is never mapped; only its leaf descendants are.
        /// </summary>
        private void UpdateMappings(SampleThreshold threshold)
        {
            switch(threshold.ThresholdType)
            {
                case TACThresholdType.category:
                    CategorySampleThreshold cat = threshold as CategorySampleThreshold;
                    if (cat != null)
                    {
                        foreach (SampleThreshold child in cat.Thresholds)
                        {
                            UpdateMappings(child);
                        }
                    }
                    break;
                default:
                    if (!string.IsNullOrEmpty(threshold.Value1))
                    {
                        // Assigning through the indexer means a later threshold with the same
                        // Value1 replaces an earlier one instead of throwing.
                        Mappings[threshold.Value1] = threshold;
                    }
                    break;
            }
        }
    }
}
