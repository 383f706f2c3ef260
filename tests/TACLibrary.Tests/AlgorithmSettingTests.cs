/*
 * Tests for TACAlgorithmSetting and AlgorithmConfig, each built from inline XML through
 * ConfigTestData.Stream. The first test loads one small setting and checks, in order, its typed
 * getters, Save/Load round trip, Merge, and the installed defaults. The second test reads a nested
 * AlgorithmConfig parameter tree and checks which malformed inputs throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TACLibrary.Config;
using Xunit;

namespace TACLibrary.Tests
{
	public class AlgorithmSettingTests
	{
		/// <summary>
		/// Wraps the given Parameter elements in a TACAlgorithmSetting root, so each test only
		/// writes the parameters it needs.
		/// </summary>
		private static TACAlgorithmSetting Load(string parameters)
		{
			return TACAlgorithmSetting.Load(ConfigTestData.Stream("<TACAlgorithmSetting>" + parameters + "</TACAlgorithmSetting>"));
		}

		[Fact]
		public void AlgorithmSettingGettersSaveLoadMergeAndDefaults()
		{
			var setting = Load(@"<Parameter category='geneFilter' name='FC' key='geneFCCutoff' currentValue='3' defaultValue='2' type='float' min='1'/>
				<Parameter category='geneFilter' name='P' key='genePCutoff' currentValue='0.050' defaultValue='0.05' type='float' max='1' editable='False'/>
				<Parameter category='geneFilter' name='Use FDR' key='geneUseFDR' currentValue='True' defaultValue='False' type='bool'/>
				<Parameter category='eventAlgorithm' name='E' key='eventAlgorithmMethod' currentValue='eventpointer' defaultValue='Both' type='list'><Option name='EP' value='EventPointer'/><Option name='Both' value='Both'/></Parameter>
				<Parameter category='EGA' name='k' key='k' currentValue='abc' defaultValue='xyz' type='float'/>
				<Parameter category='EGA' name='no type' key='skipped' defaultValue='1'/>");
			// genePFDRCutoff and the sample-percentage threshold are not in the XML, so 0.05 and
			// 50 are the values expected when a key is missing.
			Assert.Equal(new[] { 3f, 0.05f, 0.05f, 50f }, new[] { setting.GeneFCCutOff, setting.GenePCutOff, setting.GenePFDRCutOff, setting.PercentageSampleThreshold });
			Assert.True(setting.GeneUseFDR);
			// The current value is the lowercase "eventpointer", so the expected enum value shows
			// that the option is matched without regard to case.
			Assert.Equal(EventAlgorithmOption.EventPointer, setting.EventAlgorithmOption);
			// "abc" does not parse as a float, so GetFloat is expected to return the fallback 7,
			// while GetString still returns the raw text.
			Assert.Equal(7f, setting.GetFloat("k", 7f));
			Assert.Equal("abc", setting.GetString("k", null));
			Assert.True(setting.GetBool("missing", true));
			// The parameter with no type attribute is expected to be left out when loading.
			Assert.False(setting.Parameters.ContainsKey("skipped"));
			// "0.050" and "0.05" differ as text, so counting this parameter as default means
			// current and default are compared as numbers.
			Assert.True(setting.Parameters["genePCutoff"].IsDefault);
			Assert.False(setting.IsDefault());
			setting.GetEventAlgorithmColumnKeys(out string name, out string score, out string id);
			// With EventPointer chosen, the column keys are expected to be the plain event_*_as
			// ones.
			Assert.Equal(new[] { "event_type_as", "event_pval_as", "event_id_as" }, new[] { name, score, id });

			// Save writes "" for a current value equal to its default; Load reads it all back.
			var saved = new MemoryStream();
			setting.Save(saved);
			var xml = XDocument.Load(new MemoryStream(saved.ToArray()));
			// Five values, because the untyped parameter was never loaded; genePCutoff writes ""
			// because it equals its default.
			Assert.Equal(new[] { "3", "", "True", "eventpointer", "abc" }, xml.Root.Elements("Parameter").Select(p => (string)p.Attribute("currentValue")));
			var loaded = TACAlgorithmSetting.Load(new MemoryStream(saved.ToArray()));
			// A list parameter keeps its options through the round trip: Item2 holds each option's
			// value.
			Assert.Equal(new[] { "EventPointer", "Both" }, ((TACAlgorithmParameter_List)loaded.Parameters["eventAlgorithmMethod"]).Options.Select(o => o.Item2));
			Assert.Equal(1f, loaded.Parameters["geneFCCutoff"].Min);
			Assert.False(loaded.Parameters["genePCutoff"].Editable);
			Assert.Equal(new[] { 3f, 0.05f }, new[] { loaded.GeneFCCutOff, loaded.GenePCutOff });

			// Merge takes the values of keys the destination has; defaults only when asked to.
			var user = Load("<Parameter category='geneFilter' name='FC' key='geneFCCutoff' currentValue='4' defaultValue='9' type='float'/><Parameter category='x' name='new' key='new' defaultValue='1' type='int'/>");
			// setting is the destination: the merged setting keeps only its keys, takes the user's
			// current value 4 and keeps the destination's default "2".
			var merged = TACAlgorithmSetting.Merge(user, setting, false);
			Assert.Equal(4f, merged.GeneFCCutOff);
			Assert.Equal("2", merged.Parameters["geneFCCutoff"].DefaultValue);
			Assert.False(merged.Parameters.ContainsKey("new"));
			// The destination passed to Merge is expected to keep its own current value of 3.
			Assert.Equal(3f, setting.GeneFCCutOff);
			// With the last argument true, the user's default "9" replaces the destination's.
			Assert.Equal("9", TACAlgorithmSetting.Merge(user, setting, true).Parameters["geneFCCutoff"].DefaultValue);

			// The installed defaults: default once current values are filled in; both event algorithms.
			var installed = TACAlgorithmSetting.InstalledSetting.Clone();
			// The installed setting is expected to count as default only after UpdateCurrentValues
			// has filled in its current values.
			installed.UpdateCurrentValues();
			Assert.True(installed.IsDefault());
			Assert.Equal(new[] { 2f, 0.05f, 0.05f, 50f, 0.1f }, new[] { installed.GeneFCCutOff, installed.DABGThreshold, installed.ExonPCutOff, installed.PercentageSampleThreshold, installed.EventPointerPCutOff });
			Assert.Equal("eBayes", installed.LimmaAnovaOption);
			installed.GetEventAlgorithmColumnKeys(out name, out score, out id);
			Assert.Equal(new[] { "event_combined_type_as", "event_combined_score_as", "event_combined_id_as" }, new[] { name, score, id });
			// Only a default value of EventEstimation is given, so the column keys are expected to
			// follow the default when there is no current value.
			Load("<Parameter category='e' name='e' key='eventAlgorithmMethod' defaultValue='EventEstimation' type='string'/>").GetEventAlgorithmColumnKeys(out name, out score, out id);
			Assert.Equal("event_estimation_score_as", score);
		}

		[Fact]
		public void AlgorithmConfigReadsTheParameterTree()
		{
			var config = new AlgorithmConfig(ConfigTestData.Stream(@"<AlgorithmConfig>
				<Parameter name='Normalization' type='list' algorithmString='-n' default='quantile' description='How'>
					<NameValuePair name='Quantile' value='quantile'/><NameValuePair name='None' value='none'/>
				</Parameter>
				<Parameter name='Background' type='category' separator=',' hidden='true'>
					<Parameter name='Bins' type='int' algorithmString='bins' default='16' min='1' max='64' required='false'/>
					<Parameter name='PGF' type='file' algorithmString='-p'/>
				</Parameter>
			</AlgorithmConfig>"));
			var list = Assert.IsType<ListParameter>(config.Parameters[0]);
			Assert.Equal(new[] { "Normalization", "-n", "quantile", "How" }, new[] { list.Name, list.AlgorithmString, list.Default, list.Description });
			Assert.Equal(new[] { "Quantile=quantile", "None=none" }, list.Options.Select(o => o.Name + "=" + o.Value));
			// Neither attribute is given, so a parameter is expected to be required and not hidden
			// by default.
			Assert.True(list.Required && !list.Hidden);
			var category = Assert.IsType<CategoryParameter>(config.Parameters[1]);
			Assert.True(category.Hidden);
			Assert.Equal(",", category.Separator);
			Assert.Equal(new[] { "Bins", "PGF" }, category.Parameters.Select(p => p.Name));
			var bins = Assert.IsType<SimpleParameter>(category.Parameters[0]);
			Assert.Equal(new[] { "int", "16", "1", "64" }, new[] { bins.Type, bins.Default, bins.Min, bins.Max });
			Assert.False(bins.Required);
			Assert.True(category.Parameters[1].Required);

			// An unknown type is rejected, and so are a missing name and a NameValuePair with no
			// value.
			Assert.Throws<NotSupportedException>(() => new AlgorithmConfig(ConfigTestData.Stream("<AlgorithmConfig><Parameter name='x' type='matrix'/></AlgorithmConfig>")));
			Assert.Throws<ArgumentNullException>(() => new AlgorithmConfig(ConfigTestData.Stream("<AlgorithmConfig><Parameter type='int'/></AlgorithmConfig>")));
			Assert.Throws<ArgumentNullException>(() => new AlgorithmConfig(ConfigTestData.Stream("<AlgorithmConfig><Parameter name='x' type='list'><NameValuePair name='a'/></Parameter></AlgorithmConfig>")));
		}
	}
}
