/*
 * Converts a non-negative long to and from text in a chosen base. The base uses the first radix
 * characters of the 36-character digit set.
 */
using System;

namespace velmenix.licensing
{
    /// <summary>
    /// Writes whole non-negative numbers in a short form of base 2 to 36 (digits 0-9 then A-Z).
    /// </summary>
    public static class Compress
    {
        private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static string ToBase36(long value, int radix)
        {
            string result = "";
            // The do-while always emits at least one digit, so 0 gives "0". For example, in base
            // 36, 35 gives "Z" and 36 gives "10". Callers must pass a value of 0 or more and a
            // radix from 2 to 36.
            do
            {
                result = Digits[(int)(value % radix)] + result;
                value /= radix;
            }
            while (value > 0);
            return result;
        }

        public static long FromBase36(string text, int radix)
        {
            long value = 0;
            // Upper-casing lets "z" read as 35. Each digit must be below radix, and checked
            // arithmetic throws OverflowException instead of wrapping past long.MaxValue. An empty
            // string gives 0.
            foreach (char c in text.ToUpperInvariant())
            {
                int digit = Digits.IndexOf(c);
                if (digit < 0 || digit >= radix) throw new FormatException("'" + c + "' is not a digit of base " + radix + ".");
                value = checked(value * radix + digit);
            }
            return value;
        }
    }
}
