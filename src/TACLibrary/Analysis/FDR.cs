using System;
using System.Collections.Generic;

namespace TACLibrary.Analysis
{
    public static class FDR
    {
        class FloatPValueInFDR : IComparable<FloatPValueInFDR>
        {
            public float Pvalue;
            public int Index;

            public FloatPValueInFDR(float Pvalue, int Index)
            {
                this.Pvalue = Pvalue;
                this.Index = Index;
            }

            public int CompareTo(FloatPValueInFDR Other)
            {
                // NaN values were filtered out before sorting, so this ordering is total.
                return Pvalue.CompareTo(Other.Pvalue);
            }

            public override string ToString()
            {
                return Pvalue.ToString();
            }
        }

        /// <summary>
        /// Calculates the FDR.
        /// </summary>
        /// <returns>Calculated FDR values, with NaN spots where input is NA.</returns>
        public static float[] CalculateFDR(float[] input)
        {
            // A null or empty array is returned as is, not copied.
            if (input == null || input.Length == 0)
            {
                return input;
            }

            // Extract the valid inputs, and associate with their original spots
            List<FloatPValueInFDR> validInputs = new List<FloatPValueInFDR>();
            for (int i = 0; i < input.Length; i++)
            {
                float val = input[i];
                if (float.IsNaN(val) == false)
                {
                    validInputs.Add(new FloatPValueInFDR(val, i));
                }
            }

            if (validInputs.Count == 0)
            {
                // When every value is NaN the caller gets back the same input array, not a new
                // one.
                return input;
            }

            // Calculate FDR on valid input, keeping association with original spots
            validInputs.Sort();
            int n = validInputs.Count;
            FloatPValueInFDR[] fdr = new FloatPValueInFDR[n];
            // The largest p-value is kept unchanged because its factor n/n is 1.
            float lastItem = validInputs[n - 1].Pvalue;
            fdr[n - 1] = new FloatPValueInFDR(lastItem, validInputs[n - 1].Index);

            for (int i = n - 2; i >= 0; i--)
            {
                FloatPValueInFDR pair = validInputs[i];
                // Benjamini-Hochberg step-up: q = min(previous q, p * n / rank). For sorted 0.01,
                // 0.03, 0.04 (n=3) this gives 0.03, 0.04, 0.04.
                lastItem = Math.Min(lastItem, pair.Pvalue * n / Convert.ToSingle(i + 1));
                fdr[i] = new FloatPValueInFDR(lastItem, pair.Index);
            }

            // Create output array, and defaults all spots to NA
            float[] output = new float[input.Length];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = float.NaN;
            }

            // Assign FDR values to their original spots
            foreach (FloatPValueInFDR item in fdr)
            {
                // Index maps each q-value back to its position in input, so NaN spots stay NaN.
                output[item.Index] = item.Pvalue;
            }

            return output;
        }
    }
}
