using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TACLibrary
{
	/// <summary>
	/// A stretch of a chromosome as the map file writes it ("start_end"). Both ends belong to it:
	/// an exon that ends at 99 and one that starts at 100 are neighbours.
	/// </summary>
	public struct GenomicPosition : IEquatable<GenomicPosition>
	{
		public readonly long Start;
		public readonly long End;

		public GenomicPosition(long start, long end)
		{
			Start = start;
			End = end;
		}

		/// <summary>
		/// True if other lies wholly inside this position.
		/// </summary>
		public bool Contains(GenomicPosition other)
		{
			return Start <= other.Start && other.End <= End;
		}

		/// <summary>
		/// True if the two positions share at least one base.
		/// </summary>
		public bool Overlaps(GenomicPosition other)
		{
			return Start <= other.End && other.Start <= End;
		}

		/// <summary>
		/// True if a and b abut without a gap or an overlap, in either order.
		/// </summary>
		public static bool IsNeighbor(GenomicPosition a, GenomicPosition b)
		{
			return a.End + 1 == b.Start || b.End + 1 == a.Start;
		}

		/// <summary>
		/// Reads "start{delimiter}end", e.g. "1000_1099".
		/// </summary>
		public static bool TryParse(string text, char delimiter, out GenomicPosition position)
		{
			position = default(GenomicPosition);
			if (text == null)
				return false;

			string[] parts = text.Split(delimiter);
			long start, end;
			if (parts.Length != 2 || !Int64.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out start) || !Int64.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end))
				return false;

			position = new GenomicPosition(start, end);
			return true;
		}

		public bool Equals(GenomicPosition other)
		{
			return Start == other.Start && End == other.End;
		}

		public override bool Equals(object obj)
		{
			return obj is GenomicPosition && Equals((GenomicPosition)obj);
		}

		public override int GetHashCode()
		{
			return Start.GetHashCode() * 397 ^ End.GetHashCode();
		}

		public static bool operator ==(GenomicPosition a, GenomicPosition b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(GenomicPosition a, GenomicPosition b)
		{
			return !a.Equals(b);
		}
	}

	public class TranscriptPublicID
	{
		public string ID { get; }
		public TranscriptSource Source { get; }

		public TranscriptPublicID(string id, TranscriptSource source)
		{
			ID = id;
			Source = source;
		}
	}

	public class Exon
	{
		public string ID { get; }
		public GenomicPosition Position { get; }

		public Exon(string id, GenomicPosition position)
		{
			ID = id;
			Position = position;
		}
	}

	public class Transcript
	{
		public string ID { get; }
		public GenomicPosition Position { get; }
		public List<TranscriptPublicID> PublicIDs { get; }
		public List<Exon> Exons { get; } = new List<Exon>();

		public Transcript(string id, GenomicPosition position, List<TranscriptPublicID> publicIDs)
		{
			ID = id;
			Position = position;
			PublicIDs = publicIDs;
		}
	}

	public class TranscriptCluster
	{
		public string ID { get; }
		public GenomicPosition Position { get; }
		public Strand Strand { get; }
		public List<Transcript> Transcripts { get; } = new List<Transcript>();
		/// <summary>
		/// Every exon of the cluster, whether or not a transcript names it.
		/// </summary>
		public List<Exon> AllExons { get; set; } = new List<Exon>();

		public TranscriptCluster(string id, GenomicPosition position, Strand strand)
		{
			ID = id;
			Position = position;
			Strand = strand;
		}
	}

	/// <summary>
	/// A probe selection region (or spacer). Sorts in genomic order: by start, then end, then ID.
	/// </summary>
	public class Psr : IComparable<Psr>
	{
		public string ID { get; }
		public ProbeMode Mode { get; }
		public GenomicPosition Position { get; }
		public PsrType Type { get; }
		/// <summary>
		/// Place in the ordered PSR list of its cluster; set by whoever orders them.
		/// </summary>
		public int Index { get; set; }

		public Psr(string id, ProbeMode mode, GenomicPosition position, PsrType type)
		{
			ID = id;
			Mode = mode;
			Position = position;
			Type = type;
		}

		public int CompareTo(Psr other)
		{
			if (other == null)
				return 1;

			int result = Position.Start.CompareTo(other.Position.Start);
			if (result == 0)
				result = Position.End.CompareTo(other.Position.End);
			if (result == 0)
				result = String.CompareOrdinal(ID, other.ID);
			return result;
		}
	}

	/// <summary>
	/// A junction probe set; PSR_5 and PSR_3 are the PSRs it joins (null if the map file links none usable).
	/// </summary>
	public class Junction
	{
		public string ID { get; }
		public Psr PSR_5 { get; set; }
		public Psr PSR_3 { get; set; }

		public Junction(string id)
		{
			ID = id;
		}
	}

	public class PsrCluster
	{
		public string ID { get; }
		public GenomicPosition Position { get; }
		public Strand Strand { get; }
		public List<Psr> Psrs { get; } = new List<Psr>();
		public List<Junction> Junctions { get; } = new List<Junction>();

		public PsrCluster(string id, GenomicPosition position, Strand strand)
		{
			ID = id;
			Position = position;
			Strand = strand;
		}
	}

	/// <summary>
	/// One transcript cluster of the map file: its transcripts and exons (TC) and its PSRs and junctions (PC).
	/// </summary>
	public class SplicingStructure
	{
		public TranscriptCluster TC { get; }
		public PsrCluster PC { get; }

		public SplicingStructure(TranscriptCluster tc, PsrCluster pc)
		{
			TC = tc;
			PC = pc;
		}
	}

	/// <summary>
	/// Reads transcript clusters of a map file by ID. The constructor checks the file and notes where each
	/// TC row starts; GetStructure then reads just that cluster. The file is open only during these calls.
	/// </summary>
	internal class SplicingStructureReader : TranscriptClusterStructureReader
	{
		private readonly Dictionary<string, TCStreamLocation> _tcLocations = new Dictionary<string, TCStreamLocation>(StringComparer.OrdinalIgnoreCase);

		public SplicingStructureReader(string mapFilePath)
			: base(mapFilePath, false)
		{
			VerifyMapFileVersion(mapFilePath);

			// Byte offset of every TC row (a row whose first field starts with "TC", as MoveNext reads it).
			var tcRows = new List<KeyValuePair<string, long>>();
			long length;
			using (var fs = new FileStream(mapFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				byte[] buffer = new byte[1 << 16];
				var firstField = new StringBuilder();
				bool inFirstField = true;
				long lineStart = 0;
				long position = 0;
				int count;
				while ((count = fs.Read(buffer, 0, buffer.Length)) > 0)
				{
					for (int i = 0; i < count; i++, position++)
					{
						byte b = buffer[i];
						if (b == '\n')
						{
							if (firstField.Length >= 2 && firstField.ToString(0, 2).Equals("TC", StringComparison.OrdinalIgnoreCase))
								tcRows.Add(new KeyValuePair<string, long>(firstField.ToString(), lineStart));
							firstField.Clear();
							inFirstField = true;
							lineStart = position + 1;
						}
						else if (b == '\t' || b == '\r')
							inFirstField = false;
						else if (inFirstField)
							firstField.Append((char)b);
					}
				}
				if (firstField.Length >= 2 && firstField.ToString(0, 2).Equals("TC", StringComparison.OrdinalIgnoreCase))
					tcRows.Add(new KeyValuePair<string, long>(firstField.ToString(), lineStart));
				length = position;
			}

			// A cluster runs up to the next TC row; the first of two rows with one ID wins, as Seek would find it.
			for (int i = 0; i < tcRows.Count; i++)
			{
				long end = i + 1 < tcRows.Count ? tcRows[i + 1].Value : length;
				if (!_tcLocations.ContainsKey(tcRows[i].Key))
					_tcLocations.Add(tcRows[i].Key, new TCStreamLocation(tcRows[i].Value, end - tcRows[i].Value));
			}
		}

		/// <summary>
		/// The structure of the transcript cluster with this ID, or null if the map file has none.
		/// </summary>
		public SplicingStructure GetStructure(string transcriptClusterID)
		{
			TCStreamLocation location;
			if (transcriptClusterID == null || !_tcLocations.TryGetValue(transcriptClusterID, out location))
				return null;

			return SeekByStreamLocation(transcriptClusterID, location) ? Current : null;
		}
	}
}
