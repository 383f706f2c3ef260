/*
 * For each Normal contrast, merges two per-probeset event sources in pj_table, a prediction
 * p-value and an estimation score. The result goes into three new columns holding a combined
 * score, an event ID and an event type. Rows are skipped when their ID starts with JUC, when they
 * have no splice index, or when both sources are empty. GetScoreFromPVal converts the p-value to a
 * 0-1 score; the two scores are then averaged, with a missing source counting as zero, adjusted by
 * the splice index, and stored only if they clear 0.01 and scoreCutOff. GetEventID renumbers event
 * IDs per contrast.
 */
using System;
using System.Collections.Generic;
using TACLibrary.Table;

namespace TACLibrary.Analysis
{
  /// <summary>
  /// Align estimation and prediction event scores to the final splice index's probeset locations
  /// </summary>
  public static class EventAlgorithmAggregator
  {
    public static void Aggregate(TACResult tacResult, ContrastMatrix contrastMatrix, float scoreCutOff)
    {

      var pjTable = tacResult.TableManager.GetTableAccessor("pj_table");
      // The ID column is read once and used for every contrast.
      var probeSetIdCol = pjTable.GetColumn<string>(new ColumnIdentifier(
        pjTable.IDColumnKey), false);

      foreach (var contrast in contrastMatrix.Contrasts)
      {
        // Contrasts of other types get no combined columns.
        if (contrast.ContrastType != ContrastType.Normal)
          continue;

        //Splice index information
        var spliceIndexAs = pjTable.GetColumn<float>(new ColumnIdentifier(
          "splice_index_as", contrast.ContrastIndex), false);

        //Prediction Event information
        var eventPVals = pjTable.GetColumn<float>(new ColumnIdentifier(
          "event_pval_as", contrast.ContrastIndex), false);
        var eventTypes = pjTable.GetColumn<string>(new ColumnIdentifier(
          "event_type_as", contrast.ContrastIndex), false);
        var predictionEventIDs = pjTable.GetColumn<int>(new ColumnIdentifier(
          "event_id_as", contrast.ContrastIndex), false);
        //Estimation Event information
        var estimationScores = pjTable.GetColumn<float>(new ColumnIdentifier(
          "event_estimation_score_as", contrast.ContrastIndex), false);
        var estimationEventTypes = pjTable.GetColumn<string>(new ColumnIdentifier(
          "event_estimation_type_as", contrast.ContrastIndex), false);
        var estimationEventIDs = pjTable.GetColumn<int>(new ColumnIdentifier(
          "event_estimation_id_as", contrast.ContrastIndex), false);

        //Aggregation
        var probeEventTypeCol = pjTable.AddColumn(new ColumnIdentifier(
          "event_combined_type_as", contrast.ContrastIndex), "Event Name",
          TableColumnType.Normal, TableValueType.String, false, null, true) as ITableColumn<string>;
        var probEventScoreCol = pjTable.AddColumn(new ColumnIdentifier(
          "event_combined_score_as", contrast.ContrastIndex), "Event Score",
          TableColumnType.Normal, TableValueType.Float, false, null, null) as ITableColumn<float>;
        var probEventIDCol = pjTable.AddColumn(new ColumnIdentifier(
          "event_combined_id_as", contrast.ContrastIndex), "Event ID",
          TableColumnType.Normal, TableValueType.Int, false, null, null) as ITableColumn<int>;

        // Created per contrast, so renumbered event IDs start again at 1 for every contrast.
        Dictionary<int, int> eventIDsMapping = new Dictionary<int, int>();
        for (int rowIndex = 0; rowIndex < pjTable.RowCount; rowIndex++)
        {
          string probeSetID = probeSetIdCol.GetValue(rowIndex, string.Empty);
          if (probeSetID.StartsWith("JUC", StringComparison.OrdinalIgnoreCase))
            continue;

          float spliceIndex;
          //Ignore filtered probessets
          if (!spliceIndexAs.TryGetValue(rowIndex, out spliceIndex))
            continue;

          // Missing values read as NaN, which the branches below use to tell which sources exist.
          float eventPVal = eventPVals.GetValue(rowIndex, float.NaN);
          float estScore = estimationScores.GetValue(rowIndex, float.NaN);

          //At least one event must exist
          if (float.IsNaN(eventPVal) && float.IsNaN(estScore))
            continue;

          // Missing IDs default to -1, which GetEventID maps to 0.
          int preId = predictionEventIDs.GetValue(rowIndex, -1);
          int estId = estimationEventIDs.GetValue(rowIndex, -1);

          float finalScore;
          int finalID;
          string finalType;
          // With only one source present, its score is halved, as if the missing one scored zero.
          if (float.IsNaN(eventPVal))
          {
            finalScore = estScore / 2f;
            finalID = GetEventID(eventIDsMapping, estId, false);
            finalType = estimationEventTypes.GetValue(rowIndex, null);
          }
          else
          {
            float score = GetScoreFromPVal(eventPVal);

            if (float.IsNaN(estScore))
            {
              finalScore = score / 2f;
              finalID = GetEventID(eventIDsMapping, preId, true);
              finalType = eventTypes.GetValue(rowIndex, null);
            }
            else
            {
              // Example: p-value 1e-5 gives score 0.25; with estimation score 0.6 the average is
              // 0.425, and since 0.6 is larger the ID and type come from the estimation event.
              // Ties go to the prediction event.
              finalScore = (score + estScore) / 2f;

              if (score >= estScore)
              {
                finalID = GetEventID(eventIDsMapping, preId, true);
                finalType = eventTypes.GetValue(rowIndex, null);
              }
              else
              {
                finalID = GetEventID(eventIDsMapping, estId, false);
                finalType = estimationEventTypes.GetValue(rowIndex, null);
              }
            }
          }

          //Adjust final score with the absolute splice index
          finalScore = finalScore - 1f / 10000f + 1f / 200000f * Utils.LinearToLog(Math.Abs(spliceIndex));

          // Scores below 0.01 are dropped before clamping. Anything above 1 is clamped to 1, and
          // the value is written only if strictly greater than scoreCutOff, so rows failing either
          // test get nothing written.
          if (finalScore >= 0.01)
          {
            if (finalScore > 1)
              finalScore = 1;

            if (finalScore > scoreCutOff)
            {
              probEventScoreCol.SetValue(rowIndex, finalScore);
              probEventIDCol.SetValue(rowIndex, finalID);
              probeEventTypeCol.SetValue(rowIndex, finalType);
            }
          }
        }

        // Each contrast's new columns are saved before the next contrast is processed.
        probeEventTypeCol.Save();
        probEventScoreCol.Save();
        probEventIDCol.Save();
      }
    }

    /// <summary>
    /// Retrieve event ID and update event IDs mapping
    /// </summary>
    private static int GetEventID(Dictionary<int, int> eventIDsMapping, int eventID, bool isEventPointer)
    {
      // IDs of zero or below, including the -1 default for missing IDs, become 0. Estimation IDs
      // are negated before lookup, so prediction ID 5 and estimation ID 5 get different numbers.
      // New keys get Count + 1, so distinct events become 1, 2, 3 in order of first appearance.
      if (eventID <= 0)
        return 0;

      if (!isEventPointer)
        eventID = -eventID;

      int newEventID;
      if (!eventIDsMapping.TryGetValue(eventID, out newEventID))
      {
        newEventID = eventIDsMapping.Count + 1;
        eventIDsMapping[eventID] = newEventID;
      }
      return newEventID;
    }

    /// <summary>
    /// Equals -20, so dividing log10(p) by it maps p = 1 to 0 and p = 1e-20 to 1.
    /// </summary>
    private static readonly double _logCap =
      Math.Log10(1e-20);

    /// <summary>
    /// Calculate score based on pValue
    /// </summary>
    private static float GetScoreFromPVal(float pVal)
    {
      // Non-positive p-values are raised to float.Epsilon so the logarithm stays finite; that
      // value gives a score above 1, which is then capped.
      if (pVal <= 0.0f)
        pVal = float.Epsilon;

      // Example: p = 1e-5 gives -5 / -20 = 0.25.
      double score = Math.Log10(pVal) / _logCap;  //Cap: score = 1 <=> PVal <= 1E-20
      return score > 1.0 ? 1f : (float)score;
    }
  }
}
