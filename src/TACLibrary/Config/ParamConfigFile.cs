/*
 * Stores key/value settings in an XML file as P elements with k, v and an optional c (category)
 * attribute. In memory they are kept as one uncategorized dictionary plus one dictionary per
 * category. Every public call takes a static in-process lock, then a machine-wide named mutex, and
 * reloads the file if its size or write time changed before it reads or writes. The mutex is
 * released when the returned handle is disposed. Each write saves the whole file and records its
 * new size and time, so the next call doesn't reparse a file this instance just wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace TACLibrary.Config
{
    internal class ParamConfigFile
    {
        /// <summary>
        /// The name is fixed, so every ParamConfigFile in every process waits on the same system
        /// mutex, whatever file it uses.
        /// </summary>
        const string MUTEX_NAME = "TAC_PARAM_CONFIG_FILE_MUTEX";
        /// <summary>
        /// 20 waits of 100 ms each allow about 2 seconds before giving up.
        /// </summary>
        const int RETRY_COUNT = 20;
        private readonly string _filePath;

        private Dictionary<String, String> _dict;
        private Dictionary<String, Dictionary<String, String>> _categorizedDict;

        /// <summary>
        /// Size and UTC write time from the last read or save. A size of -1 forces the next Load to
        /// parse the file.
        /// </summary>
        private DateTime _lastTime = DateTime.MinValue;
        private Int64 _lastSize = -1;

        /// <summary>
        /// Static, so it serializes all instances in the process, not just this one.
        /// </summary>
        private static object _syncObj = new object();

        public ParamConfigFile(string filePath)
        {
            this._filePath = filePath;
            // Loads at once so the dictionaries are non-null before any call. The mutex handle is
            // released immediately.
            this.GetAccessAndLoadDictionary().Dispose();
        }

        private Mutex CreateMutex()
        {
            // A new Mutex object is opened on the same named system mutex for each access and
            // disposed by MutexAccess.
            return new Mutex(false, MUTEX_NAME);
        }

        public bool GetValue(string key, out string value, string category = null)
        {
            lock (_syncObj)
            {
                using (GetAccessAndLoadDictionary())
                {
                    // For an unknown category, GetDictionary adds an empty dictionary in memory.
                    // Save writes no elements for it.
                    return this.GetDictionary(category).TryGetValue(key, out value);
                }
            }
        }

        public KeyValuePair<string, string>[] GetCategoryValues(string category)
        {
            lock (_syncObj)
            {
                using (GetAccessAndLoadDictionary())
                {
                    Dictionary<string, string> dict;
                    // Returns a copy, so callers can't change the stored settings through it.
                    if (this._categorizedDict.TryGetValue(category, out dict))
                    {
                        return dict.ToArray();
                    }

                    return new KeyValuePair<string, string>[0];
                }
            }
        }

        private IDisposable GetAccessAndLoadDictionary()
        {
            // Wait for mutex ownership first.
            var mut = this.CreateMutex();
            bool gotMutex = false;
            for (int i = 0; i < RETRY_COUNT; i++)
            {
                try
                {
                    // AbandonedMutexException means the wait still acquired the mutex. Any other
                    // exception counts as one failed attempt.
                    gotMutex = mut.WaitOne(100);
                    if (gotMutex)
                        break;
                }
                catch (AbandonedMutexException)
                {
                    // The wait got the mutex that another owner left without releasing it.
                    gotMutex = true;
                    break;
                }
                catch { }
            }

            // After all retries fail, the call goes on without the mutex. owned stays false, so
            // Dispose won't try to release it.
            if (!gotMutex)
            {
                // Index file access timeout. This could cause problem when multiple applications try
                // to open same file simultaneously... just leave a log for now.
                Logger.Log("GetAccessAndLoadDictionary reached max retry count.");
            }

            // Loading while holding the mutex keeps another process from writing the file in the
            // middle of the read.
            this.Load();
            return new MutexAccess(mut, gotMutex);
        }

        /// <summary>
        /// Releases the mutex (when it was got) at the end of the access.
        /// </summary>
        private sealed class MutexAccess : IDisposable
        {
            private readonly Mutex _mutex;
            private readonly bool _owned;

            public MutexAccess(Mutex mutex, bool owned)
            {
                this._mutex = mutex;
                this._owned = owned;
            }

            /// <summary>
            /// ReleaseMutex must run on the thread that acquired the mutex. The using blocks around
            /// each access keep acquire and release on the same thread.
            /// </summary>
            public void Dispose()
            {
                if (this._owned)
                    this._mutex.ReleaseMutex();
                this._mutex.Dispose();
            }
        }

        public void SetValue(string key, string value, string category = null)
        {
            lock (_syncObj)
            {
                using (this.GetAccessAndLoadDictionary())
                {
                    var dict = this.GetDictionary(category);
                    // A null value removes the key. If the key is absent, nothing changes and
                    // nothing is saved.
                    if (value == null)
                    {
                        // Removing the key from dictionary.
                        if (dict.ContainsKey(key))
                        {
                            dict.Remove(key);
                            this.Save();
                        }
                    }
                    else
                    {
                        string oldvalue;
                        // Saves only when the key is new or its value differs. For example, a
                        // stored "a" set to "a" causes no write.
                        if (!(dict.TryGetValue(key, out oldvalue) && oldvalue == value))
                        {
                            dict[key] = value;
                            this.Save();
                        }
                    }
                }
            }
        }

        public void RemoveSetting(string key, string category = null)
        {
            lock (_syncObj)
            {
                using (this.GetAccessAndLoadDictionary())
                {
                    // Saves even when the key wasn't present.
                    this.GetDictionary(category).Remove(key);
                    this.Save();
                }
            }
        }

        /// <summary>
        /// Save the config file.
        /// </summary>
        private void Save()
        {
            try
            {
                using (var writer = new XmlTextWriter(_filePath, null))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("ParameterConfig");

                    // Uncategorized entries are written without a c attribute, so Load puts them
                    // back into _dict.
                    foreach (var pair in _dict)
                    {
                        writer.WriteStartElement("P");
                        writer.WriteAttributeString("k", pair.Key);
                        writer.WriteAttributeString("v", pair.Value);
                        writer.WriteEndElement();
                    }

                    foreach (var cpair in this._categorizedDict)
                    {
                        var category = cpair.Key;
                        foreach (var pair in cpair.Value)
                        {
                            writer.WriteStartElement("P");
                            writer.WriteAttributeString("c", category);
                            writer.WriteAttributeString("k", pair.Key);
                            writer.WriteAttributeString("v", pair.Value);
                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // Records this write so the next Load sees an unchanged file and skips parsing.
                var fi = new FileInfo(this._filePath);
                this._lastSize = fi.Length;
                this._lastTime = fi.LastWriteTimeUtc;
            }
            catch (Exception ex)
            {
                // On failure the new value remains in memory but not on disk, until a later Load
                // finds the file changed.
                Logger.Log("Unable to save configuration file: " + ex.Message);
                Logger.LogException(ex);
            }
        }

        private Dictionary<String, String> GetDictionary(string category)
        {
            // A null or empty category means uncategorized. This matches Load, which treats an
            // empty c attribute the same way.
            if (String.IsNullOrEmpty(category))
                return this._dict;

            Dictionary<String, String> dict;
            if (!this._categorizedDict.TryGetValue(category, out dict))
            {
                dict = new Dictionary<string, string>();
                this._categorizedDict[category] = dict;
            }

            return dict;
        }

        private void Load()
        {
            var previousDict = this._dict;
            var previousCategorizedDict = this._categorizedDict;
            try
            {
                // A missing file gives empty settings. The -1 size ensures a file created later
                // gets parsed.
                if (!File.Exists(this._filePath))
                {
                    _dict = new Dictionary<string, string>();
                    this._categorizedDict = new Dictionary<string, Dictionary<string, string>>();
                    this._lastSize = -1;
                    this._lastTime = DateTime.MinValue;
                    return;
                }
                var fi = new FileInfo(this._filePath);
                // Parses only on first load or when the size or UTC write time differs from the
                // last known values. For example, a size of 512 before and 530 now triggers a
                // reparse.
                if (this._lastSize == -1 || fi.Length != this._lastSize || fi.LastWriteTimeUtc != this._lastTime)
                {
                    _dict = new Dictionary<string, string>();
                    this._categorizedDict = new Dictionary<string, Dictionary<string, string>>();

                    using (Stream stream = File.OpenRead(this._filePath))
                    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        XPathDocument doc = new XPathDocument(reader);
                        XPathNavigator nav = doc.CreateNavigator();
                        // Without a ParameterConfig root, paramEle is null and the next line
                        // throws, which the catch below handles.
                        var paramEle = nav.SelectSingleNode("ParameterConfig");
                        foreach (XPathNavigator node in paramEle.Select("P"))
                        {
                            string key = node.GetAttribute("k", string.Empty);
                            // P elements without k are ignored. For a repeated key, the last
                            // element wins.
                            if (!string.IsNullOrEmpty(key))
                            {
                                string value = node.GetAttribute("v", string.Empty);
                                string category = node.GetAttribute("c", string.Empty);

                                var dict = string.IsNullOrEmpty(category) ? this._dict : this.GetDictionary(category);

                                dict[key] = value;
                            }
                        }
                    }

                    this._lastSize = fi.Length;
                    this._lastTime = fi.LastWriteTimeUtc;
                }
            }
            catch
            {
                // Keep the settings read before: a file that cannot be read now is not an empty one.
                this._dict = previousDict ?? new Dictionary<string, string>();
                this._categorizedDict = previousCategorizedDict ?? new Dictionary<string, Dictionary<string, string>>();

                this._lastSize = -1;
                this._lastTime = DateTime.MinValue;
            }
        }
    }
}
