/*
 * Runs one gene-level analysis end to end and prints part of its result. It points the library at
 * data/Library and copies the CHP files into a temp folder. It then builds an attribute table with
 * one factor column that splits the files into two halves, and derives the design and contrast
 * matrices from it. TACAnalysis writes example.tacx, which is reopened as a TACResult to print
 * tc_table rows for the first contrast.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TACLibrary;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACLibrary.Table;

// The README's example: a gene-level analysis of the six CHP files in data/ (groups A and B), then the first rows of
// the result's tc_table. Run from the repository root: mono example/bin/Debug/net48/TACExample.exe example/data
public static class Program
{
	public static void Main(string[] args)
	{
		string dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : "example/data");
		ConfigService.Instance.LibraryPath = Path.Combine(dataDir, "Library");
		var arrayConfig = ConfigService.Instance.GetArrayConfig("TestArray", true);
		var version = arrayConfig.Versions[0];

		// the analysis writes ARR files beside the samples: work on copies
		string outDir = Path.Combine(Path.GetTempPath(), "tac-example");
		Directory.CreateDirectory(outDir);
		// The files are sorted by name so that each file lands in the same group on every run. The
		// paths point at the copies in outDir, which are overwritten each time.
		string[] files = Directory.GetFiles(dataDir, "*.chp").OrderBy(f => f).Select(f => Path.Combine(outDir, Path.GetFileName(f))).ToArray();
		foreach (string file in files)
			File.Copy(Path.Combine(dataDir, Path.GetFileName(file)), file, true);
		var table = new TACAttributeTable(files.Length);
		var group = new TACAttributeColumn("Group", TACAttributeColumnType.Factor, files.Length);
		table.Columns.Add(group);
		table.ColumnDict[group.ColumnName] = group;
		for (int i = 0; i < files.Length; i++)
		{
			table.Rows[i] = new TACAttributeRow(i, Path.GetFileName(files[i]), files[i], null, null, null, table.ColumnDict);
			// The first half is A and the rest is B. With six files, 6 / 2 = 3, so indices 0–2 are
			// A and 3–5 are B. With five files, 5 / 2 = 2, so B gets three.
			group.Values[i] = i < files.Length / 2 ? "A" : "B";
		}

		var factors = new[] { group };
		var levels = new FactorLevelPairDictionary();
		var design = DesignMatrixHelper.GenerateDesignMatrix(table, factors, levels);
		var contrasts = ContrastMatrixHelper.GenerateContrastMatrix(design, table, factors, levels);
		string tacx = Path.Combine(outDir, "example.tacx");
		using (var analysis = new TACAnalysis(CancellationToken.None, Console.WriteLine, "TestArray", AnalysisType.GeneExp, ConfigService.Instance.LibraryPath,
			table, "Example", tacx, outDir, arrayConfig.AlgorithmSetting, version, version.ProbesetSummarize.Methods[0], design, contrasts, null, levels, null))
		{
			analysis.RunAnalysis();
		}

		using (var result = new TACResult(tacx))
		{
			var tc = result.TableManager.GetTableAccessor("tc_table");
			var contrast = result.ContrastMatrix.Contrasts[0];
			var ids = tc.GetColumn<string>(new ColumnIdentifier("TranscriptClusterID"));
			var symbols = tc.GetColumn<string>(new ColumnIdentifier("GeneSymbol"));
			// A per-contrast column is identified by its name plus the contrast's index.
			var fold = tc.GetColumn<float>(new ColumnIdentifier("fold_change", contrast.ContrastIndex));
			var pval = tc.GetColumn<float>(new ColumnIdentifier("contrast_pval", contrast.ContrastIndex));
			Console.WriteLine("tc_table of {0} ({1}):", Path.GetFileName(tacx), contrast.ContrastName);
			Console.WriteLine("ID\tGene Symbol\tFold Change\tP-val");
			// At most five rows are printed, or fewer if tc_table is shorter.
			for (int r = 0; r < Math.Min(5, tc.RowCount); r++)
				Console.WriteLine("{0}\t{1}\t{2:0.###}\t{3:G3}", ids.GetValue(r), symbols.GetValue(r), fold.GetValue(r), pval.GetValue(r));
		}
	}
}
