/*
 * Builds the sample-by-combination indicator matrix used for contrasts: one row per table row and
 * one column per factor-level combination, holding 1 where the sample has that combination and 0
 * elsewhere. With one factor the columns are that factor's levels in Levels order. With several
 * factors the columns are the distinct level combinations actually seen in the rows, in first-seen
 * order, so unobserved combinations get no column.
 */
using System;
using System.Linq;
using TACLibrary.Table;

namespace TACLibrary.Analysis
{
  public static class DesignMatrixHelper
  {
    public static DesignMatrix GenerateDesignMatrix(
      TACAttributeTable table,
      TACAttributeColumn[] factorColumns,
      FactorLevelPairDictionary factorLevelPairDict)
    {
      // Fails when no factor column is given; the message names the factor column type through the
      // converter.
      if (factorColumns.Length < 1)
      {
        throw new Exception(
          string.Format("There must be at least one {0} column.",
          TACAttributeColumnTypeNameConverter.GetTACAttributeColumnName(
          TACAttributeColumnType.Factor)));
      }

      DesignMatrix designMatrix = new DesignMatrix(table.Rows.Length);

      if (factorColumns.Length == 1)
      {
        string factor = factorColumns[0].ColumnName;
        foreach (string level in factorColumns[0].Levels)
        {
          designMatrix.Columns.Add(new DesignMatrixCol(
            new FactorLevelPair[] { factorLevelPairDict.GetFactorLevelPair(factor, level) }));
        }

        foreach (var row in table.Rows)
        {
          DesignMatrixRow designMatrixRow = new DesignMatrixRow(row.RowIndex, row.FileName, designMatrix.Columns.Count);
          string level = row[factor];
          for (int index = 0; index < designMatrix.Columns.Count; index++)
          {
            //Only one factorValue in this case
            int val = (designMatrix.Columns[index].Components[0].Level == level) ? 1 : 0;
            designMatrixRow.Values[index] = val;
          }
          designMatrix.Rows.Add(designMatrixRow);
        }
      }
      else
      {
        // First pass collects the distinct combinations. Components are built in factorColumns
        // order, so comparing Level by position is enough to detect duplicates.
        foreach (var row in table.Rows)
        {
          FactorLevelPair[] components = new FactorLevelPair[factorColumns.Length];

          for (int index = 0; index < factorColumns.Length; index++)
          {
            var factorCol = factorColumns[index];
            string level = row[factorCol.ColumnName];
            components[index] = factorLevelPairDict.GetFactorLevelPair(factorCol.ColumnName, level);
          }

          bool match = false;
          foreach (var col in designMatrix.Columns)
          {
            bool eq = true;

            for (int index = 0; index < factorColumns.Length; index++)
            {
              if (col.Components[index].Level != components[index].Level)
              {
                eq = false;
                break;
              }
            }

            if (eq)
            {
              match = true;
              break;
            }
          }

          if (!match)
            designMatrix.Columns.Add(new DesignMatrixCol(components));
        }

        // Second pass fills the indicators by looking up each column's factors in the row.
        // Example: rows (A, M), (B, M), (A, M) yield columns [A, M] and [B, M], and row values 1
        // 0, 0 1, 1 0.
        foreach (var row in table.Rows)
        {
          DesignMatrixRow designMatrixRow = new DesignMatrixRow(row.RowIndex, row.FileName, designMatrix.Columns.Count);
          for (int index1 = 0; index1 < designMatrix.Columns.Count; index1++)
          {
            DesignMatrixCol designMatrixCol = designMatrix.Columns[index1];

            bool eq = true;
            for (int index2 = 0; index2 < designMatrixCol.Components.Length; index2++)
            {
              FactorLevelPair flp = designMatrixCol.Components[index2];

              if (row[flp.Factor] != flp.Level)
              {
                eq = false;
                break;
              }
            }

            designMatrixRow.Values[index1] = eq ? 1 : 0;
          }
          designMatrix.Rows.Add(designMatrixRow);
        }
      }

      return designMatrix;
    }
  }
}
