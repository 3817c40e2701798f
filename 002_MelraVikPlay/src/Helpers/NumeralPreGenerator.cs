/*
 * Lists the 108 base numeral strings, "1".."99" plus the hundreds "100".."900", and maps each one
 * back to its integer. Zero is not in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraVik.Play.Helpers
{
    public static class NumeralPreGenerator
    {
        private static string[] BuildBaseNumerals()
        {
            var numerals = new List<string>();

            // 1..9
            for (int i = 1; i <= 9; i++)
                numerals.Add(i.ToString());

            // 10..99
            for (int i = 10; i <= 99; i++)
                numerals.Add(i.ToString());

            // 100..900 step 100
            for (int i = 100; i <= 900; i += 100)
                numerals.Add(i.ToString());

            return numerals.ToArray();
        }

        /// <summary>
        /// Must stay above NumeralToInt. Static fields initialize in textual order, and
        /// NumeralToInt reads this array while it is being built.
        /// </summary>
        public static readonly string[] BaseNumerals = BuildBaseNumerals();

        public static readonly Dictionary<string, int> NumeralToInt =
            BaseNumerals.ToDictionary(
                n => n,
                n => int.Parse(n),
                StringComparer.OrdinalIgnoreCase
            );
    }
}
