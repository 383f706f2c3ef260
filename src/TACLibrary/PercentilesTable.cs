/*
 * Holds box-plot statistics for a set of values and saves or loads a table of them in binary form.
 * PercentilesInfo keeps min, max and seven percentiles, from which it derives whisker and IQR
 * fences. PercentilesInfoTable groups arrays of these entries with step names. On load, a binder
 * checks every type name in the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TACLibrary
{
    [Serializable]
    public class PercentilesInfo
    {
        public float Min { get; set; }
        public float Max { get; set; }
        public float Percentile_1 { get; set; }
        public float Percentile_10 { get; set; }
        public float Percentile_25 { get; set; }
        public float Percentile_50 { get; set; }
        public float Percentile_75 { get; set; }
        public float Percentile_90 { get; set; }
        public float Percentile_99 { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Every statistic starts as NaN, so IsValid stays false until all nine are set; Index
        /// keeps its default of 0.
        /// </summary>
        public PercentilesInfo()
        {
            Min = float.NaN; Max = float.NaN; Percentile_1 = float.NaN; Percentile_10 = float.NaN;
            Percentile_25 = float.NaN; Percentile_50 = float.NaN; Percentile_75 = float.NaN; 
            Percentile_90 = float.NaN; Percentile_99 = float.NaN;
        }
        public float LowerWhisker { get { return Percentile_10; } } 
        
        public float UpperWhisker { get { return Percentile_90; } }

        /// <summary>
        /// The fence is Q1 minus 1.5 times the interquartile range, kept at or above Min. For
        /// example, Q1=10 and Q3=20 give 10 - 15 = -5, so with Min=0 the result is 0.
        /// </summary>
        public float LowerIQR { get { float lowerIQR = Percentile_25 - 1.5f * (Percentile_75 - Percentile_25); return (lowerIQR < Min) ? Min : lowerIQR; } } // find the closest value >= lower whisker
        
        /// <summary>
        /// The fence is Q3 plus 1.5 times the interquartile range, kept at or below Max. For
        /// example, Q1=10, Q3=20 and Max=30 give 35, which is capped to 30.
        /// </summary>
        public float UpperIQR { get { float upperIQR = Percentile_75 + 1.5f * (Percentile_75 - Percentile_25); return (upperIQR > Max) ? Max : upperIQR; } }// find the closest value <= upper whisker

        /// <summary>
        /// All nine statistics must be set; Index is not part of the check.
        /// </summary>
        public bool IsValid()
        {
            if (float.IsNaN(Min) || float.IsNaN(Max) || float.IsNaN(Percentile_1) || float.IsNaN(Percentile_25) || float.IsNaN(Percentile_50) || float.IsNaN(Percentile_75) || float.IsNaN(Percentile_99) || float.IsNaN(Percentile_10) || float.IsNaN(Percentile_90))
                return false;
            return true;
        }
    }
    
    [Serializable]
    public class PercentilesInfoTable
    {
        public PercentilesInfoTable()
        {
            Samples = new List<PercentilesInfo[]>();
        }
        public List<PercentilesInfo[]> Samples  { get; set; }
        public string[] StepNames { get; set; }

        /// <summary>
        /// The stream is disposed whether or not loading works. Any failure gives null, including a
        /// type that the binder rejects.
        /// </summary>
        public static PercentilesInfoTable Deserialize(Stream stream)
        {
            try
            {
                using (stream)
                {
                    var bf = new BinaryFormatter();
                    // Each type name found in the stream goes through the binder before it is
                    // loaded.
                    bf.Binder = new PercentilesTableBinder();
                    PercentilesInfoTable table = (PercentilesInfoTable)bf.Deserialize(stream);
                    return table;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// destStream is closed once the table is written, so the caller cannot keep using it.
        /// </summary>
        public static void Serialize(Stream destStream, PercentilesInfoTable percentileTable)
        {
            using (destStream)
            {
                var bf = new BinaryFormatter();
                bf.Serialize(destStream, percentileTable);
            }
        }

        private sealed class PercentilesTableBinder : SerializationBinder
        {
            /// <summary>
            /// Returning null lets the formatter load the type named in the stream itself. Any name
            /// outside this list throws, and Deserialize turns that into null.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == "TACLibrary.PercentilesInfoTable" || typeName == "TACLibrary.PercentilesInfo" ||
                    typeName == "TACLibrary.PercentilesInfo[]" || typeName == "TACLibrary.PercentilesInfo[][]" ||
                    typeName == "System.String[]" ||
                    typeName.StartsWith("System.Collections.Generic.List`1[[TACLibrary.PercentilesInfo[],", StringComparison.Ordinal))
                    return null;

                throw new SerializationException("Unexpected type in percentiles table: " + typeName);
            }
        }
    }
}
