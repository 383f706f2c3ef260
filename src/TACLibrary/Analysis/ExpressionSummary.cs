/*
 * Counts, for each contrast, how many genes in tc_table pass the fold-change cutoff and the
 * optional p-value cutoff in each direction. It registers the passing rows as a default gene list
 * and stores the counts as a binary blob. CreateExpressionSummary writes the counts to
 * expression_summary.bin through Serialize. Deserialize reads them back through a binder that
 * admits only the summary types, and returns null on any failure. Both serialization methods
 * dispose the stream they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TACLibrary.Config;
using TACLibrary.Table;

namespace TACLibrary.Analysis
{
  [Serializable]
  public class ExpressionSummary
  {
    public int ContrastIndex { get; set; }
    public int UpRegulated { get; set; }
    public int DownRegulated { get; set; }

    public int Total
    {
      get { return UpRegulated + DownRegulated; }
    }

    public static List<ExpressionSummary> Deserialize(Stream stream)
    {
      using (stream)
      {
        try
        {
          BinaryFormatter binaryFormatter = new BinaryFormatter();
          binaryFormatter.Binder = new ExpressionSummaryBinder();
          // A top-level object of another type also yields null through the as cast.
          return binaryFormatter.Deserialize(stream) as List<ExpressionSummary>;
        }
        catch
        {
          return null;
        }
      }
    }

    public static void Serialize(
      Stream destStream, List<ExpressionSummary> summaries)
    {
      using (destStream)
      {
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        binaryFormatter.Serialize(destStream, summaries);
      }
    }

    public static void CreateExpressionSummary(
      TACResult tacResult, ContrastMatrix contrastMatrix)
    {
      TACAlgorithmSetting setting = tacResult.AlgorithmSetting;
      // With GeneUseFDR the adjusted p-value column and the FDR cutoff are used together;
      // otherwise the raw column and plain cutoff.
      float pValCutOff = setting.GeneUseFDR ?
        setting.GenePFDRCutOff : setting.GenePCutOff;
      bool useFDR = setting.GeneUseFDR;
      float fcCutOff = setting.GeneFCCutOff;
      bool hasPValue = tacResult.HasPValue;

      var tcTable = tacResult.TableManager.GetTableAccessor("tc_table");
      string colName = useFDR ? "contrast_pval_adj" : "contrast_pval";

      var expressionSummaries = new List<ExpressionSummary>();
      foreach (var contrast in contrastMatrix.Contrasts)
      {
        //Skip "All Factors"
        if (contrast.ContrastType == ContrastType.AllFactors || contrast.InternalSubContrast)
          continue;

        var geneListIndices = new List<int>();
        var foldChangeCol = tcTable.GetColumn<float>(
          new ColumnIdentifier("fold_change", contrast.ContrastIndex), false);
        var pValCol = tcTable.GetColumn<float>(
          new ColumnIdentifier(colName, contrast.ContrastIndex), false);

        ExpressionSummary summary = new ExpressionSummary();
        summary.ContrastIndex = contrast.ContrastIndex;

        for (int rowIndex = 0; rowIndex < tcTable.RowCount; rowIndex++)
        {
          //DEG
          float foldChange;
          if (!foldChangeCol.TryGetValue(rowIndex, out foldChange))
            continue;

          // Without p-values only fold change decides. With them, a row missing a p-value is
          // excluded, and the test is strict, so a p-value equal to the cutoff fails.
          if (hasPValue)
          {
            float pVal;
            if (!pValCol.TryGetValue(rowIndex, out pVal))
              continue;

            if (pVal >= pValCutOff)
              continue;
          }

          // Example with fcCutOff 2: 2.5 counts as up, -3 as down, and 1.8, 2 or -2 as neither; a
          // fold change of zero takes the up branch and fails there.
          if (foldChange >= 0.0f) //Up
          {
            if (foldChange > fcCutOff)
            {
              geneListIndices.Add(rowIndex);
              summary.UpRegulated++;
            }
          }
          else //Down
          {
            if (foldChange < -fcCutOff)
            {
              geneListIndices.Add(rowIndex);
              summary.DownRegulated++;
            }
          }
        }

        // A gene list is added for every counted contrast, even when it is empty.
        tacResult.GeneListManager.AddGeneList(
          contrast.ContrastName + " (Default)",
          geneListIndices.ToArray());

        expressionSummaries.Add(summary);
      }

      // No file is written when every contrast was skipped.
      if (expressionSummaries.Count > 0)
        ExpressionSummary.Serialize(tacResult.GetNewDestinationStream(
          "expression_summary.bin",
          FileMode.Create,
          FileAccess.ReadWrite,
          System.IO.Packaging.CompressionOption.NotCompressed),
          expressionSummaries);
    }

    private sealed class ExpressionSummaryBinder : SerializationBinder
    {
      private static readonly Type[] _allowedTypes =
      {
        typeof(List<ExpressionSummary>),
        typeof(ExpressionSummary),
        typeof(ExpressionSummary[])
      };

      /// <summary>
      /// Resolves the type from the serialized name and assembly. It throws SerializationException
      /// for anything not in the list, including names that do not resolve, and Deserialize turns
      /// that into a null result.
      /// </summary>
      public override Type BindToType(string assemblyName, string typeName)
      {
        Type type = Type.GetType(typeName + ", " + assemblyName, false);
        if (type == null || !_allowedTypes.Contains(type))
          throw new SerializationException("Unexpected type in expression summary: " + typeName);
        return type;
      }
    }
  }
}
