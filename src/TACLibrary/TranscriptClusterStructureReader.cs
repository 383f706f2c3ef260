/*
 * Reads a tab-separated map file one transcript cluster at a time and builds a SplicingStructure
 * for each. Header lines name the columns for each record kind, and the constructor records their
 * positions. In the body, a TC line is followed by its EX, PSR/SPACER, JUC and TR lines up to the
 * next TC line. _nextLine holds one line of lookahead: when MoveNext starts, it is the TC line to
 * parse, and when it returns, it is the next TC line or null. With keepOpen set, MoveNext and Seek
 * read on through one stream; otherwise SeekByStreamLocation opens the file anew for each cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;

namespace TACLibrary
{
    class TranscriptClusterStructureReader : IEnumerator<SplicingStructure>
    {
        private const int CURRENT_MAP_FILE_VERSION = 1;

        private readonly string _mapFilePath;
        private StreamReader _reader;
        private SplicingStructure _structure;
        /// <summary>
        /// Null means there is nothing more to read; MoveNext and Seek then return false.
        /// </summary>
        private string _nextLine;
        private readonly bool _keepOpen;

        /// <summary>
        /// The file is accepted when the version header is missing, blank or has a non-numeric
        /// major part, or when that part is at most 1. Only a larger major number throws; for
        /// example, "1.3" passes and "2.0" throws.
        /// </summary>
        public static void VerifyMapFileVersion(string mapFilePath)
        {
            using (StreamReader sr = new StreamReader(new FileStream(mapFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                Dictionary<string, string> headers;
                Utils.SkipHeaders(sr, out headers);
                foreach (var kvp in headers)
                {
                    if (kvp.Key.Equals("map-file-format-version", StringComparison.OrdinalIgnoreCase))
                    {
                        if (String.IsNullOrWhiteSpace(kvp.Value))
                            return;

                        string[] vals = kvp.Value.Split('.');
                        int majorVersion;
                        if (vals.Length == 0 || String.IsNullOrWhiteSpace(vals[0]) || !int.TryParse(vals[0], out majorVersion) || majorVersion <= CURRENT_MAP_FILE_VERSION)
                        {
                            return;
                        }

                        throw new Exception(String.Format("The file \"{0}\" is not supported by the current version of TAC.", Path.GetFileName(mapFilePath)));

                    }
                }
            }
        }

        /// <summary>
        /// Each index stays -1 until its title is found in a header line.
        /// </summary>
        private readonly int _tcStrandColumnIndex = -1;
        private readonly int _tcPositionColumnIndex = -1;
        private readonly int _trPositionColumnIndex = -1;
        private readonly int _trPublicIDColumnIndex = -1;
        private readonly int _trSourceColumnIndex = -1;
        private readonly int _trExonColumnIndex = -1;
        private readonly int _jucPSRColumnIndex = -1;
        private readonly int _exPositionColumnIndex = -1;
        private readonly int _psrPositionColumnIndex = -1;
        private readonly int _psrConsitutiveAlternativeColumnIndex = -1;
        private readonly int _psrTypeColumnIndex = -1;

        /// <summary>
        /// Splits a junction link such as "PSR1_to_PSR2" into its two PSR IDs.
        /// </summary>
        private string[] PSR_TO_PSR_SEPARATOR = new string[] { "_to_" };

        /// <summary>
        /// Throws when the file does not exist. Otherwise it reads the headers and keeps the first
        /// body line in _nextLine.
        /// </summary>
        public TranscriptClusterStructureReader(string mapFilePath, bool keepOpen)
        {
            _keepOpen = keepOpen;
            _mapFilePath = mapFilePath;
            if (!File.Exists(mapFilePath))
            {
                throw new Exception(String.Format("The file \"{0}\" does not exist.", mapFilePath));
            }

            _reader = new StreamReader(new FileStream(mapFilePath, FileMode.Open, FileAccess.Read, FileShare.Read));

            try
            {
                Dictionary<string, string> headers;
                _nextLine = Utils.SkipHeaders(_reader, out headers);

                string headerValue;
                if (headers.TryGetValue("headerTC", out headerValue))
                {
                    var q = headerValue.Split('\t');
                    for (int i = 0; i < q.Length; i++)
                    {
                        // Titles are matched after lowercasing, so header case does not matter; if
                        // a title repeats, its last position wins.
                        switch (q[i].ToLower())
                        {
                            case "genomic position": _tcPositionColumnIndex = i; break;
                            case "strand": _tcStrandColumnIndex = i; break;
                        }
                    }
                }

                if (headers.TryGetValue("headerTR", out headerValue))
                {
                    var q = headerValue.Split('\t');
                    for (int i = 0; i < q.Length; i++)
                    {
                        switch (q[i].ToLower())
                        {
                            case "genomic position": _trPositionColumnIndex = i; break;
                            case "public identifiers": _trPublicIDColumnIndex = i; break;
                            case "exons": _trExonColumnIndex = i; break;
                        }
                    }
                }

                if (headers.TryGetValue("headerJUC", out headerValue))
                {
                    var q = headerValue.Split('\t');
                    for (int i = 0; i < q.Length; i++)
                    {
                        switch (q[i].ToLower())
                        {
                            case "5'psr_to_3'psr": _jucPSRColumnIndex = i; break;
                        }
                    }
                }

                if (headers.TryGetValue("headerEX", out headerValue))
                {
                    var q = headerValue.Split('\t');
                    for (int i = 0; i < q.Length; i++)
                    {
                        switch (q[i].ToLower())
                        {
                            case "genomic position": _exPositionColumnIndex = i; break;
                        }
                    }
                }

                if (headers.TryGetValue("headerPSR", out headerValue))
                {
                    var q = headerValue.Split('\t');
                    for (int i = 0; i < q.Length; i++)
                    {
                        switch (q[i].ToLower())
                        {
                            case "genomic position": _psrPositionColumnIndex = i; break;
                            // The verbatim string matches a header title that contains a backslash
                            // before the slash.
                            case @"constitutive\/alternative": _psrConsitutiveAlternativeColumnIndex = i; break;
                            case "type": _psrTypeColumnIndex = i; break;
                        }
                    }
                }

                // Ten of the columns must be found, or the file is rejected and the reader closed
                // by the catch below.
                if (_tcStrandColumnIndex == -1 || _tcPositionColumnIndex == -1 || _trExonColumnIndex == -1 || _trPositionColumnIndex ==-1 || _trPublicIDColumnIndex == -1 || _exPositionColumnIndex == -1 || _jucPSRColumnIndex == -1 || _psrPositionColumnIndex == -1 || _psrConsitutiveAlternativeColumnIndex == -1 || _psrTypeColumnIndex == -1)
                {
                    throw new Exception(String.Format("Invalid Map File Format: {0}", mapFilePath));
                }

                // Without keepOpen, only the headers are read here, and clusters are then loaded
                // through SeekByStreamLocation.
                if (!keepOpen)
                {
                    _reader.Close();
                    _reader = null;
                }
            }
            catch { if (_reader != null) _reader.Close(); throw; }
        }


        public SplicingStructure Current
        {
            get { return _structure; }
        }

        /// <summary>
        /// Searches only forward from the current line for one that starts with the ID followed by
        /// a tab, then parses that cluster. A cluster before the current position is not found. A
        /// miss reads to the end and sets _nextLine to null, so later Seek and MoveNext calls
        /// return false.
        /// </summary>
        public bool Seek(string tcID)
        {
            if (_nextLine == null)
                return false;

            while (true)
            {
                if (_nextLine.StartsWith(tcID + "\t"))
                {
                    MoveNext();
                    return true;
                }
                if (_reader.EndOfStream)
                    break;
                _nextLine = _reader.ReadLine();
            }
            _nextLine = null;
            return false;
        }

        public void Dispose()
        {
            if (_reader != null)
                _reader.Dispose();
            _reader = null;
            _structure = null;
            _nextLine = null;
        }

        object IEnumerator.Current
        {
            get { return _structure; }
        }

        /// <summary>
        /// Parses the cluster whose TC line is in _nextLine and returns true even when the cluster
        /// has no child lines.
        /// </summary>
        public bool MoveNext()
        {
            if (_nextLine == null)
                return false;


            char delim_underscore = '_';
            string delim= "|";

            char delim_Tab = '\t';


            string[] fields = _nextLine.Split(delim_Tab);
            string tcID = fields[0];
            if (!(tcID.StartsWith("TC", StringComparison.OrdinalIgnoreCase)))
            { throw new Exception("Unknown ID: " + tcID);}
            // Positions are written as "start_end"; for example, "1000_2000" gives
            // GenomicPosition(1000, 2000).
            string[] cps = fields[_tcPositionColumnIndex].Split(delim_underscore);
            GenomicPosition tcLocation = new GenomicPosition(Int64.Parse(cps[0]), Int64.Parse(cps[1]));
            string tcStrandStr = fields[_tcStrandColumnIndex];
            Strand tcStrand;
            switch (tcStrandStr)
            {
                case "+": tcStrand = Strand.Positive; break;
                case "-": tcStrand = Strand.Negative; break;
                default: throw new Exception("Unknown Strand: " + tcStrandStr);
            }

            var tc = new TranscriptCluster(tcID, tcLocation, tcStrand);
            var psrCluster = new PsrCluster(tcID, tcLocation, tcStrand);
            _structure = new SplicingStructure(tc, psrCluster);

            StringComparison comp = StringComparison.OrdinalIgnoreCase;

            Dictionary<string, Exon> exons = new Dictionary<string, Exon>();
            Dictionary<string, Psr> psrs = new Dictionary<string, Psr>();

            List<KeyValuePair<Transcript, string[]>> trExonIDs = new List<KeyValuePair<Transcript, string[]>>();
            List<KeyValuePair<Junction, JunctionLink[]>> junctionPsrs = new List<KeyValuePair<Junction, JunctionLink[]>>();

            // When the TC line is the last line in the file, the structure stays empty and nothing
            // more can be read.
            if (_reader.EndOfStream)
            {
                _nextLine = null;
                return true;
            }
            _nextLine = _reader.ReadLine();
            // Child lines are read until the next TC line, which stays in _nextLine for the next
            // call. Lines with an unknown prefix are skipped.
            while (true)
            {
                fields = _nextLine.Split(delim_Tab);
                string fieldID = fields[0];
                if (fieldID.StartsWith("EX", comp))
                {
                    string[] tmpCps = fields[_exPositionColumnIndex].Split(delim_underscore);
                    GenomicPosition exLocation = new GenomicPosition(Int64.Parse(tmpCps[0]), Int64.Parse(tmpCps[1]));
                    Exon ex = new Exon(fieldID, exLocation);
                    // Dictionary.Add throws if an exon ID appears twice within one cluster.
                    exons.Add(ex.ID, ex);
                }
                else if (fieldID.StartsWith("PSR", comp) || fieldID.StartsWith("SPACER", comp))
                {
                    string psrTypeStr = fields[_psrTypeColumnIndex];
                    PsrType psrType;
                    // "pass" gives PSR, both "short" and "not_short" give SPACER, and any value
                    // not listed throws.
                    switch (psrTypeStr.ToLower())
                    {
                        case "pass": psrType = PsrType.PSR; break;
                        case "not_short": psrType = PsrType.SPACER; break;
                        case "short": psrType = PsrType.SPACER; break;
                        case "addback_overfragged_exon": psrType = PsrType.ADDBACK; break;
                        default: throw new Exception("Unknown PSR Type: " + psrTypeStr);
                    }
                    string[] tmpCps = fields[_psrPositionColumnIndex].Split(delim_underscore);
                    GenomicPosition psrLocation = new GenomicPosition(Int64.Parse(tmpCps[0]), Int64.Parse(tmpCps[1]));
                    ProbeMode psrProbeMode;

                    switch (fields[_psrConsitutiveAlternativeColumnIndex].ToLower())
                    {
                        case "constitutive": psrProbeMode = ProbeMode.Constitutive; break;
                        case "alternative": psrProbeMode = ProbeMode.Alternative; break;
                        default: throw new Exception(String.Format("Expected constitutive or alternative. (value = {0})", fields[_psrConsitutiveAlternativeColumnIndex]));
                    }

                    Psr psr = new Psr(fieldID, psrProbeMode, psrLocation, psrType);
                    psrCluster.Psrs.Add(psr);
                    psrs.Add(psr.ID, psr);
                }
                else if (fieldID.StartsWith("JUC", comp))
                {
                    Junction junction = new Junction(fieldID);
                    psrCluster.Junctions.Add(junction);
                    // The column holds links separated by "|"; for example,
                    // "PSR1_to_PSR2|PSR3_to_PSR4" gives two links. A link without "_to_" throws
                    // IndexOutOfRangeException.
                    string[] psrLinkStrings = fields[_jucPSRColumnIndex].Split(delim[0]);
                    JunctionLink[] links = new JunctionLink[psrLinkStrings.Length];
                    for (int i = 0; i < psrLinkStrings.Length; i++)
                    {
                        string[] psrIDs = psrLinkStrings[i].Split(PSR_TO_PSR_SEPARATOR, StringSplitOptions.None);
                        links[i] = new JunctionLink(psrIDs[0], psrIDs[1]);
                    }
                    junctionPsrs.Add(new KeyValuePair<Junction, JunctionLink[]>(junction, links));
                }
                else if (fieldID.StartsWith("TR", comp))
                {
                    GenomicPosition trPos;
                    // A TR line whose position does not parse is dropped, along with its exon
                    // list.
                    if (GenomicPosition.TryParse(fields[_trPositionColumnIndex], delim_underscore, out trPos))
                    {
                        string[] pubIds = fields[_trPublicIDColumnIndex].Split(delim[0]);
                        string[] srcList = null;
                        if (_trSourceColumnIndex != -1)
                        {
                            srcList = fields[_trSourceColumnIndex].Split(delim[0]);
                        }
                        var tr = new Transcript(fieldID, trPos, GetPublicIDs(pubIds, srcList));
                        tc.Transcripts.Add(tr);
                        string[] exIDs = fields[_trExonColumnIndex].Split(delim[0]);
                        trExonIDs.Add(new KeyValuePair<Transcript, string[]>(tr, exIDs));
                    }
                }
                else if (fieldID.StartsWith("TC", comp))
                {
                    break; // finished parsing the TC
                }

                if (_reader.EndOfStream)
                {
                    _nextLine = null;
                    break;
                }
                else
                    _nextLine = _reader.ReadLine();
            }

            // Exon IDs are looked up only after the whole cluster is read, so the order of EX and
            // TR lines does not matter. An ID with no EX line throws KeyNotFoundException.
            foreach (var tr in trExonIDs)
            {
                foreach (string exID in tr.Value)
                {
                    tr.Key.Exons.Add(exons[exID]);
                }
            }
            tc.AllExons = exons.Values.ToList<Exon>();

            // Each junction takes the first link in which neither PSR is an ADDBACK. If there is
            // no such link, its PSR_5 and PSR_3 are left as they were. An unknown PSR ID throws.
            foreach (var j in junctionPsrs)
            {
                foreach (var link in j.Value)
                {
                    Psr psr5 = psrs[link.PSR_5];
                    Psr psr3 = psrs[link.PSR_3];
                    if (psr5.Type != PsrType.ADDBACK && psr3.Type != PsrType.ADDBACK)
                    {
                        j.Key.PSR_5 = psr5;
                        j.Key.PSR_3 = psr3;
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Empty IDs are skipped. A source is used only when the source list is as long as the ID
        /// list. "REF" gives RefSeq, "ENS" or "GEN" gives Ensembl, and if neither applies the ID
        /// prefix decides. For example, "NM_0001" with no source gives RefSeq, and an unmatched ID
        /// stays Other.
        /// </summary>
        private List<TranscriptPublicID> GetPublicIDs(string[] publicIDs, string[] sources)
        {
            var pubIDs = new List<TranscriptPublicID>(publicIDs.Length);
            for (int i = 0; i < publicIDs.Length; i++)
            {
                string pubId = publicIDs[i];
                if (!String.IsNullOrEmpty(pubId))
                {
                    string source = null;

                    if (sources != null && sources.Length == publicIDs.Length)
                        source = sources[i];

                    TranscriptSource transcriptSource = TranscriptSource.Other;
                    if (!String.IsNullOrEmpty(source))
                    {
                        if ("REF".Equals(source, StringComparison.OrdinalIgnoreCase))
                            transcriptSource = TranscriptSource.RefSeq;
                        else if ("ENS".Equals(source, StringComparison.OrdinalIgnoreCase) || "GEN".Equals(source, StringComparison.OrdinalIgnoreCase))
                            transcriptSource = TranscriptSource.Ensembl;
                    }
                    // We had an issue where some of the sources from the HUGO mapfile were XM even thought it is actually an Ensembl ID
                    // so we will also derive the source from the ID.
                    if (transcriptSource == TranscriptSource.Other)
                    {
                        if (pubId.StartsWith("ENS"))
                        {
                            transcriptSource = TranscriptSource.Ensembl;
                        }
                        else if (pubId.StartsWith("NM") || pubId.StartsWith("NR") || pubId.StartsWith("XM") || pubId.StartsWith("XR"))
                        {
                            transcriptSource = TranscriptSource.RefSeq;
                        }
                    }

                    pubIDs.Add(new TranscriptPublicID(pubId, transcriptSource));
                }
            }
            return pubIDs;
        }

        /// <summary>
        /// The reader can only move forward; to start again, create a new instance.
        /// </summary>
        public void Reset()
        {
            throw new NotSupportedException("This reader is forward-only.");
        }


        /// <summary>
        /// Holds the two PSR IDs of a junction link until the cluster's PSRs are all known.
        /// </summary>
        private class JunctionLink
        {
            public readonly string PSR_5;
            public readonly string PSR_3;

            public JunctionLink(string five, string three)
            {
                PSR_5 = five;
                PSR_3 = three;
            }
        }

        /// <summary>
        /// Opens the file anew, jumps to the byte offset and parses one cluster. The offset must
        /// point at the start of that cluster's TC line, checked by a case-insensitive prefix match
        /// on tcID. The finally block closes the file and clears _nextLine, so each call stands
        /// alone and only Current keeps the result.
        /// </summary>
        public bool SeekByStreamLocation(string tcID, TCStreamLocation streamLocation)
        {
            if (_keepOpen)
                throw new Exception("SeekByStreamLocation is only supported if keepOpen is set to false");

            _reader = null;
            try
            {
                var fs = new FileStream(_mapFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                fs.Seek(streamLocation.Offset, SeekOrigin.Begin);
                _reader = new StreamReader(fs);
                _nextLine = _reader.ReadLine();

                if (!_nextLine.StartsWith(tcID, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("SeekByStreamLocation failed (mostly likely incorrect streamLocation");

                return MoveNext();
            }
            finally
            {
                if (_reader != null)
                    _reader.Close();
                _reader = null;
                _nextLine = null;
            }
        }
    }


    /// <summary>
    /// Marks where a cluster starts in the map file; only Offset is read by the reader.
    /// </summary>
    internal struct TCStreamLocation
    {
        public readonly long Offset;
        public readonly long Size;

        public TCStreamLocation(long offset, long size)
        {
            Offset = offset;
            Size = size;
        }
    }
}
