/*
 * Describes one downloadable library package as bound from a JSON array, and turns a JSON string
 * into such entries. The lower-case, underscored property names are the JSON keys the serializer
 * matches.
 */
using System;
using System.Web.Script.Serialization;

namespace TACLibrary.Downloader
{
    public class LibraryInfoJSON
    {
        public long size_actual { get; set; }
        public string pkg_name { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string compression_type { get; set; }
        public string date { get; set; }
        public string type { get; set; }
        public string file_checksum { get; set; }
        public string zip_checksum { get; set; }
        public long size_compressed { get; set; }

        public static LibraryInfoJSON[] Parse(string jsonString)
        {
            // Parse never returns null: empty input, a JSON null and any deserialization error all
            // give an empty array, so callers can loop without checks.
            if (String.IsNullOrEmpty(jsonString))
                return new LibraryInfoJSON[] { };

            var serializer = new JavaScriptSerializer();
            LibraryInfoJSON[] infoArray;
            try
            {
                infoArray = serializer.Deserialize<LibraryInfoJSON[]>(jsonString);
                if (infoArray == null)
                    infoArray = new LibraryInfoJSON[] { };
            }
            catch
            {
                infoArray = new LibraryInfoJSON[] { };
            }
            return infoArray;
        }

        public bool IsValid()
        {
            // Only the package name, path and name are required; sizes, checksums, date,
            // compression type and type may be missing.
            return !String.IsNullOrEmpty(pkg_name) && !String.IsNullOrEmpty(path) && !String.IsNullOrEmpty(name);
        }
    }
}
