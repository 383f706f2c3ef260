/*
 * Holds one factor's name, attribute type and variation value, and saves or loads a list of them
 * as tab-separated text lines of the form "name, type, value". Values are written with
 * Utils.EnglishCulture and parsed with Utils.ParseFloat_EN, and the type is written by enum name
 * and read back with Enum.TryParse.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TACLibrary.Analysis
{
    public class SourcesOfVariation
    {
        public string FactorName { get; private set; }

        public TACAttributeColumnType FactorType { get; private set; }

        public float Value { get; private set; }

        public SourcesOfVariation(string factorName, TACAttributeColumnType factorType, float value)
        {
            FactorName = factorName;
            FactorType = factorType;
            Value = value;
        }

        /// <summary>
        /// Disposing the StreamWriter also disposes dest, so the stream cannot be used after this
        /// call.
        /// </summary>
        public static void SaveToStream(List<SourcesOfVariation> sources, Stream dest)
        {
            using (var writer = new StreamWriter(dest))
            {
                foreach (var source in sources)
                {
                    writer.WriteLine(source.FactorName + "\t" + source.FactorType + "\t" + source.Value.ToString(Utils.EnglishCulture));
                }
            }
        }

        /// <summary>
        /// Silently skips lines that lack exactly three fields, have an empty name, an unparsable
        /// value or an unknown type. Any exception ends reading and returns the entries read so
        /// far. The reader also disposes the stream.
        /// </summary>
        public static List<SourcesOfVariation> ReadFromStream(Stream stream)
        {
            List<SourcesOfVariation> sourcesOfVar = new List<SourcesOfVariation>();
            try
            {
                using (var reader = new StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            string[] chunks = line.Split('\t');
                            if (chunks.Length == 3)
                            {
                                if (!string.IsNullOrEmpty(chunks[0]))
                                {
                                    var value = Utils.ParseFloat_EN(chunks[2]);
                                    if (value.HasValue)
                                    {
                                        TACAttributeColumnType type;
                                        if (Enum.TryParse(chunks[1], out type))
                                        {
                                            sourcesOfVar.Add(new SourcesOfVariation(chunks[0], type, value.Value));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return sourcesOfVar;
        }
    }
}
