/*
 * Finds the user attributes recorded in ARR files for the array behind a CEL or CHP file, keyed by
 * that array's ID. A lookup checks the cache first, then the ARR file named after the data file,
 * then every ARR file in the data file's directory. Each directory is scanned at most once per
 * reader. ReadArrFile fills the shared cache, and callers always get a copy of a cached
 * dictionary, so changes they make never reach the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Affymetrix.Calvin.ArraySetIO;
using TACLibrary.Calvin;

namespace TACLibrary.ARR
{
    public class ARRFileReader
    {
        /// <summary>
        /// Cache entry holding the ARR file that first introduced an array ID, plus the attributes
        /// merged from every ARR file read since then that lists the same ID.
        /// </summary>
        private class ARRFile
        {
            public Dictionary<string, string> Attributes { get; private set; }
            public string FilePath { get; private set; }

            public ARRFile(string filePath, Dictionary<string, string> attributes)
            {
                FilePath = filePath;
                Attributes = attributes;
            }
        }

        /// <summary>
        /// Lower-cased directories already scanned for ARR files; a later miss in one of them
        /// returns null without rescanning.
        /// </summary>
        private readonly HashSet<string> _directoryRead = new HashSet<string>();
        /// <summary>
        /// Maps an array ID (a physical array GUID) to its entry; only ReadArrFile fills it, and it
        /// is never cleared.
        /// </summary>
        private readonly Dictionary<string, ARRFile> _storedValues = new Dictionary<string, ARRFile>();

        public ARRFileReader()
        {
        }

        /// <summary>
        /// Reads the array ID from the data file's header; if the header cannot be read, the ID is
        /// null and the overload below returns null.
        /// </summary>
        public Dictionary<string, string> GetAttributes(string celOrChpFilePath, out string arrFilePath)
        {
            string arrayType, fileId, arrayId;
            CalvinHelper.GetArrayInfo(celOrChpFilePath, out arrayType, out fileId, out arrayId);
            return GetAttributes(celOrChpFilePath, arrayId, out arrFilePath);
        }

        public Dictionary<string, string> GetAttributes(string celOrChpFilePath, string arrayID, out string arrFilePath)
        {
            if (string.IsNullOrEmpty(arrayID))
            {
                arrFilePath = null;
                return null;
            }

            ARRFile arrFile;
            if (GetAttributesFromCache(arrayID, out arrFile))
            {
                arrFilePath = arrFile.FilePath;
                return CloneDict(arrFile.Attributes);
            }

            // The candidate ARR file sits beside the data file, so data\s1.CEL gives data\s1.ARR;
            // other files take their base name from Utils.GetChpFileNameWithoutExtension.
            if (celOrChpFilePath.EndsWith(".CEL", StringComparison.OrdinalIgnoreCase))
            {
                arrFilePath = Path.ChangeExtension(celOrChpFilePath, ".ARR");
            }
            else
            {
                arrFilePath = Utils.GetChpFileNameWithoutExtension(celOrChpFilePath) + ".ARR";
            }
            // The candidate is read again even if it was read before; ReadArrFile then merges its
            // values into the existing entries.
            if (File.Exists(arrFilePath))
            {
                ReadArrFile(arrFilePath);
            }

            if (GetAttributesFromCache(arrayID, out arrFile))
            {
                arrFilePath = arrFile.FilePath;
                return CloneDict(arrFile.Attributes);
            }
            else
            {
                // On the null returns below, arrFilePath still holds the candidate path, so only
                // the return value tells whether attributes were found.
                string directory = Path.GetDirectoryName(celOrChpFilePath).ToLower();
                if (_directoryRead.Contains(directory))
                {
                    return null;
                }
                else
                {
                    _directoryRead.Add(directory);
                    string[] arrFiles = Directory.GetFiles(Path.GetDirectoryName(celOrChpFilePath), "*.ARR");
                    foreach (string arrFileN in arrFiles)
                    {
                        ReadArrFile(arrFileN);
                    }

                    if (GetAttributesFromCache(arrayID, out arrFile))
                    {
                        arrFilePath = arrFile.FilePath;
                        return CloneDict(arrFile.Attributes);
                    }
                }
            }


            return null;
        }

        private Dictionary<string, string> CloneDict(Dictionary<string, string> dict)
        {
            if (dict == null)
            {
                return null;
            }
            else
            {
                return new Dictionary<string, string>(dict);
            }
        }

        private bool GetAttributesFromCache(string arrayID, out ARRFile arrFile)
        {
            if (_storedValues.TryGetValue(arrayID, out arrFile))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses one ARR file and stores its user attributes under the GUID of each physical array
        /// it lists. Any exception ends processing of that file silently, and entries stored before
        /// the failure remain.
        /// </summary>
        public void ReadArrFile(string filePath)
        {
            try
            {
                ArraySetData arrayData = new ArraySetData();
                ArraySetParser.Parse(filePath, arrayData);

                Dictionary<string, string> attributes = new Dictionary<string, string>();
                foreach (UserAttribute attr in arrayData.UserAttrIterator)
                {
                    // Blank values are dropped. One remaining value is used as is, several are
                    // joined (A, blank, B gives "A; B"), and none leaves the attribute out.
                    List<string> values = new List<string>(attr.UserAttrValueCount);
                    foreach (string value in attr.UserAttrValueIterator)
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            values.Add(value);
                        }
                    }

                    string attrValue = null;
                    if (values.Count == 1)
                    {
                        attrValue = values[0];
                    }
                    else if (values.Count > 1)
                    {
                        attrValue = string.Join("; ", values);
                    }

                    if (attrValue != null)
                    {
                        attributes[attr.Name] = attrValue;
                    }
                }

                foreach (PhysicalArray array in arrayData.PhysArrayIterator)
                {
                    if (!string.IsNullOrEmpty(array.GUID))
                    {
                        ARRFile arrFile;
                        if (!_storedValues.TryGetValue(array.GUID, out arrFile))
                        {
                            // Each array gets its own copy, so a later merge into one array's
                            // entry does not leak into another array's entry.
                            arrFile = new ARRFile(filePath, 
                                new Dictionary<string, string>(attributes));
                            _storedValues[array.GUID] = arrFile;
                        }
                        else
                        {
                            // An ID that is already cached keeps its original FilePath; values
                            // from this file overwrite keys of the same name and add new ones.
                            foreach (var kv in attributes)
                            {
                                arrFile.Attributes[kv.Key] = kv.Value;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

    }
}
