/*
 * Converts a set of CHP files into one binary blob that holds a probeset-by-sample matrix of
 * signals, plus an optional matching matrix of Detection (DABG) values. Write makes two passes
 * over the inputs. The first pass decides whether every file has a float Detection column. The
 * second pass reads each file's probeset IDs and signals, and creates the blob from the first
 * file's IDs. It then feeds each sample's column into an in-memory cache. Full cache batches are
 * written into the blob in slices of probeset rows. A box-plot percentile summary is also returned
 * for each file. Verify re-reads a finished blob and compares it value by value with the source
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Affymetrix.Data.Calvin;
using TACLibrary.Calvin;
using TACLibrary.SampleData;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// Write leaves the output stream open once the blob has been created, and only Dispose flushes
    /// and closes it. Callers therefore need to dispose the writer to finish the file.
    /// </summary>
    public class BlobWriter : IDisposable
    {
        /// <summary>
        /// List of chp files to load signals and DABGs from.
        /// </summary>
        private readonly string[] _chpFilePaths;

        private readonly string _outputBlobFilePath;
        /// <summary>
        /// Opened by InitializeBlob and kept open for every later slice read and write, until
        /// Dispose.
        /// </summary>
        private Stream _outputBlobStream;
        /// <summary>
        /// Bytes in one probeset row of a matrix, which is 4 bytes per sample. With 1000 CHP files
        /// a row is 4000 bytes.
        /// </summary>
        private long _rowSize;
        private bool _hasDABG;
        /// <summary>
        /// Byte offset of the signal matrix, which follows the header and the ID strings. The value
        /// (probeset p, sample s) is at _dataStart + p * _rowSize + s * 4.
        /// </summary>
        private long _dataStart;
        /// <summary>
        /// Start of the DABG matrix, directly after the signal matrix. It is only set when DABG
        /// values are present.
        /// </summary>
        private long _dabgStart;
        /// <summary>
        /// Maximum number of samples held in _cachedData before they are written to the file as one
        /// batch.
        /// </summary>
        private int _sampleCacheCount;
        /// <summary>
        /// Number of probeset rows read and written per slice when a cached batch is flushed.
        /// </summary>
        private int _probesetCacheCount;
        private int _probesetCount;
        /// <summary>
        /// Created in InitializeBlob, so InitializeBlob must run before the first WriteData call.
        /// Entries are added in increasing sample order, so a batch always covers a contiguous run
        /// of sample columns.
        /// </summary>
        private List<SampleData> _cachedData;
        /// <summary>
        /// Reused slice buffer, sized by GetOrCreateBuffer, so each slice does not allocate a new
        /// array.
        /// </summary>
        private byte[] _rowBuffer = new byte[0];

        /// <summary>
        /// Long-running operations should periodically check this token to see if the user has attempted to cancel.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Delegate invoked to post user status updates to the GUI during long-running operations.
        /// </summary>
        private readonly Action<string> _statusUpdate;

        /// <summary>
        /// Stores the progress of the operation in the last status update.
        /// </summary>
        private double _previousProgress;

        public BlobWriter(string[] chpFilePaths, string outputBlobFilePath, CancellationToken cancellationToken, Action<string> statusUpdate)
        {
            _cancellationToken = cancellationToken;
            _chpFilePaths = chpFilePaths;
            _outputBlobFilePath = outputBlobFilePath;
            _statusUpdate = statusUpdate;
        }

        /// <summary>
        /// Returns one PercentilesInfo per input file, in the order of _chpFilePaths. Every file
        /// must have the same probeset IDs in the same row order as the first file, or an exception
        /// is thrown.
        /// </summary>
        public PercentilesInfo[] Write()
        {
            int probesetCount = -1;
            string[] probesetIDs = null;
            PercentilesInfo[] percentilesInfo = new PercentilesInfo[_chpFilePaths.Length];
            // DABG values are written only if every file has a float column named Detection
            // (case-insensitive). One file without it turns DABG off for the whole blob.
            bool hasDetection = true;
            for (int i = 0; i < _chpFilePaths.Length; i++)
            {
                using (Stream inputStream = File.OpenRead(_chpFilePaths[i]))
                {
                    CalvinProcessor.OpenCalvinData(inputStream, out CalvinData data);
                    CalvinHelper.GetSignalDatasetInfo(data, out string inputDataGroupName, out string inputDataSetName, out _, out _);
                    var detectionColumn = data.DataGroups[inputDataGroupName].DataSets[inputDataSetName].Columns.FirstOrDefault(c => "Detection".Equals(c.Name, StringComparison.OrdinalIgnoreCase) && c.Type == CalvinType.Float);
                    if (detectionColumn == null)
                    {
                        hasDetection = false;
                        break;
                    }
                }
            }
            // Second pass: read each file fully, check it against the first file, and hand its
            // columns to the cache.
            for (int i = 0; i < _chpFilePaths.Length; i++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                using (Stream inputStream = File.OpenRead(_chpFilePaths[i]))
                {
                    string columnName;
                    CalvinProcessor processor = CalvinProcessor.OpenCalvinData(inputStream, out CalvinData data);
                    CalvinHelper.GetSignalDatasetInfo(data, out string dataGroupName, out string dataSetName, out columnName, out bool isZScored);
                    uint rowCount = processor.GetDataSetRowCount(dataGroupName, dataSetName);
                    if (rowCount <= 0)
                    {
                        rowCount = 1;
                    }

                    using (var cursor = processor.OpenDataSet(dataGroupName, dataSetName, rowCount, true))
                    {
                        // The probeset ID column is chosen in three steps. First an exact name
                        // match, then any column whose name contains "Probe", then the first ASCII
                        // string column. A column that is found but is not a Column<string>
                        // becomes null after the cast, which moves the search to the next step.
                        var probesetNameColumn = cursor.Columns.FirstOrDefault(c => "ProbeSetName".Equals(c.Name, StringComparison.OrdinalIgnoreCase) || "Probe Set Name".Equals(c.Name, StringComparison.OrdinalIgnoreCase)) as Column<string>;
                        if (probesetNameColumn == null)
                        {
                            probesetNameColumn = cursor.Columns.FirstOrDefault(c => c.Name.IndexOf("Probe", StringComparison.OrdinalIgnoreCase) >= 0) as Column<string>;
                        }

                        if (probesetNameColumn == null)
                        {
                            probesetNameColumn = cursor.Columns.FirstOrDefault(c => c.Type == CalvinType.Ascii || c.Type == CalvinType.AsciiEncodedStrings) as Column<string>;
                        }

                        if (probesetNameColumn == null)
                        {
                            throw new Exception("Unable to find probeset name column in the chp file.");
                        }

                        int probesetNameColumnOffset = cursor.GetColumnOffset(probesetNameColumn);

                        // The signal column name comes from GetSignalDatasetInfo, and the match
                        // here is exact and case-sensitive.
                        var signalColumn = (Column<float>) cursor.Columns.First(c => c.Name == columnName);
                        int signalColumnOffset = cursor.GetColumnOffset(signalColumn);
                        Column<float> detectionColumn = null;
                        int detectionColumnOffset = -1;
                        if (hasDetection)
                        {
                            detectionColumn = cursor.Columns.First(c => "Detection".Equals(c.Name, StringComparison.OrdinalIgnoreCase)) as Column<float>;
                            detectionColumnOffset = cursor.GetColumnOffset(detectionColumn);
                        }

                        float[] signals = new float[cursor.RowCount];
                        float[] dabgs = hasDetection ? new float[cursor.RowCount] : null;
                        // The first file defines the probeset count and ID order. Later files are
                        // checked row by row against it.
                        bool isFirstOne = i == 0;
                        if (isFirstOne)
                        {
                            probesetCount = (int) cursor.RowCount;
                            probesetIDs = new string[cursor.RowCount];
                        }
                        else if (probesetCount != cursor.RowCount)
                        {
                            throw new Exception("The imported chp files don't have same number of probesets. Please reanalyze starting with CEL files.");
                        }

                        for (int row = 0; row < cursor.RowCount; row++)
                        {
                            // read the 3 columns we need
                            cursor.Row = row;
                            string probesetID = cursor.GetColumnValue_Fast(probesetNameColumn, probesetNameColumnOffset);
                            if (isFirstOne)
                            {
                                probesetIDs[row] = probesetID;
                            }
                            else if (probesetIDs[row] != probesetID)
                            {
                                throw new Exception("The imported chp files don't have same probeset_ids. Please reanalyze starting with CEL files.");
                            }

                            var signal = cursor.GetColumnValue_Fast(signalColumn, signalColumnOffset);

                            // If chp files are from reference analysis, the signals are z-scored. 
                            if (isZScored)
                            {
                                signal = Utils.LinearToLog(signal);
                            }

                            signals[row] = signal;
                            if (hasDetection)
                            {
                                dabgs[row] = cursor.GetColumnValue_Fast(detectionColumn, detectionColumnOffset);
                            }
                        }

                        // The blob can only be created once the probeset IDs are known, so this
                        // happens after the first file has been read and before its data is
                        // cached.
                        if (isFirstOne)
                        {
                            _cancellationToken.ThrowIfCancellationRequested();
                            InitializeBlob(probesetIDs, hasDetection);
                        }

                        WriteData(signals, dabgs, i);
                        // Percentiles are taken from a sorted copy, because `signals` must stay in
                        // probeset order for the blob.
                        float[] sortedSampleData = new float[_probesetCount];
                        signals.CopyTo(sortedSampleData, 0);
                        Array.Sort(sortedSampleData);
                        percentilesInfo[i] = BoxPlotDataReader.GetPercentiles(sortedSampleData);
                    }
                }
            }

            // Writes the last partial batch, for example the final 2 files of 12 when batches hold
            // 5.
            if (_cachedData != null && _cachedData.Count > 0)
            {
                WriteCache();
            }

            return percentilesInfo;
        }

        /// <summary>
        /// Queues one sample's columns. When the cache reaches _sampleCacheCount samples it writes
        /// them out, then posts progress if it has risen by at least 5 points since the last
        /// update.
        /// </summary>
        private void WriteData(float[] data, float[] dabgs, int sampleIndex)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            _cachedData.Add(new SampleData(sampleIndex, data, dabgs));
            if (_cachedData.Count == _sampleCacheCount)
            {
                WriteCache();
            }

            // Example with 30 files: the second file gives 6.67, so "7% Completed" is posted. The
            // third file gives 10, which is only 3.33 above the last update, so nothing is posted.
            // The fourth gives 13.33 and posts "13%".
            double progress = (sampleIndex + 1) / (_chpFilePaths.Length + .0) * 100;
            if (progress - _previousProgress >= 5)
            {
                _statusUpdate(string.Format("{0}% Completed", (Math.Round(progress))));
                _previousProgress = progress;
            }
        }

        /// <summary>
        /// Writes every cached sample into its own columns of the signal matrix and then of the
        /// DABG matrix. It moves through the file one slice of probeset rows at a time, so memory
        /// is bounded by _probesetCacheCount rows and not by the whole matrix.
        /// </summary>
        private void WriteCache()
        {
            if (_cachedData.Count == 0)
            {
                return;
            }

            _cancellationToken.ThrowIfCancellationRequested();
            int sampleStartIndex = _cachedData[0].SampleIndex;
            // Columns to the left of this batch already hold earlier samples, so each slice must
            // be read back before it is overwritten. The first batch starts at column 0 and skips
            // that read. Columns to the right of a batch are filled when their own batch is
            // written.
            bool readSlice = sampleStartIndex > 0;
            for (int start = 0; start < _probesetCount;)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                // The last slice is shortened to the remaining rows. With 250000 probesets and
                // 100000 rows per slice, the slices hold 100000, 100000 and 50000 rows.
                int count = _probesetCacheCount;
                if (start + count > _probesetCount)
                {
                    count = _probesetCount - start;
                }

                WriteSlice_Signals(start, count, sampleStartIndex, readSlice);
                start += count;
            }

            // The DABG matrix uses the same row layout and slicing as the signal matrix, starting
            // at _dabgStart.
            if (_hasDABG)
                for (int start = 0; start < _probesetCount;)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    int count = _probesetCacheCount;
                    if (start + count > _probesetCount)
                    {
                        count = _probesetCount - start;
                    }

                    WriteSlice_DABGs(start, count, sampleStartIndex, readSlice);
                    start += count;
                }

            // Emptying the cache lets WriteData start the next batch at the next sample index.
            _cachedData.Clear();
        }

        /// <summary>
        /// Returns the shared buffer when its length already matches. Only a differently sized
        /// slice, such as the shorter last one, causes a new allocation.
        /// </summary>
        private byte[] GetOrCreateBuffer(int size)
        {
            if (_rowBuffer.Length == size)
            {
                return _rowBuffer;
            }

            _rowBuffer = new byte[size];
            return _rowBuffer;
        }

        /// <summary>
        /// Read-modify-write of one slice of `count` probeset rows starting at row probesetIndex.
        /// Only the cached samples' columns are replaced, and the whole slice is written back in
        /// one call.
        /// </summary>
        private void WriteSlice_Signals(int probesetIndex, int count, int sampleStartIndex, bool readSlice)
        {
            // preprocess
            int batchSize = _cachedData.Count;
            byte[] buffer = GetOrCreateBuffer((int) (_rowSize * count));
            // Rows are contiguous, so a slice of consecutive probesets is one contiguous byte
            // range in the file.
            long offset = _dataStart + _rowSize * probesetIndex;
            if (readSlice)
            {
                _outputBlobStream.Position = offset;
                _outputBlobStream.Read(buffer, 0, buffer.Length);
            }

            int rowSize = (int) _rowSize;
            for (int r = 0; r < count; r++)
            {
                int i = probesetIndex + r;
                for (int c = 0; c < batchSize; c++)
                {
                    // Example: row size 4000 bytes, batch starting at sample 60, c = 2, r = 3. The
                    // index is 62 * 4 + 3 * 4000 = 12248, which is the cell for sample 62 in the
                    // fourth row of the slice.
                    int bufferIndex = (sampleStartIndex + c) * 4 + r * rowSize;
                    SetBuffer(buffer, bufferIndex, _cachedData[c].Signals[i]);
                }
            }

            _outputBlobStream.Position = offset;
            _outputBlobStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Same procedure as WriteSlice_Signals, but it reads from each cached sample's Dabgs array
        /// and writes into the DABG matrix.
        /// </summary>
        private void WriteSlice_DABGs(int probesetIndex, int count, int sampleStartIndex, bool readSlice)
        {
            // preprocess
            int batchSize = _cachedData.Count;
            byte[] buffer = GetOrCreateBuffer((int) (_rowSize * count));
            // The offset is measured from _dabgStart, because DABG rows follow the whole signal
            // matrix.
            long offset = _dabgStart + _rowSize * probesetIndex;
            if (readSlice)
            {
                _outputBlobStream.Position = offset;
                _outputBlobStream.Read(buffer, 0, buffer.Length);
            }

            int rowSize = (int) _rowSize;
            for (int r = 0; r < count; r++)
            {
                int i = probesetIndex + r;
                for (int c = 0; c < batchSize; c++)
                {
                    int bufferIndex = (sampleStartIndex + c) * 4 + r * rowSize;
                    SetBuffer(buffer, bufferIndex, _cachedData[c].Dabgs[i]);
                }
            }

            _outputBlobStream.Position = offset;
            _outputBlobStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Stores the float's raw IEEE bits lowest byte first, which is the little-endian layout
        /// that BinaryReader.ReadSingle expects in Verify.
        /// </summary>
        private unsafe void SetBuffer(byte[] buffer, int offset, float value)
        {
            uint intValue = *(uint*) &value;
            buffer[offset + 0] = (byte) ((intValue >> 0) & 0xff);
            buffer[offset + 1] = (byte) ((intValue >> 8) & 0xff);
            buffer[offset + 2] = (byte) ((intValue >> 16) & 0xff);
            buffer[offset + 3] = (byte) ((intValue >> 24) & 0xff);
        }

        // Blob file structure (all integers are little endian)
        // int32 - magic number - 0x1B4C40BB
        // int32 - probeset count
        // int32 - reserved
        // int32 - sample count
        // int32 - has dabg - if value is 1 then dabg is present
        // int64 - offset for signal data
        // <for each probset> <int32 - probeset id length> <string - probeset id>
        // <for each sample> <int32 - sample id length> <string - sample id>

        // <for each probeset> <for each sample> <float4 - signal>
        // <for each probeset> <for each sample> <float4 - dabg>

        // InitializeBlob creates the header and initializes the stream so that we can write the data.
        private void InitializeBlob(string[] probesetIDs, bool hasDABG)
        {
            // The probeset count is fixed here for all later slicing and for the array sizes used
            // in Write.
            _probesetCount = probesetIDs.Length;
            _hasDABG = hasDABG;
            using (Stream stream = new FileStream(_outputBlobFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Write the header
                    writer.Write(SampleDataReader.MAGIC_NUMBER);
                    writer.Write(_probesetCount);
                    // Reserved field, written as 0. Verify reads it as a second probeset count, so
                    // with 0 it adds no data bytes and no strings.
                    writer.Write(0);
                    writer.Write(_chpFilePaths.Length);
                    writer.Write(_hasDABG ? 1 : 0);
                    writer.Flush();
                    // store a reference to the position of data start so that we can write it later.
                    var offsetPosition = writer.BaseStream.Position;
                    // Reseve some space for the _dataStart field that we will write later.
                    writer.Write((long) -1);
                    // Write the probeset Ids

                    foreach (string id in probesetIDs)
                    {
                        // Each ID is written as a 4-byte length followed by its characters.
                        writer.Write(id.Length);
                        writer.Write(id.ToCharArray());
                    }

                    for (int i = 0; i < _chpFilePaths.Length; i++)
                    {
                        // Sample IDs are simply the file indexes "0", "1", and so on, in input
                        // order.
                        string id = i.ToString();
                        writer.Write(id.Length);
                        writer.Write(id.ToCharArray());
                    }

                    writer.Flush();
                    // The matrices start right after the last sample ID.
                    _dataStart = writer.BaseStream.Position;

                    // Write the offset for _dataStart
                    writer.Seek((int) offsetPosition, SeekOrigin.Begin);
                    writer.Write(_dataStart);
                }
            }

            // One 4-byte float per sample in each probeset row.
            _rowSize = _chpFilePaths.Length * 4; // each value is 4 bytes long.
            // create writable output stream
            _outputBlobStream = new FileStream(_outputBlobFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Example: 1000 samples and 500000 probesets give 2e9 bytes of signals. The long
            // literal 4L keeps this product from overflowing int. With DABG the total doubles to
            // 4e9 bytes.
            long sampleSignalDataByteCount = _chpFilePaths.Length * 4L * probesetIDs.Length;
            if (hasDABG)
            {
                _dabgStart = _dataStart + sampleSignalDataByteCount;
                sampleSignalDataByteCount *= 2L;
            }

            // Extending the file reserves room for the matrices, so every slice can seek to its
            // offset and write into space that already exists.
            _outputBlobStream.SetLength(_outputBlobStream.Length + sampleSignalDataByteCount);

            // Each sample cache contains signals and optionally dabgs. Each Sample has one value per probeset.
            long sampleCacheSize = probesetIDs.Length * 4L; // bytes in cache for one sample
            if (hasDABG)
            {
                sampleCacheSize *= 2; // double for DABG since they are also cached
            }

            // Batch size aims at about 5e8 bytes of cached data, with at least 2 samples and at
            // most the total sample count. Example: 1000000 probesets with DABG give 8e6 bytes per
            // sample, so 62 samples per batch.
            _sampleCacheCount = Math.Max(2, (int) (5e8 / sampleCacheSize));
            _sampleCacheCount = Math.Min(_chpFilePaths.Length, _sampleCacheCount);
            _cachedData = new List<SampleData>(_sampleCacheCount);

            // Each Probeset cache holds a slice of probeset rows; each row holds one value for every sample
            // (for example if _chpFilePaths.Length == 1000, a row is 1000 * 4 bytes = 4000 bytes long).
            _probesetCacheCount = Math.Max(100, (int)(1e8 / _rowSize));
            _probesetCacheCount = Math.Min(_probesetCount, _probesetCacheCount);
        }

        /// <summary>
        /// Flushes buffered slice writes before closing. Setting the stream to null makes a second
        /// Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_outputBlobStream != null)
            {
                _outputBlobStream.Flush();
                _outputBlobStream.Dispose();
                _outputBlobStream = null;
            }
        }

        /// <summary>
        /// Check routine that throws on the first difference between a blob and its CHP files. It
        /// assumes the blob's sample order matches chpFilePaths and that the matrices follow the
        /// sample IDs directly, as InitializeBlob writes them. Float values are compared for exact
        /// equality.
        /// </summary>
        public static void Verify(string blobFilePath, string[] chpFilePaths)
        {
            string[] probesetIDs = null;
            float[,] signals = null;
            float[,] dabgs = null;
            using (Stream stream = new FileStream(blobFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    int signature = reader.ReadInt32();

                    int probesetCount = reader.ReadInt32();
                    // This reads the reserved header field. It is treated as a count of further
                    // probeset-sized rows and strings, and a blob from InitializeBlob always has 0
                    // here.
                    int exonProbesetCount = reader.ReadInt32();

                    int sampleCount = reader.ReadInt32();
                    bool hasDABG = reader.ReadInt32() == 1;
                    long offset = reader.ReadInt64();
                    long dataSize = stream.Length - offset;
                    // Example: 1000 probesets, 0 reserved, 3 samples gives 12000 bytes, or 24000
                    // bytes with DABG. These must equal the bytes after the stored data offset.
                    long expectedDataSize = (long) probesetCount * sampleCount * 4L + (long) exonProbesetCount * sampleCount * 4L;
                    if (hasDABG)
                    {
                        expectedDataSize *= 2L;
                    }

                    if (expectedDataSize != dataSize)
                    {
                        throw new Exception(string.Format("expected length = {0}, actual length = {1}", expectedDataSize, dataSize));
                    }

                    // The reserved and sample ID strings are read only to move the reader forward
                    // to the signal matrix.
                    probesetIDs = SampleDataReader.ReadStrings(probesetCount, reader);
                    SampleDataReader.ReadStrings(exonProbesetCount, reader);
                    SampleDataReader.ReadStrings(sampleCount, reader);

                    // The matrix is filled row by row, in the same probeset-major order the writer
                    // used, so [s, c] is probeset s of file c.
                    signals = new float[probesetIDs.Length, chpFilePaths.Length];
                    for (int s = 0; s < probesetCount; ++s)
                    {
                        for (int c = 0; c < chpFilePaths.Length; ++c)
                        {
                            signals[s, c] = reader.ReadSingle();
                        }
                    }

                    if (hasDABG)
                    {
                        dabgs = new float[probesetIDs.Length, chpFilePaths.Length];
                        for (int s = 0; s < probesetCount; ++s)
                        {
                            for (int c = 0; c < chpFilePaths.Length; ++c)
                            {
                                dabgs[s, c] = reader.ReadSingle();
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < chpFilePaths.Length; ++i)
            {
                using (Stream inputStream = File.OpenRead(chpFilePaths[i]))
                {
                    string columnName;
                    CalvinProcessor processor = CalvinProcessor.OpenCalvinData(inputStream, out CalvinData data);
                    CalvinHelper.GetSignalDatasetInfo(data, out string dataGroupName, out string dataSetName, out columnName, out bool isZScored);
                    uint rowCount = processor.GetDataSetRowCount(dataGroupName, dataSetName);
                    if (rowCount <= 0)
                    {
                        rowCount = 1;
                    }

                    using (var cursor = processor.OpenDataSet(dataGroupName, dataSetName, rowCount, true))
                    {
                        var probesetNameColumn = cursor.Columns.FirstOrDefault(c => "ProbeSetName".Equals(c.Name, StringComparison.OrdinalIgnoreCase) || "Probe Set Name".Equals(c.Name, StringComparison.OrdinalIgnoreCase)) as Column<string>;
                        if (probesetNameColumn == null)
                        {
                            probesetNameColumn = cursor.Columns.FirstOrDefault(c => c.Name.IndexOf("Probe", StringComparison.OrdinalIgnoreCase) >= 0) as Column<string>;
                        }

                        if (probesetNameColumn == null)
                        {
                            probesetNameColumn = cursor.Columns.FirstOrDefault(c => c.Type == CalvinType.Ascii || c.Type == CalvinType.AsciiEncodedStrings) as Column<string>;
                        }

                        if (probesetNameColumn == null)
                        {
                            throw new Exception("Unable to find probeset name column in the chp file.");
                        }

                        int probesetNameColumnOffset = cursor.GetColumnOffset(probesetNameColumn);

                        var signalColumn = (Column<float>)cursor.Columns.First(c => c.Name == columnName);
                        int signalColumnOffset = cursor.GetColumnOffset(signalColumn);
                        var dabgColumn = cursor.Columns.FirstOrDefault(c => "Detection".Equals(c.Name, StringComparison.OrdinalIgnoreCase)) as Column<float>;
                        int dabgOffset = dabgColumn != null ? cursor.GetColumnOffset(dabgColumn) : -1;
                        // DABG values are compared only when both the CHP file has a Detection
                        // column and the blob holds DABG data.
                        bool hasDABG = dabgColumn != null && dabgs != null;
                        float[] extractedSignals = new float[cursor.RowCount];
                        float[] extractedDabgs = hasDABG ? new float[cursor.RowCount] : null;
                        if (cursor.RowCount != probesetIDs.Length)
                        {
                            throw new Exception("Different probeset count");
                        }

                        for (int row = 0; row < cursor.RowCount; row++)
                        {
                            // read the 3 columns we need
                            cursor.Row = row;
                            if (cursor.GetColumnValue_Fast(probesetNameColumn, probesetNameColumnOffset) != probesetIDs[row])
                            {
                                throw new Exception("probeset doesn't match");
                            }

                            float signal = cursor.GetColumnValue_Fast(signalColumn, signalColumnOffset);
                            if (isZScored)
                            {
                                signal = Utils.LinearToLog(signal);
                            }

                            extractedSignals[row] = signal;
                            if (hasDABG)
                            {
                                extractedDabgs[row] = cursor.GetColumnValue_Fast(dabgColumn, dabgOffset);
                            }
                        }

                        // Column i of the blob must match this file's extracted signals, after the
                        // same LinearToLog conversion that the writer applies.
                        for (int i2 = 0; i2 < extractedSignals.Length; i2++)
                        {
                            if (signals[i2, i] != extractedSignals[i2])
                            {
                                throw new Exception("Signal mismatch");
                            }
                        }

                        if (hasDABG)
                        {
                            for (int i2 = 0; i2 < extractedDabgs.Length; i2++)
                            {
                                if (dabgs[i2, i] != extractedDabgs[i2])
                                {
                                    throw new Exception("dabg mismatch");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One cached sample: its column index in the blob and its per-probeset signals and
        /// optional DABG values, both indexed like the first file's probeset IDs.
        /// </summary>
        private class SampleData
        {
            public readonly int SampleIndex;
            public readonly float[] Signals;
            public readonly float[] Dabgs;

            public SampleData(int sampleIndex, float[] signals, float[] dabgs)
            {
                SampleIndex = sampleIndex;
                Signals = signals;
                Dabgs = dabgs;
            }
        }
    }
}
