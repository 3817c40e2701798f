using System.Collections.Generic;
using System.Linq;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Spells the letter prefix of an order number ("AB12") letter by letter, so speech says
    /// "a b 12" and not a word made of the prefix.
    /// </summary>
    public static class OrderNumberPrefixSpeller
    {
        /// <summary>
        /// One lower-case chunk per letter or digit of the prefix; an empty prefix gives none.
        /// </summary>
        public static List<string> SpellLetters(string prefix)
            => (prefix ?? string.Empty).Where(char.IsLetterOrDigit).Select(c => char.ToLowerInvariant(c).ToString()).ToList();

        /// <summary>
        /// A chunk made by SpellLetters: one letter, shared by every order with that prefix.
        /// </summary>
        public static bool IsSpelledSymbol(string chunk)
            => chunk != null && chunk.Trim().Length == 1 && char.IsLetter(chunk.Trim()[0]);

        public static int IndexOfOrderNumber(string text, string orderNumberText, int startIndex)
            => OrderNumberMatcher.IndexOf(text, orderNumberText, startIndex);

        /// <summary>
        /// Writes the prefix of every occurrence of the order number as spaced letters; text
        /// without a prefixed order number is returned unchanged.
        /// </summary>
        public static string SpellPrefixInText(string text, OrderNumberSpeech orderNumber)
        {
            if (orderNumber == null || !orderNumber.HasPrefix || string.IsNullOrEmpty(text)) return text;
            var number = orderNumber.Text.Trim();
            var spelled = string.Join(" ", SpellLetters(orderNumber.Prefix)) + " " + number.Substring(orderNumber.Prefix.Length);
            var index = IndexOfOrderNumber(text, number, 0);
            while (index >= 0)
            {
                text = text.Substring(0, index) + spelled + text.Substring(index + number.Length);
                index = IndexOfOrderNumber(text, number, index + spelled.Length);
            }
            return text;
        }
    }
}
