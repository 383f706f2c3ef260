/*
 * Reads and writes one gene list stored as a part of a result file, keeping its row ids in the
 * process-wide memory cache. A part holds a header (name, count, order index, array type,
 * annotation) followed by Count 32-bit ids, so LoadInfo and Write must keep that field order in
 * step. Rows are read lazily by GetRows, and each change goes through Update, which rewrites the
 * whole part, flushes, refreshes the cache and raises Updated.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.Caching;

namespace TACLibrary.GeneList
{
    public class TACResultGeneList
    {
        private readonly TACResult _tacResult;

        public string PartName { get; private set; }
        public TACGeneListInfo Info { get; private set; }

        /// <summary>
        /// The list's key in the process-wide cache: its part within this result file.
        /// </summary>
        private string CacheKey
        {
            get { return _tacResult.FilePath + "|" + PartName; }
        }

        public event Action<TACResultGeneList> Updated;

        public TACResultGeneList(TACResult tacResult, string partName)
        {
            _tacResult = tacResult;

            PartName = partName;
            using (BinaryReader reader = GetReader(false))
            {
                Info = LoadInfo(reader);
            }
        }

        public TACResultGeneList(TACResult tacResult, string partName, TACGeneListInfo info)
        {
            _tacResult = tacResult;

            PartName = partName;
            Info = info;
        }

        public int[] GetRows()
        {
            try
            {
                // A cached array is used only when its length equals Info.Count, which rejects an
                // entry left over from a list of a different size.
                if (MemoryCache.Default.Get(CacheKey) is int[] cachedIds &&
                    cachedIds.Length == Info.Count)
                    return cachedIds;
            }
            catch
            {
                // Catch System.Runtime.Caching.MemoryCache.Default exception
            }

            using (BinaryReader reader = GetReader(true))
            {
                // The header is re-read only to move the reader past it; the row count comes from
                // the in-memory Info, so for Count 3 it reads the next 12 bytes.
                LoadInfo(reader);

                int[] ids = new int[Info.Count];
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = reader.ReadInt32();
                }
                SetCache(ids);
                return ids;
            }
        }

        public void Update(string newName, int[] newRows)
        {
            Info.Name = newName;
            Info.Count = newRows.Length;

            // The part is deleted and recreated under the same name, replacing header and rows
            // together.
            _tacResult.DeletePart(PartName);
            Write(_tacResult.GetNewDestinationStream(PartName, FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed), Info, newRows);
            _tacResult.Flush();
            SetCache(newRows);

            if (Updated != null)
                Updated(this);
        }

        public void AddRows(System.Collections.Generic.IEnumerable<int> rowsToAdd)
        {
            int[] ids = GetRows();
            // A set drops duplicate ids from both inputs; the saved order follows the set's
            // enumeration, not the original order.
            var newIds = new System.Collections.Generic.HashSet<int>();
            foreach (var id in ids)
                newIds.Add(id);
            foreach (var id in rowsToAdd)
                newIds.Add(id);
            Update(Info.Name, newIds.ToArray());
        }

        public void RemoveRows(System.Collections.Generic.IEnumerable<int> rowsToRemove)
        {
            int[] ids = GetRows();
            var newIds = new System.Collections.Generic.HashSet<int>();
            foreach (var id in ids)
                newIds.Add(id);
            foreach (var id in rowsToRemove)
                newIds.Remove(id);
            Update(Info.Name, newIds.ToArray());
        }

        private void SetCache(int[] ids)
        {
            try
            {
                // Entries expire after five minutes without access, after which GetRows reads from
                // the part again.
                MemoryCache.Default.Set(CacheKey, ids, new CacheItemPolicy() { SlidingExpiration = TimeSpan.FromMinutes(5) });
            }
            catch
            {
                // Catch System.Runtime.Caching.MemoryCache.Default exception
            }
        }

        private static TACGeneListInfo LoadInfo(BinaryReader reader)
        {
            return new TACGeneListInfo { Name = reader.ReadString(), Count = reader.ReadInt32(), OrderIndex = reader.ReadInt32(), ArrayType = reader.ReadString(), Annotation = reader.ReadString() };
        }

        private BinaryReader GetReader(bool useBufferedStream)
        {
            return useBufferedStream ? new BinaryReader(new BufferedStream(_tacResult.GetStreamByName(PartName, FileMode.Open, FileAccess.Read))) : new BinaryReader(_tacResult.GetStreamByName(PartName, FileMode.Open, FileAccess.Read));
        }

        public static void Write(Stream destStream, TACGeneListInfo info, int[] rows)
        {
            // Disposing the writer and buffer also closes destStream, so callers must not reuse it
            // after this returns.
            using (var bufStream = new BufferedStream(destStream))
            {
                using (BinaryWriter writer = new BinaryWriter(bufStream))
                {
                    writer.Write(info.Name);
                    // Count is written from info, not from rows, so a reader reads back Info.Count
                    // ids; callers set it to rows.Length first.
                    writer.Write(info.Count);
                    writer.Write(info.OrderIndex);
                    writer.Write(info.ArrayType);
                    writer.Write(info.Annotation);
                    for (int i = 0; i < rows.Length; i++)
                    {
                        writer.Write(rows[i]);
                    }
                }
            }
        }
    }
}
