/*
 * Column keys and display names for analysis result tables. Fixed keys are plain constants, most
 * with a Key_AS twin. Per-group and per-sub-contrast keys are built from a Format template with a
 * one-based number. The Is...Column helpers take a key apart with Utils.GetGroupColumnIndex or
 * GetSubContrastColumnIndex. They compare only the part after the number, so they accept any group
 * or sub-contrast number.
 */
using System;

namespace TACLibrary
{
	/// <summary>
	/// tstat_norm_cel
	/// </summary>
	public static class ColumnKeys_Analysis
	{
		/// <summary>
		/// Marks the alternative-splicing variant of a key, e.g. contrast_pval becomes
		/// contrast_pval_as; the literal Key_AS strings in the Contrast, Overall and Factor classes
		/// follow the same pattern.
		/// </summary>
		public const string ALT_SPLICE_SUFFIX = "_as";
		
		public static class Contrast_PVal
		{
			public const string Key = "contrast_pval";
			public const string ColumnName = "P-val";
			public const string Key_AS = "contrast_pval_as";
		}
		public static class Contrast_PVal_Adj
		{
			public const string Key = "contrast_pval_adj";
			public const string ColumnName = "FDR P-val";
			public const string Key_AS = "contrast_pval_adj_as";
		}
		public static class Contrast_FoldChange
		{
			public const string Key = "fold_change";
			public const string ColumnName = "Fold Change";
			public const string Key_AS = "fold_change_as";
		}
		
		//SubContrast
		public static class SubContrast_PVal
		{
			/// <summary>
			/// Suffix is what GetSubContrastColumnIndex leaves after stripping
			/// subcontrast&lt;n&gt;_, while Format rebuilds a full key from a number.
			/// </summary>
			public const string Suffix = "contrast_pval";
			public const string Format = "subcontrast{0}_contrast_pval";
			
			public const string ColumnName = "P-val";
			
			/// <summary>
			/// static readonly rather than const because string.Format is not a constant
			/// expression; this yields subcontrast1_contrast_pval, and G2Key yields
			/// subcontrast2_contrast_pval.
			/// </summary>
			public static readonly string G1Key = string.Format(Format, 1);
			public static readonly string G2Key = string.Format(Format, 2);
			public static readonly string G1Key_AS = G1Key + ALT_SPLICE_SUFFIX;
			public static readonly string G2Key_AS = G2Key + ALT_SPLICE_SUFFIX;
			/// <summary>
			/// Example: subcontrast2_contrast_pval_as yields suffix contrast_pval_as and passes.
			/// subcontrast1_contrast_pval_adj yields contrast_pval_adj and fails, so adjusted keys
			/// are never taken for raw ones. A key without the subcontrast&lt;n&gt;_ prefix gives a
			/// null suffix and false.
			/// </summary>
			public static bool IsSubContrastPValColumn(string colKey)
			{
				string suffix;
				Utils.GetSubContrastColumnIndex(colKey, out suffix);
				return (suffix == SubContrast_PVal.Suffix || suffix == "contrast_pval" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}
		}
		public static class SubContrast_PVal_Adj
		{
			public const string Suffix = "contrast_pval_adj";
			public const string Format = "subcontrast{0}_contrast_pval_adj";
			
			public const string ColumnName = "FDR P-val";
			
			public static readonly string G1Key = string.Format(Format, 1);
			public static readonly string G2Key = string.Format(Format, 2);
			public static readonly string G1Key_AS = G1Key + ALT_SPLICE_SUFFIX;
			public static readonly string G2Key_AS = G2Key + ALT_SPLICE_SUFFIX;
			/// <summary>
			/// Same test with the adjusted suffix; the comparison is exact, so
			/// subcontrast1_contrast_pval is rejected here.
			/// </summary>
			public static bool IsSubContrastPVal_AdjColumn(string colKey)
			{
				string suffix;
				Utils.GetSubContrastColumnIndex(colKey, out suffix);
				return (suffix == SubContrast_PVal_Adj.Suffix || suffix == "contrast_pval_adj" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}
		}
		public static class SubContrast_FoldChange
		{
			public const string Suffix = "fold_change";
			public const string Format = "subcontrast{0}_fold_change";
			
			public const string ColumnName = "Fold Change";
			
			public static readonly string G1Key = string.Format(Format, 1);
			public static readonly string G2Key = string.Format(Format, 2);
			public static readonly string G1Key_AS = G1Key + ALT_SPLICE_SUFFIX;
			public static readonly string G2Key_AS = G2Key + ALT_SPLICE_SUFFIX;
			/// <summary>
			/// Accepts both the gene and the _as fold-change suffix; the _Gene and _AS variants
			/// below each accept only one of them.
			/// </summary>
			public static bool IsSubContrastFoldChangeColumn(string colKey)
			{
				string suffix;
				Utils.GetSubContrastColumnIndex(colKey, out suffix);
				return (suffix == SubContrast_FoldChange.Suffix || suffix == "fold_change" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}
			public static bool IsSubContrastFoldChangeColumn_Gene(string colKey)
			{
				string suffix;
				Utils.GetSubContrastColumnIndex(colKey, out suffix);
				return suffix == SubContrast_FoldChange.Suffix;
			}
			public static bool IsSubContrastFoldChangeColumn_AS(string colKey)
			{
				string suffix;
				Utils.GetSubContrastColumnIndex(colKey, out suffix);
				return suffix == "fold_change" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX;
			}
		}
		
		
		public static class Overall_PVal
		{
			public const string Key = "overall_pval";
			public const string ColumnName = "Overall F-Test";
			public const string Key_AS = "overall_pval_as";
		}
		public static class Overall_PVal_Adj
		{
			public const string Key = "overall_pval_adj";
			public const string ColumnName = "Overall FDR F-Test";
			public const string Key_AS = "overall_pval_adj_as";
		}
		
		
		public static class Factor_PVal
		{
			public const string Key = "factor_pval";
			public const string ColumnName = "F-Test";
			public const string Key_AS = "factor_pval_as";
		}
		public static class Factor_PVal_Adj
		{
			public const string Key = "factor_pval_adj";
			public const string ColumnName = "FDR F-Test";
			public const string Key_AS = "factor_pval_adj_as";
		}
		
		
		public static class Group_SD
		{
			/// <summary>
			/// Keys look like group3_stdev; unlike Group_Avg and Group_IsExpressed, this class has
			/// no prebuilt G1Key/G2Key fields.
			/// </summary>
			public const string Suffix = "stdev";
			public const string Format = "group{0}_stdev";
			public const string ColumnName = "Standard Deviation";
			public static bool IsGroupSDColumn(string colKey)
			{
				string suffix;
				Utils.GetGroupColumnIndex(colKey, out suffix);
				return (suffix == Group_SD.Suffix || suffix == "stdev" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}
		}
		public static class Group_Avg
		{
			public const string Suffix = "avg";
			public const string Format = "group{0}_avg";

			/// <summary>
			/// Passing "1" as a string gives the same key as the number 1 would: group1_avg.
			/// </summary>
			public static readonly string G1Key = string.Format(Group_Avg.Format, "1");
			public static readonly string G2Key = string.Format(Group_Avg.Format, "2");
			public static readonly string G1Key_AS = G1Key + ALT_SPLICE_SUFFIX;
			public static readonly string G2Key_AS = G2Key + ALT_SPLICE_SUFFIX;
			
			public const string ColumnName = "Avg (log2)";
			public static bool IsGroupAvgColumn(string colKey)
			{
				string suffix;
				Utils.GetGroupColumnIndex(colKey, out suffix);
				// Exact suffix comparison keeps group1_norm_avg out, because its suffix is
				// norm_avg rather than avg.
				return (suffix == Group_Avg.Suffix || suffix == "avg" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}
			/// <summary>
			/// groupIndex is zero-based and the key number one-based. FormatKey(0, true) gives
			/// group1_avg_as, and GetGroupColumnIndex maps that key back to 0.
			/// </summary>
			public static string FormatKey(int groupIndex, bool altSplice)
			{
				string key = string.Format(Group_Avg.Format, groupIndex + 1);
				if (altSplice)
					key += ColumnKeys_Analysis.ALT_SPLICE_SUFFIX;
				return key;
			}
		}
		public static class Group_Normalized
		{
			public const string Suffix = "norm_avg";
			public const string Format = "group{0}_norm_avg";
			
			public const string ColumnName = "Normalized Avg (log2)";
			public static bool IsNormalizedColumn(string colKey)
			{
				string suffix;
				Utils.GetGroupColumnIndex(colKey, out suffix);
				return (suffix == Group_Normalized.Suffix || suffix == "norm_avg" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}
			public static string FormatKey(int groupIndex, bool altSplice)
			{
				string key = string.Format(Group_Normalized.Format, groupIndex + 1);
				if (altSplice)
					key += ColumnKeys_Analysis.ALT_SPLICE_SUFFIX;
				return key;
			}
		}
		public static class Group_IsExpressed
		{
			public const string Suffix = "expressed";
			public const string Format = "group{0}_expressed";
			/// <summary>
			/// A const may concatenate other consts, giving the template group{0}_expressed_as.
			/// </summary>
			public const string Format_AS = Format + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX;
			public static bool IsExpressedColumn(string colKey)
			{
				string colKey_OldSuffix;
				Utils.GetGroupColumnIndex(colKey, out colKey_OldSuffix);
				return (colKey_OldSuffix == Group_IsExpressed.Suffix
					|| colKey_OldSuffix == "expressed" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX); 
			}
			/// <summary>
			/// Accepts only the gene-level suffix expressed; IsExpressedColumn_Exon accepts only
			/// expressed_as.
			/// </summary>
			public static bool IsExpressedColumn_Gene(string colKey)
			{
				string colKey_OldSuffix;
				Utils.GetGroupColumnIndex(colKey, out colKey_OldSuffix);
				return (colKey_OldSuffix == Group_IsExpressed.Suffix);
			}
			public static bool IsExpressedColumn_Exon(string colKey)
			{
				string colKey_OldSuffix;
				Utils.GetGroupColumnIndex(colKey, out colKey_OldSuffix);
				return (colKey_OldSuffix == "expressed" + ColumnKeys_Analysis.ALT_SPLICE_SUFFIX);
			}

			public static readonly string G1Key = string.Format(Group_IsExpressed.Format, "1");
			public static readonly string G2Key = string.Format(Group_IsExpressed.Format, "2");
			public static readonly string G1Key_AS = G1Key + ALT_SPLICE_SUFFIX;
			public static readonly string G2Key_AS = G2Key + ALT_SPLICE_SUFFIX;
			public const string ColumnName = "Expressed";
			public static string FormatKey(int groupIndex, bool altSplice)
			{
				string key = string.Format(Group_IsExpressed.Format, groupIndex + 1);
				if (altSplice)
					key += ColumnKeys_Analysis.ALT_SPLICE_SUFFIX;
				return key;
			}
		}

		public static class SubContrast_SplicingIndex
		{
			/// <summary>
			/// This family exists only in splicing form, so Suffix already ends in _as and only _AS
			/// key fields are defined.
			/// </summary>
			public const string Suffix = "splice_index_as";
			public const string Format = "subcontrast{0}_splice_index_as";
			
			public const string ColumnName = "Splicing Index";
			
			public static readonly string G1Key_AS = string.Format(Format, 1);
			public static readonly string G2Key_AS = string.Format(Format, 2);
			
			public static bool IsSubContrastSplicingIndexColumn(string colKey)
			{
				string suffix;
				Utils.GetSubContrastColumnIndex(colKey, out suffix);
				return (suffix == SubContrast_SplicingIndex.Suffix);
			}
		}
		public static class SplicingIndex
		{
			public const string Key_AS = "splice_index_as";
			
			public const string ColumnName = "Splicing Index";
		}


		/// <summary>
		/// The event columns below have only splicing keys, and their key stems differ from their
		/// headers, e.g. Event Pointer Name uses event_type_as.
		/// </summary>
		public static class Contrast_EventEstimation_Name
		{
			public const string ColumnName = "Event Estimation Name";
			public const string Key_AS = "event_estimation_type_as";
		}
		public static class Contrast_EventEstimation_ID
		{
			public const string ColumnName = "Event Estimation ID";
			public const string Key_AS = "event_estimation_id_as";
		}
		public static class Contrast_EventEstimation_Score
		{
			public const string ColumnName = "Event Estimation Score";
			public const string Key_AS = "event_estimation_score_as";
		}

		public static class Contrast_EventPointer_Name
		{
			public const string ColumnName = "Event Pointer Name";
			public const string Key_AS = "event_type_as";
		}
		public static class Contrast_EventPointer_ID
		{
			public const string ColumnName = "Event Pointer ID";
			public const string Key_AS = "event_id_as";
		}
		public static class Contrast_EventPointer_PVal
		{
			public const string ColumnName = "Event Pointer P-val";
			public const string Key_AS = "event_pval_as";
		}
		
		public static class Contrast_EventCombined_Name
		{
			public const string ColumnName = "Event Name";
			public const string Key_AS = "event_combined_type_as";
		}
		public static class Contrast_EventCombined_ID
		{
			public const string ColumnName = "Event ID";
			public const string Key_AS = "event_combined_id_as";
		}
		public static class Contrast_EventCombined_Score
		{
			public const string ColumnName = "Event Score";
			public const string Key_AS = "event_combined_score_as";
		}
		
		/// <summary>
		/// One key with two display names; the caller chooses which header to show.
		/// </summary>
		public static class ExpressedInBoth
		{
			public const string Key = "ExpressedInBoth";
			public const string ColumnName = "Expressed in Both Conditions";
			public const string ColumnName_All = "Expressed in All Conditions";
		}

		/// <summary>
		/// Only a splicing key exists for this column.
		/// </summary>
		public static class ExpressedInAtleastOne
		{
			public const string Key_AS = "ExpressedInAtleastOne_as";
			public const string ColumnName = "Expressed in At least One Condition";
		}
	}
}
