/*
 * Keys and display names for annotation columns; each nested class pairs a Key with the header
 * text shown for it.
 */
using System;

namespace TACLibrary
{
	/// <summary>
	/// tstat_norm_cel
	/// </summary>
	public static class ColumnKeys_Annotation
	{
		/// <summary>
		/// Exon_Start and Exon_Stop keys begin with this prefix, which keeps them apart from Start
		/// and Stop although both pairs show the same headers.
		/// </summary>
		public const string EXON_ANNOT_KEY_PREFIX = "_EXON_";
		public const string COMMENT_KEY_PREFIX = "_COMMENT_";
		
		/// <summary>
		/// ICustomColumnValue
		/// </summary>
		public static class TargetBuckets
		{
			public const string Key = "TargetBuckets";
			public const string ColumnName = "Target Data Range";
			
			/// <summary>
			/// The only entry in this class that records a Type, here the custom column value
			/// interface.
			/// </summary>
			public static readonly Type Type = typeof(TACLibrary.Table.ICustomColumnValue);
		}
		public static class TargetGenes
		{
			public const string Key = "TargetGenes";
			public const string ColumnName = "Target Gene Symbols";
		}
		public static class ValidatedGenes
		{
			public const string Key = "ValidatedGenes";
			public const string ColumnName = "Validated Gene Symbols";
		}

		public static class Accession
		{
			public const string Key = "Accession";
			public const string ColumnName = "Accession";
		}
		public static class Chromosome
		{
			public const string Key = "Chromosome";
			public const string ColumnName = "Chromosome";
		}
		public static class Description
		{
			public const string Key = "Description";
			public const string ColumnName = "Description";
		}
		public static class Exon_Start
		{
			public const string Key = "_EXON_Start";
			public const string ColumnName = "Start";
		}
		public static class Exon_Stop
		{
			public const string Key = "_EXON_Stop";
			public const string ColumnName = "Stop";
		}
		public static class GeneSymbol
		{
			public const string Key = "GeneSymbol";
			public const string ColumnName = "Gene Symbol";
		}
		public static class Group
		{
			public const string Key = "Group";
			public const string ColumnName = "Group";
		}
		public static class PSRJunctionID
		{
			public const string Key = "PSRJunctionID";
			public const string ColumnName = "PSR/JUC ID";
		}
		public static class PublicGeneIDs
		{
			public const string Key = "PublicGeneIDs";
			public const string ColumnName = "Public Gene IDs";
		}
		public static class Start
		{
			public const string Key = "Start";
			public const string ColumnName = "Start";
		}
		public static class Stop
		{
			public const string Key = "Stop";
			public const string ColumnName = "Stop";
		}
		public static class Strand
		{
			public const string Key = "Strand";
			public const string ColumnName = "Strand";
		}
		public static class TCIndex
		{
			/// <summary>
			/// The key ends with the _as splicing suffix, which the header does not show.
			/// </summary>
			public const string Key = "probeset_index_as";
			public const string ColumnName = "TC Index";
		}
		public static class TranscriptClusterID
		{
			/// <summary>
			/// TextFileAnalysis.Create uses this key for the row-key column of tc_table, shown
			/// under the header ID.
			/// </summary>
			public const string Key = "TranscriptClusterID";
			public const string ColumnName = "ID";
		}
		public static class TranscriptID_ArrayDesign
		{
			public const string Key = "TranscriptID_ArrayDesign";
			public const string ColumnName = "Transcript ID(Array Design)";
		}
	}
}
