using System.IO;
using System.Linq;
using System.Text;
using TACLibrary.Analysis;
using TACLibrary.Config;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Small inputs for the .tacx result tests: a transcript annotation CSV, an array config version, an attribute table, a result.
	/// </summary>
	public static class ResultInput
	{
		public const string AnnotationName = "Test-1_0.r1.hg38.transcript.csv";

		/// <summary>
		/// TC1..TC3 annotated; TC4's line is one field short (readers that count fields skip it).
		/// </summary>
		public static string WriteAnnotation(string dir, string name = AnnotationName, bool species = true)
		{
			string path = Path.Combine(dir, name);
			// The "#%" header lines carry the genome. The species line is optional, so the test
			// can check that the organism is taken from the genome version.
			File.WriteAllText(path, "#%genome-version=hg38\n" + (species ? "#%genome-species=Homo sapiens\n" : "") +
				"\"transcript_cluster_id\",\"probeset_id\",\"seqname\",\"strand\",\"start\",\"stop\",\"gene_assignment\",\"category\",\"locus type\"\n" +
				"TC1,TC1,chr1,+,11869,14409,\"NR_1 // DDX11L1 // helicase, like 1 // 1p36\",main,Coding\n" +
				"TC2,TC2,chr2,-,29554,31109,NM_2 // GENE2 // two /// NM_3 // GENE2B // two b,main,Multiple_Complex\n" +
				"TC3,TC3,chr1,+,---,---,NM_4 // DDX11L1 // dup,normgene->intron,---\n" +
				"TC4,TC4,chrX,+,1,2,NM_5 // GENE4 // four,main\n");
			return path;
		}

		/// <summary>
		/// A version naming the transcript annotation, with the given &lt;Threshold&gt; elements (if any).
		/// </summary>
		public static TACArrayConfigVersion ConfigVersion(string annotationName = AnnotationName, string thresholds = "")
		{
			return TACArrayConfigVersion.Load(new MemoryStream(Encoding.UTF8.GetBytes("<ArrayConfigVersion version=\"1\"><ProbesetSummarize/><Annotations>" +
				"<Annotation fileType=\"TranscriptAnnotation\" fileName=\"" + annotationName + "\"/></Annotations><Thresholds>" + thresholds + "</Thresholds></ArrayConfigVersion>")));
		}

		/// <summary>
		/// Rows s0..sN with a Factor column "Group" (the given levels) and a BatchEffect column "Batch".
		/// </summary>
		public static TACAttributeTable Attributes(params string[] groups)
		{
			var table = AnalysisTestData.AttributeTable(AnalysisTestData.Column("Group", TACAttributeColumnType.Factor, groups),
				AnalysisTestData.Column("Batch", TACAttributeColumnType.BatchEffect, groups.Select((g, i) => "b" + i % 2).ToArray()));
			for (int i = 0; i < groups.Length; i++)
			{
				// Each row gets the IDs A0, A1, ... and F0, F1, ... in row order.
				table.Rows[i].ArrayID = "A" + i;
				table.Rows[i].FileID = "F" + i;
			}
			return table;
		}

		/// <summary>
		/// A new result in a new folder that also holds the annotation CSV; the gene fold-change cutoff is set to 1.5.
		/// </summary>
		public static TACResult Create(out string path, bool species = true)
		{
			string dir = TestEnvironment.NewFolder();
			WriteAnnotation(dir, species: species);
			path = Path.Combine(dir, "result.tacx");
			var setting = TACAlgorithmSetting.InstalledSetting.Clone();
			// The open test reads this 1.5 back as GeneFCCutOff, which shows that the setting is
			// stored in the package.
			setting.Parameters[TACAlgorithmSetting.KEY_GeneFCCutOff].CurrentValue = "1.5";
			// Four samples, two in each of the groups A and B.
			return TACResult.Create(path, "result", AnalysisType.GeneExp, "Test-1_0", Attributes("A", "A", "B", "B"), ConfigVersion(), dir, setting, true);
		}

		/// <summary>
		/// Contrast 0: a normal B vs A contrast; contrast 1: an interaction.
		/// </summary>
		public static ContrastMatrix Contrasts()
		{
			var matrix = new ContrastMatrix { Combinations = new System.Collections.Generic.List<ContrastCombination>(), Contrasts = new System.Collections.Generic.List<Contrast>() };
			// The values -1, 1 weight the two groups as B minus A.
			matrix.Contrasts.Add(new Contrast(2, "B", "A", "B vs A", "A vs B", 1) { ID = "Contrast_0", Values = new[] { -1, 1 } });
			// No Values are given. IsNewInteraction alone must make this read back as
			// ContrastType.Interaction.
			matrix.Contrasts.Add(new Contrast(2, "AxB", "BxA", "AxB", "BxA", 2) { ID = "Contrast_1", IsNewInteraction = true, ContrastIndex = 1 });
			return matrix;
		}
	}
}
