using System;
using System.IO;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// Checks analysis log for a particular RMA background
    /// error that we cannot handle.
    /// </summary>
    internal static class RMABackgroundErrorChecker
    {
        private const string ERROR_PREFIX = "RmaBg::ProcessOne(";
        private const string ERROR_SUFFIX = ") - RmaBg subtraction not performed because probe distribution is not valid for RmaBg calculation.";
        private static readonly int MIN_ERROR_LENGTH = ERROR_PREFIX.Length + ERROR_SUFFIX.Length;

        /// <summary>
        /// Checks the log file for the specific error that occurs when
        /// the image background data set has values that are equal - such
        /// as zero.  When this occurs, a line is added to the analysis
        /// log file similar to:
        /// RmaBg::ProcessOne(H:\Recover\20091013023511_1b78fcac-dc08-49f3-8b93-0b7046ea6d9b\Root\AnalysisInputFiles\Cel\B104-L-5_probe_disease_a.CEL) - RmaBg subtraction not performed because probe distribution is not valid for RmaBg calculation.
        /// 
        /// This function will look for that line and if found, set the
        /// out parameter to the name of the CEL file (just the name,
        /// not including the path) and return true.  Otherwise it will
        /// return false and set the out parameter to null.
        /// </summary>
        /// <param name="analysisLogFilePath">Fully qualified path to the analysis log file.</param>
        /// <param name="celFileName">Output set only when return is true.</param>
        /// <returns>True if we found the above error (celFileName will be set).  False otherwise.</returns>
        public static bool Check(string analysisLogFilePath, out string celFileName)
        {
            // A missing or unreadable file, or any other failure while reading, is reported as
            // false.
            try
            {
                using (StreamReader logReader = new StreamReader(analysisLogFilePath))
                {
                    while (logReader.EndOfStream == false)
                    {
                        // grab a line & check against our known error format
                        string curLine = logReader.ReadLine();
                        // A shorter line cannot hold both the prefix and the suffix. This check
                        // also keeps the Substring length below from going negative.
                        if (curLine.Length >= MIN_ERROR_LENGTH)
                        {
                            // We want to skip past the timestamp at the beginning of the line.
                            // If there is a tab there, look for the error after the tab.
                            int firstTabIndex = curLine.IndexOf('\t');
                            // A tab at index 0 is not stripped, since the check is > 0. Only text
                            // after the first tab is matched.
                            if (firstTabIndex > 0)
                            {
                                curLine = curLine.Substring(firstTabIndex + 1);
                            }

                            // The first matching line wins, and the rest of the log is not read.
                            if (curLine.StartsWith(ERROR_PREFIX) && curLine.EndsWith(ERROR_SUFFIX))
                            {
                                // found it - parse out & return file name
                                curLine = curLine.Substring(ERROR_PREFIX.Length, curLine.Length - MIN_ERROR_LENGTH);
                                // The directory part is dropped, so only the CEL file name is
                                // returned.
                                celFileName = Path.GetFileName(curLine);
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore any errors... just return false
            }

            // if got to here then file doesn't contain the background error
            celFileName = null;
            return false;
        }
    }
}
