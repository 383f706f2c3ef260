using System;
using System.IO;
using System.Collections.Generic;

namespace TACLibrary.GeneList
{
    public class TACGeneListFile
    {
        public TACGeneListInfo Info { get; private set; }
        public string[] IDs { get; private set; }
        public string[] Symbols { get; private set; }

        public TACGeneListFile(TACGeneListInfo info, string[] ids, string[] symbols)
        {
            Info = info;
            IDs = ids;
            Symbols = symbols;
        }

        /// <summary>
        /// Reads a tab-separated list after the metadata header. A gene_symbol column is required.
        /// Without a probeset_id column, IDs stays null, and WriteTo then uses the symbol-only
        /// layout.
        /// </summary>
        public TACGeneListFile(string filePath)
        {
            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    // Read File Header
                    string[] headers = ReadHeader(reader, filePath);

                    int idIndex = -1;
                    int symbolIndex = -1;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        string header = headers[i];
                        if (string.IsNullOrEmpty(header))
                            continue;

                        // Header names match ignoring case, and the first matching column wins for
                        // each name.
                        if (symbolIndex == -1 && header.Equals("gene_symbol", StringComparison.OrdinalIgnoreCase))
                            symbolIndex = i;
                        else if (idIndex == -1 && header.Equals("probeset_id", StringComparison.OrdinalIgnoreCase))
                            idIndex = i;
                    }

                    if (symbolIndex == -1)
                        throw new Exception("The column gene_symbol cannot be found.");

                    if (idIndex == -1)
                    {
                        List<string> symbols = new List<string>();
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();
                            if (string.IsNullOrEmpty(line))
                                continue;

                            string[] columns = line.Split('\t');
                            // Rows with fewer columns than the header are skipped without notice.
                            // Longer rows are kept.
                            if (columns.Length >= headers.Length)
                                symbols.Add(columns[symbolIndex]);
                        }
                        this.Symbols = symbols.ToArray();
                        // Info is created in ReadHeader, so it exists before Count is set here.
                        this.Info.Count = this.Symbols.Length;
                    }
                    else
                    {
                        List<string> ids = new List<string>();
                        List<string> symbols = new List<string>();
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();
                            if (string.IsNullOrEmpty(line))
                                continue;

                            string[] columns = line.Split('\t');
                            if (columns.Length >= headers.Length)
                            {
                                ids.Add(columns[idIndex]);
                                symbols.Add(columns[symbolIndex]);
                            }
                        }
                        this.IDs = ids.ToArray();
                        this.Symbols = symbols.ToArray();
                        this.Info.Count = this.IDs.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the file name and message are kept. The inner exception and its stack trace
                // are not attached.
                throw new Exception("An error occurred while reading \"" + Path.GetFileName(filePath) + "\": " + ex.Message);
            }
        }

        private string[] ReadHeader(StreamReader reader, string filePath)
        {
            // Info is created before any rows are read, so the constructor can set Count on it
            // later.
            Info = new TACGeneListInfo();

            Dictionary<string, string> metadata;
            string line = Utils.SkipHeaders(reader, out metadata);
            foreach (var metadataPair in metadata)
            {
                // Empty values leave the property null. Keys other than arrayType and annotation
                // are ignored.
                if (string.IsNullOrEmpty(metadataPair.Value)) continue;
                switch (metadataPair.Key)
                {
                    case "arrayType":
                        Info.ArrayType = metadataPair.Value;
                        break;
                    case "annotation":
                        Info.Annotation = metadataPair.Value;
                        break;
                }
            }

            Info.Name = Path.GetFileName(filePath);
            // An empty header line, including end of file right after the metadata, counts as
            // missing headers.
            var headers = string.IsNullOrEmpty(line) ? null : line.Split('\t');
            if (headers == null || headers.Length == 0)
                throw new Exception("column headers are missing.");

            return headers;
        }

        public void WriteTo(Stream destStream)
        {
            using (StreamWriter writer = new StreamWriter(destStream))
            {
                // The check runs after the writer is created, so on failure the using block still
                // disposes the writer and closes destStream.
                if (Symbols == null || (IDs != null && IDs.Length != Symbols.Length))
                    throw new Exception("Invalid Data");

                // Metadata is written with the arrayType and annotation keys that ReadHeader picks
                // up.
                if (!string.IsNullOrEmpty(Info.ArrayType))
                    writer.WriteLine("#%arrayType=" + Info.ArrayType);
                if (!string.IsNullOrEmpty(Info.Annotation))
                    writer.WriteLine("#%annotation=" + Info.Annotation);

                // IDs decide the layout: a two-column file with IDs, otherwise a single
                // gene_symbol column.
                if (IDs != null)
                {
                    writer.WriteLine("probeset_id\tgene_symbol");
                    for (int i = 0; i < IDs.Length; i++)
                    {
                        writer.WriteLine(IDs[i] + "\t" + Symbols[i]);
                    }
                }
                else
                {
                    writer.WriteLine("gene_symbol");
                    for (int i = 0; i < Symbols.Length; i++)
                    {
                        writer.WriteLine(Symbols[i]);
                    }
                }
            }
        }
    }
}
