/*
 * Times named steps and appends the results to Performance.log, in the same folder as the
 * configured log file. The first WriteLog call for a name starts a stopwatch and queues a START
 * line. The second call stops it and queues an END line. Queued lines go to the file only when no
 * step is left open, so nested steps are written together. A single instance is created the first
 * time it is requested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TACLibrary.Config;

namespace TACLibrary
{
    public class PerformanceLogger
    {
        private const bool _enableLogger = true;
        private string _filePath;
        private static PerformanceLogger instance;
        private Dictionary<string, Stopwatch> _stopWatches;
        /// <summary>
        /// Lines wait here until the last open step ends, then WriteLines empties the list.
        /// </summary>
        private List<string> _linesToWrite = new List<string>();

        /// <summary>
        /// The file is opened for appending. Each new instance first writes a blank line and a
        /// time-stamped banner.
        /// </summary>
        private PerformanceLogger()
        {
            _filePath = Path.Combine(Path.GetDirectoryName(ConfigService.Instance.LogFilePath), "Performance.log");
            _stopWatches = new Dictionary<string, Stopwatch>();

            using (var sw = new StreamWriter(_filePath, true))
            {
                sw.WriteLine();
                sw.WriteLine("==============" + DateTime.Now.ToString() + "==============");
            }
        }

        private void WriteLines()
        {
            using (var sw = new StreamWriter(_filePath, true))
            {
                foreach (string str in _linesToWrite)
                {
                    sw.WriteLine(str);
                }
            }
            _linesToWrite = new List<string>();
        }

        /// <summary>
        /// The same name has to be passed once to start and once to end. For example, the calls A,
        /// B, B, A queue four lines and write them on the last call. Calling with a name that is
        /// still open ends that step instead of starting it again.
        /// </summary>
        public void WriteLog(string stepName)
        {
            Stopwatch sw;
            if (_stopWatches.TryGetValue(stepName, out sw))
            {
                // if Dictionary contains key, it is a leave step
                sw.Stop();
                // Times under 10 000 ms are shown in milliseconds, longer ones in seconds; 12 500
                // ms becomes "12.5sec".
                if (sw.ElapsedMilliseconds < 10000) //10 secs
                {
                    _linesToWrite.Add("[END " + sw.ElapsedMilliseconds.ToString() + "ms] " + stepName);
                }
                else
                {
                    _linesToWrite.Add("[END " + sw.Elapsed.TotalSeconds.ToString() + "sec] " + stepName);
                }
                
                    _stopWatches.Remove(stepName);
                    if (_stopWatches.Count == 0)
                        WriteLines();
            }   
            else
            {
                _linesToWrite.Add("[START] " + stepName);
                sw = new Stopwatch();
                _stopWatches.Add(stepName, sw);
                sw.Start();
            }
        }


        /// <summary>
        /// The first access builds the logger, which writes the banner to the file.
        /// </summary>
        public static PerformanceLogger Instance
        {
            get
            {
                if (instance == null) instance = new PerformanceLogger();
                return instance;
            }
        }
    }
}
