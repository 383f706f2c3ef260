/*
 * Reads and writes float column values, treating NaN as the missing-value marker that IsValueValid
 * rejects. The subclasses change only what is written, and reading is unchanged.
 */
using System;
using System.IO;

namespace TACLibrary.Table.Columns
{
    class FloatTableValueAccessor : ITableValueAccessor<float>
    {
        public static readonly FloatTableValueAccessor Instance = new FloatTableValueAccessor();

        public bool IsValueValid(float value)
        {
            return !float.IsNaN(value);
        }

        public float ReadValue(BinaryReader reader)
        {
            return reader.ReadSingle();
        }

        public virtual void WriteValue(BinaryWriter writer, float value)
        {
            writer.Write(value);
        }
    }

    class PValueFloatTableValueAccessor : FloatTableValueAccessor
    {
        public override void WriteValue(BinaryWriter writer, float value)
        {
            // Zero, negatives and negative infinity are raised to float.Epsilon, the smallest
            // positive float; NaN is kept as is.
            if (!float.IsNaN(value) && value < float.Epsilon)
            {
                value = float.Epsilon;
            }

            base.WriteValue(writer, value);	
        }
    }

    class RoundedFloatTableValueAccessor : FloatTableValueAccessor
    {
        readonly int _decimalPlaces;

        public RoundedFloatTableValueAccessor(int decimalPlaces)
        {
            _decimalPlaces = decimalPlaces;
        }

        public override void WriteValue(BinaryWriter writer, float value)
        {
            if (!float.IsNaN(value))
            {
                // The value is widened to double for rounding, then narrowed back to the nearest
                // float, so 1.23456f with 2 places is written as the float closest to 1.23.
                value = (float)Math.Round(value, _decimalPlaces);
            }

            base.WriteValue(writer, value);
        }
    }
}
