/*
 * Builds the list of contrasts for a differential-expression design from factor columns and a
 * matrix of level combinations. GenerateContrastMatrix drives GenerateContrasts. GenerateContrasts
 * creates pairwise level contrasts for each factor. With two or more factors it also creates
 * sub-contrasts within each level of a second factor, plus interactions between those
 * sub-contrasts. Each Create method fills one integer weight per combination, either through
 * AssignValues or by merging two sub-contrasts. It returns null unless the weights balance, and
 * otherwise AssignSamplesToContrast turns the weighted combinations into up and down sample
 * groups. Contrasts are appended to contrastMatrix.Contrasts in creation order, and indices and
 * IDs are numbered only after all generation has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Table;

namespace TACLibrary.Analysis
{
  public static class ContrastMatrixHelper
  {
    public static ContrastMatrix GenerateContrastMatrix(DesignMatrix designMatrix,
      TACAttributeTable table, TACAttributeColumn[] factorColumns,
      FactorLevelPairDictionary factorLevelPairDict)
    {
      ContrastMatrix contrastMatrix =
          new ContrastMatrix(designMatrix);

      // Top-level generation passes a null subgroup, so contrasts built here start unrestricted;
      // restrictions appear only inside sub-contrasts.
      GenerateContrasts(
          contrastMatrix, designMatrix, factorColumns, factorLevelPairDict, null);

      //Set contrast IDs
      for (int index = 0; index < contrastMatrix.Contrasts.Count; index++)
      {
        Contrast contrast = contrastMatrix.Contrasts[index];
        // Indices follow list order, so a contrast's index equals its position: three contrasts
        // get indices 0, 1, 2 and IDs Contrast_0, Contrast_1 and Contrast_2.
        contrast.ContrastIndex = index;
        contrast.ID = "Contrast_" + index;
      }

      return contrastMatrix;
    }

    /// <summary>
    /// A single-factor design gets only pairwise level contrasts. Otherwise each unordered factor
    /// pair is visited once, and GenerateContrasts_TwoFactors is called in both orientations.
    /// Interactions are requested only on the second call, so for a pair they are built once,
    /// comparing levels of the later column across levels of the earlier one.
    /// </summary>
    private static void GenerateContrasts(
      ContrastMatrix contrastMatrix, DesignMatrix designMatrix,
      TACAttributeColumn[] factorColumns,
      FactorLevelPairDictionary factorLevelPairDict, AnalysisSubgroup subgroup)
    {
      if (factorColumns.Length == 1)
      {
        GenerateContrasts_OneFactor(contrastMatrix, designMatrix,
          factorColumns[0], factorLevelPairDict, subgroup);
      }
      else
      {
        //All factors and one factor
        for (int index = 0; index < factorColumns.Length; index++)
        {
          GenerateContrasts_OneFactor(contrastMatrix, designMatrix,
            factorColumns[index], factorLevelPairDict, subgroup);
        }

        //Two factors
        for (int index1 = 0; index1 < factorColumns.Length; index1++)
        {
          // Starting at index1 + 1 visits each unordered pair once; factors X, Y, Z give the pairs
          // (X,Y), (X,Z), (Y,Z).
          for (int index2 = index1 + 1; index2 < factorColumns.Length; index2++)
          {
            var factor1 = factorColumns[index1];
            var factor2 = factorColumns[index2];

            GenerateContrasts_TwoFactors(contrastMatrix, designMatrix,
              factor1, factor2, factorLevelPairDict, subgroup, false);
            GenerateContrasts_TwoFactors(contrastMatrix, designMatrix,
              factor2, factor1, factorLevelPairDict, subgroup, true);
          }
        }
      }
    }

    /// <summary>
    /// Marks each combination of the contrast matrix, by index, with a positive weight, a negative
    /// weight, or nothing. A combination matching any positive pattern goes to the positive side
    /// and is not tested against the negative patterns, so positive wins when both match. Weights
    /// are scaled so both sides have equal total: with 2 positive and 3 negative combinations the
    /// GCD is 1, so positives get 3 and negatives -2, giving 6 - 6. Returns false when either side
    /// is empty, and otherwise whether contrast.Sum is zero.
    /// </summary>
    public static bool AssignValues(ContrastMatrix contrastMatrix,
      Contrast contrast,
      List<FactorLevelPair[]> positiveValues,
      List<FactorLevelPair[]> negativeValues, AnalysisSubgroup subgroup)
    {
      List<int> positiveIndices = new List<int>();
      List<int> negativeIndices = new List<int>();

      for (int index = 0; index < contrastMatrix.Combinations.Count; index++)
      {
        var combination = contrastMatrix.Combinations[index];
        bool match = false;
        foreach (var values in positiveValues)
        {
          if (MatchFactorLevels(combination.Components, values, subgroup))
          {
            positiveIndices.Add(index);
            match = true;
            break;
          }
        }
        if (match)
          continue;

        foreach (var values in negativeValues)
        {
          if (MatchFactorLevels(combination.Components, values, subgroup))
          {
            negativeIndices.Add(index);
            break;
          }
        }
      }

      // With an empty side there is nothing to compare; returning here also avoids computing GCD
      // of two zero counts and then dividing by it.
      if (positiveIndices.Count == 0 || negativeIndices.Count == 0)
        return false;

      // Example with 4 positive and 2 negative combinations: GCD 2, posNorm 1, negNorm 2, so four
      // weights of +1 and two of -2.
      int gcd = GCD(positiveIndices.Count, negativeIndices.Count);
      int posNorm = negativeIndices.Count / gcd;
      int negNorm = positiveIndices.Count / gcd;

      foreach (var posIndex in positiveIndices)
      {
        contrast.Values[posIndex] = posNorm;
      }
      foreach (var negIndex in negativeIndices)
      {
        contrast.Values[negIndex] = -negNorm;
      }
      return contrast.Sum == 0;
    }

    /// <summary>
    /// Euclid's algorithm by repeated remainder. For a = 4, b = 6, b becomes 2, then a becomes 0,
    /// and 2 is returned; if one argument is already zero the other is returned.
    /// </summary>
    private static int GCD(int a, int b)
    {
      while (a != 0 && b != 0)
      {
        if (a > b)
          a %= b;
        else
          b %= a;
      }

      return a == 0 ? b : a;
    }

    /// <summary>
    /// A combination matches when, for every subgroup level, it contains at least one of that
    /// level's factor/level pairs. It must also have, for every pair in values, a component of the
    /// same factor with the same level. A null subgroup skips the first test, and an empty values
    /// array accepts any combination that passes it.
    /// </summary>
    private static bool MatchFactorLevels(
      FactorLevelPair[] combinationComponents,
      FactorLevelPair[] values,
      AnalysisSubgroup subgroup)
    {
      if (subgroup != null)
      {
        foreach (var level in subgroup.Levels)
        {
          bool match = false;
          foreach (var flp in level.Item2)
          {
            if (combinationComponents.FirstOrDefault(
              (f) => f.Factor == flp.Factor && f.Level == flp.Level) != null)
            {
              match = true;
              break;
            }
          }

          if (!match)
            return false;
        }
      }

      for (int index = 0; index < values.Length; index++)
      {
        var flp = values[index];
        var item = combinationComponents.FirstOrDefault((c) => c.Factor == flp.Factor);

        // A combination lacking the factor counts as a mismatch, not as a wildcard.
        if (item == null || item.Level != flp.Level)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Tries every level pair with the earlier level positive, so k levels give k(k-1)/2
    /// candidates; levels A, B, C give A vs B, A vs C and B vs C. Candidates that come back null
    /// are dropped.
    /// </summary>
    private static void GenerateContrasts_OneFactor(
      ContrastMatrix contrastMatrix, DesignMatrix designMatrix,
      TACAttributeColumn factorCol,
      FactorLevelPairDictionary factorLevelPairDict, AnalysisSubgroup subgroup)
    {
      var levels = factorCol.Levels;

      for (int index1 = 0; index1 < levels.Count; index1++)
      {
        for (int index2 = index1 + 1; index2 < levels.Count; index2++)
        {
          Contrast contrast = CreateOneFactorContrast(
            contrastMatrix,
            designMatrix,
            factorCol.ColumnName, levels[index1], levels[index2],
            factorLevelPairDict,
            subgroup);
          if (contrast != null)
            contrastMatrix.Contrasts.Add(contrast);
        }
      }
    }

    /// <summary>
    /// level1 is the up side and level2 the down side; the inverse name and description swap them.
    /// With a subgroup named G the names become G: A, G: B and G: A vs B, and AssignValues matches
    /// only combinations inside G. Returns null when no combination falls on one of the sides or
    /// the weights do not sum to zero.
    /// </summary>
    public static Contrast CreateOneFactorContrast(ContrastMatrix contrastMatrix,
      DesignMatrix designMatrix,
      string factorName, string level1, string level2,
      FactorLevelPairDictionary factorLevelPairDict,
      AnalysisSubgroup subgroup)
    {
      // Each list holds one pattern of a single pair, so a combination matches when its level of
      // factorName equals the given level.
      var positiveValues = new List<FactorLevelPair[]>() { new FactorLevelPair[1] };
      var negativeValues = new List<FactorLevelPair[]>() { new FactorLevelPair[1] };

      string posName = level1; //Up
      string negName = level2; //Down 


      string name = posName + " vs " + negName;
      string inverseName = negName + " vs " + posName;

      string desc = string.Format(
        "What is the differential expression between {0} and {1}?",
        posName, negName);
      string inverseDesc = string.Format(
        "What is the differential expression between {0} and {1}?",
        negName, posName);

      if (subgroup != null)
      {
        posName = string.Format("{1}: {0}", posName, subgroup.Name);
        negName = string.Format("{1}: {0}", negName, subgroup.Name);

        name = string.Format("{1}: {0}", name, subgroup.Name);
        inverseName = string.Format("{1}: {0}", inverseName, subgroup.Name);

        desc = string.Format("Within the group {2}, what is the differential expression between {0} and {1}?",
          level1, level2, subgroup.Name);
        inverseDesc = string.Format("Within the group {2}, what is the differential expression between {0} and {1}?",
          level2, level1, subgroup.Name);
      }

      Contrast contrast = new Contrast(
        contrastMatrix.Combinations.Count, posName, negName, name, inverseName, 0)
      {
        Desc = desc,
        InverseDesc = inverseDesc
      };

      contrast.Components = new FactorLevelPair[]
      {
        factorLevelPairDict.GetFactorLevelPair(factorName, level1),
        factorLevelPairDict.GetFactorLevelPair(factorName, level2)
      };
      contrast.Subgroup = subgroup;
      positiveValues[0][0] = factorLevelPairDict.GetFactorLevelPair(factorName, level1);
      negativeValues[0][0] = factorLevelPairDict.GetFactorLevelPair(factorName, level2);

      if (AssignValues(contrastMatrix, contrast,
        positiveValues, negativeValues, subgroup))
      {
        return AssignSamplesToContrast(designMatrix, contrast);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Compares level1 against level2 of factorCol1 only within level3 of factorCol2. Each pattern
    /// pins both factors, e.g. positive (A, Male) against negative (B, Male), with a name like
    /// Male: A vs B. The contrast's Subgroup records the level3 restriction, added to any incoming
    /// subgroup.
    /// </summary>
    public static Contrast CreateSubContrast(ContrastMatrix contrastMatrix,
      DesignMatrix designMatrix,
      FactorLevelPairDictionary factorLevelPairDict,
      string level1, string level2, string level3,
      TACAttributeColumn factorCol1, TACAttributeColumn factorCol2,
      AnalysisSubgroup subgroup)
    {
      var positiveValues = new List<FactorLevelPair[]>() { new FactorLevelPair[2] };
      var negativeValues = new List<FactorLevelPair[]>() { new FactorLevelPair[2] };

      string posName = string.Format("{0}: {1}", level3, level1); //Up
      string negName = string.Format("{0}: {1}", level3, level2); //Down

      string name = string.Format("{0}: {1} vs {2}", level3, level1, level2);
      string inverseName = string.Format("{0}: {1} vs {2}", level3, level2, level1);

      string desc = string.Format("Within the group {2}, what is the differential expression between {0} and {1}?",
          level1, level2, level3);
      string inverseDesc = string.Format("Within the group {2}, what is the differential expression between {0} and {1}?",
          level2, level1, level3);

      if (subgroup != null)
      {
        posName = string.Format("{0} and {2}: {1}", level3, level1, subgroup.Name);
        negName = string.Format("{0} and {2}: {1}", level3, level2, subgroup.Name);

        name = string.Format("{2} and {3}: {0} vs {1}", level1, level2, subgroup.Name, level3);
        inverseName = string.Format("{2} and {3}: {0} vs {1}", level2, level1, subgroup.Name, level3);

        desc = string.Format("Within the group {2} and {3}, what is the differential expression between {0} and {1}?",
          level1, level2, subgroup.Name, level3);

        inverseDesc = string.Format("Within the group {2} and {3}, what is the differential expression between {0} and {1}?",
          level2, level1, subgroup.Name, level3);
      }

      Contrast contrast = new Contrast(
        contrastMatrix.Combinations.Count, posName, negName, name, inverseName, 1)
      {
        Desc = desc,
        InverseDesc = inverseDesc
      };

      contrast.Components = new FactorLevelPair[]
      {
        factorLevelPairDict.GetFactorLevelPair(factorCol1.ColumnName, level1),
        factorLevelPairDict.GetFactorLevelPair(factorCol1.ColumnName, level2)
      };

      if (subgroup == null)
      {
        contrast.Subgroup = new AnalysisSubgroup(level3,
          new FactorLevelPair[] 
          { factorLevelPairDict.GetFactorLevelPair(factorCol2.ColumnName, level3) }
        );
      }
      else
      {
        // The extra pair is added to a clone rather than to the subgroup object passed in, which
        // the caller hands to its other contrasts as well.
        AnalysisSubgroup sg1 = subgroup.Clone();
        sg1.Add(factorLevelPairDict.GetFactorLevelPair(factorCol2.ColumnName, level3));
        contrast.Subgroup = sg1;
      }

      positiveValues[0][0] = factorLevelPairDict.GetFactorLevelPair(factorCol1.ColumnName, level1);
      positiveValues[0][1] = factorLevelPairDict.GetFactorLevelPair(factorCol2.ColumnName, level3);

      negativeValues[0][0] = factorLevelPairDict.GetFactorLevelPair(factorCol1.ColumnName, level2);
      negativeValues[0][1] = factorLevelPairDict.GetFactorLevelPair(factorCol2.ColumnName, level3);

      // Matching uses the incoming subgroup only; the level3 restriction is already enforced by
      // the second pair of each pattern.
      if (AssignValues(contrastMatrix, contrast,
        positiveValues, negativeValues, subgroup))
      {
        return AssignSamplesToContrast(designMatrix, contrast);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Builds the difference of two sub-contrasts of the same level1/level2 comparison, taken at
    /// level3 and at level4: c1's weights are kept and c2's are negated. Example: c1 = [+1, -1, 0,
    /// 0] and c2 = [0, 0, +1, -1] give [+1, -1, -1, +1]. posName and negName come from the two
    /// sub-contrasts' names.
    /// </summary>
    public static Contrast CreateInteractionContrast(ContrastMatrix contrastMatrix,
      DesignMatrix designMatrix,
      FactorLevelPairDictionary factorLevelPairDict,
      string level1, string level2, string level3, string level4,
      Contrast c1, Contrast c2, string factor1, string factor2,
      AnalysisSubgroup subgroup)
    {
      string posName = c1.ContrastName;
      string negName = c2.ContrastName;

      string name = string.Format(
        "Interaction: {0} and {1} vs {2} and {3}",
        level1, level2, level3, level4);
      // The inverse swaps level3 and level4, matching a reversed c1-minus-c2 difference.
      string inverseName = string.Format(
        "Interaction: {0} and {1} vs {2} and {3}",
        level1, level2, level4, level3);

      string desc = string.Format(
        "What is the difference in differential expression between {0} and {1} for {2} and {3}?",
        level1, level2, level3, level4);
      string inverseDesc = string.Format(
        "What is the difference in differential expression between {0} and {1} for {2} and {3}?",
        level1, level2, level4, level3);

      if (subgroup != null)
      {
        name = string.Format(
          "Interaction ({4}): {0} and {1} vs {2} and {3}",
          level1, level2, level3, level4,
          subgroup.Name);
        inverseName = string.Format(
          "Interaction ({4}): {0} and {1} vs {2} and {3}",
          level1, level2, level4, level3,
          subgroup.Name);

        desc = string.Format(
          "Within the group {4}, what is the difference in differential expression between {0} and {1} for {2} and {3}?",
          level1, level2, level3, level4,
          subgroup.Name);
        inverseDesc = string.Format(
          "Within the group {4}, what is the difference in differential expression between {0} and {1} for {2} and {3}?",
          level1, level2, level4, level3,
          subgroup.Name);
      }

      Contrast contrast = new Contrast(
        contrastMatrix.Combinations.Count, posName, negName,
        name, inverseName, 2)
      {
        Desc = desc,
        InverseDesc = inverseDesc,
        IsNewInteraction = true
      };

      contrast.Components = new FactorLevelPair[]
      {
        factorLevelPairDict.GetFactorLevelPair(factor1, level1),
        factorLevelPairDict.GetFactorLevelPair(factor1, level2),
        factorLevelPairDict.GetFactorLevelPair(factor2, level3),
        factorLevelPairDict.GetFactorLevelPair(factor2, level4)
      };

      contrast.Subgroup = subgroup;
      contrast.SubContrast1 = c1;
      contrast.SubContrast2 = c2;

      bool indicesMatch = true;
      for (int index = 0; index < c1.Values.Length; index++)
      {
        int val1 = c1.Values[index];
        int val2 = c2.Values[index];

        // Any combination weighted by both sub-contrasts stops the merge and makes the method
        // return null.
        if (val1 != 0 && val2 != 0)
        {
          indicesMatch = false;
          break;
        }

        int val;
        if (val1 != 0)
          val = val1;
        else if (val2 != 0)
          val = -val2;
        else
          val = 0;
        contrast.Values[index] = val;
      }

      if (indicesMatch && contrast.Sum == 0)
      {
        return AssignSamplesToContrast(designMatrix, contrast);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// For each pair of factor1 levels, builds one sub-contrast per factor2 level and appends each
    /// successful one at once. Only the successful ones are paired for interactions, so
    /// sub-contrasts always precede their interactions in the list and get lower indices. With 2
    /// factor1 levels and 3 factor2 levels there are up to 3 sub-contrasts and 3 interactions.
    /// </summary>
    private static void GenerateContrasts_TwoFactors(
      ContrastMatrix contrastMatrix, DesignMatrix designMatrix,
      TACAttributeColumn factor1Col, TACAttributeColumn factor2Col,
      FactorLevelPairDictionary factorLevelPairDict, AnalysisSubgroup subgroup,
      bool createInteraction)
    {
      string factor1 = factor1Col.ColumnName;
      string factor2 = factor2Col.ColumnName;

      var factor1Levels = factor1Col.Levels;
      var factor2Levels = factor2Col.Levels;

      for (int index1 = 0; index1 < factor1Levels.Count; index1++)
      {
        for (int index2 = index1 + 1; index2 < factor1Levels.Count; index2++)
        {
          string level1 = factor1Levels[index1];
          string level2 = factor1Levels[index2];

          // Keeps each accepted sub-contrast with the factor2 level it was taken at, which the
          // interaction names need.
          var subContrastsData = new List<Tuple<Contrast, string>>();
          for (int index3 = 0; index3 < factor2Levels.Count; index3++)
          {
            string level3 = factor2Levels[index3];

            Contrast subContrast = CreateSubContrast(
              contrastMatrix, designMatrix,
              factorLevelPairDict, level1, level2, level3,
              factor1Col, factor2Col, subgroup);

            if (subContrast != null)
            {
              contrastMatrix.Contrasts.Add(subContrast);
              subContrastsData.Add(new Tuple<Contrast, string>(subContrast, level3));
            }
          }

          if (createInteraction)
          {
            for (int index3 = 0; index3 < subContrastsData.Count; index3++)
            {
              for (int index4 = index3 + 1; index4 < subContrastsData.Count; index4++)
              {
                var subContrast1 = subContrastsData[index3];
                var subContrast2 = subContrastsData[index4];
                Contrast interactionContrast = CreateInteractionContrast(
                  contrastMatrix, designMatrix,
                  factorLevelPairDict, level1, level2, subContrast1.Item2, subContrast2.Item2,
                  subContrast1.Item1, subContrast2.Item1, factor1, factor2, subgroup);

                if (interactionContrast != null)
                {
                  contrastMatrix.Contrasts.Add(interactionContrast);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Turns weights into sample groups. For every positive-weight combination, each design row
    /// with a positive entry in the same column adds its RowIndex to the up group, and negative
    /// weights feed the down group the same way. One index addresses contrast.Values,
    /// designMatrix.Columns and each row's Values, so the contrast matrix's combinations must be
    /// ordered like the design matrix columns. Weight magnitudes are ignored here. Index 0 of
    /// Groups and GroupPairs is the up side and index 1 the down side.
    /// </summary>
    public static Contrast AssignSamplesToContrast(DesignMatrix designMatrix,
      Contrast contrast)
    {
      List<int> upSamples = new List<int>();
      List<int> downSamples = new List<int>();
      var upPairs = new List<FactorLevelPair[]>();
      var downPairs = new List<FactorLevelPair[]>();

      for (int index = 0; index < contrast.Values.Length; index++)
      {
        int val = contrast.Values[index];

        if (val > 0)
        {
          for (int sampleIndex = 0; sampleIndex < designMatrix.Rows.Count; sampleIndex++)
          {
            if (designMatrix.Rows[sampleIndex].Values[index] > 0)
            {
              upSamples.Add(designMatrix.Rows[sampleIndex].RowIndex);
            }
          }
          upPairs.Add(designMatrix.Columns[index].Components);
        }
        else if (val < 0)
        {
          for (int sampleIndex = 0; sampleIndex < designMatrix.Rows.Count; sampleIndex++)
          {
            if (designMatrix.Rows[sampleIndex].Values[index] > 0)
            {
              downSamples.Add(designMatrix.Rows[sampleIndex].RowIndex);
            }
          }
          downPairs.Add(designMatrix.Columns[index].Components);
        }
      }

      contrast.Groups = new int[][] { upSamples.ToArray(), downSamples.ToArray() };
      contrast.GroupPairs = new List<FactorLevelPair[]>[] { upPairs, downPairs };
      return contrast;
    }
  }
}
