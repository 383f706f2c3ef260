/*
 * Builds box-plot summaries (min, max and seven percentiles) of a sample's signal values. The
 * file-path overload finds the signal dataset, reads the column and sorts it. It then passes the
 * result to the array overload, which Write in the blob writer also calls with its own sorted
 * copies.
 */
using System;
using System.IO;
using System.Linq;
using Affymetrix.Data.Calvin;
using TACLibrary.Calvin;

namespace TACLibrary.Analysis
{
    public static class BoxPlotDataReader
    {
        /// <summary>
        /// For .CEL paths the group, dataset and column names are fixed, and the values are always
        /// passed through LinearToLog. Other files take their names and z-score flag from the file
        /// header.
        /// </summary>
        public static PercentilesInfo GetPercentiles(string filePath)
        {
            string columnName;
            string dataGroupName;
            string dataSetName;
            bool isZScored;
            if (filePath.EndsWith(".CEL", StringComparison.OrdinalIgnoreCase))
            {
                dataGroupName = "Default Group";
                dataSetName = "Intensity";
                columnName = "Intensity";
                isZScored = true;
            }
            else
            {
                using (Stream inputStream = File.OpenRead(filePath))
                {
                    CalvinProcessor.OpenCalvinData(inputStream, out CalvinData data);
                    CalvinHelper.GetSignalDatasetInfo(data, out dataGroupName, out dataSetName, out columnName, out isZScored);
                }
            }

            float[] sortedSampleData;
            // The file is opened a second time without header parsing, because the dataset names
            // are already known.
            using (Stream inputStream = File.OpenRead(filePath))
            {
                CalvinProcessor processor = CalvinProcessor.OpenCalvinData_NoHeader(inputStream, out _);
                uint rowCount = processor.GetDataSetRowCount(dataGroupName, dataSetName);
                if (rowCount <= 0)
                {
                    rowCount = 1;
                }

                using (var cursor = processor.OpenDataSet(dataGroupName, dataSetName, rowCount, true))
                {
                    var signalColumn = (Column<float>) cursor.Columns.First(c => c.Name == columnName);
                    int signalColumnOffset = cursor.GetColumnOffset(signalColumn);
                    sortedSampleData = new float[cursor.RowCount];
                    if (isZScored)
                    {
                        for (int row = 0; row < cursor.RowCount; row++)
                        {
                            // If chp files are from reference analysis, the signals are z-scored. 
                            cursor.Row = row;
                            sortedSampleData[row] = Utils.LinearToLog(cursor.GetColumnValue_Fast(signalColumn, signalColumnOffset));
                        }
                    }
                    else
                    {
                        for (int row = 0; row < cursor.RowCount; row++)
                        {
                            cursor.Row = row;
                            sortedSampleData[row] = cursor.GetColumnValue_Fast(signalColumn, signalColumnOffset);
                        }
                    }
                }
            }

            Array.Sort(sortedSampleData);

            return GetPercentiles(sortedSampleData);
        }

        /// <summary>
        /// The input must already be in ascending order. Min and Max are read from its two ends,
        /// and an empty array returns null.
        /// </summary>
        public static PercentilesInfo GetPercentiles(float[] sortedData)
        {
            if (sortedData.Length == 0)
            {
                return null;
            }

            return new PercentilesInfo
            {
                Min = sortedData[0],
                Max = sortedData[sortedData.Length - 1],
                Percentile_1 = GetPercentile(sortedData, .01f),
                Percentile_10 = GetPercentile(sortedData, .1f),
                Percentile_25 = GetPercentile(sortedData, .25f),
                Percentile_50 = GetPercentile(sortedData, .5f),
                Percentile_75 = GetPercentile(sortedData, .75f),
                Percentile_90 = GetPercentile(sortedData, .9f),
                Percentile_99 = GetPercentile(sortedData, .99f),
            };
        }

        /// <summary>
        /// Linear interpolation at the 1-based position (n - 1) * p + 1. Example: n = 5, p = 0.1
        /// gives 1.4, so the result is s[0] + 0.4 * (s[1] - s[0]). For p = 0.25 the position is
        /// 2.0, which gives s[1] exactly. When n = 1 the position is always 1 and s[0] is returned.
        /// </summary>
        private static float GetPercentile(float[] sortedData, float percentile)
        {
            int count = sortedData.Length;
            float first = (count - 1) * percentile + 1;
            if (first == 1)
            {
                return sortedData[0];
            }

            if (first == count)
            {
                return sortedData[count - 1];
            }

            int floater = (int) first;
            float middle = first - floater;
            return sortedData[floater - 1] + middle * (sortedData[floater] - sortedData[floater - 1]);
        }
    }
}
