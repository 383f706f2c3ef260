/*
 * Deduplicates the strings read from a column, so equal values share one string instance until 500
 * distinct values have been seen.
 */
using System.Collections.Generic;
using System.Runtime.Caching;
using System.IO;

namespace TACLibrary.Table.Columns
{
    class InternedStringTableValueAccessor : StringTableValueAccessor
    {
        const int MAX_ENTRIES = 500;
        bool _exceeded = false;
        Dictionary<string, string> _internedDict = new Dictionary<string, string>();

        public override string ReadValue(BinaryReader reader)
        {
            string str = base.ReadValue(reader);

            if (!_exceeded && str != null)
            {
                string interned;
                if (_internedDict.TryGetValue(str, out interned))
                    str = interned;
                else
                {
                    _internedDict[str] = str;
                    // At 500 distinct strings the dictionary is dropped and interning stops for
                    // the rest of this accessor's life, which caps its memory; later reads return
                    // fresh strings.
                    if (_internedDict.Count >= MAX_ENTRIES)
                    {
                        _exceeded = true;
                        _internedDict = null;
                    }
                }
            }

            return str;
        }
    }
}
