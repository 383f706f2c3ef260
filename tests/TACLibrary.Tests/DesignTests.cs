/*
 * Builds design and contrast matrices from attribute tables with DesignMatrixHelper and
 * ContrastMatrixHelper, using one FactorLevelPairDictionary per case. It checks column IDs,
 * formatted text, sample groups and descriptions. The cases are two crossed factors with main, sub
 * and interaction contrasts, one factor whose levels sort in natural order, a missing factor
 * combination, and a contrast limited to a subgroup. It also checks when TACAnalysis.SupportPValue
 * allows p-values.
 */
using System;
using System.Linq;
using TACLibrary.Analysis;
using Xunit;
using static TACLibrary.Tests.AnalysisTestData;

namespace TACLibrary.Tests
{
	public class DesignTests
	{
		private static ContrastMatrix Contrasts(TACAttributeTable table, out DesignMatrix design, params TACAttributeColumn[] factors)
		{
			var levels = new FactorLevelPairDictionary();
			// The dictionary filled here is passed on to GenerateContrastMatrix, so both helpers
			// see the same factor-level pairs.
			design = DesignMatrixHelper.GenerateDesignMatrix(table, factors, levels);
			return ContrastMatrixHelper.GenerateContrastMatrix(design, table, factors, levels);
		}

		private static string Lines(string formatted)
		{
			// This flattens the tab-separated, multi-line text into one line. Tabs become commas
			// and lines are joined with " / ". Carriage returns are dropped, so the expected
			// strings do not depend on the line-ending style.
			return formatted.Trim().Replace("\r", "").Replace("\t", ",").Replace("\n", " / ");
		}

		[Fact]
		public void TwoFactorsGiveMainSubAndInteractionContrasts()
		{
			var treatment = Column("Treatment", TACAttributeColumnType.Factor, "A", "A", "B", "B");
			var time = Column("Time", TACAttributeColumnType.Factor, "E", "L", "E", "L");
			var table = AttributeTable(treatment, time, Column("Batch", TACAttributeColumnType.BatchEffect, "1", "1", "2", "2"));
			var contrasts = Contrasts(table, out DesignMatrix design, treatment, time);

			// There is one design column per Treatment and Time combination. Batch is not passed
			// as a factor, so it adds no column.
			Assert.Equal(new[] { "FactorLevel_0.1", "FactorLevel_0.2", "FactorLevel_3.1", "FactorLevel_3.2" }, design.Columns.Select(c => c.ID));
			Assert.Equal("A|E,A|L,B|E,B|L / s0.CEL,1,0,0,0 / s1.CEL,0,1,0,0 / s2.CEL,0,0,1,0 / s3.CEL,0,0,0,1", Lines(design.GetFormattedString()));
			// Worked example: "E: A vs B" is +1 on A|E and -1 on B|E. The interaction column,
			// 1,-1,-1,1, is the within-E comparison minus the within-L comparison.
			Assert.Equal("A vs B,E vs L,E: A vs B,L: A vs B,A: E vs L,B: E vs L,Interaction: E and L vs A and B / " +
				"A|E,1,1,1,0,1,0,1 / A|L,1,-1,0,1,-1,0,-1 / B|E,-1,1,-1,0,0,1,-1 / B|L,-1,-1,0,-1,0,-1,1", Lines(contrasts.GetFormattedString()));
			Assert.Equal(Enumerable.Range(0, 7).Select(i => "Contrast_" + i + " " + i), contrasts.Contrasts.Select(c => c.ID + " " + c.ContrastIndex));
			var interaction = contrasts.Contrasts[6];
			// Interaction groups "0,3|1,2" put samples 0 (A|E) and 3 (B|L), which carry +1,
			// against samples 1 and 2, which carry -1, giving two samples per side.
			Assert.Equal(new object[] { ContrastType.Interaction, "A: E vs L", "B: E vs L", "0,3|1,2", 2, 2 }, new object[] { interaction.ContrastType,
				interaction.SubContrast1.ContrastName, interaction.SubContrast2.ContrastName, Groups(interaction), interaction.GetGroup1SampleCount(), interaction.GetGroup2SampleCount() });
			// A vs B compares samples 0 and 1 (A) with samples 2 and 3 (B).
			Assert.Equal("0,1|2,3", Groups(contrasts.Contrasts[0]));
			// Contrast 5 is "B: E vs L", so its subgroup is named after the Treatment level B.
			Assert.Equal("B", contrasts.Contrasts[5].Subgroup.Name);

			// no replicates, but the main contrasts compare two samples with two
			Assert.True(TACAnalysis.SupportPValue(table, contrasts));
		}

		private static string Groups(Contrast contrast)
		{
			// Sample indexes within a group are joined with commas, and the groups are separated
			// by "|".
			return string.Join("|", contrast.Groups.Select(g => string.Join(",", g)));
		}

		[Fact]
		public void OneFactorAndUnbalancedDesigns()
		{
			// one factor: a column per level in natural order
			var dose = Column("Dose", TACAttributeColumnType.Factor, "ctl", "t10", "t2", "ctl");
			var contrasts = Contrasts(AttributeTable(dose), out DesignMatrix design, dose);
			// Levels sort naturally, so t2 comes before t10. Sample s1 (t10) therefore has its 1
			// in the third column.
			Assert.Equal("ctl,t2,t10 / s0.CEL,1,0,0 / s1.CEL,0,0,1 / s2.CEL,0,1,0 / s3.CEL,1,0,0", Lines(design.GetFormattedString()));
			Assert.Equal("ctl vs t2,ctl vs t10,t2 vs t10 / ctl,1,1,0 / t2,-1,0,1 / t10,0,-1,-1", Lines(contrasts.GetFormattedString()));
			// The ctl samples are 0 and 3, t2 is sample 2 and t10 is sample 1, so "0,3|2" is ctl
			// vs t2.
			Assert.Equal(new[] { "0,3|2", "0,3|1", "2|1" }, contrasts.Contrasts.Select(Groups));
			Assert.Equal("What is the differential expression between ctl and t2?", contrasts.Contrasts[0].Desc);

			// a missing combination: weights balance the unequal sides, comparisons within it are left out
			var treatment = Column("Treatment", TACAttributeColumnType.Factor, "A", "A", "B");
			var time = Column("Time", TACAttributeColumnType.Factor, "E", "L", "E");
			contrasts = Contrasts(AttributeTable(treatment, time), out design, treatment, time);
			// B|L has no sample. A vs B weights A|E and A|L at 1 each and B|E at -2, which sums to
			// zero. E vs L likewise puts -2 on A|L. Comparisons that would need B|L, "L: A vs B"
			// and "B: E vs L", are absent.
			Assert.Equal("A vs B,E vs L,E: A vs B,A: E vs L / A|E,1,1,1,1 / A|L,1,-2,0,-1 / B|E,-2,1,-1,0", Lines(contrasts.GetFormattedString()));

			// An empty factor list is rejected before any matrix is built.
			var error = Assert.Throws<Exception>(() => DesignMatrixHelper.GenerateDesignMatrix(AttributeTable(dose), new TACAttributeColumn[0], new FactorLevelPairDictionary()));
			Assert.Equal("There must be at least one Comparison column.", error.Message);
		}

		[Fact]
		public void AContrastWithinASubgroup()
		{
			var treatment = Column("Treatment", TACAttributeColumnType.Factor, "A", "A", "B", "B", "B");
			var time = Column("Time", TACAttributeColumnType.Factor, "E", "L", "E", "L", "L");
			var table = AttributeTable(treatment, time);
			var levels = new FactorLevelPairDictionary();
			var design = DesignMatrixHelper.GenerateDesignMatrix(table, new[] { treatment, time }, levels);
			// The contrast matrix starts from the design with no contrasts. The subgroup holds the
			// Treatment=B pair taken from the same dictionary the design used.
			var matrix = new ContrastMatrix(design);
			var inB = new AnalysisSubgroup("B", new[] { levels.GetFactorLevelPair("Treatment", "B") });

			var contrast = ContrastMatrixHelper.CreateOneFactorContrast(matrix, design, "Time", "E", "L", levels, inB);
			// Over the design columns A|E, A|L, B|E and B|L, only the B columns are weighted. The
			// groups are sample 2 (B, E) against samples 3 and 4 (B, L).
			Assert.Equal(new object[] { "B: E vs L", "B: L vs E", "B: E", "0,0,1,-1", "2|3,4" }, new object[] { contrast.ContrastName, contrast.InverseName,
				contrast.GroupNames[0], string.Join(",", contrast.Values), Groups(contrast) });
			Assert.Equal("Within the group B, what is the differential expression between E and L?", contrast.Desc);

			// a subgroup without samples gives no contrast
			var none = new AnalysisSubgroup("C", new[] { levels.GetFactorLevelPair("Treatment", "C") });
			// Treatment level C has no samples, so null is returned rather than an empty contrast.
			Assert.Null(ContrastMatrixHelper.CreateOneFactorContrast(matrix, design, "Time", "E", "L", levels, none));
		}

		[Fact]
		public void PValuesNeedReplicatesOrGroupsOfSeveralSamples()
		{
			// replicates count by factor levels only
			var group = Column("Group", TACAttributeColumnType.Factor, "A", "A", "B");
			var table = AttributeTable(group, Column("Batch", TACAttributeColumnType.BatchEffect, "1", "2", "1"));
			// Group A has two samples, which count as replicates. The differing Batch values do
			// not stop them counting.
			Assert.True(TACAnalysis.SupportPValue(table, Contrasts(table, out _, group)));

			group = Column("Group", TACAttributeColumnType.Factor, "A", "B", "C");
			table = AttributeTable(group);
			var contrasts = Contrasts(table, out _, group);
			// Every sample forms its own group, so there is no replicate and every contrast
			// compares one sample with one. A null contrast matrix also gives false.
			Assert.False(TACAnalysis.SupportPValue(table, contrasts));
			Assert.False(TACAnalysis.SupportPValue(table, null));

			// groups of two samples in a factor contrast alone do not count
			var treatment = Column("Treatment", TACAttributeColumnType.Factor, "A", "A", "B", "B");
			var time = Column("Time", TACAttributeColumnType.Factor, "E", "L", "E", "L");
			table = AttributeTable(treatment, time);
			contrasts = Contrasts(table, out _, treatment, time);
			// With only the factor contrast kept, the same two-by-two table fails, whereas with
			// its main contrasts it passes.
			var factorContrast = FactorContrast(contrasts, treatment);
			contrasts.Contrasts.Clear();
			contrasts.Contrasts.Add(factorContrast);
			Assert.False(TACAnalysis.SupportPValue(table, contrasts));
		}
	}
}
