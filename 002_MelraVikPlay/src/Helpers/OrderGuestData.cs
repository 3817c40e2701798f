/*
 * A plain holder for one order's guest details, filled by DeliveryOrderFallback and stored by
 * OrderSnapshotStore.
 */
namespace MelraVik.Play.Helpers
{
    public sealed class OrderGuestData
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string FullName { get; set; }

        public string Phone { get; set; }

        public string CardNumber { get; set; }

        /// <summary>
        /// True when any of the five fields has non-whitespace text. Callers use it to drop results
        /// that carry nothing.
        /// </summary>
        public bool HasAny
        {
            get
            {
                return !IsEmpty(Name)
                    || !IsEmpty(Surname)
                    || !IsEmpty(FullName)
                    || !IsEmpty(Phone)
                    || !IsEmpty(CardNumber);
            }
        }

        private static bool IsEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
