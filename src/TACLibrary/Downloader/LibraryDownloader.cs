/*
 * Queries a remote file-listing service for library file metadata, then downloads the listed files
 * as zip archives into the library folder and unzips each one in place. The constructor builds the
 * authenticated query URL once. The lookup methods append query strings to it and parse the JSON
 * reply into LibraryInfoJSON records. Download fetches files one after another on a single
 * WebClient, reports progress through Status and the StatusChanged event, and checks the
 * cancellation token between and during files. Static helpers list the library files a
 * configuration needs but lacks, and fetch an array's configuration file when it is absent or the
 * listing is newer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using TACLibrary.Config;

namespace TACLibrary.Downloader
{
    public class LibraryDownloader
    {
        /// <summary>
        /// Format template: {0} and {1} receive the URL-escaped user name and the decrypted
        /// password. Lookups then append "&amp;" plus a query string.
        /// </summary>
        private const string NET_AFFX_BASE_URL = "https://library-files.example/api/file?license=AFFX&user={0}&password={1}";
        private const string CANCELLED_MESSAGE = "NetAffx Download Cancelled";

        /// <summary>
        /// Full listing URL with credentials already filled in, built once and reused by every
        /// lookup.
        /// </summary>
        private readonly string _netAffxUrl;
        private readonly string _libPath;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Polled by Download and by its progress handler. The token comes from the caller and is
        /// never reset here.
        /// </summary>
        public bool IsCancelling
        {
            get
            {
                return _cancellationToken.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Replaced with a new instance at the start of each download. StatusChanged hands
        /// subscribers this same object, which is then changed in place as work goes on.
        /// </summary>
        public LibraryDownloadStatus Status { get; private set; }
        public event EventHandler<LibraryDownloadStatus> StatusChanged;

        public LibraryDownloader(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _libPath = ConfigService.Instance.LibraryPath;
            // Fails in the constructor, so no download can start into a folder that does not
            // exist.
            if (!Directory.Exists(_libPath))
            {
                throw new Exception("The library folder does not exist: " + _libPath);
            }

            string netAffxUser = ConfigService.Instance.GetConfigValue("NetAffxUser", "NetAffx");
            string netAffxPassword = ConfigService.Instance.GetConfigValue("NetAffxPassword", "NetAffx");
            string netAffxPassword_decrypted = Utils.Decrypt(netAffxPassword);

            string netAffxUrl = string.Empty;
            // A template read from a file next to the assembly overrides the built-in one. Any
            // read error, or a blank file, falls back to NET_AFFX_BASE_URL.
            try
            {
                string filePath = Path.Combine(Utils.GetAssemblyDirectory(), "NetAffxAnnotationListingUrl");
                if (File.Exists(filePath))
                {
                    netAffxUrl = File.ReadAllText(filePath);
                }
            }
            catch
            {
                netAffxUrl = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(netAffxUrl))
            {
                netAffxUrl = NET_AFFX_BASE_URL;
            }

            // Escaping keeps characters such as '&' or '=' in the user name or password from
            // breaking the query string.
            netAffxUrl = string.Format(netAffxUrl, Uri.EscapeDataString(netAffxUser), Uri.EscapeDataString(netAffxPassword_decrypted));

            _netAffxUrl = netAffxUrl;
        }

        public LibraryInfoJSON GetFileInfo(string arrayType, string fileName)
        {
            LibraryInfoJSON[] files = GetFileInfosByNames(arrayType, fileName);
            if (files == null)
            {
                return null;
            }

            // The reply can hold entries for other names or invalid ones. Only a valid entry whose
            // name matches ignoring case is returned, else null.
            return files.FirstOrDefault(f => f.IsValid() && fileName.Equals(f.name, StringComparison.OrdinalIgnoreCase));
        }

        public LibraryInfoJSON[] GetFileInfosByNames(string arrayType, params string[] fileNames)
        {
            LibraryInfoJSON[] fileInfos = GetFileInfosByNames_Internal(arrayType, fileNames);
            // With an array type, names the array-specific query did not return are asked for
            // again without an array type. Those generic entries are appended after the specific
            // ones. For names a and b where only a comes back for the array, a second query asks
            // for b alone. Without an array type, only one query is made.
            if (!string.IsNullOrEmpty(arrayType))
            {
                var missingFileNames = new List<string>();
                for (int i=0; i < fileNames.Length; i++)
                {
                    if (fileInfos == null || !fileInfos.Any(f => f.name.Equals(fileNames[i], StringComparison.OrdinalIgnoreCase)))
                    {
                        missingFileNames.Add(fileNames[i]);
                    }
                }

                LibraryInfoJSON[] genericFileInfos = GetFileInfosByNames_Internal(string.Empty, missingFileNames.ToArray());
                if (genericFileInfos != null)
                {
                    var allFileInfos = new List<LibraryInfoJSON>(fileInfos.Length + genericFileInfos.Length);
                    if (fileInfos != null)
                    {
                        allFileInfos.AddRange(fileInfos);
                    }

                    allFileInfos.AddRange(genericFileInfos);
                    fileInfos = allFileInfos.ToArray();
                }
            }

            return fileInfos;
        }

        private LibraryInfoJSON[] GetFileInfosByNames_Internal(string arrayType, params string[] fileNames)
        {
            // Names are joined with commas into one files= parameter, so a single request covers
            // all of them.
            var queryString = string.Format("files={0}", string.Join(",", fileNames));
            if (!string.IsNullOrEmpty(arrayType))
            {
                queryString = queryString + "&array_type=" + arrayType;
            }

            return GetFileInfos_Internal(queryString);
        }

        public LibraryInfoJSON[] GetFileInfosByTypes(string fileType)
        {
            return GetFileInfos_Internal(string.Format("file_type={0}", fileType));
        }

        private LibraryInfoJSON[] GetFileInfos_Internal(string queryString)
        {
            try
            {
                // _netAffxUrl already holds a '?' and parameters, so the extra query is joined
                // with '&'.
                var url = string.Format("{0}&{1}", _netAffxUrl, queryString);
                using (WebClient wb = ConfigService.Instance.GetWebClient())
                {
                    var fileInfos = LibraryInfoJSON.Parse(wb.DownloadString(url));
                    // Null or invalid records are dropped and the rest are sorted by package name,
                    // so callers see a stable order.
                    return fileInfos.Where(l => l != null && l.IsValid())
                        .OrderBy(l => l.pkg_name).ToArray();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a parse error, reaches the caller as one exception that
                // asks for a retry and carries the original as its inner exception.
                throw WrapException(ex);
            }
        }

        private Exception WrapException(Exception ex)
        {
            return new Exception("Unable to retrieve library files information from NetAffx. \nPlease try again. \n\n" + ex.Message, ex);
        }

        private void RaiseDownloadStatusEvent()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, Status);
            }
        }

        /// <summary>
        /// Resets Status and reports the lookup step before the query runs. The overload called
        /// afterwards resets Status again.
        /// </summary>
        public void Download(string arrayType, params string[] fileNames)
        {
            Status = new LibraryDownloadStatus();
            Status.StatusMessage = "Retrieving information from NetAffx";
            RaiseDownloadStatusEvent();

            LibraryInfoJSON[] finfos = GetFileInfosByNames(arrayType, fileNames);
            Download(finfos);
        }

        public void DownloadTo(LibraryInfoJSON file, string destPath)
        {
            Download(new LibraryInfoJSON[] { file }, new string[] { destPath });
        }

        public void Download(LibraryInfoJSON file)
        {
            Download(new LibraryInfoJSON[] { file });
        }

        /// <summary>
        /// When given, destinationFilePaths is matched to files by position and needs at least as
        /// many entries as files. Otherwise each file goes to its own name inside the library
        /// folder.
        /// </summary>
        public void Download(LibraryInfoJSON[] files, string[] destinationFilePaths = null)
        {
            if (files == null || files.Length == 0)
            {
                // Nothing to download. Return.
                return;
            }

            Status = new LibraryDownloadStatus();

            long totalBytesRecieved = 0;
            var stopWatch = new Stopwatch();
            int previousProgress = -1;

            // One client serves every file in this call. The finally block disposes it, so it is
            // not used again afterwards.
            var webClient = ConfigService.Instance.GetWebClient();

            // Setup a handler to update the ui
            DownloadProgressChangedEventHandler progressChangedEventHandler = (sender, e) =>
            {
                // Cancellation during a transfer is handled here. CancelAsync makes the client end
                // the transfer as cancelled, which then raises the completion handler.
                if (IsCancelling)
                {
                    webClient.CancelAsync();
                    return;
                }

                // Events are raised only when the per-file percentage rises by at least one point.
                // previousProgress is reset to -1 before each file, so the first report of each
                // file passes.
                if (e.ProgressPercentage - previousProgress >= 1)
                {
                    previousProgress = e.ProgressPercentage;

                    // Compressed sizes of earlier files plus what this file has received so far.
                    Status.BytesDownloaded = totalBytesRecieved + e.BytesReceived;
                    if (e.TotalBytesToReceive <= 0)
                    {
                        Status.DownloadSpeed = 0;
                    }
                    else
                    {
                        // Megabytes per second over the stopwatch's accumulated time: 10,485,760
                        // bytes after 5 s gives 10 / 5 = 2. Unzip time is excluded, because the
                        // stopwatch is stopped before each unzip and Start resumes it without
                        // resetting.
                        Status.DownloadSpeed = ((Status.BytesDownloaded / 1024.0) / 1024.0) / stopWatch.Elapsed.TotalSeconds;
                    }
                    
                    // A fraction from 0 to 1 of all files' compressed sizes: 50 of 200 bytes gives
                    // 0.25. With a total of zero it reports 1.
                    Status.OverallProgress = Status.TotalBytes > 0 ? Convert.ToDouble(Status.BytesDownloaded) / Status.TotalBytes : 1;
                    
                    RaiseDownloadStatusEvent();
                }
            };

            Exception downloadError = null;
            bool downloadCompleted = false;

            // Runs for success, error and cancellation alike. The loop below waits on
            // downloadCompleted and then works out which case it was.
            AsyncCompletedEventHandler downloadFileCompletedHandler = (sender, e) =>
            {
                downloadError = e.Error;
                downloadCompleted = true;
            };

            webClient.DownloadProgressChanged += progressChangedEventHandler;
            webClient.DownloadFileCompleted += downloadFileCompletedHandler;

            int fileIndex;

            try
            {
                if (IsCancelling)
                {
                    throw new Exception(CANCELLED_MESSAGE);
                }

                // Now start downloading the files
                Status.StatusMessage = "Connected to NetAffx. Begin downloading library files";
                // Progress is measured against the compressed sizes the service listed, not sizes
                // read from the responses.
                Status.TotalBytes = files.Sum(f => f.size_compressed);
                RaiseDownloadStatusEvent();

                fileIndex = 1;
                foreach (LibraryInfoJSON file in files)
                {
                    // Start resumes the same stopwatch for each file, so speed is averaged across
                    // all files so far.
                    stopWatch.Start();
                    if (IsCancelling)
                    {
                        throw new Exception(CANCELLED_MESSAGE);
                    }

                    Status.StatusMessage = string.Format("Downloading {0} ({1} out of {2})", file.name, fileIndex, files.Length);

                    string destFilePath;
                    if (destinationFilePaths != null)
                    {
                        destFilePath = destinationFilePaths[fileIndex - 1];
                    }
                    else
                    {
                        destFilePath = GetLibraryFilePath(file.name);
                    }

                    // The archive is downloaded beside the target under a .zip suffix, then
                    // unpacked to the target and deleted.
                    string tempFilePath = destFilePath + ".zip";

                    // Flags are reset before starting, so values left from the previous file
                    // cannot end this wait early.
                    downloadError = null;
                    downloadCompleted = false;
                    previousProgress = -1;
                    webClient.DownloadFileAsync(new Uri(file.path, UriKind.Absolute), tempFilePath);

                    // Blocks the calling thread, checking every 500 ms, until the completion
                    // handler has run.
                    while (!downloadCompleted)
                    {
                        Thread.Sleep(500);
                    }

                    // Tested before the error, so a cancelled transfer raises the cancellation
                    // message rather than its own error. The partial archive is removed first.
                    if (IsCancelling)
                    {
                        Utils.TryDelete(tempFilePath);
                        throw new Exception(CANCELLED_MESSAGE);
                    }

                    if (downloadError != null)
                    {
                        throw downloadError;
                    }

                    // Adds the listed compressed size, not the bytes actually received, so
                    // BytesDownloaded stays in step with TotalBytes.
                    totalBytesRecieved += file.size_compressed;

                    Status.StatusMessage = string.Format("Unzipping {0} ({1} out of {2})", file.name, fileIndex, files.Length);
                    Status.BytesDownloaded = totalBytesRecieved;
                    RaiseDownloadStatusEvent();

                    stopWatch.Stop();
                    Unzip(tempFilePath, destFilePath);

                    fileIndex++;
                }

                // Done
                Status.StatusMessage = "Finished downloading file(s) from NetAffx";
                Status.DownloadSpeed = 0;
                // On completion both byte fields are set to -1 and progress to 1 before the final
                // event.
                Status.TotalBytes = -1;
                Status.BytesDownloaded = Status.TotalBytes;
                Status.OverallProgress = 1;
                RaiseDownloadStatusEvent();
            }
            catch (Exception ex)
            {
                // Cancellation, lookup, transfer and unzip failures all reach the caller wrapped
                // in one exception with this prefix.
                throw new Exception(
                    "An error occurred while downloading from NetAffx: " + ex.Message,
                    ex);
            }
            finally
            {
                // Handlers are detached before disposal, whether the loop finished or threw.
                webClient.DownloadProgressChanged -= progressChangedEventHandler;
                webClient.DownloadFileCompleted -= downloadFileCompletedHandler;
                webClient.Dispose();
            }
        }

        private string GetLibraryFilePath(string fileName)
        {
            // The joined path is normalised and must stay under the library folder. The trailing
            // separator keeps a sibling such as "lib2" from matching "lib". A name like "..\x"
            // resolves outside and is rejected.
            string libFullPath = Path.GetFullPath(_libPath);
            string fullPath = Path.GetFullPath(Path.Combine(libFullPath, fileName));
            string basePrefix = libFullPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? libFullPath
                : libFullPath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid library file name: " + fileName);
            }

            // Returns the joined path, not the normalised one, once the check has passed.
            return Path.Combine(_libPath, fileName);
        }

        private static void Unzip(string zipFilePath, string destFilePath)
        {
            try
            {
                using (Stream zipStream = File.OpenRead(zipFilePath))
                using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Handle the most common use case where the output zip should only contain one file within it.
                    if (zip.Entries.Count == 1)
                    {
                        // A single entry is written to destFilePath, whatever its name inside the
                        // archive.
                        using (Stream input = zip.Entries[0].Open())
                        using (var output = new FileStream(destFilePath, FileMode.Create))
                        {
                            input.CopyTo(output);
                        }
                    }
                    else if (zip.Entries.Count > 1)
                    {
                        // else just extract everything into the destFilePath containing folder.
                        string extractFolder = Path.GetDirectoryName(destFilePath);
                        // Several entries are each written under their own file name into the
                        // target's folder, so destFilePath itself may not be created. An empty
                        // archive writes nothing.
                        foreach (var entry in zip.Entries)
                        {
                            using (Stream input = entry.Open())
                            using (var output = new FileStream(Path.Combine(extractFolder, entry.Name), FileMode.Create))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }

                // Delete zip file after done
                Utils.TryDelete(zipFilePath);
            }
            catch
            {
                // On any failure, both the archive and any partial output are removed before the
                // exception is rethrown.
                Utils.TryDelete(zipFilePath);
                Utils.TryDelete(destFilePath);
                throw;
            }
        }

        /// <summary>
        /// Returns file names relative to libPath, deduplicated ignoring case. It checks the given
        /// method's file parameters, optionally every configured method's, and the configuration's
        /// annotation files.
        /// </summary>
        public static string[] CheckForMissingFiles(TACArrayConfigVersion configVersion, ProbesetSummarizeMethod method, string libPath, bool checkAllSummarizationMethods = false)
        {
            var missingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CheckSummarizationMethod(method, missingFiles, libPath);

            if (checkAllSummarizationMethods && configVersion.ProbesetSummarize != null)
            {
                foreach (ProbesetSummarizeMethod curMethod in configVersion.ProbesetSummarize.Methods)
                {
                    CheckSummarizationMethod(curMethod, missingFiles, libPath);
                }
            }

            foreach (TACAnnotationFile annotationFile in configVersion.Annotations)
            {
                if (!string.IsNullOrEmpty(annotationFile.FileName) &&
                    !File.Exists(Path.Combine(libPath, annotationFile.FileName)))
                {
                    missingFiles.Add(annotationFile.FileName);
                }
            }

            return missingFiles.ToArray();
        }

        private static void CheckSummarizationMethod(ProbesetSummarizeMethod method, HashSet<string> missingFiles, string libPath)
        {
            if (method == null)
            {
                return;
            }

            foreach (ProbesetSummarizeParameter param in method.Parameters.Values)
            {
                // Only parameters flagged as files with a non-empty value are checked. Their value
                // is taken as a name inside libPath.
                if (param.IsFile && !string.IsNullOrEmpty(param.Value) &&
                    !File.Exists(Path.Combine(libPath, param.Value)))
                {
                    missingFiles.Add(param.Value);
                }
            }
        }

        public static void DownloadOrUpdateConfigurationFile(string arrayType)
        {
            // Any failure, from lookup to unzip, is swallowed, so the caller gets no error.
            try
            {
                // Uses its own downloader, which can't be cancelled.
                var downloader = new LibraryDownloader(CancellationToken.None);
                LibraryInfoJSON infoJSON = downloader.GetFileInfo(arrayType, arrayType + ".tac_array_config");
                if (infoJSON == null)
                {
                    return;
                }

                string configFilePath = Path.Combine(ConfigService.Instance.LibraryPath, arrayType + ".tac_array_config");
                // Downloads when the file is absent, or when the listing's date is later than the
                // file's last write time.
                if (!File.Exists(configFilePath))
                {
                    downloader.Download(infoJSON);
                }
                else
                {
                    var file = new FileInfo(configFilePath);
                    if (HasUpdates(file.LastWriteTimeUtc, infoJSON))
                    {
                        downloader.Download(infoJSON);
                    }
                }
            }
            catch { }
        }

        public static bool HasUpdates(DateTime fileLastWriteTimeUtc, LibraryInfoJSON info)
        {
            DateTime infoDate;
            // The date must match the yyyyMMdd-HH:mm:ss pattern exactly. An empty or unparseable
            // date means no update. A parsed date is compared directly with the file's UTC write
            // time.
            if (!string.IsNullOrEmpty(info.date) && DateTime.TryParseExact(info.date, "yyyyMMdd-HH:mm:ss",
                null, System.Globalization.DateTimeStyles.None, out infoDate) &&
                fileLastWriteTimeUtc < infoDate)
            {
                return true;
            }

            return false;
        }
    }
}
