/*
 * Shortens the order numbers shown or voiced at the kitchen for orders that have no source.
 * HasNoOrderSource decides whether an order qualifies, Limit keeps the last Length characters, and
 * GetLeadingZeros reports the zeros at the front of the shortened number.
 */
using System;
using System.Reflection;
using System.Threading;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// На кухне видны только последние символы номера заказа.
    /// Этот limiter применяется только к заказам без источника:
    /// его OriginName пустой.
    /// </summary>
    public static class NoSourceOrderNumberLimiter
    {
        /// <summary>
        /// Shared setting read and written through Volatile. The setter does not validate the
        /// value, and Limit leaves a number unchanged when the count is zero or less.
        /// </summary>
        private static int length = 2;

        public static int Length
        {
            get { return Volatile.Read(ref length); }
            set { Volatile.Write(ref length, value); }
        }

        public static bool HasNoOrderSource(object entity, IPluginLogger log = null)
        {
            if (entity == null)
                return false;

            try
            {
                PropertyInfo origin = entity.GetType().GetProperty(
                    "OriginName",
                    BindingFlags.Instance | BindingFlags.Public);

                // A missing OriginName, or one that is not a string, counts as having a source, so
                // no limiting happens.
                if (origin == null || origin.PropertyType != typeof(string))
                    return false;

                return string.IsNullOrWhiteSpace(origin.GetValue(entity) as string);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Error(
                        "[NoSourceOrderNumberLimiter] Failed to read OriginName of " +
                        entity.GetType().Name + ", the full order number is voiced",
                        ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Trims, then keeps the last digitsCount characters: "1234" with 2 gives "34". A number
        /// that is already short enough is returned untrimmed, exactly as passed.
        /// </summary>
        public static string Limit(string number, int digitsCount)
        {
            if (string.IsNullOrEmpty(number) || digitsCount <= 0)
                return number;

            string value = number.Trim();
            if (value.Length <= digitsCount)
                return number;

            return value.Substring(value.Length - digitsCount);
        }

        public static string GetLeadingZeros(string limitedNumber)
        {
            string value = limitedNumber?.Trim();
            if (string.IsNullOrEmpty(value))
                return null;

            int index = 0;

            // Stops one short of the end, so at least one character remains: "007" gives "00",
            // "000" gives "00", "05" gives "0", "50" gives null.
            while (index < value.Length - 1 && value[index] == '0')
                index++;

            return index > 0 ? value.Substring(0, index) : null;
        }
    }
}
