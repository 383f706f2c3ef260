/*
 * Reads metadata from Calvin data headers and converts a CEL file with the apt-cel-convert.exe
 * tool. Parameter lookups search a header's own parameters first and then its parent headers,
 * depth-first in list order, so the nearest match wins. ConvertGCOSCELFile works on the file in
 * place and keeps a backup copy, which it restores when conversion fails. GetSignalDatasetInfo
 * maps a CHP data type to the group, set and column that hold signal values.
 */
using System;
using System.IO;
using Affymetrix.Data.Calvin;

namespace TACLibrary.Calvin
{
    public static class CalvinHelper
    {
        /// <summary>
        /// Header parameter names for the array type and the array ID, matched ignoring case.
        /// </summary>
        private const string ARRAY_TYPE = "affymetrix-array-type";
        private const string ARRAY_ID = "affymetrix-array-id";

        /// <summary>
        /// Returns true only when the converter exits with code 0 within the timeout. Any failure,
        /// including a failure to start the converter or a failed backup copy, yields false, and
        /// the temporary log file is deleted either way.
        /// </summary>
        public static bool ConvertGCOSCELFile(string celFilePath)
        {
            bool converted = false;
            string backupFile = celFilePath + ".backup";
            string logFile = Config.ConfigService.Instance.GetNewTempFilePath();
            try
            {
                string exeFile = Utils.GetAssemblyFilePath("apt-cel-convert.exe", true);
                // Any existing backup is overwritten. The backup is deleted on success and moved
                // back over the CEL file on failure.
                File.Copy(celFilePath, backupFile, true);
                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                {
                    string celArgs = string.Format("-f agcc -i --log-file \"{0}\" \"{1}\"", logFile, celFilePath);
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo(exeFile, celArgs)
                                            {
                                                CreateNoWindow = true,
                                                UseShellExecute = false,
                                                RedirectStandardError = true,
                                                RedirectStandardOutput = true
                                            };
                    process.Start();
                    // Drain the redirected output so that the converter never blocks on a full pipe.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The wait is 60*1000*60 ms, which is one hour. On timeout the process is
                    // killed, and the thrown exception is caught below, giving false.
                    if (!process.WaitForExit(60*1000*60))
                    {
                        process.Kill();
                        throw new Exception("timeout while waiting for apt-cel-convert.exe");
                    }
                    else if (process.ExitCode == 0)
                    {
                        converted = true;
                    }
                }
            }
            catch (Exception)
            {
                converted = false;
            }

            Utils.TryDelete(logFile);

            if (converted)
            {
                Utils.TryDelete(backupFile);
            }
            else
            {
                try
                {
                    // Restores only when both files exist and the current CEL file was deleted
                    // first; errors while restoring are swallowed and do not change the result.
                    if (File.Exists(backupFile) && File.Exists(celFilePath) && Utils.TryDelete(celFilePath))
                    {
                        Utils.MoveFile(backupFile, celFilePath);
                    }
                }
                catch
                {
                }
            }

            return converted;
        }

        /// <summary>
        /// Chooses where the signals live by the header's data type identifier, compared
        /// lower-cased. An expression probeset CHP gives group and set "Expression Results", column
        /// "Signal" and linear true. The two quantification types use column "Quantification" and
        /// are linear only when the scale parameter, in this header or a parent, reads "linear"
        /// ignoring case. Any other type throws.
        /// </summary>
        public static void GetSignalDatasetInfo(CalvinData calvinData, out string dataGroupName,
                                                        out string dataSetName, out string signalColName,
                                                        out bool isLinear)
        {
            isLinear = false;
            signalColName = "Quantification";
            switch (calvinData.DataHeader.DataTypeIdentifier.ToLower())
            {
                case "affymetrix-quantification-analysis":
                    dataSetName = "Quantification";
                    break;
                case "affymetrix-quantification-detection-analysis":
                    dataSetName = "QuantificationDetection";
                    break;
                case "affymetrix-expression-probeset-analysis":
                    dataSetName = "Expression Results";
                    signalColName = "Signal";
                    isLinear = true;
                    break;
                default:
                    throw new Exception("Unknown Chp File Type: " + calvinData.DataHeader.DataTypeIdentifier);
            }

            string scaleStr;
            if (!isLinear
                && FindParameter(calvinData.DataHeader,
                "affymetrix-algorithm-param-quantification-scale", out scaleStr, StringComparison.OrdinalIgnoreCase)
                && "linear".Equals(scaleStr, StringComparison.OrdinalIgnoreCase))
            {
                isLinear = true;
            }

            // The group and the data set always share the same name.
            dataGroupName = dataSetName;
        }

        /// <summary>
        /// parameterName must not be null, since Equals is called on it. A null header, or no match
        /// anywhere in the hierarchy, returns false with value null.
        /// </summary>
        public static bool FindParameter(DataHeader dataHeader, string parameterName, out string value,
                                                System.StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            if (dataHeader != null)
            {
                foreach (IParameter param in dataHeader.Parameters)
                {
                    if (parameterName.Equals(param.Name, comparison))
                    {
                        value = param.ValueString;
                        return true;
                    }
                }

                if (dataHeader.ParentDataHeaders != null && dataHeader.ParentDataHeaders.Count > 0)
                {
                    foreach (DataHeader parentData in dataHeader.ParentDataHeaders)
                    {
                        if (FindParameter(parentData, parameterName, out value, comparison))
                        {
                            return true;
                        }
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Opens and parses the file only to read its header. Any exception resets all three
        /// outputs to null, and the result is true only when all three were found.
        /// </summary>
        public static bool GetArrayInfo(string filePath, out string arrayType, out string fileID, out string arrayID)
        {
            arrayType = null;
            fileID = null;
            arrayID = null;

            try
            {
                using (Stream inStream = File.OpenRead(filePath))
                {
                    CalvinData calvinData;
                    CalvinProcessor.OpenCalvinData(inStream, out calvinData);

                    GetArrayInfo(calvinData, out arrayType, out fileID, out arrayID);
                }
            }
            catch
            {
                arrayType = null;
                fileID = null;
                arrayID = null;
            }

            return arrayType != null && fileID != null && arrayID != null;
        }

        /// <summary>
        /// fileID comes from the top header's FileIdentifier; the type and ID are searched through
        /// the header and its parents.
        /// </summary>
        public static void GetArrayInfo(CalvinData calvinData, out string arrayType, out string fileID, out string arrayID)
        {
            arrayType = null;
            fileID = null;
            arrayID = null;

            ArrayInfo arrayInfo = new ArrayInfo();
            CalvinHelper.GetArrayInfo(calvinData.DataHeader, arrayInfo);
            if (calvinData.DataHeader != null)
            {
                fileID = calvinData.DataHeader.FileIdentifier;
            }

            arrayType = arrayInfo.ArrayType;
            arrayID = arrayInfo.ArrayID;
        }

        /// <summary>
        /// The first occurrence wins: once a Found flag is set, later parameters of that name, here
        /// or in parents, are ignored. The early return stops only this level's scan; callers still
        /// visit their remaining parents, which then set nothing new.
        /// </summary>
        private static void GetArrayInfo(DataHeader header, ArrayInfo arrayInfo)
        {
            if (header == null)
            {
                return;
            }

            foreach (IParameter param in header.Parameters)
            {
                if (!arrayInfo.ArrayTypeFound && ARRAY_TYPE.Equals(param.Name, StringComparison.OrdinalIgnoreCase))
                {
                    arrayInfo.ArrayType = param.ValueString;
                    if (arrayInfo.AllFound)
                    {
                        return;
                    }
                }
                else if (!arrayInfo.ArrayIDFound && ARRAY_ID.Equals(param.Name, StringComparison.OrdinalIgnoreCase))
                {
                    arrayInfo.ArrayID = param.ValueString;
                    if (arrayInfo.AllFound)
                    {
                        return;
                    }
                }
            } // foreach parameter

            if (header.ParentDataHeaders != null && header.ParentDataHeaders.Count > 0)
            {
                foreach (DataHeader parent in header.ParentDataHeaders)
                {
                    GetArrayInfo(parent, arrayInfo);
                }
            }
        }

        /// <summary>
        /// Accumulates the search result. Assigning either value sets its Found flag, so even a
        /// null or empty value counts as found and stops the search for that name.
        /// </summary>
        private class ArrayInfo
        {
            private string _arrayType;
            private string _arrayID;
            public string ArrayType
            {
                get { return _arrayType; }
                set { _arrayType = value; ArrayTypeFound = true; }
            }

            public string ArrayID
            {
                get { return _arrayID;  }
                set { _arrayID = value; ArrayIDFound = true; }
            }

            public bool ArrayTypeFound
            {
                get;
                private set;
            }

            public bool ArrayIDFound
            {
                get;
                private set;
            }

            public bool AllFound
            {
                get
                {
                    return ArrayTypeFound && ArrayIDFound;
                }
            }
        }
    }
}
