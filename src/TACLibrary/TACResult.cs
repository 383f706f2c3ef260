/*
 * Creates, opens and saves a .tac analysis result, which is an Open Packaging Conventions package
 * whose parts are all reached through one PackageManager. Create writes a new package, fills the
 * metadata from an attribute table, a config version and the header of an annotation file, then
 * writes Info.xml, algorithm_setting.xml and array_config.xml. The public constructor opens an
 * existing file, and Load reads Info.xml, checks its version, then loads the config, algorithm and
 * viewer settings. The contrast matrix and the sample reader are read lazily from their parts on
 * first access. Dispose releases the shared package manager, and Load also calls it when it fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.GeneList;
using TACLibrary.SampleData;
using TACLibrary.Table;

namespace TACLibrary
{
    public class TACResult : IDisposable
    {
        /// <summary>
        /// Written into Info.xml by WriteInfo; CheckVersion compares only its Major component
        /// against a file's version.
        /// </summary>
        public static Version CURRENT_FILE_VERSION = new Version(2, 0);

        /// <summary>
        /// Every part read, write, lookup and delete in this class goes through this object; it is
        /// created in the constructor and set to null by Dispose.
        /// </summary>
        private PackageManager _packageManager;

        public string FilePath { get; private set; }

        public ViewerSetting Settings { get; private set; }

        public TableManager TableManager { get; private set; }

        public TACGeneListManager GeneListManager { get; private set; }

        public TACArrayConfigVersion ConfigVersion { get; private set; }

        public AnalysisType AnalysisType { get; private set; }

        public string ResultName { get; private set; }

        public string ArrayType { get; private set; }

        public DateTime DateCreated { get; private set; }

        public string AssemblyVersion { get; private set; }

        public string FileVersion { get; private set; }

        public string OSVersion { get; private set; }

        public string OSLanguage { get; private set; }

        public string TranscriptAnnotationFileName { get; private set; }

        public string ProbesetAnnotationFileName { get; private set; }

        public string EventFileName { get; private set; }
        
        public string MapFileName { get; private set; }
        
        public string CytobandsFileName { get; private set; }

        public string GenomeVersion { get; private set; }

        public string GenomeSpecies { get; private set; }

        public string Organism { get; private set; }

        /// <summary>
        /// Distinct levels gathered from all factor columns, joined with "; "; Load keeps it as one
        /// string and never splits it.
        /// </summary>
        public string FactorNames { get; private set; }

        /// <summary>
        /// One "ATTR_"-prefixed key per factor column, e.g. columns Tissue and Dose give
        /// ATTR_Tissue and ATTR_Dose; stored joined by ";" and split on ";" when loaded.
        /// </summary>
        public string[] FactorColumnKeys { get; private set; }

        private ContrastMatrix _contrastMatrix;

        public ContrastMatrix ContrastMatrix
        {
            get
            {
                // Deserialized on first access only if the part exists; when it is absent the
                // property returns null, and the existence check runs again on every later call.
                if (_contrastMatrix == null)
                {
                    if (PartExists("contrast_matrix.xml"))
                    {
                        _contrastMatrix = ContrastMatrix.Deserialize(GetStreamByName("contrast_matrix.xml"));
                    }
                }
                return _contrastMatrix;
            }
        }

        /// <summary>
        /// True only when Load found no tac_setting.xml, so the viewer settings were freshly
        /// created.
        /// </summary>
        public bool FirstTimeOpen { get; private set; }

        public TACAlgorithmSetting AlgorithmSetting { get; private set; }

        private SampleDataReader _sampleReader;

        public bool HasPValue { get; private set; }

        /// <summary>
        /// FileMode.Create replaces any file already at filePath; the package is closed before the
        /// private constructor reopens it through PackageManager without loading.
        /// </summary>
        public static TACResult Create(string filePath, string resultName, AnalysisType analysisType, string arrayType, TACAttributeTable attributeTable,
            TACArrayConfigVersion configVersion, string libPath, TACAlgorithmSetting algorithmSetting, bool hasPValue)
        {
            // Create .tac package
            using (var package = Package.Open(filePath, FileMode.Create))
            {
                // Adds one empty part per supported extension, named "ext" followed by that
                // extension, with the content type GetContentType picks for that suffix.
                foreach (var ext in TACResultPartConstants.GetSupportedExtensions())
                {
                    string path = "ext" + ext;
                    package.CreatePart(PackUriHelper.CreatePartUri(new Uri(path, UriKind.Relative)), GetContentType(path), CompressionOption.NotCompressed);
                }
                package.Close();
            }

            // Create a TAC object
            TACResult tac = new TACResult(filePath, false);
            // Metadata is set on the instance before WriteInfo runs, because WriteInfo serializes
            // the properties as they stand at that moment.
            tac.ConfigVersion = configVersion;

            tac.AnalysisType = analysisType;
            tac.ResultName = resultName;
            tac.AlgorithmSetting = algorithmSetting;

            // Build a set of column names for each factor
            var factorSet = new HashSet<string>();
            var factorColumns = new List<string>();
            // Only Factor columns contribute; the HashSet drops a level that appears in several
            // factors, and its enumeration order is not defined, so the order inside FactorNames
            // is not fixed.
            foreach (var column in attributeTable.Columns)
            {
                if (column.ColumnType == TACAttributeColumnType.Factor)
                {
                    factorColumns.Add("ATTR_" + column.ColumnName);

                    foreach (string level in column.Levels)
                    {
                        factorSet.Add(level);
                    }
                }
            }

            tac.FactorNames = string.Join("; ", factorSet);
            tac.FactorColumnKeys = factorColumns.ToArray();

            tac.ArrayType = arrayType;
            // Local time; WriteInfo formats it with Utils.EnglishCulture so Load can parse it back
            // with the same culture.
            tac.DateCreated = DateTime.Now;

            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            // Falls back to "Unknown" when the assembly name carries no version.
            tac.AssemblyVersion = ver != null ? ver.ToString() : "Unknown";
            tac.FileVersion = CURRENT_FILE_VERSION.ToString();
            tac.OSVersion = Environment.OSVersion.ToString();
            tac.OSLanguage = CultureInfo.CurrentCulture.EnglishName;

            // Each annotation file name is looked up in the config version by key; WriteInfo
            // stores these names and not the files themselves.
            tac.TranscriptAnnotationFileName = configVersion.GetAnnotationFileName("TranscriptAnnotation");
            tac.ProbesetAnnotationFileName = configVersion.GetAnnotationFileName("ProbesetAnnotation");
            tac.EventFileName = configVersion.GetAnnotationFileName("EventFile");
            tac.MapFileName = configVersion.GetAnnotationFileName("MapFile");
            tac.CytobandsFileName = configVersion.GetAnnotationFileName("Cytobands");

            tac.HasPValue = hasPValue;

            // Genome fields are filled only when a transcript annotation name is set and that file
            // exists under libPath; otherwise GenomeVersion, GenomeSpecies and Organism stay null.
            if (!string.IsNullOrEmpty(tac.TranscriptAnnotationFileName))
            {
                string transcriptAnnotationFilePath = Path.Combine(libPath, tac.TranscriptAnnotationFileName);
                if (File.Exists(transcriptAnnotationFilePath))
                {
                    using (StreamReader reader = new StreamReader(transcriptAnnotationFilePath))
                    {
                        Dictionary<string, string> headers;
                        // Moves the reader past the file's header block and returns its key/value
                        // pairs, which are searched below without regard to case.
                        Utils.SkipHeaders(reader, out headers);

                        // FirstOrDefault on KeyValuePair yields a default pair with a null Key
                        // when nothing matches, which is why the Key is tested before use.
                        var pair = headers.FirstOrDefault(p => "genome-version".Equals(p.Key, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                        {
                            tac.GenomeVersion = pair.Value;
                        }

                        pair = headers.FirstOrDefault(p => "genome-species".Equals(p.Key, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                        {
                            tac.GenomeSpecies = pair.Value;
                        }
                        // The species from the header wins; only without it is the organism looked
                        // up from the genome version.
                        if (!string.IsNullOrEmpty(tac.GenomeSpecies))
                        {
                            tac.Organism = tac.GenomeSpecies;
                        }
                        else
                        {
                            tac.Organism = OrganismMappings.Instance.GetOrganismName(tac.GenomeVersion, false);
                        }
                    }
                }
            }

            // Info.xml is written first, then the algorithm settings and array config that Load
            // reads back by the same part names.
            tac.WriteInfo();

            // Algorithm Setting
            var stream = tac.GetNewDestinationStream("algorithm_setting.xml");
            algorithmSetting.Save(stream);

            // array_config.xml is the part Load reads unconditionally through
            // TACArrayConfigVersion.Load.
            tac.ConfigVersion.SaveToStream(tac.GetNewDestinationStream("array_config.xml"));

            return tac;
        }

        public TACResult(string filePath)
            : this(filePath, true)
        {
        }

        /// <summary>
        /// With load true the package is read through Load; with load false (used by Create) only
        /// an empty ViewerSetting is made.
        /// </summary>
        private TACResult(string filePath, bool load)
        {
            this.FilePath = filePath;
            try
            {
                _packageManager = new PackageManager(filePath);
                TableManager = new TableManager(this);
                GeneListManager = new TACGeneListManager(this);

                if (load)
                {
                    Load();
                }
                else
                {
                    Settings = new ViewerSetting();
                }
            }
            catch (IOException ex)
            {
                // Load wraps everything except TACOldFileException in a plain Exception, so an
                // IOException seen here comes from earlier steps such as opening the package; for
                // an existing file that is loaded it is reported as TACAlreadyOpenedException,
                // otherwise rethrown unchanged.
                if (load && File.Exists(filePath))
                {
                    throw new TACAlreadyOpenedException(filePath, ex);
                }
                throw;
            }
        }

        public List<string> FindParts(string extension)
        {
            return _packageManager.FindParts(extension);
        }

        public void Dispose()
        {
            // Setting the field to null makes a second Dispose call do nothing.
            if (_packageManager != null)
            {
                _packageManager.Dispose();
                _packageManager = null;
            }
        }

        private void WriteInfo()
        {
            // Passing a null encoding makes XmlTextWriter write UTF-8; all metadata goes as
            // attributes of a single AnalysisResult root element whose names Load reads back.
            using (Stream infoStream = GetNewDestinationStream("Info.xml"))
            {
                using (var writer = new XmlTextWriter(infoStream, null))
                {
                    writer.Formatting = Formatting.Indented;

                    writer.WriteStartDocument();

                    writer.WriteStartElement("AnalysisResult");

                    writer.WriteAttributeString("ResultName", ResultName);
                    writer.WriteAttributeString("FactorNames", FactorNames);
                    // Joined with ";" to match the Split(';') in Load.
                    writer.WriteAttributeString("FactorColumnKeys", String.Join(";", FactorColumnKeys));

                    writer.WriteAttributeString("AnalysisType", AnalysisType.ToString());
                    writer.WriteAttributeString("ArrayType", ArrayType);

                    writer.WriteAttributeString("DateCreated", DateCreated.ToString(Utils.EnglishCulture));
                    writer.WriteAttributeString("AssemblyVersion", AssemblyVersion);
                    // Uses the constant rather than the FileVersion property, so a file is always
                    // stamped with the current format version.
                    writer.WriteAttributeString("FileVersion", CURRENT_FILE_VERSION.ToString());
                    writer.WriteAttributeString("OSVersion", OSVersion);
                    writer.WriteAttributeString("OSLanguage", OSLanguage);
                    writer.WriteAttributeString("TranscriptAnnotationFileName", TranscriptAnnotationFileName);
                    writer.WriteAttributeString("ProbesetAnnotationFileName", ProbesetAnnotationFileName);
                    writer.WriteAttributeString("MapFileName", MapFileName);
                    writer.WriteAttributeString("EventFileName", EventFileName);
                    writer.WriteAttributeString("CytobandsFileName", CytobandsFileName);
                    writer.WriteAttributeString("GenomeVersion", GenomeVersion);
                    writer.WriteAttributeString("GenomeSpecies", GenomeSpecies);
                    writer.WriteAttributeString("Organism", Organism);

                    // Added in version 1.3.5
                    writer.WriteAttributeString("HasPValue", this.HasPValue.ToString());

                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                }
            }
        }

        public void Flush()
        {
            _packageManager.Flush();
        }

        public void Save()
        {
            try
            {
                TableManager.Save();
                // Tables are saved on every call, but viewer settings only when marked modified,
                // so an unchanged tac_setting.xml is not rewritten.
                if (Settings.Modified)
                {
                    Settings.SaveToStream(GetNewDestinationStream("tac_setting.xml"));
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception naming the file, with the original
                // kept as inner exception.
                throw new Exception(string.Format("An error occurred while saving the analysis result \"{0}\":\n\n{1}", FilePath, ex.Message), ex);
            }
        }

        private void CheckVersion(string fileVersion)
        {
            Version version;
            // Worked example with the current version 2.0: "3.1" is rejected as newer, "2.7"
            // passes because only Major is compared, "1.5" passes only if SupportOlderVersion
            // allows it, and empty or unparsable text throws "Unknown TAC File Version".
            if (string.IsNullOrWhiteSpace(fileVersion) || !Version.TryParse(fileVersion, out version))
            {
                throw new Exception("Unknown TAC File Version");
            }
            if (version.Major > TACResult.CURRENT_FILE_VERSION.Major)
            {
                throw new Exception("The file version is not compatible with this version of TAC because the file is created using a newer version of TAC.");
            }
            if (version.Major < TACResult.CURRENT_FILE_VERSION.Major)
            {
                if (SupportOlderVersion(version))
                {
                    return;
                }
                throw new TACOldFileException(version, TACResult.CURRENT_FILE_VERSION,
                    string.Format("The analysis result \"{0}\" is generated using an older version of TAC. Please reanalyze using the current version.", Path.GetFileName(FilePath)));
            }
        }

        /// <summary>
        /// Support reading TAC 1.0 on English operating system
        /// </summary>
        /// <param name="fileOldVersion"></param>
        /// <returns></returns>
        private bool SupportOlderVersion(Version fileOldVersion)
        {
            // Reads OSLanguage from Info.xml, so Load must set that property before calling
            // CheckVersion.
            if (fileOldVersion.Major == 1 && OSLanguage == "English (United States)")
            {
                return true;
            }

            return false;
        }

        private void Load()
        {
            try {
                using (Stream infoStream = GetStreamByName("Info.xml"))
                {
                    XPathDocument doc = new XPathDocument(infoStream);
                    XPathNavigator nav = doc.CreateNavigator();
                    // Info.xml must be read first: the version check and every later step depend
                    // on the metadata it holds.
                    XPathNavigator info = nav.SelectSingleNode("AnalysisResult");

                    this.ResultName = info.GetAttribute("ResultName", string.Empty);
                    this.FactorNames = info.GetAttribute("FactorNames", string.Empty);
                    string factorColumnsString = info.GetAttribute("FactorColumnKeys", string.Empty);
                    // An empty attribute becomes an empty array instead of the one empty string
                    // that Split would return.
                    this.FactorColumnKeys = string.IsNullOrEmpty(factorColumnsString) ? new string[0] : factorColumnsString.Split(';');
                
                    // Enum.Parse throws on an unknown name, which the general catch below reports
                    // as "Cannot open".
                    this.AnalysisType = (AnalysisType)Enum.Parse(typeof(AnalysisType), info.GetAttribute("AnalysisType", string.Empty));
                    this.ArrayType = info.GetAttribute("ArrayType", string.Empty);
                    this.AssemblyVersion = info.GetAttribute("AssemblyVersion", string.Empty);
                    this.FileVersion = info.GetAttribute("FileVersion", string.Empty);
                    this.OSVersion = info.GetAttribute("OSVersion", string.Empty);
                    this.OSLanguage = info.GetAttribute("OSLanguage", string.Empty);

                    // Called after OSLanguage is assigned above, because the older-version rule
                    // depends on it.
                    this.CheckVersion(this.FileVersion);

                    try
                    {
                        // If parsing fails the error is ignored and DateCreated keeps its default
                        // value.
                        this.DateCreated = DateTime.Parse(info.GetAttribute("DateCreated", string.Empty), Utils.EnglishCulture);
                    }
                    catch { /*parsing DateTime error - pass*/}
                    this.TranscriptAnnotationFileName = info.GetAttribute("TranscriptAnnotationFileName", string.Empty);
                    this.ProbesetAnnotationFileName = info.GetAttribute("ProbesetAnnotationFileName", string.Empty);
                    this.MapFileName = info.GetAttribute("MapFileName", string.Empty);
                    this.EventFileName = info.GetAttribute("EventFileName", string.Empty);
                    this.CytobandsFileName = info.GetAttribute("CytobandsFileName", string.Empty);
                    this.GenomeVersion = info.GetAttribute("GenomeVersion", string.Empty);
                    this.GenomeSpecies = info.GetAttribute("GenomeSpecies", string.Empty);
                    this.Organism = info.GetAttribute("Organism", string.Empty);

                    // Added in version 1.3.5.
                    this.HasPValue = Utils.ParseBool(info.GetAttribute("HasPValue", string.Empty)).GetValueOrDefault();
                }

                // Read the array config version. Newly added in 1.0.3
                ConfigVersion = TACArrayConfigVersion.Load(GetStreamByName("array_config.xml"));

                // Algorithm Setting
                if (this.PartExists("algorithm_setting.xml"))
                {
                    AlgorithmSetting = TACAlgorithmSetting.Load(GetStreamByName("algorithm_setting.xml"));
                }
                else
                {
                    AlgorithmSetting = new TACAlgorithmSetting();
                }
                // Runs for both loaded and default settings.
                AlgorithmSetting.UpdateCurrentValues();

                // Viewer Setting
                if (this.PartExists("tac_setting.xml"))
                {
                    this.Settings = ViewerSetting.LoadFromStream(GetStreamByName("tac_setting.xml"));
                }
                else
                {
                    // First-time open this result
                    this.FirstTimeOpen = true;
                    this.Settings = new ViewerSetting();
                }
            }
            catch (TACOldFileException)
            {
                // Both handlers dispose the package so a failed open does not keep it held;
                // TACOldFileException is rethrown unwrapped so callers can catch that type, while
                // other errors are wrapped with the file path.
                this.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                this.Dispose();
                throw new Exception(String.Format("Cannot open \"{0}\"\n\n{1}", this.FilePath, ex.Message), ex);
            }
        }

        private static string GetContentType(string partName)
        {
            // Matches the suffix without regard to case: "sample_data_blob.bin" gives
            // application/octet-stream, "Info.xml" gives text/xml, "original_orders.txt" gives
            // text/plain.
            if (partName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            {
                return "application/octet-stream";
            }
            if (partName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return "text/xml";
            }
            return "text/plain";
        }

        public void AddFile(string filePath, string partName, CompressionOption compression = CompressionOption.NotCompressed)
        {
            // FileMode.Create replaces any existing part of that name with the external file's
            // bytes.
            using (Stream destinationStream = GetNewDestinationStream(partName, FileMode.Create, FileAccess.ReadWrite, compression))
            {
                using (Stream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Set its expected length for better performance, especially when compression is enabled
                    destinationStream.SetLength(sourceStream.Length);
                    sourceStream.CopyTo(destinationStream);
                }
            }
        }

        public Stream GetNewDestinationStream(string partName, FileMode fileMode = FileMode.Create, FileAccess fileAccess = FileAccess.ReadWrite, CompressionOption compression = CompressionOption.NotCompressed)
        {
            // The content type is always derived from the part name's suffix via GetContentType.
            return _packageManager.GetNewDestinationStream(partName, GetContentType(partName), fileMode, fileAccess, compression);
        }

        public Stream GetStreamByName(string partName, FileMode fileMode = FileMode.Open, FileAccess fileAccess = FileAccess.Read)
        {
            return _packageManager.GetStreamByName(partName, fileMode, fileAccess);
        }

        public void DeletePart(string partName)
        {
            _packageManager.DeletePart(partName);
        }

        public bool PartExists(string partName)
        {
            return _packageManager.PartExists(partName);
        }

        public SampleDataReader SampleReader
        {
            get
            {
                // Created once, only if the blob part exists; returns null when it does not, and
                // the existence check repeats on later calls until a reader is made.
                if (_sampleReader == null && this.PartExists("sample_data_blob.bin"))
                {
                    _sampleReader = new SampleDataReader(this, "sample_data_blob.bin");
                }
                return _sampleReader;
            }
        }

        public List<int> GetOriginalOrders()
        {
            List<int> originalOrders;
                // Returns null when the part is missing; otherwise the whole text is parsed into
                // integers by Utils.DeserializeInts.
                if (this.PartExists("original_orders.txt"))
                {
                    using (var sr = new StreamReader(GetStreamByName("original_orders.txt")))
                    {
                        originalOrders = Utils.DeserializeInts(sr.ReadToEnd());
                    }
                }
                else
                {
                    return null;
                }
            return originalOrders;
        }
    }
}
