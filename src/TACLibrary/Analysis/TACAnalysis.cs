/*
 * Runs one analysis from start to finish and stores everything it produces in a TACResult package.
 * For CEL input it first turns the CEL files into CHP files with an external summarization
 * executable. It then packs the CHP data into a binary blob, runs an Rscript job on it (expression
 * or clustering), and writes the results, matrices, annotations and the attribute table into the
 * package. RunAnalysis is the entry point and chooses the path by analysis type. Every
 * intermediate file is registered through GetTempFileInfo and removed by CleanUpTempFiles, and the
 * Failed flag decides which of them survive. The attribute table is shared mutable state:
 * summarization points each row at its new CHP file, and the grouping analysis adds a cluster
 * column.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Threading;

using TACLibrary.H5;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// Meant for a single run: construct it (this opens analysis.log), call RunAnalysis once, then
    /// Dispose it to close the log and delete the registered temp files.
    /// </summary>
    public class TACAnalysis : IDisposable
    {
        /// <summary>
        /// Passed as --program-name to the summarization executable by
        /// ConstructFullAlgorithmString, together with PROGRAM_COMPANY and the application version.
        /// </summary>
        public const string PROGRAM_NAME = "TAC";
        public const string PROGRAM_COMPANY = "ExampleCorp";

        /// <summary>
        /// Read by IsCancelling, which RunProcess polls while a child process runs; also handed to
        /// BlobWriter, the result readers and the annotation helpers so they can stop early.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly string _arrayType;
        private readonly AnalysisType _analysisType;
        private readonly string _libPath;
        private readonly TACAttributeTable _attributeTable;
        private readonly string _resultName;
        private readonly string _tacResultPath;
        /// <summary>
        /// Not readonly because RunAnalysis swaps it for a temp directory when the requested path
        /// contains non-ASCII characters; every later step writes into whatever this holds at that
        /// moment.
        /// </summary>
        private string _outputFolder;
        private readonly Config.TACAlgorithmSetting _algorithmSetting;
        private readonly Config.TACArrayConfigVersion _configVersion;
        private readonly Config.ProbesetSummarizeMethod _summarizeMethod;
        private readonly DesignMatrix _designMatrix;
        private readonly ContrastMatrix _contrastMatrix;
        private readonly DesignMatrix _blockingMatrix;

        /// <summary>
        /// Used only by AddFactorContrasts to turn a factor name and level into the FactorLevelPair
        /// stored in a factor contrast's Components.
        /// </summary>
        private readonly FactorLevelPairDictionary _factorLevelDict;
        /// <summary>
        /// When not null, CreateTACResult serializes this list into original_orders.txt inside
        /// every result it creates.
        /// </summary>
        private readonly List<int> _originalOrders;

        /// <summary>
        /// Kept so the catch block in RunProbesetSummarize can close the writer, let
        /// RMABackgroundErrorChecker read the file, and reopen it in append mode.
        /// </summary>
        private readonly string _analysisLogFilePath;
        /// <summary>
        /// Replaced after a summarization failure and set to null by Dispose; WriteLog skips
        /// writing while it is null.
        /// </summary>
        private StreamWriter _logWriter;
        /// <summary>
        /// Filled in creation order by GetTempFileInfo and emptied by CleanUpTempFiles; each entry
        /// records whether the file must also be deleted when the run fails.
        /// </summary>
        private readonly List<TempFileInfo> _tempFiles = new List<TempFileInfo>();
        /// <summary>
        /// Optional caller callback for status lines; it may be null, and exceptions it throws are
        /// swallowed in OnStatusChanged.
        /// </summary>
        private readonly Action<string> _statusChanged;

        public bool IsCancelling
        {
            get { return _cancellationToken.IsCancellationRequested; }
        }

        /// <summary>
        /// Set only by the catch block in RunAnalysis, and read by CleanUpTempFiles to keep every
        /// file not marked delete-on-fail for inspection.
        /// </summary>
        public bool Failed { get; private set; }

        /// <summary>
        /// Besides storing its arguments, the constructor creates the output folder and opens
        /// analysis.log, overwriting any earlier log. It also mutates the passed config version:
        /// the positive/negative AUC threshold's Value2 becomes the custom_pos_neg_auc_threshold
        /// setting, and the current value is kept when the setting is absent.
        /// </summary>
        public TACAnalysis(System.Threading.CancellationToken cancellationToken, Action<string> statusChanged, string arrayType, AnalysisType analysisType, string libPath, TACAttributeTable attributeTable,
            string resultName, string tacResultPath, string outputFolder, Config.TACAlgorithmSetting algorithmSetting, Config.TACArrayConfigVersion configVersion, Config.ProbesetSummarizeMethod summarizationMethod, DesignMatrix designMatrix, ContrastMatrix contrastMatrix, DesignMatrix blockingMatrix,
            FactorLevelPairDictionary factorLevelDict, List<int> originalOrders)
        {
            this._cancellationToken = cancellationToken;
            this._statusChanged = statusChanged;
            this._arrayType = arrayType;
            this._analysisType = analysisType;
            this._libPath = libPath;
            this._attributeTable = attributeTable;
            this._resultName = resultName;
            this._tacResultPath = tacResultPath;
            this._outputFolder = outputFolder;
            this._algorithmSetting = algorithmSetting;
            this._configVersion = configVersion;
            this._summarizeMethod = summarizationMethod;
            this._designMatrix = designMatrix;
            this._contrastMatrix = contrastMatrix;
            this._blockingMatrix = blockingMatrix;

            // RunAnalysis reads Rows[0] to decide whether the input is CEL, so an empty table is
            // rejected here, before any folder or log file exists.
            if(attributeTable.Rows.Length == 0)
                throw new Exception("no files");

            Utils.CreateDirectoryIfNotExist(_outputFolder);
            _analysisLogFilePath = Path.Combine(_outputFolder, "analysis.log");
            _logWriter = new StreamWriter(_analysisLogFilePath, false);

            if(configVersion != null && algorithmSetting != null)
            {
                Config.TACThreshold t = configVersion.GetPosNegAUCThreshold();
                if(t != null)
                {
                    t.Value2 = algorithmSetting.GetString("custom_pos_neg_auc_threshold", t.Value2);
                }
            }
            this._factorLevelDict = factorLevelDict;
            this._originalOrders = originalOrders;
        }

        /// <summary>
        /// Logs first, then notifies the caller. A failing callback is ignored, so a broken UI
        /// handler cannot abort the analysis or the child-process output forwarding that goes
        /// through here.
        /// </summary>
        protected void OnStatusChanged(string statusMsg)
        {
            WriteLog(statusMsg);
            try
            {
                _statusChanged?.Invoke(statusMsg);
            }
            catch { }
        }

        /// <summary>
        /// Every log failure is swallowed, because status reporting must never become the reason an
        /// analysis fails.
        /// </summary>
        public void WriteLog(string msg)
        {
            try
            {
                if(_logWriter != null)
                    _logWriter.WriteLine(msg);
            }
            catch { }
        }

        public void RunAnalysis()
        {
            string outputFolderBefore = _outputFolder;
            // With a non-ASCII output path, all work happens in a fresh temp directory; the
            // finally block moves the files back to the requested folder.
            bool usingTempDir = !Utils.IsASCIIString(outputFolderBefore);
            if(usingTempDir)
            {
                OnStatusChanged("Non-ASCII characters detected in output path. Output to temp directory instead.");
                _outputFolder = Config.ConfigService.Instance.GetNewTempDir();
                Utils.CreateDirectoryIfNotExist(_outputFolder);
            }

            TACResult tacResult = null;
            Exception exc = null;
            try
            {
                // Only the first row's extension is checked, so the whole table is treated as CEL
                // or as already-summarized input based on that one file.
                bool isCEL = _attributeTable.Rows[0].FileName.EndsWith(".cel", StringComparison.OrdinalIgnoreCase);
                switch(_analysisType)
                {
                    case AnalysisType.GeneExp:
                    case AnalysisType.GeneExonExp:
                        {
                            // The CEL list is captured before RunProbesetSummarize, because
                            // summarization rewrites every row's FilePath to the CHP it produced.
                            // A null list means CHP input, and RunExpression then updates the ARR
                            // files beside those inputs.
                            string[] celFileList = null;
                            if(isCEL)
                            {
                                celFileList = _attributeTable.GetFileList();
                                RunProbesetSummarize(true, _outputFolder);
                            }
                            tacResult = RunExpression(celFileList, _outputFolder);
                        }
                        break;
                    case AnalysisType.GeneEGA:
                    case AnalysisType.GeneExonEGA:
                        tacResult = RunEGA(isCEL, _outputFolder);
                        break;

                    // Summarization alone still yields a package holding the original CEL list and
                    // the sample table, but no percentiles and no p-values.
                    case AnalysisType.ProbesetSummarize:
                        string[] filelist = _attributeTable.GetFileList();
                        RunProbesetSummarize(true, _outputFolder);
                        tacResult = CreateTACResult(_tacResultPath, filelist, _resultName, _configVersion, _summarizeMethod, null, false);
                        break;
                    default:
                        string msg = "The analysis type {0} is not supported by this version of TAC.";
                        throw new NotSupportedException(string.Format(msg, _analysisType.ToString()));
                }

                // Rows now point at CHP files inside the temp directory, which will be moved to
                // the original folder. Replacing the prefix makes the stored paths match the final
                // location, e.g. "<temp>\apt_output\cc-chp\a.analysis.chp" becomes
                // "<output>\apt_output\cc-chp\a.analysis.chp".
                if (usingTempDir && isCEL)
                {
                    foreach (TACAttributeRow row in _attributeTable.Rows)
                    {
                        row.FilePath = row.FilePath.Replace(_outputFolder, outputFolderBefore);
                    }
                }

                // Serialized last so the package gets the final row paths and any cluster column
                // the grouping analysis added.
                Stream attributeStream = tacResult.GetNewDestinationStream("attribute_table.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed);
                _attributeTable.Serialize(attributeStream);

                tacResult.Save();
            }
            catch(Exception ex)
            {
                // Failed must be set before the finally block runs, because CleanUpTempFiles reads
                // it to keep intermediate files after an error.
                Failed = true;
                exc = ex;
                throw;
            }
            finally
            {
                // The package is closed and unwanted temp files are deleted before the move, so
                // only files that should remain are transferred out of the temp directory.
                TryDisposeResult(tacResult);
                CleanUpTempFiles();

                if(usingTempDir)
                {
                    try
                    {
                        // Top-level subdirectories are moved whole, then the loose files; the
                        // emptied temp directory is removed afterwards.
                        string[] directories = Directory.GetDirectories(_outputFolder);
                        foreach(string directory in directories)
                        {
                            Utils.MoveDirectory(directory, Path.Combine(outputFolderBefore, Path.GetFileName(directory)));
                        }

                        string[] files = Directory.GetFiles(_outputFolder);
                        foreach(string file in files)
                        {
                            Utils.MoveFile(file, Path.Combine(outputFolderBefore, Path.GetFileName(file)));
                        }

                        Utils.TryDeleteDir(_outputFolder);
                    }
                    catch(Exception exMoveOut)
                    {
                        string msg = "An error occurred while moving output files from temp folder to output folder: " + exMoveOut.Message;
                        // Throwing from a finally block would replace the exception already in
                        // flight. So a move error is thrown only when the analysis itself
                        // succeeded, and otherwise it is just reported.
                        if(exc == null)
                        {
                            throw new Exception(msg, exMoveOut);
                        }
                        else
                        {
                            OnStatusChanged(msg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registration record for an intermediate file: its path, and whether it must also be
        /// deleted when the run fails (normally failed runs keep files).
        /// </summary>
        private class TempFileInfo
        {
            public string FilePath { get; private set; }
            public bool DeleteOnFail { get; private set; }

            public TempFileInfo(string filePath, bool deleteOnFail)
            {
                this.FilePath = filePath;
                this.DeleteOnFail = deleteOnFail;
            }
        }

        /// <summary>
        /// Registers a path for later cleanup and returns its record; the file need not exist yet.
        /// Registering before writing means partially written files are still cleaned up.
        /// </summary>
        private TempFileInfo GetTempFileInfo(string filePath, bool deleteOnFail)
        {
            TempFileInfo fileInstance = new TempFileInfo(filePath, deleteOnFail);
            _tempFiles.Add(fileInstance);
            return fileInstance;
        }

        /// <summary>
        /// Expression path: checks both matrices, packs the current row files (CHP paths) into the
        /// input blob, and creates the result package with the blob's percentiles and the p-value
        /// flag. It then runs the analysis. If the analysis fails, the package is disposed here
        /// because the caller never receives it.
        /// </summary>
        private TACResult RunExpression(string[] celFileList, string outputFolder)
        {
            if (_designMatrix == null) throw new Exception("Design matrix is not specified.");
            if (_contrastMatrix == null) throw new Exception("Contrast matrix is not specified.");

            Utils.CreateDirectoryIfNotExist(outputFolder);

            // The blob is the only file here marked delete-on-fail; the matrices and script
            // outputs are kept after a failure.
            TempFileInfo blobFile = GetTempFileInfo(Path.Combine(outputFolder, "input_blob.bin"), true);

            PercentilesInfo[] percentiles = null;
            OnStepChanged("Reading CHP Files");
            using (BlobWriter writer = new BlobWriter(_attributeTable.GetFileList(), blobFile.FilePath, _cancellationToken, OnStatusChanged))
            {
                percentiles = writer.Write();
            }

            // SupportPValue decides whether the package is created with p-value support, based on
            // replicates or group sizes.
            TACResult tacResult = CreateTACResult(_tacResultPath, celFileList, _resultName, _configVersion, _summarizeMethod, percentiles, SupportPValue(_attributeTable, _contrastMatrix));
            try
            {
                OnRunExpression(tacResult, _designMatrix, _contrastMatrix, _blockingMatrix, blobFile.FilePath, outputFolder);
            }
            catch
            {
                TryDisposeResult(tacResult);
                throw;
            }

            // A null CEL list means the rows are the user's own CHP files, so the attributes are
            // saved into ARR files next to them; for CEL input this already happened during
            // summarization.
            if(celFileList == null)
            {
                UpdateARRFiles(_attributeTable.GetFileList());
            }

            return tacResult;
        }

        /// <summary>
        /// Dispose errors are swallowed so that cleanup inside catch and finally blocks cannot hide
        /// the exception that caused it; null is accepted.
        /// </summary>
        private void TryDisposeResult(TACResult tacResult)
        {
            try
            {
                if(tacResult != null) tacResult.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Writes the matrices as text, runs the gene or exon Rscript, then imports its outputs
        /// into the package. The order is fixed: sample blob, contrast matrices (before and after
        /// factor contrasts are added), the main results, optional splicing estimation,
        /// annotations, then the summary table.
        /// </summary>
        private void OnRunExpression(TACResult tacResult, DesignMatrix designMatrix, ContrastMatrix contrastMatrix, DesignMatrix blockingMatrix, string inputBlobFilePath, string outputFolder)
        {
            //1. create design matrix
            var attributeMatrixFile = GetTempFileInfo(Path.Combine(outputFolder, "attribute_matrix.txt"), false);
            var designMatrixFile = GetTempFileInfo(Path.Combine(outputFolder, "design_matrix.txt"), false);
            var contrastMatrixFile = GetTempFileInfo(Path.Combine(outputFolder, "contrast_matrix.txt"), false);
            
            WriteAttributeMatrix(_attributeTable, attributeMatrixFile.FilePath);
            WriteDesignMatrix(designMatrix, designMatrixFile.FilePath);
            WriteContrastMatrix(contrastMatrix, contrastMatrixFile.FilePath);

            // DM.txt and CM.txt hold GetFormattedString output and are never passed to the script;
            // being registered, they are deleted on success unless temp files are kept.
            TempFileInfo designMatrixFormatted = GetTempFileInfo(Path.Combine(outputFolder, "DM.txt"), false);
            TempFileInfo contrastMatrixFormatted = GetTempFileInfo(Path.Combine(outputFolder, "CM.txt"), false);
            File.WriteAllText(designMatrixFormatted.FilePath, designMatrix.GetFormattedString());
            File.WriteAllText(contrastMatrixFormatted.FilePath, contrastMatrix.GetFormattedString());

            // Stays null without a blocking matrix, which leaves --blocking_matrix off the command
            // line.
            TempFileInfo blockingMatrixFile = null;
            if(blockingMatrix != null)
            {
                blockingMatrixFile = GetTempFileInfo(Path.Combine(outputFolder, "blocking_matrix.txt"), false);
                WriteDesignMatrix(blockingMatrix, blockingMatrixFile.FilePath);

                TempFileInfo blockingMatrixFormatted = GetTempFileInfo(Path.Combine(outputFolder, "BM.txt"), false);
                File.WriteAllText(blockingMatrixFormatted.FilePath, blockingMatrix.GetFormattedString());
            }

            // 2. call R gene analysis program
            var limmaOutputFile = GetTempFileInfo(Path.Combine(outputFolder, "limma-output.h5"), false);
            var sampleDataFile = GetTempFileInfo(Path.Combine(outputFolder, "sample-output.bin"), false);
            var transcriptListFile = GetTempFileInfo(Path.Combine(outputFolder, "transcript_list.txt"), false);
            // When no filtered probeset list can be built, the variable is cleared so no
            // --transcript_list argument is passed.
            if(!CreateProbesetList(tacResult.TranscriptAnnotationFileName, transcriptListFile.FilePath))
            {
                transcriptListFile = null;
            }

            OnStepChanged("Running Expression Analysis");

            string exePath = GetRExePath();
            string rScriptFilePath;
            // GeneExonExp uses the exon script and needs the extra event and map arguments added
            // below; every other type reaching here uses the gene script.
            if(_analysisType == AnalysisType.GeneExonExp)
            {
                rScriptFilePath = Utils.GetAssemblyFilePath("exon_analysis.R", true);
            }
            else
            {
                rScriptFilePath = Utils.GetAssemblyFilePath("gene_analysis.R", true);
            }

            // Every value is wrapped in double quotes so paths with spaces survive as single
            // arguments.
            List<string> args = new List<string>();
            args.Add($"--attribute_matrix=\"{attributeMatrixFile.FilePath}\"");
            args.Add($"--design_matrix=\"{designMatrixFile.FilePath}\"");
            if (blockingMatrixFile != null)
            {
                args.Add($"--blocking_matrix=\"{blockingMatrixFile.FilePath}\"");
            }
            args.Add($"--contrast_matrix=\"{contrastMatrixFile.FilePath}\"");
            args.Add($"--input_blob=\"{inputBlobFilePath}\"");
            args.Add($"--output_file=\"{limmaOutputFile.FilePath}\"");
            args.Add($"--out_cache_file=\"{sampleDataFile.FilePath}\"");
            
            args.Add($"--method=\"{tacResult.AlgorithmSetting.LimmaAnovaOption}\"");
            // Numbers are formatted with the English culture so the script always sees '.' as the
            // decimal separator.
            args.Add($"--dabg_thresh=\"{tacResult.AlgorithmSetting.DABGThreshold.ToString(Utils.EnglishCulture)}\"");
            // The setting is a percentage and the script expects a fraction, e.g. 50 becomes
            // "0.5".
            args.Add($"--cond_percent_thresh=\"{(tacResult.AlgorithmSetting.PercentageSampleThreshold / 100.0).ToString(Utils.EnglishCulture)}\"");
            if(transcriptListFile != null)
            {
                args.Add($"--transcript_list=\"{transcriptListFile.FilePath}\"");
            }
            
            if(_analysisType == AnalysisType.GeneExonExp)
            {
                // The exon analysis cannot run without both library files, so missing names fail
                // before any process starts.
                if(string.IsNullOrEmpty(tacResult.MapFileName))
                {
                    throw new Exception("The map file is not specified.");
                }
                if(string.IsNullOrEmpty(tacResult.EventFileName))
                {
                    throw new Exception("The event file is not specified.");
                }
                args.Add($"--event_file=\"{Utils.GetLibraryFilePath(tacResult.EventFileName, _libPath, true)}\"");
                args.Add($"--map_file=\"{Utils.GetLibraryFilePath(tacResult.MapFileName, _libPath, true)}\"");
                // Event estimation alone disables the event-pointer step (the interpolated false
                // prints as "False"); any other option passes the event-pointer p-value cutoff
                // instead.
                if(_algorithmSetting.EventAlgorithmOption == Config.EventAlgorithmOption.EventEstimation)
                {
                    args.Add($"--EventPointer=\"{false}\"");
                }
                else
                {
                    args.Add($"--event_thresh=\"{_algorithmSetting.EventPointerPCutOff.ToString(Utils.EnglishCulture)}\"");
                }
            }

            // keep the command line beside the other temp files
            string cmdLineTxtFile = Path.Combine(outputFolder, "command_line.txt");
            var cmdTemp = GetTempFileInfo(cmdLineTxtFile, false);
            File.WriteAllText(cmdTemp.FilePath, $"\"{rScriptFilePath}\" {string.Join(" ", args)}");
            
            // RunProcess throws on cancellation or a non-zero exit code, so nothing below runs
            // after a failed script.
            RunProcess(exePath, $"\"{rScriptFilePath}\" {string.Join(" ", args)}");

            OnStepChanged("Writing Analysis Result");
            // R result files
            tacResult.AddFile(sampleDataFile.FilePath, "sample_data_blob.bin", CompressionOption.NotCompressed);
            // Flushed right after adding the sample blob, before the package is written further.
            tacResult.Flush();

            // Saves the contrast matrix as the user defined it, because the next call appends
            // factor contrasts to the same object.
            contrastMatrix.Serialize(tacResult.GetNewDestinationStream("original_contrast_matrix.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
            // From here on the matrix also holds one factor contrast per factor with more than two
            // levels; contrast_matrix.xml, the result reader and the summary all see the extended
            // version.
            AddFactorContrasts(contrastMatrix); // update contrast matrix after calling R

            // matrix xml_files
            designMatrix.Serialize(tacResult.GetNewDestinationStream("design_matrix.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
            contrastMatrix.Serialize(tacResult.GetNewDestinationStream("contrast_matrix.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
            if (blockingMatrix != null)
            {
                blockingMatrix.Serialize(tacResult.GetNewDestinationStream("blocking_matrix.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
            }

            using (var reader = new LimmaResultReader(tacResult, limmaOutputFile.FilePath, contrastMatrix, _attributeTable, _cancellationToken, _algorithmSetting))
            {
                reader.Read();
            }

            // Splicing estimation runs only for exon analysis whose option is not EventPointer,
            // and only when at least one Normal contrast exists.
            if(_analysisType == AnalysisType.GeneExonExp && _algorithmSetting.EventAlgorithmOption != Config.EventAlgorithmOption.EventPointer)
            {
                if(contrastMatrix.Contrasts.Any(c => c.ContrastType == ContrastType.Normal))
                {
                    float spliceEventCutoff = tacResult.AlgorithmSetting.GetFloat("eventScoreCutoff", 0.2F);

                    OnStepChanged("Running Splicing Event Estimation");

                    // Estimation alone uses the configured cutoff (default 0.2). For any other
                    // option reaching here, 0.01 is used, and the configured cutoff is applied
                    // later by the aggregator.
                    float scoreCutOff = _algorithmSetting.EventAlgorithmOption == Config.EventAlgorithmOption.EventEstimation ? spliceEventCutoff : 0.01F;

                    SplicingAnalysis.SplicingEventsAlgorithm spliceEstimation = new SplicingAnalysis.SplicingEventsAlgorithm(tacResult.AlgorithmSetting, Utils.GetLibraryFilePath(tacResult.MapFileName, _libPath, true), this._cancellationToken, scoreCutOff);
                    spliceEstimation.Run(tacResult, contrastMatrix);

                    // Both algorithms ran, so their event results are merged with the configured
                    // cutoff.
                    if(_algorithmSetting.EventAlgorithmOption == Config.EventAlgorithmOption.Both)
                    {
                        OnStepChanged("Aggregating Event Pointer and Event Estimation");
                        EventAlgorithmAggregator.Aggregate(tacResult, contrastMatrix, spliceEventCutoff);
                    }
                }
            }

            OnStepChanged("Reading Annotations");
            // Annotation columns are added only when the array config names a transcript
            // annotation file in the library folder.
            if (!string.IsNullOrEmpty(tacResult.TranscriptAnnotationFileName))
                ReadAnnotations(tacResult,Path.Combine(_libPath, tacResult.TranscriptAnnotationFileName));

            OnStepChanged("Creating Summary");
            // create expression summary table
            ExpressionSummary.CreateExpressionSummary(tacResult, contrastMatrix);
        }

        /// <summary>
        /// Grouping-analysis path. For CEL input it first summarizes without writing ARR files,
        /// because RunEGA_CHP writes them afterwards, once the new cluster column exists.
        /// </summary>
        private TACResult RunEGA(bool isCEL, string outputFolder)
        {
            string[] celList = null;
            if(isCEL)
            {
                celList = _attributeTable.GetFileList();
                RunEGA_CEL(outputFolder);
            }
            return RunEGA_CHP(celList, outputFolder);
        }

        private void RunEGA_CEL(string outputFolder)
        {
            RunProbesetSummarize(false, outputFolder);
        }

        /// <summary>
        /// Returns the first unused name prefix+i for i from 1 to 1000, e.g. with Cluster_1 already
        /// present it returns Cluster_2; a new GUID string is the fallback once all are taken.
        /// </summary>
        private string GetDefaultAttributeColumnName(string prefix)
        {
            for(int i = 1; i <= 1000; i++)
            {
                string defaultClusterColumnName = prefix + i;
                if(!_attributeTable.ColumnDict.ContainsKey(defaultClusterColumnName))
                    return defaultClusterColumnName;
            }
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Reads the clustering script's HDF5 output from the root group and checks its shape
        /// against the row count n: the distance matrix must be n×n, the plot coordinates n×3, and
        /// the names and values equal in length. The length of cluster_ids is not checked here.
        /// </summary>
        private void ReadClusterOutput(string filePath, out int[] clusters, out float[,] distances, out float[,] coords, out string[] parameterNames, out string[] parameterValues)
        {
            using(GenericH5Reader reader = new GenericH5Reader(filePath))
            {
                clusters = reader.ReadDataset_Int("/", "cluster_ids");

                distances = reader.ReadDataset_Float_2D("/", "distance_matrix");
                if(distances.GetLength(0) != _attributeTable.RowCount || distances.GetLength(1) != _attributeTable.RowCount)
                    throw new Exception("distance matrix has invalid dimension.");

                coords = reader.ReadDataset_Float_2D("/", "plot_coord");
                if(coords.GetLength(0) != _attributeTable.RowCount || coords.GetLength(1) != 3)
                    throw new Exception("plot_coord has invalid dimension.");

                parameterNames = reader.ReadDataset_String("/", "param_names");
                parameterValues = reader.ReadDataset_String("/", "param_values");
                if(parameterNames.Length != parameterValues.Length)
                    throw new Exception("parameter names length doesn't match parameter values length");
            }
        }

        /// <summary>
        /// Packs the CHP files into a blob, runs the clustering script, and adds a factor column
        /// with each sample's cluster. It then saves ARR files and builds a package holding the
        /// distance matrix, the plot coordinates and the parameters used.
        /// </summary>
        private TACResult RunEGA_CHP(string[] celList, string outputFolder)
        {
            TempFileInfo blobFile = GetTempFileInfo(Path.Combine(outputFolder, "input_blob.bin"), true);

            // create chp.bin
            OnStepChanged("Reading CHP Files");

            PercentilesInfo[] percentiles = null;
            using(BlobWriter writer = new BlobWriter(_attributeTable.GetFileList(), blobFile.FilePath, _cancellationToken, OnStatusChanged))
            {
                percentiles = writer.Write();
            }

            // call R gene analysis program
            string clusterOutFilePath = RunEGAClustering(blobFile.FilePath, outputFolder);

            OnStepChanged("Writing Analysis Result");

            int[] clusters;
            float[,] distances;
            float[,] coords;
            string[] parameterNames;
            string[] parameterValues;
            // All arrays come back validated against the current row count, except the cluster
            // ids.
            ReadClusterOutput(clusterOutFilePath, out clusters, out distances, out coords, out parameterNames, out parameterValues);

            // The column is created with one slot per row and filled for as many ids as the script
            // returned.
            TACAttributeColumn clusterColumn = new TACAttributeColumn(GetDefaultAttributeColumnName("Cluster_"), TACAttributeColumnType.Factor, _attributeTable.RowCount);
            for(int i = 0; i < clusters.Length; i++)
            {
                // Id 0 means unclustered; any other id n becomes "Cn", e.g. 3 gives "C3".
                clusterColumn.Values[i] = (clusters[i] == 0 ? "non-clustered" : "C" + clusters[i]);
            }
            _attributeTable.Columns.Add(clusterColumn);
            // Added both to the column list and to the name lookup, because other code (such as
            // GetDefaultAttributeColumnName) checks names through ColumnDict.
            _attributeTable.ColumnDict[clusterColumn.ColumnName] = clusterColumn;

            // update arr file
            if(celList == null)
            {
                UpdateARRFiles(_attributeTable.GetFileList());
            }
            else
            {
                // CEL input: rows now point at the generated CHP files, so each ARR file is saved
                // and, if it sits in another directory, copied next to its CHP. Any per-row error
                // is ignored.
                for(int i = 0; i < _attributeTable.RowCount; i++)
                {
                    TACAttributeRow attributeRow = _attributeTable.Rows[i];
                    string celPath = celList[i];
                    string chpPath = _attributeTable.Rows[i].FilePath;
                    try
                    {
                        string arrPath = string.IsNullOrEmpty(attributeRow.ArrFilePath) ? ARR.SampleFileUtilities.GetDefaultARRFilePath(attributeRow.FilePath) : attributeRow.ArrFilePath;
                        ARR.SampleFileUtilities.SaveAttributes(attributeRow.FilePath, arrPath, attributeRow.GetAttributes());

                        string chpDir = Path.GetDirectoryName(chpPath);
                        if(File.Exists(arrPath) && !Path.GetDirectoryName(arrPath).Equals(chpDir, StringComparison.OrdinalIgnoreCase))
                        {
                            // arr file is in different directory, needs to move to the correct place of chp
                            File.Copy(arrPath, Path.Combine(chpDir, Path.GetFileName(arrPath)));
                        }
                    }
                    catch { }
                }
            }

            // Created after the cluster column exists, so the sample table written inside includes
            // it; grouping results never carry p-values.
            TACResult tacResult = CreateTACResult(_tacResultPath, celList, _resultName, _configVersion, _summarizeMethod, percentiles, false);
            try
            {
                // Distances and coordinates are written as tab-separated text entries inside the
                // package.
                Write2DMatrix(distances, tacResult.GetNewDestinationStream("cluster_distance_matrix.txt", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
                Write2DMatrix(coords, tacResult.GetNewDestinationStream("cluster_coord.txt", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
                // Parameter names and values are written as a two-column table with a header row,
                // one parameter per line in matching order.
                using(var writer = new StreamWriter(tacResult.GetNewDestinationStream("ega_parameters.txt", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed)))
                {
                    writer.WriteLine("name\tvalue");
                    for(int i = 0; i < parameterNames.Length; i++)
                    {
                        writer.WriteLine(parameterNames[i] + "\t" + parameterValues[i]);
                    }
                }
            }
            catch
            {
                TryDisposeResult(tacResult);
                throw;
            }
            
            return tacResult;
        }

        /// <summary>
        /// Writes one line per matrix row, with values tab-separated and English-formatted, e.g.
        /// [[1,2],[3,4]] gives "1\t2" and "3\t4". Disposing the writer also closes the given
        /// package stream.
        /// </summary>
        private void Write2DMatrix(float[,] matrix, Stream stream)
        {
            using(StreamWriter writer = new StreamWriter(stream))
            {
                int rowCount = matrix.GetLength(0);
                int colCount = matrix.GetLength(1);
                for(int i = 0; i < rowCount; i++)
                {
                    for(int j = 0; j < colCount; j++)
                    {
                        if(j == 0)
                            writer.Write(matrix[i, j].ToString(Utils.EnglishCulture));
                        else
                            writer.Write("\t" + matrix[i, j].ToString(Utils.EnglishCulture));
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Builds the clustering command line and runs fine_clustering.R, returning the path of the
        /// HDF5 file the script writes. The optional probeset list comes from the EGAGeneList
        /// setting when one is given, and otherwise from the annotation-based filter.
        /// </summary>
        private string RunEGAClustering(string blobFilePath, string outputFolder)
        {
            string exePath = GetRExePath();
            string rScriptFilePath = Utils.GetAssemblyFilePath("fine_clustering.R", true);
            TempFileInfo clusteringOutputFile = GetTempFileInfo(Path.Combine(outputFolder, "clustering-output.h5"), false);

            string geneListFilePath = _algorithmSetting.GetString("EGAGeneList", null);
            TempFileInfo transcriptListFile = GetTempFileInfo(Path.Combine(outputFolder, "transcript_list.txt"), false);
            if(!string.IsNullOrEmpty(geneListFilePath))
            {
                OnStepChanged("Creating probeset_id list");
                GeneList.TACGeneListFile gl = new GeneList.TACGeneListFile(geneListFilePath);
                // A gene list made for this array type that carries IDs is used directly;
                // otherwise its gene symbols are resolved to IDs through the transcript
                // annotation.
                if(gl.Info.ArrayType == _arrayType && gl.IDs != null)
                {
                    using(StreamWriter writer = new StreamWriter(transcriptListFile.FilePath, false))
                    {
                        writer.WriteLine("probeset_id");
                        foreach(string probesetId in gl.IDs)
                        {
                            writer.WriteLine(probesetId);
                        }
                    }
                }
                else
                {
                    HashSet<string> probesets = GetIDsFromGeneSymbols(gl.Symbols);
                    // A gene list that matches no probesets fails the run, instead of silently
                    // clustering every probeset.
                    if(probesets.Count == 0)
                    {
                        throw new Exception(string.Format("No associating probesets found for the specified gene list \"{0}\"", Path.GetFileName(geneListFilePath)));
                    }
                    using(StreamWriter writer = new StreamWriter(transcriptListFile.FilePath, false))
                    {
                        writer.WriteLine("probeset_id");
                        foreach(string probesetId in probesets)
                        {
                            writer.WriteLine(probesetId);
                        }
                    }
                }
            }
            else if(!CreateProbesetList(_configVersion.GetAnnotationFileName("TranscriptAnnotation"), transcriptListFile.FilePath))
            {
                transcriptListFile = null;
            }

            // pass algorithm parameters
            List<string> args = new List<string>();
            args.Add($"--input_blob=\"{blobFilePath}\"");
            args.Add($"--output_file=\"{clusteringOutputFile.FilePath}\"");
            // Every EGA-category algorithm parameter except the gene-list path becomes
            // "--key=value", unquoted, so values must not contain spaces.
            foreach (Config.TACAlgorithmParameter param in _algorithmSetting.Parameters.Values)
            {
                if(param.Category == "EGA" && param.Key != "EGAGeneList")
                {
                    args.Add($"--{param.Key}={param.CurrentValue}");
                }
            }
            if(transcriptListFile != null && !string.IsNullOrEmpty(transcriptListFile.FilePath))
            {
                args.Add($"--probeset_list=\"{transcriptListFile.FilePath}\"");
            }

            OnStepChanged("Running Exploratory Grouping Analysis");
            RunProcess(exePath, $"\"{rScriptFilePath}\" {string.Join(" ", args)}");

            return clusteringOutputFile.FilePath;
        }

        /// <summary>
        /// Returns the union of all IDs mapped from the given symbols through the transcript
        /// annotation; unknown symbols are skipped and duplicate IDs collapse in the set. Throws
        /// when the config names no annotation file.
        /// </summary>
        private HashSet<string> GetIDsFromGeneSymbols(string[] symbols)
        {
            string annonFileName = _configVersion.GetAnnotationFileName("TranscriptAnnotation");
            if (string.IsNullOrEmpty(annonFileName))
                throw new Exception("unable to use gene list because no annotation file is specified.");

            Dictionary<string, List<string>> mapping = AnnotationColumnCreator.GetGeneSymbolsToIDMapping(Path.Combine(_libPath, annonFileName), _cancellationToken);
            HashSet<string> ids = new HashSet<string>();
            foreach(string symbol in symbols)
            {
                List<string> tmpIDs;
                if (mapping.TryGetValue(symbol, out tmpIDs))
                {
                    foreach(string id in tmpIDs)
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// The bundled Rscript is expected under the application's own directory.
        /// </summary>
        private string GetRExePath()
        {
            return Path.Combine(Utils.GetAssemblyDirectory(), "R-3.3.1\\bin\\x64\\", "Rscript.exe");
        }

        /// <summary>
        /// The "STEP=" prefix marks a step change among ordinary status lines, both in the log and
        /// for the callback.
        /// </summary>
        private void OnStepChanged(string stepName)
        {
            OnStatusChanged("STEP=" + stepName);
        }

        /// <summary>
        /// Writes the probeset IDs that pass the configured filter, under a "probeset_id" header,
        /// and returns true. Returns false without writing when the annotation name is empty, when
        /// IncludeAllProbesets is set, or when the filter yields nothing; callers then pass no list
        /// to the script.
        /// </summary>
        private bool CreateProbesetList(string tcAnnotationFileName, string transcriptListFilePath)
        {
            string tcAnnotationFilePath = !string.IsNullOrEmpty(tcAnnotationFileName) ? Path.Combine(_libPath, tcAnnotationFileName) : null;
            if (!string.IsNullOrEmpty(tcAnnotationFilePath) &&
                !TACLibrary.Config.ConfigService.Instance.GetConfigValueBool("IncludeAllProbesets", null, false))
            {
                OnStepChanged("Creating probeset_id list");
                HashSet<string> probesetList = ProbesetFilter.ProbesetFilterHelper.GetProbesetFilter(tcAnnotationFilePath, _configVersion.ProbesetFilter, this._cancellationToken);
                if (probesetList != null && probesetList.Count > 0)
                {
                    using (StreamWriter writer = new StreamWriter(transcriptListFilePath, false))
                    {
                        writer.WriteLine("probeset_id");
                        foreach (string probeset in probesetList)
                        {
                            writer.WriteLine(probeset);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends one factor contrast for each Factor column with more than two levels. Indices
        /// continue from the current count, e.g. with 3 contrasts the first new one gets index 3
        /// and ID "Contrast_3", the next 4. Each level becomes a group holding the indices of
        /// samples with that value, plus every contrast combination that uses that factor at that
        /// level.
        /// </summary>
        private void AddFactorContrasts(ContrastMatrix contrastMatrix)
        {
            TACAttributeColumn[] factors = _attributeTable.Columns.Where(c => c.ColumnType == TACAttributeColumnType.Factor && c.Levels.Count > 2).ToArray();
            for(int i = 0; i < factors.Length; i++)
            {
                TACAttributeColumn factor = factors[i];
                Contrast factorContrast = new Contrast()
                {
                    ContrastLevel = -1,
                    IsFactorContrast = true,
                    ContrastName = factor.ColumnName,
                    ContrastIndex = contrastMatrix.Contrasts.Count,
                    ID = "Contrast_" + contrastMatrix.Contrasts.Count,
                    InverseDesc = null,
                    InverseName = null,
                    Desc = null,
                    Values = null
                };

                // init Components
                List<FactorLevelPair> components = new List<FactorLevelPair>(factor.Levels.Count);
                foreach(string level in factor.Levels)
                {
                    components.Add(this._factorLevelDict.GetFactorLevelPair(factor.ColumnName, level));
                }
                factorContrast.Components = components.ToArray();
                
                factorContrast.Subgroup = null;
                factorContrast.GroupNames = factor.Levels.ToArray();
                factorContrast.Groups = new int[factor.Levels.Count][];
                factorContrast.GroupPairs = new List<FactorLevelPair[]>[factor.Levels.Count];
                for(int groupIndex = 0; groupIndex < factor.Levels.Count; groupIndex++)
                {
                    string lv = factor.Levels[groupIndex];
                    List<int> samples = new List<int>();
                    for(int sampleIndex = 0; sampleIndex < factor.Values.Length; sampleIndex++)
                    {
                        if(MatchLevel(factor.Values[sampleIndex], lv))
                        {
                            samples.Add(sampleIndex);
                        }
                    }
                    factorContrast.Groups[groupIndex] = samples.ToArray();

                    List<FactorLevelPair[]> groupPairs = new List<FactorLevelPair[]>();
                    foreach(ContrastCombination comb in contrastMatrix.Combinations)
                    {
                        if(comb.Components.Any(com => com.Factor == factor.ColumnName && MatchLevel(com.Level, lv)))
                        {
                            groupPairs.Add(comb.Components);
                        }
                    }
                    factorContrast.GroupPairs[groupIndex] = groupPairs;
                }
                contrastMatrix.Contrasts.Add(factorContrast);
            }
        }

        /// <summary>
        /// Null and empty strings count as the same level; all other values must be equal with
        /// ordinal string comparison.
        /// </summary>
        private bool MatchLevel(string value, string level)
        {
            if (string.IsNullOrEmpty(level) && string.IsNullOrEmpty(value)) return true;
            return value == level;
        }

        /// <summary>
        /// Subfolder where the summarization executable writes its CHP files, used both when
        /// running it and when predicting output paths.
        /// </summary>
        private static string GetChpFileOutputDir(string aptOutputDir)
        {
            return Path.Combine(aptOutputDir, "cc-chp");
        }

        /// <summary>
        /// Runs the summarization executable for one group of CEL files. The output folder is
        /// cleared first, so earlier results there are lost. File names with spaces and paths with
        /// non-ASCII characters are handled by copying the files to "0.CEL", "1.CEL", … in a temp
        /// folder and renaming the outputs afterwards, e.g. "0.analysis.chp" back to "my
        /// sample.analysis.chp".
        /// </summary>
        private void RunProbesetSummarize(List<string> celFiles, string aptOutputDir, string exePath, string chpSuffix, string celFileListPath)
        {
            if(Directory.Exists(aptOutputDir))
                Directory.Delete(aptOutputDir, true);
            Directory.CreateDirectory(aptOutputDir);

            string chpFileOutputDir = GetChpFileOutputDir(aptOutputDir);

            bool needRenameCEL = NeedtoRenameCELFiles(celFiles);
            string tempCelFileDir = needRenameCEL ? Config.ConfigService.Instance.GetNewTempDir() : null;
            List<string> tempCelFiles = null;

            if (needRenameCEL)
            {
                OnStatusChanged("Renaming CEL file(s) for analysis");
                Directory.CreateDirectory(tempCelFileDir);

                tempCelFiles = new List<string>(celFiles.Count);
                for (int i = 0; i < celFiles.Count; i++)
                {
                    // Cancellation is checked before each copy, because copying many large CEL
                    // files can take a while.
                    _cancellationToken.ThrowIfCancellationRequested();

                    string tempCelFile = Path.Combine(tempCelFileDir, i + ".CEL");

                    OnStatusChanged(string.Format("Rename {0} to {1}", Path.GetFileName(celFiles[i]), Path.GetFileName(tempCelFile)));

                    File.Copy(celFiles[i], tempCelFile);
                    tempCelFiles.Add(tempCelFile);
                }

                // The list file names the temp copies, so the executable never sees the original
                // names.
                CreateCELFileList(celFileListPath, tempCelFiles, "cel_files");
            }
            else
            {
                CreateCELFileList(celFileListPath, celFiles, "cel_files");
            }

            try
            {
                string arguments = ConstructFullAlgorithmString(celFileListPath, aptOutputDir, _arrayType, chpSuffix, _summarizeMethod, _libPath);
                RunProcess(exePath, arguments);

                if (needRenameCEL)
                {
                    OnStatusChanged("Moving chp files from temp directory to output directory");

                    // move chp files
                    for (int i = 0; i < tempCelFiles.Count; i++)
                    {
                        // The executable names each output after its input file, so copy i
                        // produced "i.<suffix>.chp"; that file is moved to the name the original
                        // CEL would have given.
                        string tempChpFilePath = Path.Combine(chpFileOutputDir, i + "." + chpSuffix + ".chp");
                        string chpFilePath = Path.Combine(chpFileOutputDir, Path.ChangeExtension(Path.GetFileName(celFiles[i]), chpSuffix + ".chp"));

                        Utils.MoveFile(tempChpFilePath, chpFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log writer is closed so RMABackgroundErrorChecker can read the log file, and
                // it is reopened in append mode on both branches. A known background-correction
                // failure is turned into a message naming the failing file; cancellations and
                // other errors are rethrown unchanged.
                this._logWriter.Close();
                string file;
                if(!(ex is OperationCanceledException) && RMABackgroundErrorChecker.Check(this._analysisLogFilePath, out file))
                {
                    this._logWriter = new StreamWriter(this._analysisLogFilePath, true);
                    // The checker reports the temp name such as "2.CEL", which is mapped back to
                    // the user's original file name through the shared index.
                    if(needRenameCEL && tempCelFiles != null)
                    {
                        for(int i = 0; i < tempCelFiles.Count; i++)
                        {
                            if(file == Path.GetFileName(tempCelFiles[i]))
                            {
                                file = Path.GetFileName(celFiles[i]);
                                break;
                            }
                        }
                    }
                    throw new Exception(string.Format("RMA background subtraction failed for \"{0}\". Please contact support.", file));
                }
                else
                {
                    this._logWriter = new StreamWriter(this._analysisLogFilePath, true);
                    throw;
                }
            }
            finally
            {
                // The temp copies and their folder are always removed. The folder delete is not
                // recursive, so it fails silently if anything is left in it.
                if (needRenameCEL && tempCelFileDir != null)
                {
                    if (tempCelFiles != null)
                    {
                        foreach (string tempCelFile in tempCelFiles)
                        {
                            Utils.TryDelete(tempCelFile);
                        }
                    }
                    try
                    {
                        Directory.Delete(tempCelFileDir);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A space is checked only in the file name, but non-ASCII characters anywhere in the full
        /// path.
        /// </summary>
        private bool NeedtoRenameCELFiles(List<string> celFiles)
        {
            if (celFiles.Any(c => Path.GetFileName(c).Contains(' ') || !Utils.IsASCIIString(c)))
                return true;
            return false;
        }

        /// <summary>
        /// Summarizes every CEL row and rewrites the rows to point at the CHP files produced. The
        /// suffix defaults to "analysis". Rows are split by the NormalizationGroup column when it
        /// has more than one level, and each group then runs separately into apt_output_1,
        /// apt_output_2 and so on; otherwise one run goes into apt_output. With updateArrFiles,
        /// each row's attributes are also saved to an ARR file placed beside its CHP.
        /// </summary>
        private void RunProbesetSummarize(bool updateArrFiles, string outputFolder)
        {
            string chpFileSuffix = string.IsNullOrEmpty(_summarizeMethod.ChpFileSuffix) ? "analysis" : _summarizeMethod.ChpFileSuffix;

            string exeName = _summarizeMethod.ExeName;
            // Q_probeset_summarize.exe is replaced by its x64 variant unless a file parameter with
            // key "-d" is set.
            if ("Q_probeset_summarize.exe".Equals(exeName, StringComparison.OrdinalIgnoreCase))
            {
                if (!_summarizeMethod.Parameters.Any(p => p.Value.IsFile && "-d".Equals(p.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    exeName = "Q_probeset_summarize.x64.exe";
                }
            }

            string exePath = Utils.GetAssemblyFilePath(exeName, true);

            // get normalization group
            TACAttributeColumn normalizeGroupAttr = _attributeTable.Columns.FirstOrDefault(c => c.ColumnType == TACAttributeColumnType.NormalizationGroup);

            Dictionary<string, List<string>> celGroups = new Dictionary<string, List<string>>();
            if(normalizeGroupAttr != null && normalizeGroupAttr.Levels.Count > 1)
            {
                for(int r = 0; r < _attributeTable.RowCount; r++)
                {
                    List<string> values;
                    string normalizeGroupId = normalizeGroupAttr.Values[r];
                    if(!celGroups.TryGetValue(normalizeGroupId, out values))
                    {
                        values = new List<string>();
                        celGroups[normalizeGroupId] = values;
                    }
                    values.Add(_attributeTable.Rows[r].FilePath);
                }
            }
            else
            {
                // With no grouping column, or one with a single level, all rows form one group
                // under the key "default".
                celGroups.Add("default", _attributeTable.Rows.Select(r => r.FilePath).ToList());
            }

            Dictionary<string, string> outputMap = new Dictionary<string, string>(_attributeTable.RowCount);
            int groupIndex = 1;
            foreach(KeyValuePair<string, List<string>> group in celGroups)
            {
                string stepName;
                string aptOutputDir;
                string celFileListPath;
                if(celGroups.Count > 1)
                {
                    stepName = string.Format("Running Probeset Summarization (Group {0})", groupIndex);
                    aptOutputDir = Path.Combine(outputFolder, "apt_output_" + groupIndex);
                    celFileListPath = Path.Combine(outputFolder, string.Format("cel_files_{0}.txt", groupIndex));
                }
                else
                {
                    stepName = "Running Probeset Summarization";
                    aptOutputDir = Path.Combine(outputFolder, "apt_output");
                    celFileListPath = Path.Combine(outputFolder, "cel_files.txt");
                }

                OnStepChanged(stepName);
                // The list file is registered so it is removed after a successful run.
                this.GetTempFileInfo(celFileListPath, false);
                RunProbesetSummarize(group.Value, aptOutputDir, exePath, chpFileSuffix, celFileListPath);

                string chpFileOutputDir = GetChpFileOutputDir(aptOutputDir);
                foreach (string cel in group.Value)
                {
                    // Maps each CEL path to its expected CHP path, e.g. "a.CEL" to
                    // "<apt_output>\cc-chp\a.analysis.chp"; rows with the same CEL path share one
                    // entry.
                    outputMap[cel] = Path.Combine(chpFileOutputDir, Path.ChangeExtension(Path.GetFileName(cel), (chpFileSuffix + ".chp")));
                }

                groupIndex++;
            }
            for (int r = 0; r < _attributeTable.RowCount; r++)
            {
                TACAttributeRow attributeRow = _attributeTable.Rows[r];
                string celPath = attributeRow.FilePath;

                string chpPath = outputMap[celPath];

                // The ARR file is saved against the CEL path (rows are rewritten only below), and
                // is copied next to the CHP when it lives elsewhere; any error is ignored.
                if(updateArrFiles)
                {
                    // save attributes into arr file
                    try
                    {
                        string newDefaultArrPath = string.IsNullOrEmpty(attributeRow.ArrFilePath) ? ARR.SampleFileUtilities.GetDefaultARRFilePath(attributeRow.FilePath) : attributeRow.ArrFilePath;
                        ARR.SampleFileUtilities.SaveAttributes(attributeRow.FilePath, newDefaultArrPath, attributeRow.GetAttributes());

                        string chpDir = Path.GetDirectoryName(chpPath);
                        if(File.Exists(newDefaultArrPath) && !Path.GetDirectoryName(newDefaultArrPath).Equals(chpDir, StringComparison.OrdinalIgnoreCase))
                        {
                            // arr file is in different directory, needs to move to the correct place of chp
                            File.Copy(newDefaultArrPath, Path.Combine(chpDir, Path.GetFileName(newDefaultArrPath)));
                        }
                    }
                    catch { }
                }

                // From here on, GetFileList and BlobWriter see the CHP files instead of the CEL
                // files.
                _attributeTable.Rows[r].FileName = Path.GetFileName(chpPath);
                _attributeTable.Rows[r].FilePath = chpPath;
            }
        }

        /// <summary>
        /// Runs an external executable and forwards every non-empty stdout and stderr line as a
        /// status message. It polls every 2 seconds for cancellation; on cancel it kills the
        /// process and retries the kill every 5 seconds, giving up with an exception after 10
        /// tries. Cancellation is reported as OperationCanceledException before the exit code is
        /// looked at, and any non-zero exit code throws.
        /// </summary>
        private void RunProcess(string exePath, string arguments)
        {
            DataReceivedEventHandler dataReceived = (sender, e) =>
            {
                if (e != null && !string.IsNullOrEmpty(e.Data))
                {
                    OnStatusChanged(e.Data);
                }
            };
            int exitCode = -1;
            using (Process exeProcess = new Process())
            {
                exeProcess.StartInfo = new ProcessStartInfo(exePath, arguments) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                exeProcess.ErrorDataReceived += dataReceived;
                exeProcess.OutputDataReceived += dataReceived;

                try
                {
                    exeProcess.Start();

                    exeProcess.BeginOutputReadLine();
                    exeProcess.BeginErrorReadLine();

                    // WaitForExit(2000) returns false while the process still runs, so each pass
                    // of this loop is one cancellation check.
                    while (!exeProcess.WaitForExit(2000))
                    {
                        if (this.IsCancelling)
                        {
                            try
                            {
                                exeProcess.CancelOutputRead();
                                exeProcess.CancelErrorRead();
                            }
                            catch { }

                            exeProcess.Kill();

                            // until process is exited
                            int retryCount = 0;
                            while (!exeProcess.WaitForExit(5000))
                            {
                                try
                                {
                                    exeProcess.Kill();
                                }
                                catch { }
                                if (++retryCount >= 10)
                                {
                                    throw new Exception("Analysis cancelled but unable to terminate process (max retry reached).");
                                }
                            }
                            // The process is gone, so polling stops; the cancellation check after
                            // the using block then throws.
                            break;
                        }
                    }
                    exeProcess.WaitForExit(2000);
                    exitCode = exeProcess.ExitCode;

                    exeProcess.CancelOutputRead();
                    exeProcess.CancelErrorRead();
                }
                finally
                {
                    // Handlers are detached even when starting or waiting fails, so no late output
                    // line reaches OnStatusChanged after this method returns.
                    exeProcess.ErrorDataReceived -= dataReceived;
                    exeProcess.OutputDataReceived -= dataReceived;
                }
            }
            _cancellationToken.ThrowIfCancellationRequested();

            if (exitCode != 0)
                throw new Exception(string.Format("Error Occurred (ExitCode={0})", exitCode));
        }

        /// <summary>
        /// Saves each row's attributes into an ARR file for the input file at the same index;
        /// inputFilePaths must line up with the rows. A failing row is skipped without stopping the
        /// others.
        /// </summary>
        private void UpdateARRFiles(string[] inputFilePaths)
        {
            // update arr file
            for(int r = 0; r < _attributeTable.RowCount; r++)
            {
                try
                {
                    TACAttributeRow attributeRow = _attributeTable.Rows[r];
                    string inputFilePath = inputFilePaths[r];

                    string arrPath = string.IsNullOrEmpty(attributeRow.ArrFilePath) ? ARR.SampleFileUtilities.GetDefaultARRFilePath(inputFilePath) : attributeRow.ArrFilePath;
                    ARR.SampleFileUtilities.SaveAttributes(inputFilePath, arrPath, attributeRow.GetAttributes());
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the summarization command line. Every method parameter is appended as "key
        /// value", and a file value containing a space that neither starts nor ends with a quote is
        /// wrapped in quotes, e.g. -a "C:\lib dir\x.pgf".
        /// </summary>
        private string ConstructFullAlgorithmString(string celFileListPath, string aptOutputDir, string arrayType, string chpSuffix, Config.ProbesetSummarizeMethod method, string libPath)
        {
            List<string> parameterArgs = new List<string>(method.Parameters.Count);
            foreach (KeyValuePair<string, Config.ProbesetSummarizeParameter> param in method.Parameters)
            {
                if (param.Value.IsFile && !string.IsNullOrEmpty(param.Value.Value) && param.Value.Value.Contains(" ") &&
                    !param.Value.Value.StartsWith("\"") && !param.Value.Value.EndsWith("\""))
                {
                    parameterArgs.Add(string.Format("{0} \"{1}\"", param.Key, param.Value.Value));
                }
                else
                {
                    parameterArgs.Add(string.Format("{0} {1}", param.Key, param.Value.Value));
                }
            }

            // Both directory arguments lose their trailing separator, because a backslash right
            // before a closing quote would escape that quote under Windows command-line parsing.
            return string.Format("--program-name {0} --program-company {1} --program-version {2} --analysis-files-path \"{3}\" --cel-files \"{4}\" -o \"{5}\" --chip-type {6} --cc-chp-output --set-analysis-name {7} {8}",
                PROGRAM_NAME, PROGRAM_COMPANY, Utils.GetApplicationVersion(), RemoveDirectoryTrailingSlash(libPath), celFileListPath, RemoveDirectoryTrailingSlash(aptOutputDir), arrayType, chpSuffix, string.Join(" ", parameterArgs));
        }

        /// <summary>
        /// Strips trailing primary and alternate directory separators through Utils.TrimEnd before
        /// the path is quoted on a command line.
        /// </summary>
        private static string RemoveDirectoryTrailingSlash(string directoryPath)
        {
            Utils.TrimEnd(Path.DirectorySeparatorChar.ToString(), ref directoryPath, StringComparison.Ordinal);
            Utils.TrimEnd(Path.AltDirectorySeparatorChar.ToString(), ref directoryPath, StringComparison.Ordinal);
            return directoryPath;
        }

        /// <summary>
        /// Creates the package and writes the shared entries: the original order, the summarize
        /// method, the original CEL list and the sample table, each only when its input is present.
        /// If any write fails, the package is disposed and the exception rethrown, so callers only
        /// ever hold a fully initialized result.
        /// </summary>
        private TACResult CreateTACResult(string tacResultPath, string[] celFilePaths, string resultName, Config.TACArrayConfigVersion configVersion, Config.ProbesetSummarizeMethod summarizeMethod, PercentilesInfo[] percentiles, bool hasPValue)
        {
            // create and open tac file
            TACResult tacResult = TACResult.Create(tacResultPath, resultName, this._analysisType, this._arrayType, this._attributeTable,
                configVersion, this._libPath, this._algorithmSetting, hasPValue);
            
            try
            {
                if (_originalOrders != null)
                {
                    using (var writer = new StreamWriter(tacResult.GetNewDestinationStream("original_orders.txt", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed)))
                    {
                        writer.Write(Utils.SerializeInts(_originalOrders));
                    }
                }

                // summarize method
                if(summarizeMethod != null)
                {
                    summarizeMethod.SaveToStream(tacResult.GetNewDestinationStream("summarize_method.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
                }

                // original input cel file list
                if(celFilePaths != null)
                {
                    WriteCELFileListIntoTAC(tacResult, celFilePaths);
                }

                SampleTableHelper.WriteSampleTable(tacResult, _attributeTable, percentiles);
            }
            catch
            {
                TryDisposeResult(tacResult);
                throw;
            }
            return tacResult;
        }

        /// <summary>
        /// Stored in the package as a "cel_files" header followed by one path per line, in row
        /// order.
        /// </summary>
        private void WriteCELFileListIntoTAC(TACResult tacResult, string[] celFilePaths)
        {
            using(StreamWriter writer = new StreamWriter(tacResult.GetNewDestinationStream("cel_files.txt", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed)))
            {
                writer.WriteLine("cel_files");
                for(int i = 0; i < celFilePaths.Length; i++)
                {
                    writer.WriteLine(celFilePaths[i]);
                }
            }
        }

        /// <summary>
        /// Overwrites the file with the header line and one path per line; this is the list format
        /// passed to the executable through --cel-files.
        /// </summary>
        private static void CreateCELFileList(string filePath, List<string> celFiles, string header)
        {
            using (StreamWriter file = new StreamWriter(filePath))
            {
                file.WriteLine(header);
                for (int i = 0; i < celFiles.Count; i++)
                {
                    file.WriteLine(celFiles[i]);
                }
            }
        }

        /// <summary>
        /// Writes the column IDs as a header, then one line per row starting with
        /// "File_&lt;index&gt;", e.g. columns A,B and row 0 values 1,0 give "A\tB" then
        /// "File_0\t1\t0". The header has no label over the row-name column.
        /// </summary>
        private static void WriteDesignMatrix(DesignMatrix designMatrix, string filePath)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                writer.WriteLine(string.Join("\t", designMatrix.Columns.Select(c => c.ID)));
                for (int rowIndex = 0; rowIndex < designMatrix.Rows.Count; rowIndex++)
                {
                    writer.WriteLine("File_" + rowIndex + "\t" + string.Join("\t", designMatrix.Rows[rowIndex].Values));
                }
            }
        }

        /// <summary>
        /// Writes the contrast IDs as a header, then one line per combination with each contrast's
        /// value at that combination's index; every contrast's Values must have an entry for each
        /// combination.
        /// </summary>
        private static void WriteContrastMatrix(ContrastMatrix contrastMatrix, string filePath)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                writer.WriteLine(string.Join("\t", contrastMatrix.Contrasts.Select(c => c.ID)));
                for (int i = 0; i < contrastMatrix.Combinations.Count; i++)
                {
                    writer.WriteLine(contrastMatrix.Combinations[i].ID + "\t" + string.Join("\t", contrastMatrix.Contrasts.Select(c => c.Values[i])));
                }
            }
        }

        /// <summary>
        /// Copies selected annotation columns into the transcript table tc_table. Several source
        /// names feed the same target column, e.g. "symbol", "gene_symbol" and "gene symbol" all
        /// map to GeneSymbol, and gene_assignment is listed three times to fill three separate
        /// targets.
        /// </summary>
        private void ReadAnnotations(TACResult tacResult, string annotationFilePath)
        {
            List<AnnotationColumnInfo> columns = new List<AnnotationColumnInfo>();
            {
                columns.Add(new AnnotationColumnInfo("gene_assignment", "Public Gene IDs", "PublicGeneIDs", 0));
                columns.Add(new AnnotationColumnInfo("gene_assignment", "Gene Symbol", "GeneSymbol", 1));
                columns.Add(new AnnotationColumnInfo("gene_assignment", "Description", "Description", 2));
                columns.Add(new AnnotationColumnInfo("public_transcript_id", "Public Gene IDs", "PublicGeneIDs"));
                columns.Add(new AnnotationColumnInfo("symbol", "Gene Symbol", "GeneSymbol"));
                columns.Add(new AnnotationColumnInfo("gene_symbol", "Gene Symbol", "GeneSymbol"));
                columns.Add(new AnnotationColumnInfo("gene symbol", "Gene Symbol", "GeneSymbol"));
                columns.Add(new AnnotationColumnInfo("description", "Description", "Description"));
                columns.Add(new AnnotationColumnInfo("gene title", "Description", "Description"));

                columns.Add(new AnnotationColumnInfo("target genes", "Target Gene Symbols", "TargetGenes", 2));
                columns.Add(new AnnotationColumnInfo("target genes", "Validated Gene Symbols", "ValidatedGenes", 2, 3, "validated"));

                columns.Add(new AnnotationColumnInfo("transcript id(array design)", "Transcript ID(Array Design)", "TranscriptID_ArrayDesign"));

                columns.Add(new AnnotationColumnInfo("accession", "Accession", "Accession"));
            }
            AnnotationColumnCreator.CreateAnnotationColumns(tacResult.TableManager.GetTableAccessor("tc_table"), annotationFilePath, true, columns, true, true, _cancellationToken);
        }

        /// <summary>
        /// Writes two header lines, the script's type name for each column and then
        /// "Attribute_&lt;c&gt;". Each row follows as "File_&lt;r&gt;" plus one field per column:
        /// real covariates parsed and rewritten in English format, every other column written as
        /// the value's index in its Levels (e.g. levels ctrl,treat and value treat give 1; a value
        /// not in Levels gives -1).
        /// </summary>
        private static void WriteAttributeMatrix(TACAttributeTable attributeTable, string filePath)
        {
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                string[] fields = new string[attributeTable.ColumnCount];
                for (int c = 0; c < attributeTable.ColumnCount; c++)
                {
                    fields[c] = TACAttributeColumnTypeNameConverter.GetLimmaColumnName(attributeTable.Columns[c].ColumnType);
                }
                writer.WriteLine(string.Join("\t", fields));

                for (int c = 0; c < attributeTable.ColumnCount; c++)
                {
                    fields[c] = "Attribute_" + c;
                }
                writer.WriteLine(string.Join("\t", fields));

                for (int r = 0; r < attributeTable.RowCount; r++)
                {
                    int firlds_index = 0;
                    foreach (TACAttributeColumn column in attributeTable.Columns)
                    {
                        if (column.ColumnType == TACAttributeColumnType.RealCovariate)
                        {
                            float value = float.Parse(column.Values[r]);
                            fields[firlds_index++] = value.ToString(Utils.EnglishCulture);
                        }
                        else
                        {
                            fields[firlds_index++] = column.Levels.IndexOf(column.Values[r]).ToString();
                        }
                    }

                    writer.WriteLine(string.Format("File_{0}\t{1}", r, string.Join("\t", fields)));
                }
            }
        }

        /// <summary>
        /// True when two rows share the same value in every factor column (replicated samples).
        /// Also true when a Normal or Interaction contrast has exactly two groups and either group
        /// holds more than one sample. With no factor columns every row key is empty, so any table
        /// with two or more rows returns true.
        /// </summary>
        public static bool SupportPValue(TACAttributeTable attributeTable, ContrastMatrix contrastMatrix)
        {
            if(attributeTable == null || contrastMatrix == null)
                return false;

            // replicated samples: two rows share the same factor levels
            HashSet<string> levelKeys = new HashSet<string>();
            TACAttributeColumn[] factors = attributeTable.Columns.Where(c => c.ColumnType == TACAttributeColumnType.Factor).ToArray();
            foreach(TACAttributeRow row in attributeTable.Rows)
            {
                List<string> levels = new List<string>(factors.Length);
                foreach(TACAttributeColumn factor in factors)
                {
                    levels.Add(row[factor]);
                }
                // A newline separator keeps the combined key distinct for most level values, e.g.
                // "a"+"bc" and "ab"+"c" differ.
                string levelKey = string.Join("\n", levels);
                if(levelKeys.Contains(levelKey))
                    return true;
                levelKeys.Add(levelKey);
            }

            foreach(Contrast contrast in contrastMatrix.Contrasts)
            {
                if(contrast.ContrastType == ContrastType.Normal || contrast.ContrastType == ContrastType.Interaction)
                {
                    if(contrast.Groups != null && contrast.Groups.Length == 2)
                    {
                        if(contrast.Groups[0].Length > 1 || contrast.Groups[1].Length > 1)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the log and deletes the registered temp files; safe after RunAnalysis, whose
        /// finally block has already run the cleanup and emptied the list.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if(this._logWriter != null)
                {
                    this._logWriter.Close();
                    _logWriter = null;
                }
            }
            catch { }

            CleanUpTempFiles();
        }

        /// <summary>
        /// Does nothing when KeepAllTempFiles is set. After a failure only the delete-on-fail files
        /// (the input blobs) are removed and the rest are kept for inspection; after success all
        /// are removed. Clearing the list makes later calls no-ops.
        /// </summary>
        private void CleanUpTempFiles()
        {
            if(this._tempFiles != null && _tempFiles.Count > 0 && !Config.ConfigService.Instance.GetConfigValueBool("KeepAllTempFiles", null, false))
            {
                foreach(TempFileInfo tempFile in _tempFiles)
                {
                    if(Failed)
                    {
                        if(tempFile.DeleteOnFail) Utils.TryDelete(tempFile.FilePath);
                    }
                    else
                    {
                        Utils.TryDelete(tempFile.FilePath);
                    }
                }
                _tempFiles.Clear();
            }
        }
    }
}
