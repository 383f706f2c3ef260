/*
 * Reads and writes double column values, treating NaN as the missing-value marker that
 * IsValueValid rejects. The subclasses change only what is written, and reading is unchanged.
 */
using System;
using System.IO;

namespace TACLibrary.Table.Columns
{
    class DoubleTableValueAccessor : ITableValueAccessor<double>
    {
        public static readonly DoubleTableValueAccessor Instance = new DoubleTableValueAccessor();

        public bool IsValueValid(double value)
        {
            return !double.IsNaN(value);
        }

        public double ReadValue(BinaryReader reader)
        {
            return reader.ReadDouble();
        }

        public virtual void WriteValue(BinaryWriter writer, double value)
        {
            writer.Write(value);
        }
    }

    class PValueDoubleTableValueAccessor : DoubleTableValueAccessor
    {
        public override void WriteValue(BinaryWriter writer, double value)
        {
            // Zero, negatives and negative infinity are raised to double.Epsilon, the smallest
            // positive double, so a stored p-value is never below it; NaN passes through
            // untouched.
            if (!double.IsNaN(value) && value < double.Epsilon)
            {
                value = double.Epsilon;
            }

            base.WriteValue(writer, value);
        }
    }

    class RoundedDoubleTableValueAccessor : DoubleTableValueAccessor
    {
        readonly int _decimalPlaces;

        public RoundedDoubleTableValueAccessor(int decimalPlaces)
        {
            _decimalPlaces = decimalPlaces;
        }

        public override void WriteValue(BinaryWriter writer, double value)
        {
            if (!double.IsNaN(value))
            {
                // Example: 1.23456 with 2 places is written as 1.23. Math.Round's default sends
                // exact midpoints to the even neighbour.
                value = Math.Round(value, _decimalPlaces);
            }

            base.WriteValue(writer, value);
        }
    }
}
