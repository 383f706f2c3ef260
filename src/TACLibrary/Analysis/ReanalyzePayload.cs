/*
 * Turns rows (each a file path with key/value attributes) and a column list into XML and then into
 * a string via Utils.EncodeBytes; Deserialize reverses this through Utils.DecodeBytes and
 * XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// Container for all of the cel file keys that need to be reanalyzed.
    /// </summary>
    [Serializable()]
    public class ReanalyzePayload
    {
        public List<ReanalyzeRow> Rows { get; set; }
        public List<string> Columns { get; set; }

        public string SerializeToBase64()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ReanalyzePayload));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, this);
                // ToArray copies the whole buffer whatever the stream position, so no rewind is
                // needed after Serialize.
                return Utils.EncodeBytes(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns null for null or empty input and for any decode or XML failure, because the
        /// catch swallows every exception, so callers must check for null.
        /// </summary>
        public static ReanalyzePayload Deserialize(string base64String)
        {
            try
            {
                if (string.IsNullOrEmpty(base64String) == false)
                {
                    XmlSerializer ser = new XmlSerializer(typeof(ReanalyzePayload));

                    using (MemoryStream memStream = new MemoryStream(Utils.DecodeBytes(base64String)))
                    {
                        return (ReanalyzePayload)ser.Deserialize(memStream);
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }

    [Serializable()]
    public class ReanalyzeRow
    {
        public string FilePath { get; set; }
        public List<ReanalyzeAttribute> KVPs { get; set; }
    }

    [Serializable()]
    public class ReanalyzeAttribute
    {
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to rebuild each attribute when
        /// deserializing.
        /// </summary>
        public ReanalyzeAttribute()
        {

        }

        public ReanalyzeAttribute(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
