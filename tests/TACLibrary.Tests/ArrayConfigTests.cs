/*
 * Checks that ConfigService loads every array config from a library folder made by
 * ConfigTestData.NewLibrary, which provides TestArray, plus the OtherArray text written as "Other"
 * and as "Newer". Algorithm settings are merged from the default, the array's own setting, and a
 * user file. Config versions saved, reloaded and cloned are compared field by field through
 * Describe.
 */
using System;
using System.IO;
using System.Linq;
using TACLibrary.Config;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// The tests share ConfigService.Instance, and xUnit runs tests of one collection one after
	/// another.
	/// </summary>
	[Collection(ConfigTestData.Collection)]
	public class ArrayConfigTests
	{
		/// <summary>
		/// The array's own setting sets geneFCCutoff to 1.5. The method without a suffix and the
		/// threshold with comparison "about" are expected to be dropped, while -p sits on the
		/// MethodGroup.
		/// </summary>
		private const string OtherArray = @"<ArrayConfig arrayType='Other' version='1.2'>
  <TACAlgorithmSetting><Parameter category='geneFilter' name='FC' key='geneFCCutoff' defaultValue='1.5' type='float'/></TACAlgorithmSetting>
  <ArrayConfigVersion version='v1'><ProbesetSummarize><MethodGroup exeName='apt.exe'>
    <Parameter name='-p' value='Other.pgf' type='file'/>
    <Method name='m' chpFileSuffix='m'><Parameter name='-a' value='plier'/></Method><Method name='no suffix'/>
  </MethodGroup></ProbesetSummarize>
  <Thresholds><Threshold name='cat' thresholdType='category' comparisonType='and'>
    <Threshold name='a' thresholdType='compareToItem' comparisonType='less-than-or-equal' value1='x' value2='y'/>
    <Threshold name='bad' thresholdType='compareToItem' comparisonType='about'/>
  </Threshold></Thresholds></ArrayConfigVersion></ArrayConfig>";

		private readonly ConfigService _config = ConfigService.Instance;

		[Fact]
		public void ArrayConfigsLoadFromTheLibraryMergedWithDefaultAndUserSettings()
		{
			string lib = ConfigTestData.NewLibrary();
			ConfigTestData.Write(lib, "Other.tac_array_config", OtherArray);
			// The same config at version 2.0, which this build refuses.
			ConfigTestData.Write(lib, "Newer.tac_array_config", OtherArray.Replace("'Other' version='1.2'", "'Newer' version='2.0'"));
			// Sets only a current value for genePCutoff; its default stays 0.05.
			ConfigTestData.Write(lib, "TestArray.user.algorithm_setting", "<TACAlgorithmSetting><Parameter category='geneFilter' name='P' key='genePCutoff' currentValue='0.01' defaultValue='0.05' type='float'/></TACAlgorithmSetting>");

			// Newer is not listed.
			Assert.Equal(new[] { "Other", "TestArray" }, _config.GetInstalledArrayConfigs().Select(c => c.ArrayType));
			var config = _config.GetArrayConfig("TestArray", true);
			Assert.Equal("Small test array", config.Description);
			Assert.Equal(new Version(1, 0), config.ConfigVersion);
			var version = Assert.Single(config.Versions);
			Assert.Equal("r1", version.Version);
			Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), version.TimestampUTC);
			Assert.Equal(new[] { "rma-gene-full:-a=rma-sketch", "dabg:-a=pm-gcbg,dabg" }, version.ProbesetSummarize.Methods.Select(m => m.ChpFileSuffix + ":" + string.Join(",", m.Parameters.Select(p => p.Key + "=" + p.Value.Value))));
			Assert.All(version.ProbesetSummarize.Methods, m => Assert.Equal("Q_probeset_summarize.exe", m.ExeName));
			var filter = Assert.Single(version.ProbesetFilter.Configs);
			Assert.Equal("*.transcript.csv", filter.AnnotationType);
			Assert.Equal(new[] { "category=main", "seqname!=---" }, filter.Filter.Children.Select(f => f.ColumnName + (f.Inverse ? "!=" : "=") + f.FilterString));
			// The file type lookup matches regardless of case.
			Assert.Equal("TestArray.r1.transcript.csv", version.GetAnnotationFileName("transcriptannotation"));
			Assert.Null(version.GetAnnotationFileName("MapFile"));
			var plot = Assert.Single(version.Plots);
			Assert.Equal(new object[] { "pm_mean;bgrd_mean", 10, true, true, null }, new object[] { plot.Data, plot.LabelSize, plot.ShowGridX, plot.ShowLegend, plot.Transpose });
			Assert.Equal("0.7", version.GetPosNegAUCThreshold().Value2);

			// default setting <- user setting (current values only)
			Assert.Equal(0.01f, config.AlgorithmSetting.GenePCutOff);
			Assert.Equal("0.05", config.AlgorithmSetting.Parameters["genePCutoff"].DefaultValue);
			// The user file does not touch this value, so the default of 2 stays.
			Assert.Equal(2f, config.AlgorithmSetting.GeneFCCutOff);
			// False because genePCutoff's current value differs from its default.
			Assert.False(config.AlgorithmSetting.IsDefault());

			// default setting <- the array's own setting (defaults too); top-level parameters, category thresholds
			var other = _config.GetArrayConfig("Other", true);
			// The array's own setting sets the default as well, so nothing differs and IsDefault
			// is true.
			Assert.Equal(1.5f, other.AlgorithmSetting.GeneFCCutOff);
			Assert.True(other.AlgorithmSetting.IsDefault());
			var method = Assert.Single(other.Versions[0].ProbesetSummarize.Methods);
			// A parameter on the MethodGroup is top level, while one inside a Method is not.
			Assert.True(method.Parameters["-p"].IsFile && method.Parameters["-p"].TopLevel && !method.Parameters["-a"].TopLevel);
			var category = Assert.IsType<TACCategoryThreshold>(Assert.Single(other.Versions[0].Thresholds));
			Assert.Equal(TACThresholdComparisonType.less_than_or_equal, Assert.Single(category.Thresholds).ComparisonType);
			// OtherArray has no ProbesetFilter element.
			Assert.Null(other.Versions[0].ProbesetFilter);

			// false returns null for an uninstalled array, while true throws.
			Assert.Null(_config.GetArrayConfig("Missing", false));
			Assert.Contains("\"Missing\" is not installed", Assert.Throws<Exception>(() => _config.GetArrayConfig("Missing", true)).Message);
			// The error starts with the config's file name.
			Assert.Contains("Newer.tac_array_config: The current version of TAC does not support", Assert.Throws<Exception>(() => _config.GetArrayConfig("Newer", true)).Message);
		}

		[Fact]
		public void ArrayConfigVersionSavesLoadsAndClones()
		{
			ConfigTestData.NewLibrary();
			var version = _config.GetArrayConfig("TestArray", true).Versions[0];
			var saved = new MemoryStream();
			// Saved to a stream, reloaded, and compared with a clone through Describe.
			version.SaveToStream(saved);
			var loaded = TACArrayConfigVersion.Load(new MemoryStream(saved.ToArray()));
			string expected = Describe(version);
			Assert.Contains("rma-gene-full", expected);
			Assert.Equal(expected, Describe(loaded));
			Assert.Equal(expected, Describe(version.Clone()));

			// A version without ProbesetSummarize cannot be loaded.
			Assert.Equal("Missing ProbesetSummarize", Assert.Throws<Exception>(() => TACArrayConfigVersion.Load(ConfigTestData.Stream("<ArrayConfigVersion version='r2'/>"))).Message);
		}

		/// <summary>
		/// Flattens the compared fields into one string. It reads Configs[0], so the version must
		/// carry a ProbesetFilter with at least one config.
		/// </summary>
		private static string Describe(TACArrayConfigVersion v)
		{
			var filter = v.ProbesetFilter.Configs[0];
			return string.Join("|", new[] { v.Version, v.Description, v.TimestampUTC.ToString("s"), filter.AnnotationType + filter.Inverse + filter.Filter.FilterString + filter.Filter.IsCombined }
				.Concat(filter.Filter.Children.Select(f => f.ColumnName + f.FilterString + f.Inverse))
				.Concat(v.ProbesetSummarize.MethodGroups.Select(g => g.ExeName + g.TopLevelParameters.Count))
				.Concat(v.ProbesetSummarize.Methods.SelectMany(m => new[] { m.Name, m.ChpFileSuffix, m.ExeName }.Concat(m.Parameters.Values.Select(p => p.Name + p.Value + p.Type + p.TopLevel))))
				.Concat(v.Annotations.Select(a => a.FileType + a.FileName))
				.Concat(v.Plots.Select(p => string.Join(",", p.GraphType, p.Name, p.Data, p.LabelSize, p.RangeX, p.RangeY, p.Transpose, p.NumOfTicksX, p.NumOfTicksY, p.ShowGridX, p.ShowGridY, p.AutoScale, p.ShowFilteredOnly, p.ShowLegend)))
				.Concat(v.Thresholds.Select(t => string.Join(",", t.Name, t.ThresholdType, t.ComparisonType, t.Value1, t.Value2))));
		}
	}
}
