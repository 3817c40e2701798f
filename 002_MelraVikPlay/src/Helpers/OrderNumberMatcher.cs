using System;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Finds an order number in a text as a whole token: "12" is found in "заказ 12." but not in
    /// "заказ 125". Case is ignored, so "a12" matches "A12".
    /// </summary>
    public static class OrderNumberMatcher
    {
        public static bool Contains(string text, string orderNumber)
            => IndexOf(text, orderNumber, 0) >= 0;

        public static int IndexOf(string text, string orderNumber, int startIndex)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(orderNumber)) return -1;
            var number = orderNumber.Trim();
            var index = startIndex;
            while (index <= text.Length - number.Length
                && (index = text.IndexOf(number, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                var end = index + number.Length;
                if ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end])))
                    return index;
                index++;
            }
            return -1;
        }
    }
}
