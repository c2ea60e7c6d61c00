using System;

namespace PriroTia.Common
{
    public class SITimeSpanRange
    {
        public readonly SITimeSpan Minimum;
        public readonly SITimeSpan Maximum;

        public SITimeSpanRange(SITimeSpan minimum, SITimeSpan maximum)
        {
            // Equal bounds are allowed and describe a single instant. Only a minimum above the
            // maximum is rejected.
            if (minimum.CompareTo(maximum) > 0) throw new ArgumentException("The minimum value cannot be greater than the maximum value.");

            Minimum = minimum;
            Maximum = maximum;
        }

        /// <summary>
        /// Lets callers write var (min, max) = range.
        /// </summary>
        public void Deconstruct(out SITimeSpan minimum, out SITimeSpan maximum)
        {
            minimum = Minimum;
            maximum = Maximum;
        }
        public static implicit operator (SITimeSpan Minimum, SITimeSpan Maximum)(SITimeSpanRange quantityRange) => (quantityRange.Minimum, quantityRange.Maximum);
        /// <summary>
        /// Goes through the constructor, so a reversed tuple throws the same ArgumentException.
        /// </summary>
        public static implicit operator SITimeSpanRange((SITimeSpan Minimum, SITimeSpan Maximum) value) => new SITimeSpanRange(value.Item1, value.Item2);
        /// <summary>
        /// A single value becomes a zero-width range with minimum equal to maximum.
        /// </summary>
        public static implicit operator SITimeSpanRange(SITimeSpan value) => new SITimeSpanRange(value, value);
    }
}
