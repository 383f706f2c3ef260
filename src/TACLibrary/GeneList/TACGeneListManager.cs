/*
 * Keeps the gene lists stored as parts of one result file and lets callers add, delete and look
 * them up by name. On construction it reads every part whose name matches the gene-list suffix,
 * skips any that fail to load, and sorts them by order index, then name. Adding writes a new part
 * and flushes the result before updating the in-memory list; deleting removes the part and flushes
 * the same way. Subscribers to the two events are told after each change has been flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO.Packaging;

namespace TACLibrary.GeneList
{
    public class TACGeneListManager
    {
        private readonly TACResult _tacResult;
        private readonly List<TACResultGeneList> _savedGeneLists;
        public IReadOnlyCollection<TACResultGeneList> SavedGeneLists { get; private set; }

        public TACGeneListManager(TACResult tacResult)
        {
            _tacResult = tacResult;

            // Read Gene Lists from an existent TAS
            var partNames = _tacResult.FindParts(".gene_list.bin");
            _savedGeneLists = new List<TACResultGeneList>(partNames.Count);
            foreach (var geneListPartName in partNames)
            {
                try
                {
                    // Only the header is read here; row ids stay in the part until requested.
                    _savedGeneLists.Add(new TACResultGeneList(_tacResult, geneListPartName));
                }
                catch
                {
                    // The result TAS may contain a corrupted Gene List. Ignore it.
                }
            }

            // Sort _savedGeneLists
            _savedGeneLists = _savedGeneLists.OrderBy(g => g.Info.OrderIndex).ThenBy(g => g.Info.Name).ToList();

            // ReadOnly Property
            SavedGeneLists = new ReadOnlyCollection<TACResultGeneList>(_savedGeneLists);
        }

        public TACResultGeneList AddGeneList(string geneListName, int[] ids)
        {
            // A missing annotation file name becomes empty because the binary writer cannot write
            // a null string.
            var transcriptAnnotationFileName = _tacResult.TranscriptAnnotationFileName != null ? _tacResult.TranscriptAnnotationFileName : string.Empty;
            // The new index is one past the highest existing index and never below the list count:
            // for indexes 0, 5 and 1 it starts at 3, rises to 6 on the 5, and the new list gets 6.
            int maxOrderIndex = _savedGeneLists.Count;
            foreach (var savedGeneList in _savedGeneLists)
            {
                if (savedGeneList.Info.OrderIndex >= maxOrderIndex)
                    maxOrderIndex = savedGeneList.Info.OrderIndex + 1;
            }
            TACGeneListInfo info = new TACGeneListInfo() { Name = geneListName, ArrayType = _tacResult.ArrayType, Count = ids.Length, OrderIndex = maxOrderIndex, Annotation = transcriptAnnotationFileName };

            // Create a new part
            string partName = Guid.NewGuid().ToString() + ".gene_list.bin";
            // The GUID-based part name keeps parts distinct even when two lists share a display
            // name; the part is stored uncompressed.
            var geneListWriteStream = _tacResult.GetNewDestinationStream(partName, FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed);
            TACResultGeneList.Write(geneListWriteStream, info, ids);
            _tacResult.Flush();

            // Add this to the cached list
            var tacGeneList = new TACResultGeneList(_tacResult, partName, info);
            // The new list is appended without re-sorting, so SavedGeneLists shows it last until
            // the manager is rebuilt.
            _savedGeneLists.Add(tacGeneList);

            if (GeneListAdded != null)
                GeneListAdded(tacGeneList);
            return tacGeneList;
        }

        public void DeleteGeneList(string geneListName)
        {
            if (string.IsNullOrEmpty(geneListName)) return;

            // Deletion matches names with case-sensitive ordinal equality and removes only the
            // first match, while FindGeneList ignores case by default.
            var toBeRemoved = _savedGeneLists.FirstOrDefault(g => g.Info.Name == geneListName);
            if (toBeRemoved != null)
            {
                _savedGeneLists.Remove(toBeRemoved);
                _tacResult.DeletePart(toBeRemoved.PartName);
                _tacResult.Flush();

                if (GeneListRemoved != null)
                    GeneListRemoved(toBeRemoved);
            }
        }

        public TACResultGeneList FindGeneList(string name, StringComparison comparison = StringComparison.OrdinalIgnoreCase, bool throwOnNotFound = false)
        {
            // Searches the read-only view, which reflects adds and deletes because it wraps the
            // same list; returns null when nothing matches unless throwOnNotFound is set.
            var geneList = SavedGeneLists.FirstOrDefault(g => g.Info.Name.Equals(name, comparison));
            if (geneList == null & throwOnNotFound)
                throw new Exception($"The gene list \"{name}\" does not exist.");
            return geneList;
        }

        public event Action<TACResultGeneList> GeneListAdded;
        public event Action<TACResultGeneList> GeneListRemoved;
    }
}
