/*
 * Matches a kitchen order, read only through reflection, to a delivery order from the plugin API
 * and turns that delivery's customer details into an OrderGuestData. Find reads ExternalNumber,
 * Number and OriginName from the kitchen order and looks for a match in a list that GetOrders
 * refreshes at most once per CacheSeconds. The list and its load time live in static fields behind
 * one lock, and ClearCache resets both. BuildGuestData then fills the result from the delivery and
 * its Client, and the reflection helpers return null instead of throwing when a property is absent
 * or unreadable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelraVik.Play.Helpers
{
    internal static class DeliveryOrderFallback
    {
        /// <summary>
        /// Guards _orders and _loadedUtc together, so a reader never pairs a fresh timestamp with
        /// an old list.
        /// </summary>
        private static readonly object Sync = new object();
        private static List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder> _orders =
            new List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder>();
        private static DateTime _loadedUtc = DateTime.MinValue;
        /// <summary>
        /// Lifetime of the cached delivery list. Every Find within this window reuses one API
        /// result.
        /// </summary>
        private const int CacheSeconds = 10;

        /// <summary>
        /// Returns null when the order is null, has neither an external number nor a number, when
        /// no deliveries are loaded, when nothing matches, or when the match carries no guest data.
        /// </summary>
        public static OrderGuestData Find(object kitchenOrder)
        {
            if (kitchenOrder == null)
            {
                return null;
            }

            string externalNumber = GetString(kitchenOrder, "ExternalNumber");
            int? number = GetInt(kitchenOrder, "Number");

            if (string.IsNullOrWhiteSpace(externalNumber) && !number.HasValue)
            {
                return null;
            }

            string originName = GetString(kitchenOrder, "OriginName");
            List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder> orders = GetOrders();

            if (orders.Count == 0)
            {
                return null;
            }

            Brarovo.Front.Api.Data.Orders.IDeliveryOrder delivery = null;
            // The external number is tried first and compared without regard to case.
            if (!string.IsNullOrWhiteSpace(externalNumber))
            {
                delivery = orders.FirstOrDefault(order =>
                    string.Equals(order.ExternalNumber, externalNumber,
                        StringComparison.OrdinalIgnoreCase));
            }

            if (delivery == null && number.HasValue)
            {
                var byNumber = orders.Where(order => order.Number == number.Value).ToList();

                // A plain order number can repeat across deliveries. One hit is taken as is.
                // Several hits are narrowed by OriginName, and with no OriginName they give no
                // match at all.
                if (byNumber.Count == 1)
                {
                    delivery = byNumber[0];
                }
                else if (byNumber.Count > 1 && !string.IsNullOrWhiteSpace(originName))
                {
                    delivery = byNumber.FirstOrDefault(order =>
                        string.Equals(order.OriginName, originName,
                            StringComparison.OrdinalIgnoreCase));
                }
            }

            return delivery == null ? null : BuildGuestData(delivery);
        }

        public static void ClearCache()
        {
            lock (Sync)
            {
                _orders = new List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder>();
                _loadedUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns the shared cached list itself. Reloads and ClearCache assign new lists rather
        /// than changing the old one, so a list already handed out stays as it was.
        /// </summary>
        private static List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder> GetOrders()
        {
            lock (Sync)
            {
                if (DateTime.UtcNow - _loadedUtc <
                    TimeSpan.FromSeconds(CacheSeconds))
                {
                    return _orders;
                }

                try
                {
                    var raw = Brarovo.Front.Api.PluginContext.Operations
                        .GetDeliveryOrders(false);

                    _orders = raw == null
                        ? new List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder>()
                        : raw.ToList();
                }
                catch
                {
                    // A failed load is cached as an empty list like any other result, so Find
                    // returns null until the cache expires or ClearCache runs.
                    _orders = new List<Brarovo.Front.Api.Data.Orders.IDeliveryOrder>();
                }

                // The stamp is set after success or failure alike; ClearCache sets MinValue to
                // force a reload on the next call.
                _loadedUtc = DateTime.UtcNow;
                return _orders;
            }
        }

        private static OrderGuestData BuildGuestData(
            Brarovo.Front.Api.Data.Orders.IDeliveryOrder delivery)
        {
            Brarovo.Front.Api.Data.Brd.IClient client = delivery.Client;
            string clientName = GetString(client, "Name");
            string surname = GetString(client, "Surname");
            // The delivery's own ClientName takes priority over the client's Name. The surname
            // always comes from the client.
            string name = !string.IsNullOrWhiteSpace(delivery.ClientName)
                ? delivery.ClientName
                : clientName;

            var data = new OrderGuestData
            {
                Name = name,
                Surname = surname,
                FullName = Combine(name, surname),
                Phone = !string.IsNullOrWhiteSpace(delivery.Phone)
                    ? delivery.Phone
                    : GetClientPhone(client),
                CardNumber = GetString(client, "CardNumber")
            };

            // A result with every field blank becomes null, so callers can treat null as "no guest
            // data".
            return data.HasAny ? data : null;
        }

        /// <summary>
        /// Trims each part, drops blank ones and joins the rest with a space: ("Ann ", null) gives
        /// "Ann", and two blanks give null.
        /// </summary>
        private static string Combine(string name, string surname)
        {
            string fullName = string.Join(" ", new[] { name, surname }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim()));

            return string.IsNullOrWhiteSpace(fullName) ? null : fullName;
        }

        /// <summary>
        /// Reads Phones, Value and IsMain by name, so any phone item type with those properties
        /// works; any exception gives null.
        /// </summary>
        private static string GetClientPhone(object client)
        {
            if (client == null)
            {
                return null;
            }

            try
            {
                PropertyInfo phonesProperty = client.GetType().GetProperty("Phones");
                IEnumerable phones = phonesProperty == null
                    ? null
                    : phonesProperty.GetValue(client) as IEnumerable;

                if (phones == null)
                {
                    return null;
                }

                var values = new List<KeyValuePair<bool, string>>();
                foreach (object phone in phones)
                {
                    if (phone == null)
                    {
                        continue;
                    }

                    PropertyInfo valueProperty = phone.GetType().GetProperty("Value");
                    object rawValue = valueProperty == null
                        ? null
                        : valueProperty.GetValue(phone);
                    string value = rawValue == null ? null : rawValue.ToString();

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    PropertyInfo isMainProperty = phone.GetType().GetProperty("IsMain");
                    // IsMain counts as true only when it is a bool set to true; a missing or
                    // non-bool property counts as false.
                    bool isMain = isMainProperty != null
                        && isMainProperty.GetValue(phone) as bool? == true;

                    values.Add(new KeyValuePair<bool, string>(isMain, value));
                }

                // Sorting descending on the bool puts main phones first. LINQ ordering is stable,
                // so the first main phone wins, or else the first non-empty one.
                return values
                    .OrderByDescending(value => value.Key)
                    .Select(value => value.Value)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts int, a long within int range, or a numeric string; a long such as 5000000000,
        /// any other type, or unparsable text gives null.
        /// </summary>
        private static int? GetInt(object entity, string propertyName)
        {
            object value = GetValue(entity, propertyName);

            if (value is int)
            {
                return (int)value;
            }

            if (value is long && (long)value <= int.MaxValue &&
                (long)value >= int.MinValue)
            {
                return (int)(long)value;
            }

            string text = value as string;

            int parsed;
            return text != null && int.TryParse(text, out parsed)
                ? parsed
                : (int?)null;
        }

        private static string GetString(object entity, string propertyName)
        {
            object value = GetValue(entity, propertyName);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// Looks only at public instance properties; a null entity, a missing property or any
        /// exception while reading gives null.
        /// </summary>
        private static object GetValue(object entity, string propertyName)
        {
            try
            {
                PropertyInfo property = entity == null
                    ? null
                    : entity.GetType().GetProperty(
                        propertyName,
                        BindingFlags.Instance | BindingFlags.Public);

                return property == null ? null : property.GetValue(entity);
            }
            catch
            {
                return null;
            }
        }
    }
}
