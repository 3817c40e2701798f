/*
 * Splits a non-negative number's decimal digits into groups of `parts`, counted from the right:
 * Split(12345, 2) gives "1", "23", "45", and Split(1005, 2) keeps the zero as "10", "05". A parts
 * value of 0 returns the whole number as one string.
 */
using System.Collections.Generic;

namespace MelraVik.Play.Helpers
{
    public static class NumberSplitter
    {
        public static List<string> Split(int num, int parts)
        {
            var splits = new List<string>();
            var numString = num.ToString();

            if (parts == 0)
            {
                splits.Add(numString);
                return splits;
            }

            var len = numString.Length;
            if (len > parts)
            {
                var lead = numString.Substring(0, len - parts);
                var tail = numString.Substring(len - parts);
                // The leading digits are grouped by the same rule before the tail is appended, so
                // the shortest group comes first.
                splits.AddRange(Split(int.Parse(lead), parts));
                splits.Add(tail);
            }
            else
            {
                splits.Add(numString);
            }

            return splits;
        }
    }
}
