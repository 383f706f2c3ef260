using System.IO;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Security.Cryptography;
using TACLibrary.Table;
using TACLibrary;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace TACLibrary
{
	public enum ChpFileType { Chp, Combined, AltSplice, Exon }
	
	public enum ProbeMode { Constitutive, Alternative }
	public enum PsrType { PSR, SPACER, ADDBACK }
	/// <summary>
	/// Match Strand.STRAND in C++
	/// </summary>
	public enum Strand { Positive, Negative }
	/// <summary>
	/// Should match TACAnalyze.h ArrayType
	/// </summary>
	public enum AnnotationFileType { miRNA/* = 0*/, Transcript/* = 1*/, Probeset/* = 2*/, Annot/* = 3*/, Unknown/* = 4*/ }
	public enum AnalysisType { GeneExp, GeneExonExp, GeneEGA, GeneExonEGA, ProbesetSummarize, TextFile }
	
	public static class ColumnKeys_PCA
	{
		public static class ID
		{
			public const string Key = "PCA_Table_Key";
			public const string ColumnName = "ID";
		}
	}

	public static class ColumnKeys_SampleTable
	{
		public const string Attribute_Prefix			= "ATTR_";
		public const string Threshold_Prefix			= "_THRESHOLD_";
		
		public static class FileName
		{
			public const string Key = "Sample_FileName";
			public const string ColumnName = "File Name";
		}
	}
	
	public static class FileExtensions
	{
		public const string TACArrayConfigExt_NoDot				= "tac_array_config";
		public const string TACArrayConfigExt						= ".tac_array_config";
		public const string TACArrayUserAlgorithmSettingExt		= ".user.algorithm_setting";
		public const string TACResultExt							= ".tacx";
		public const string TACResultGeneListExt					= ".gene_list.bin";
		public const string TACGeneListExt						= ".gene_list.txt";
	}

	public static class Known_Organisms
	{
		public const string Homo_sapiens							= "Homo sapiens";
		public const string Mus_musculus							= "Mus musculus";
		public const string Rattus_norvegicus						= "Rattus norvegicus";
	}
}
