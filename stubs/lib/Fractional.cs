// Replaces the Fractional library (no registry serves it): Fractional.Fractional, a decimal as numerator/denominator,
// used by the EXIF writers in mavnetPosition. Only the members melneMex calls.
using System;

namespace Fractional
{
    public class Fractional
    {
        public long Numerator { get; }
        public long Denominator { get; }

        /// <summary>The best fraction for value whose terms fit an EXIF RATIONAL (uint). The bool of the original is accepted
        /// and does not change the result.</summary>
        public Fractional(decimal value, bool reduce = true)
        {
            // continued fraction expansion, stopping before a term leaves the uint range
            decimal x = value;
            long hPrev = 1, h = (long)decimal.Floor(x), kPrev = 0, k = 1;
            decimal rest = x - decimal.Floor(x);
            while (rest != 0m && (decimal)h / k != value)
            {
                x = 1m / rest;
                if (x > uint.MaxValue) break;
                long a = (long)decimal.Floor(x);
                long hNext = a * h + hPrev, kNext = a * k + kPrev;
                if (Math.Abs(hNext) > uint.MaxValue || kNext > uint.MaxValue) break;
                hPrev = h; h = hNext; kPrev = k; k = kNext;
                rest = x - a;
            }
            Numerator = h;
            Denominator = k;
        }

        public override string ToString() => $"{Numerator}/{Denominator}";
    }
}
