/*
 * Splits an integer's decimal digits into groups of at most parts digits, counted from the right,
 * by recursively peeling off the last group; for example, Split(1234567, 3) gives "1", "234",
 * "567".
 */
using System.Collections.Generic;

namespace MelraVik.Play.Helpers
{
    public static class NumberSplitter
    {
        public static List<string> Split(int num, int parts)
        {
            string s = num.ToString();
            List<string> result = new List<string>();
            int count = s.Length;
            if (count > parts)
            {
                string left = s.Substring(0, count - parts);
                string right = s.Substring(count - parts);
                result.AddRange(Split(int.Parse(left), parts));
                result.Add(right);
            }
            else
            {
                result.Add(s);
            }
            return result;
        }
    }
}
