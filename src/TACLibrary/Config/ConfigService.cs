/*
 * Gives access to persisted settings and working folders through one lazily created instance. The
 * constructor picks a root folder: TACX under the user's personal documents, or an existing
 * RootPathOverride directory named in that folder's config. Load derives every subfolder from the
 * root and opens tac_config.xml through ParamConfigFile, which handles every get and set. The
 * recent analysis results are kept in a tab-separated info file, read into a FixedSizeQueue of 20
 * and rewritten in last-opened order. It also locates array and annotation configuration files and
 * builds WebClients that use the configured proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace TACLibrary.Config
{
    /// <summary>
    /// Singleton class for getting/setting TAC configuration values which are persisted in disk.
    /// </summary>
    public class ConfigService
    {
        /// <summary>
        /// Guards only the creation of the instance. Locking for reads and writes of settings is
        /// done inside ParamConfigFile.
        /// </summary>
        private static readonly object _lock = new object();
        private static ConfigService _instance;
        /// <summary>
        /// Replaced on each Load, so after the constructor's second Load every get and set goes to
        /// the override root's config file.
        /// </summary>
        private ParamConfigFile _configFile;

        private string _rootPath;
        private string _defaultAnalysisResultDir;
        private string _defaultProbeListsDir;

        public string RecentAnalysisResultsInfoFilePath { get; private set; }
        public string PathwayPath { get; private set; }
        public string LogFilePath { get; private set; }
        public string TempDirectory { get; private set; }

        private const Int32 MAX_RECENT_PROBELISTS = 20;
        /// <summary>
        /// Upper limit on the number of entries in the recent analysis results info file.
        /// </summary>
        private const Int32 MAX_RECENT_ANALYSISRESULTS = 20;

        public static ConfigService Instance
        {
            get
            {
                // Double-checked creation. The outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building an
                // instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new ConfigService();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Order matters here: the override is read from the default root's config file, so it must
        /// be stored there. A blank override, or one naming a folder that doesn't exist, leaves the
        /// default root in place.
        /// </summary>
        private ConfigService()
        {
            // Load the :\Users\xxx\Documents\TACX directory as root path.
            this.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"TACX"));

            // If there is any override set for root path, then use it if it can be found.
            string rootPathOverride = this.GetConfigValue(ConfigKeys.Key_RootPathOverride, null, null);
            if (!String.IsNullOrWhiteSpace(rootPathOverride) && Directory.Exists(rootPathOverride))
            {
                this.Load(rootPathOverride);
            }
        }

        /// <summary>
        /// _rootPath must be set first, because every GetDirectory call combines with it. Each
        /// folder is passed to Utils.CreateDirectoryIfNotExist as its path is computed.
        /// </summary>
        private void Load(string rootPath)
        {
            this._rootPath = rootPath;
            Utils.CreateDirectoryIfNotExist(this._rootPath);
            this._configFile = new ParamConfigFile(Path.Combine(this.GetDirectory("Config"), "tac_config.xml"));
            this.PathwayPath = this.GetDirectory("Pathways");
            this.LogFilePath = Path.Combine(this.GetDirectory("Log"), "TACException.log");
            this.TempDirectory = this.GetDirectory("Temp");

            // To keep backword-compatibility, target directory for AnalysisResults and ProbeLists must be different from that for
            // user's AnalysisResultDir and ProbeListDir setting.
            this._defaultAnalysisResultDir = this.GetDirectory("AnalysisResults");
            this._defaultProbeListsDir = this.GetDirectory("ProbeLists");

            // The info file sits in the default AnalysisResults folder, not the user's
            // AnalysisResultDir. This keeps one recent list when that setting changes.
            this.RecentAnalysisResultsInfoFilePath = Path.Combine(this._defaultAnalysisResultDir, "Recent Analysis Results.info");
        }

        public string LibraryPath
        {
            // Returns null when no LibraryPath is stored under the Library category.
            get { return this.GetConfigValue(ConfigKeys.Key_LibraryPath, ConfigKeys.Category_Library, null); }
            // Assigning null removes the stored key, because ParamConfigFile.SetValue treats a
            // null value as a removal.
            set { this.SetConfigValue(ConfigKeys.Key_LibraryPath, value, ConfigKeys.Category_Library); }
        }

        /// <summary>
        /// Gets the full path of given file under Library dir and help file(*.chm) directory.
        /// If the file is not found in specified paths, then the file will be searched under current process's directory.
        /// </summary>
        /// <param name="fileName">File name whose path will be searched.</param>
        /// <returns>Found file path. If not found and throwOnNotFound is false then "" is returned.</returns>
        public string GetLibraryFilePath(string fileName, bool throwOnNotFound = true)
        {
            // Utils does the search using the LibraryPath as currently stored.
            return Utils.GetLibraryFilePath(fileName, this.LibraryPath, throwOnNotFound);
        }

        public string ProbeListsDirectory
        {
            get
            {
                string dir;
                // An absent key and a blank value both fall back. For example, a stored "  " gives
                // the default ProbeLists folder.
                if (!this.TryGetConfigValue(ConfigKeys.Key_ProbeListsDir, out dir, null) || String.IsNullOrWhiteSpace(dir))
                {
                    dir = this._defaultProbeListsDir;
                }

                // Runs on every read. Unlike AnalysisResultsDirectory, an exception from here
                // reaches the caller.
                Utils.CreateDirectoryIfNotExist(dir);

                return dir;
            }

            set
            {
                // Stored without a category. Assigning null clears the setting, so the getter
                // returns to the default folder.
                this.SetConfigValue(ConfigKeys.Key_ProbeListsDir, value, null);
            }
        }

        public string AnalysisResultsDirectory
        {
            get
            {
                string dir;
                if (!this.TryGetConfigValue(ConfigKeys.Key_AnalysisResultDir, out dir, null) || String.IsNullOrWhiteSpace(dir))
                {
                    dir = this._defaultAnalysisResultDir;
                }

                // If the configured folder can't be prepared, for example on a drive that isn't
                // available, the default folder is used instead. A second failure is swallowed, so
                // the returned path may not exist.
                try
                {
                    Utils.CreateDirectoryIfNotExist(dir);
                }
                catch
                {
                    dir = this._defaultAnalysisResultDir;

                    try
                    {
                        Utils.CreateDirectoryIfNotExist(dir);
                    }
                    catch { }
                }
                return dir;
            }

            set
            {
                this.SetConfigValue(ConfigKeys.Key_AnalysisResultDir, value, null);
            }
        }

        /// <summary>
        /// Combines the suffix with the current root and ensures the folder before returning it.
        /// </summary>
        private string GetDirectory(string suffix)
        {
            string dir = Path.Combine(this._rootPath, suffix);

            Utils.CreateDirectoryIfNotExist(dir);

            return dir;
        }

        /// <summary>
        /// Returns the config value for given key.
        /// If not found, then returns defaultValue.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetConfigValue(string key, string category = null, string defaultValue = null)
        {
            string ret;
            // A stored empty string is returned as is. defaultValue is used only when the key is
            // absent.
            if (this._configFile.GetValue(key, out ret, category))
            {
                return ret;
            }

            return defaultValue;
        }

        /// <summary>
        /// Tries to return the config value for given key. Returns true if found, otherwise false.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool TryGetConfigValue(string key, out string value, string category = null)
        {
            return this._configFile.GetValue(key, out value, category);
        }

        /// <summary>
        /// Tries to return the bool config value for given key. Returns true if found, otherwise false.
        /// If key is not found, then value is set to false.
        /// </summary>
        public bool TryGetConfigValueBool(string key, out bool value, string category = null)
        {
            bool b;
            string strValue;
            // Boolean.TryParse accepts "True" or "false" in any case. Any other stored text gives
            // false with a false return, the same as an absent key.
            if (this._configFile.GetValue(key, out strValue, category)
                && Boolean.TryParse(strValue, out b))
            {
                value = b;
                return true;
            }
            
            value = false;
            return false;
        }

        public bool GetConfigValueBool(string key, string category = null, bool defaultValue = false)
        {
            bool b;
            string strValue;
            // An absent or unparseable value gives defaultValue, not false.
            if (this._configFile.GetValue(key, out strValue, category)
                && Boolean.TryParse(strValue, out b))
            {
                return b;
            }

            return defaultValue;
        }
        
        public void SetConfigValue(string key, string value, string category = null)
        {
            // A null value removes the key rather than storing an empty value.
            this._configFile.SetValue(key, value, category);
        }

        public void SetConfigValue(string key, Boolean value, string category = null)
        {
            // Writes "True" or "False", which the bool readers above parse back.
            this._configFile.SetValue(key, value.ToString(Utils.EnglishCulture), category);
        }

        public KeyValuePair<string, string>[] GetCategoryValues(string category)
        {
            // Returns a snapshot array, or an empty array for a category that was never stored.
            return this._configFile.GetCategoryValues(category);
        }
        /// <summary>
        /// Gets the path of a new temporary file in temp files directory
        /// </summary>
        /// <returns></returns>
        public String GetNewTempFilePath()
        {
            String tempfiledir = this.TempDirectory;
            // A GUID name gives each call a distinct path. Only the folder is created, not the
            // file.
            String filename = Guid.NewGuid().ToString() + ".temp";
            if (!Directory.Exists(tempfiledir))
                Directory.CreateDirectory(tempfiledir);
            return Path.Combine(tempfiledir, filename);
        }

        /// <summary>
        /// Gets the path of a new temporary directory in temp dir.
        /// </summary>
        /// <returns></returns>
        public String GetNewTempDir()
        {            
            // Returns the path only. The directory is not created here.
            return Path.Combine(this.TempDirectory, Guid.NewGuid().ToString());
        }

        public TACArrayConfig GetArrayConfig(string arrayType, bool throwError)
        {
            // For example, array type "X" maps to X.tac_array_config directly inside LibraryPath.
            var arrayConfigPath = Path.Combine(this.LibraryPath, arrayType + ".tac_array_config");

            if (File.Exists(arrayConfigPath))
            {
                try
                {
                    return new TACArrayConfig(arrayConfigPath);
                }
                catch
                {
                    // With throwError the construction error is rethrown as is. Otherwise control
                    // falls through and null is returned.
                    if (throwError)
                        throw;
                }
            }

            // Reached when the file is missing, or when loading failed with throwError false.
            if (throwError)
                throw new Exception(string.Format("The array type \"{0}\" is not installed.", arrayType));

            return null;
        }

        public List<TACArrayConfig> GetInstalledArrayConfigs()
        {
            try
            {
                var arrayConfigs = new List<TACArrayConfig>();
                // Searches only the top level of the library folder.
                var configFiles = Directory.GetFiles(this.LibraryPath, "*.tac_array_config");
                
                foreach (var configFile in configFiles)
                {
                    // An unreadable config is skipped, so one bad file doesn't hide the others.
                    try
                    {
                        var cfg = new TACArrayConfig(configFile);
                        if (cfg != null)
                            arrayConfigs.Add(cfg);
                    }
                    catch {}
                }

                arrayConfigs = arrayConfigs.OrderBy(c => c.ArrayType).ToList();

                return arrayConfigs;
            }
            catch
            {
                // Any failure to list the folder, such as an unset or missing LibraryPath, gives
                // an empty list.
                return new List<TACArrayConfig>(0);
            }
        }

        /// <summary>
        /// Returns recent analysis result files installed in this machine.
        /// </summary>
        /// <returns></returns>
        public List<RecentAnalysisResultFile> GetListOfRecentAnalysisResults()
        {
            // Entries come back in file order, which is ascending LastOpened.
            return this.GetRecentAnalysisResults().ToList();
        }

        public void AddToRecentAnalysisResults(String analysisResultFilePath, DateTime created, string arrayType, string analysisType, string factorNames)
        {

            try
            {
                // This exception is caught by the catch below, like any I/O error, so a blank path
                // is silently ignored.
                if (String.IsNullOrWhiteSpace(analysisResultFilePath))
                {
                    throw new ArgumentException("analysisResultFilePath cannot be null or empty string or white spaces.", analysisResultFilePath);
                }

                // Initialize fixed sized queues to hold Recent analysis results and the temporary stack
                FixedSizeQueue<RecentAnalysisResultFile> recentAnalysisResults = this.GetRecentAnalysisResults();
                RecentAnalysisResultFile latestAnalysisResult = new RecentAnalysisResultFile(analysisResultFilePath, created, DateTime.Now, arrayType, analysisType, factorNames);
                // Paths are compared ignoring case. If the queue already holds 20 entries,
                // FixedSizeQueue drops the front one after the enqueue. That is the oldest,
                // because the file is read in ascending LastOpened order: 20 entries plus 1 gives
                // 21, and one is removed to leave 20.
                if (!recentAnalysisResults.Any(r => r.FilePath.Equals(latestAnalysisResult.FilePath, StringComparison.OrdinalIgnoreCase)))
                    recentAnalysisResults.Enqueue(latestAnalysisResult);
                else
                {
                    // Recreate the recentAnalysisResults sans the analysisResultFilePath
                    var temporaryStack = new Stack<RecentAnalysisResultFile>(MAX_RECENT_ANALYSISRESULTS);
                    while (recentAnalysisResults.Count > 0)
                    {
                        var recentAnalysisResult = recentAnalysisResults.Dequeue();
                        if (!recentAnalysisResult.FilePath.Equals(analysisResultFilePath, StringComparison.OrdinalIgnoreCase))
                            temporaryStack.Push(recentAnalysisResult);
                    }

                    // Passing through the stack reverses the queue order. The writer sorts by
                    // LastOpened, so the file order doesn't depend on it.
                    while (temporaryStack.Count > 0)
                        recentAnalysisResults.Enqueue(temporaryStack.Pop());

                    recentAnalysisResults.Enqueue(latestAnalysisResult);
                }

                this.WriteRecentAnalysisResultsInfoFile(recentAnalysisResults);
            }
            catch { }
        }

        public void RemoveFromRecentAnalysisResults(String analysisResultFilePath)
        {

            try
            {
                if (String.IsNullOrWhiteSpace(analysisResultFilePath))
                {
                    throw new ArgumentException("analysisResultFilePath cannot be null or empty string or white spaces.", analysisResultFilePath);
                }

                // Lowercasing doesn't change which entry matches, because the comparison below
                // ignores case.
                analysisResultFilePath = analysisResultFilePath.ToLower();

                // Initialize fixed sized queues to hold recent analysis results and the temporary stack
                FixedSizeQueue<RecentAnalysisResultFile> recentAnalysisResults = this.GetRecentAnalysisResults();

                // Recreate the recentAnalysisResults sans the analysisResultFilePath
                var temporaryStack = new Stack<RecentAnalysisResultFile>(MAX_RECENT_ANALYSISRESULTS);
                while (recentAnalysisResults.Count > 0)
                {
                    var recentAnalysisResult = recentAnalysisResults.Dequeue();
                    if (!recentAnalysisResult.FilePath.Equals(analysisResultFilePath, StringComparison.OrdinalIgnoreCase))
                        temporaryStack.Push(recentAnalysisResult);
                }

                while (temporaryStack.Count > 0)
                    recentAnalysisResults.Enqueue(temporaryStack.Pop());

                // A path that isn't listed leaves the content unchanged, but the file is still
                // rewritten.
                this.WriteRecentAnalysisResultsInfoFile(recentAnalysisResults);
            }
            catch { }
        }

        private void WriteRecentAnalysisResultsInfoFile(IEnumerable<RecentAnalysisResultFile> recentAnalysisResults)
        {
            StreamWriter recentFilesInfoWriter = null;

            try
            {
                // Overwrites the whole file. Each line has six tab-separated fields: path, last
                // opened, created, array type, analysis type and factor names. Dates are written
                // in English culture so GetRecentAnalysisResults can parse them back.
                recentFilesInfoWriter = new StreamWriter(this.RecentAnalysisResultsInfoFilePath, false);

                foreach (var recentfile in recentAnalysisResults.OrderBy(result => result.LastOpened))
                    recentFilesInfoWriter.WriteLine(String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", recentfile.FilePath, recentfile.LastOpened.ToString(Utils.EnglishCulture), recentfile.Created.ToString(Utils.EnglishCulture), recentfile.ArrayType, recentfile.AnalysisType, recentfile.FactorNames));
            }
            catch { }
            finally
            {
                // Write errors are swallowed above. The finally block still closes the writer so
                // the file isn't left open.
                if (recentFilesInfoWriter != null)
                    recentFilesInfoWriter.Close();

            }
        }

        private FixedSizeQueue<RecentAnalysisResultFile> GetRecentAnalysisResults()
        {
            //Define a Fixed sized queue to hold the top MAX_RECENT_ANALYSISRESULTS lines from the info file
            var recentAnalysisResults = new FixedSizeQueue<RecentAnalysisResultFile>(MAX_RECENT_ANALYSISRESULTS);

            if (File.Exists(this.RecentAnalysisResultsInfoFilePath))
            {
                try
                {
                    using (var recentFilesReader = new StreamReader(this.RecentAnalysisResultsInfoFilePath))
                    {
                        while (!recentFilesReader.EndOfStream)
                        {
                            try
                            {
                                var strLine = recentFilesReader.ReadLine();
                                // Blank lines are skipped. Lines with fewer than six fields are
                                // skipped further down, and any extra fields are ignored.
                                if (String.IsNullOrEmpty(strLine))
                                    continue;

                                //Split the Line to extract the contents of each column
                                var strFileInfo = strLine.Split(new[] { '\t' });

                                if (strFileInfo.Length < 6)
                                    continue;

                                var strFilePath = strFileInfo[0];
                                // A date that doesn't parse throws, and the inner catch skips just
                                // this line.
                                var dtLastOpened = DateTime.Parse(strFileInfo[1], Utils.EnglishCulture);
                                var dtCreated = DateTime.Parse(strFileInfo[2], Utils.EnglishCulture);
                                var arrayType = strFileInfo[3];
                                var analysisType = strFileInfo[4];
                                var factorNames = strFileInfo[5];

                                // Prevent duplicates in the list by comparing the filepath with the rest contained in the queue.
                                if (!string.IsNullOrWhiteSpace(strFilePath))
                                {
                                    // The constructor takes created before lastOpened, the reverse
                                    // of the column order in the file.
                                    var entry = new RecentAnalysisResultFile(strFilePath, dtCreated, dtLastOpened, arrayType, analysisType, factorNames);
                                    // The first occurrence of a path wins. The check sees only
                                    // entries still in the queue.
                                    if (!recentAnalysisResults.Any(r => r.FilePath.Equals(entry.FilePath, StringComparison.OrdinalIgnoreCase)))
                                        recentAnalysisResults.Enqueue(entry);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            return recentAnalysisResults;
        }

        /// <summary>
        /// Each annotation configuration file is looked up through Utils.GetAssemblyFilePath with
        /// throwError set.
        /// </summary>
        public string TranscriptAnnotationConfigFilePath { get { return Utils.GetAssemblyFilePath("transcript.tac_annotation_configuration", throwError: true); } }
        public string ProbesetAnnotationConfigFilePath { get { return Utils.GetAssemblyFilePath("probeset.tac_annotation_configuration", throwError: true); } }
        public string AnnotConfigFilePath { get { return Utils.GetAssemblyFilePath("annot.tac_annotation_configuration", throwError: true); } }
        public string AnnotationsConfigFilePath { get { return Utils.GetAssemblyFilePath("annotations.tac_annotation_configuration", throwError: true); } }

        public AnnotationFileType GetAnnotationFileType(string annotationFilePath)
        {
            // Suffixes are tested in this order, ignoring case. For example, "x.transcript.csv"
            // gives Transcript. The annotations pattern is matched last, against the file name
            // only.
            if (annotationFilePath.EndsWith(".transcript.csv", StringComparison.OrdinalIgnoreCase))
                return AnnotationFileType.Transcript;
            if (annotationFilePath.EndsWith(".probeset.csv", StringComparison.OrdinalIgnoreCase))
                return AnnotationFileType.Probeset;
            if (annotationFilePath.EndsWith(".annot.csv", StringComparison.OrdinalIgnoreCase))
                return AnnotationFileType.Annot;
            if (Utils.PassSearchPattern(Path.GetFileName(annotationFilePath), "*.annotations.*.csv"))
                return AnnotationFileType.miRNA;
            return AnnotationFileType.Unknown;
        }

        public string GetAnnotationConfigFilePath(AnnotationFileType annotationType)
        {
            switch (annotationType)
            {
                case AnnotationFileType.Transcript:
                    return this.TranscriptAnnotationConfigFilePath;
                case AnnotationFileType.Probeset:
                    return this.ProbesetAnnotationConfigFilePath;
                case AnnotationFileType.miRNA:
                    return this.AnnotationsConfigFilePath;
                case AnnotationFileType.Annot:
                    return this.AnnotConfigFilePath;
                // Unknown types use the annot configuration, the same as Annot.
                default:
                    // Try the old annot config for everything else.
                    return this.AnnotConfigFilePath;
            }
        }

        public string ProbesetFilterConfigFilePath
        {
            get
            {
                // The path is built next to the executing assembly. Whether the file exists is not
                // checked.
                var executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
                var dirName = Path.GetDirectoryName(executingAssemblyPath);
                return Path.Combine(dirName, "probesetfilter.config");
            }
        }

        public WebClient GetWebClient(int? timeout = null)
        {
            WebClient wc;
            // Only a caller that passes a timeout gets a CustomWebClient.
            if (timeout.HasValue)
                wc = new CustomWebClient(timeout.Value);
            else
                wc = new WebClient();
            var proxyAddr = string.Empty;
            // A proxy is used only when ProxyEnable parses as true. For example, address "host"
            // and port "8080" give "host:8080". An empty port leaves the address alone, and an
            // empty address means no proxy.
            if (this.GetConfigValueBool(ConfigKeys.Key_ProxyEnable, ConfigKeys.Category_Proxy))
            {
                proxyAddr = this.GetConfigValue(ConfigKeys.Key_ProxyAddress, ConfigKeys.Category_Proxy);
                var proxyPort = this.GetConfigValue(ConfigKeys.Key_ProxyPort, ConfigKeys.Category_Proxy);
                if (!string.IsNullOrEmpty(proxyAddr) && !string.IsNullOrEmpty(proxyPort))
                    proxyAddr += ":" + proxyPort;
            }

            if (!string.IsNullOrEmpty(proxyAddr))
            {
                // bypassOnLocal is false, so local addresses also go through the proxy.
                wc.Proxy = new WebProxy(proxyAddr, false);
                var proxyUser = this.GetConfigValue(ConfigKeys.Key_ProxyUser, ConfigKeys.Category_Proxy);
                var proxyPassword = this.GetConfigValue(ConfigKeys.Key_ProxyPassword, ConfigKeys.Category_Proxy);

                // Credentials are set only when both user and password are present. The stored
                // password is decrypted first.
                if (!string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(proxyPassword))
                    wc.Proxy.Credentials = new NetworkCredential(proxyUser, Utils.Decrypt(proxyPassword));
            }

            return wc;
        }
    }

    /// <summary>
    /// Recent analysis result file class
    /// </summary>
    public class RecentAnalysisResultFile
    {
        public readonly string FilePath;
        public readonly string ArrayType;
        public readonly DateTime LastOpened;
        public readonly DateTime Created;
        public readonly string AnalysisType;
        public readonly string FactorNames;

        public RecentAnalysisResultFile(string filePath, DateTime created, DateTime lastOpened, string arrayType, string analysisType, string factorNames)
        {
            this.FilePath = filePath;
            this.Created = created;
            this.LastOpened = lastOpened;
            this.ArrayType = arrayType;
            this.AnalysisType = analysisType;
            this.FactorNames = factorNames;
        }
    }
}
