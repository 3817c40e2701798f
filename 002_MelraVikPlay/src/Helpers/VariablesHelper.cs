/*
 * Fills placeholder tokens in announcement templates by reading order and client objects through
 * reflection, so it works with any object that exposes the expected property names. Order tokens
 * map to one or more dotted property paths, tried in order. Guest tokens come from a guest record
 * taken from the first source that yields data: the order's client, the base order's client,
 * delivery fields, the delivery fallback, the tab name, or a stored snapshot. Each record resolved
 * from a live source is remembered in OrderSnapshotStore so a kitchen order can still be voiced
 * once its live data is gone. Property lookups are cached per type and name across all instances.
 */
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelraVik.Play.Helpers
{
    public class VariablesHelper
    {
        /// <summary>
        /// Keyed by runtime type and property name. A null PropertyInfo is cached as well, so a
        /// missing property is looked up once per pair.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> _propertyCache = new ConcurrentDictionary<(Type, string), PropertyInfo>();

        private readonly Func<Guid, object> _clientResolver;
        private readonly Func<Guid, object> _orderResolver;
        private readonly Func<object, OrderGuestData> _deliveryOrderResolver;
        private readonly IPluginLogger _log;
        /// <summary>
        /// Used as a concurrent set of "EntityTypeName|template" keys, and the byte value is
        /// ignored; it makes LogNotResolved write each message once per instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _loggedNotResolved = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Every dependency is optional. Nulls fall back to the plugin API lookups and
        /// DeliveryOrderFallback.Find, so plain delegates can be passed where no front-office
        /// context runs.
        /// </summary>
        public VariablesHelper(
            Func<Guid, object> clientResolver = null,
            Func<Guid, object> orderResolver = null,
            Func<object, OrderGuestData> deliveryOrderResolver = null,
            IPluginLogger log = null)
        {
            _clientResolver = clientResolver ?? DefaultClientResolver;
            _orderResolver = orderResolver ?? DefaultOrderResolver;
            _deliveryOrderResolver = deliveryOrderResolver ?? DeliveryOrderFallback.Find;
            _log = log;
        }

        /// <summary>
        /// Any exception from the API call becomes null, which GetOrderClient treats as "no client
        /// for this id".
        /// </summary>
        private static object DefaultClientResolver(Guid clientId)
        {
            try { return Brarovo.Front.Api.PluginContext.Operations.TryGetClientById(clientId); }
            catch { return null; }
        }

        private static object DefaultOrderResolver(Guid orderId)
        {
            try { return Brarovo.Front.Api.PluginContext.Operations.TryGetOrderById(orderId); }
            catch { return null; }
        }

        /// <summary>
        /// Reads CustomerIds by reflection and returns the first id that resolves to a client,
        /// skipping Guid.Empty. An object without that property, or whose property is not an
        /// IEnumerable&lt;Guid&gt;, yields null.
        /// </summary>
        public object GetOrderClient(object order)
        {
            if (order == null) return null;

            var customerIdsProp = order.GetType().GetProperty("CustomerIds");
            if (customerIdsProp?.GetValue(order) is System.Collections.Generic.IEnumerable<Guid> customerIds)
            {
                foreach (var customerId in customerIds)
                {
                    if (customerId == Guid.Empty) continue;
                    var client = _clientResolver(customerId);
                    if (client != null) return client;
                }
            }

            return null;
        }

        /// <summary>
        /// The name goes through the whole guest resolution chain, so a kitchen order with no
        /// client can still give a name from its tab or a remembered snapshot.
        /// </summary>
        public string GetOrderClientName(object order)
        {
            return GetOrderGuestValues(order).TryGetValue("name", out var name) ? name : null;
        }

        private static PropertyInfo GetCachedProperty(Type type, string propertyName)
        {
            var key = (type, propertyName);
            return _propertyCache.GetOrAdd(key, k =>
                k.Item1.GetProperty(k.Item2, BindingFlags.Public | BindingFlags.Instance));
        }

        /// <summary>
        /// Handles three forms. "A - B" subtracts two numeric values, and "Now - A" gives whole
        /// minutes since a DateTime. Any other path is a dotted walk where a segment ending in
        /// First() takes a collection's first element. A missing property, null link or empty
        /// collection ends in null.
        /// </summary>
        private object GetPropertyValueByPath(object obj, string propertyPath)
        {
            if (obj == null || string.IsNullOrEmpty(propertyPath)) return null;

            // Only an exact two-part split is treated as arithmetic; "A - B - C" gives three parts
            // and falls through to the dotted walk on the whole string.
            if (propertyPath.Contains(" - "))
            {
                var parts = propertyPath.Split(new[] { " - " }, StringSplitOptions.None);
                if (parts.Length == 2)
                {
                    var left = parts[0].Trim();
                    var right = parts[1].Trim();

                    if (left == "Now")
                    {
                        var rightValue = GetPropertyValueByPath(obj, right);
                        if (rightValue is DateTime dt)
                        {
                            // The cast truncates toward zero: a DateTime 90.7 minutes ago gives
                            // 90, and a future one gives a negative number.
                            return (int)(DateTime.Now - dt).TotalMinutes;
                        }
                        return null;
                    }

                    var leftValue = GetPropertyValueByPath(obj, left);
                    var rightValue2 = GetPropertyValueByPath(obj, right);

                    // Both sides go through ToString and decimal.TryParse in the current culture,
                    // so numbers and numeric strings both subtract; 12 and "5" give 7.
                    if (leftValue != null && rightValue2 != null &&
                        decimal.TryParse(leftValue.ToString(), out var ld) &&
                        decimal.TryParse(rightValue2.ToString(), out var rd))
                    {
                        return ld - rd;
                    }
                    return null;
                }
            }

            var pathParts = propertyPath.Split('.');
            var current = obj;

            for (int i = 0; i < pathParts.Length; i++)
            {
                var part = pathParts[i].Trim();
                if (current == null) return null;

                // "Tables.First()" reads Tables and then moves to its first element, while a bare
                // "First()" applies to the current object itself.
                if (part.EndsWith("First()"))
                {
                    var collectionPropName = part.Replace("First()", "");
                    object collection;
                    if (string.IsNullOrEmpty(collectionPropName))
                    {
                        collection = current;
                    }
                    else
                    {
                        var collProp = GetCachedProperty(current.GetType(), collectionPropName);
                        collection = collProp?.GetValue(current);
                    }

                    if (collection is System.Collections.IEnumerable enumerable)
                    {
                        var enumerator = enumerable.GetEnumerator();
                        if (enumerator.MoveNext())
                        {
                            current = enumerator.Current;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    var prop = GetCachedProperty(current.GetType(), part);
                    if (prop == null) return null;

                    var value = prop.GetValue(current);

                    // When the last segment yields a non-string collection, the result is the
                    // items' Name values joined by ", ", or each item's ToString when its type has
                    // no Name property. Names that are null are dropped, so items named "Hall" and
                    // "Bar" give "Hall, Bar".
                    if (i == pathParts.Length - 1 && value is System.Collections.IEnumerable enumerable && !(value is string))
                    {
                        var list = new System.Collections.Generic.List<string>();
                        foreach (var item in enumerable)
                        {
                            if (item == null) continue;
                            var nameProp = GetCachedProperty(item.GetType(), "Name");
                            if (nameProp != null)
                            {
                                var nameValue = nameProp.GetValue(item);
                                if (nameValue != null)
                                    list.Add(nameValue.ToString());
                            }
                            else
                            {
                                list.Add(item.ToString());
                            }
                        }
                        return string.Join(", ", list);
                    }

                    current = value;
                }
            }

            return current;
        }

        /// <summary>
        /// Clears the shared snapshot and delivery caches. The per-type property cache and each
        /// instance's logged-key set are not touched.
        /// </summary>
        public static void ClearCaches()
        {
            OrderSnapshotStore.Clear();
            DeliveryOrderFallback.ClearCache();
        }

        /// <summary>
        /// Each step runs only if the previous ones found nothing. Every hit from a live source is
        /// stored with OrderSnapshotStore.Remember, so the final snapshot lookup can answer after
        /// the live objects disappear.
        /// </summary>
        private OrderGuestData ResolveGuestData(object order)
        {
            if (order == null) return null;

            var fromOrder = BuildClientGuestData(GetOrderClient(order));
            if (fromOrder != null)
            {
                OrderSnapshotStore.Remember(order, fromOrder);
                return fromOrder;
            }

            var baseOrderId = GetGuidProperty(order, "BaseOrderId");
            if (baseOrderId.HasValue)
            {
                var baseOrder = _orderResolver(baseOrderId.Value);
                if (baseOrder != null)
                {
                    fromOrder = BuildClientGuestData(GetOrderClient(baseOrder));
                    if (fromOrder != null)
                    {
                        OrderSnapshotStore.Remember(order, fromOrder);
                        // Storing under both the kitchen order and its base order lets a later
                        // call on either one find the same guest.
                        OrderSnapshotStore.Remember(baseOrder, fromOrder);
                        return fromOrder;
                    }
                }
            }

            if (IsDeliveryOrder(order))
            {
                var delivered = BuildDeliveryGuestData(order);
                if (delivered != null)
                {
                    OrderSnapshotStore.Remember(order, delivered);
                    return delivered;
                }
            }

            // Only objects exposing a public BaseOrderId go on to the delivery resolver, the tab
            // name and the snapshot; any other order that has no client ends here with null.
            if (!IsKitchenOrder(order))
            {
                return null;
            }

            var fromDelivery = _deliveryOrderResolver(order);
            if (fromDelivery != null && fromDelivery.HasAny)
            {
                OrderSnapshotStore.Remember(order, fromDelivery);
                return fromDelivery;
            }

            var tabName = GetStringProperty(order, "TabName");
            if (!string.IsNullOrWhiteSpace(tabName))
            {
                // A tab name fills only Name, so from this source only {name} and {guestName}
                // resolve, and FullName stays null.
                var snapshot = new OrderGuestData { Name = tabName.Trim() };
                OrderSnapshotStore.Remember(order, snapshot);
                return snapshot;
            }

            // Kitchen order live reference purged; reuse its previously captured client.
            return OrderSnapshotStore.Get(order);
        }

        /// <summary>
        /// The test is by property presence, not by declared type: any object with a public
        /// BaseOrderId counts.
        /// </summary>
        private static bool IsKitchenOrder(object order)
        {
            try
            {
                return order.GetType().GetProperty("BaseOrderId", BindingFlags.Public | BindingFlags.Instance) != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsDeliveryOrder(object order)
        {
            try
            {
                return order.GetType().GetProperty("ClientName", BindingFlags.Public | BindingFlags.Instance) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts from the nested Client object when it yields data. It then fills a blank name
        /// from ClientName and a blank phone from the delivery's own Phone. FullName is rebuilt
        /// only when the name came from ClientName. The result is null when HasAny is false.
        /// </summary>
        private static OrderGuestData BuildDeliveryGuestData(object delivery)
        {
            var phone = GetStringProperty(delivery, "Phone");
            var deliveryName = GetStringProperty(delivery, "ClientName")?.Trim();
            if (string.IsNullOrWhiteSpace(deliveryName)) deliveryName = null;

            var data = BuildClientGuestData(GetStringOrObjectProperty(delivery, "Client"))
                       ?? new OrderGuestData();

            if (string.IsNullOrWhiteSpace(data.Name) && deliveryName != null)
            {
                data.Name = deliveryName;
                data.FullName = Combine(data.Name, data.Surname);
            }

            if (string.IsNullOrWhiteSpace(data.Phone))
            {
                data.Phone = string.IsNullOrWhiteSpace(phone) ? null : phone;
            }

            return data.HasAny ? data : null;
        }

        /// <summary>
        /// FullName falls back to Name and Surname joined. Phone falls back to the Phones list only
        /// when the Phone property is missing or null, so an empty but non-null Phone is kept. When
        /// HasAny is false the record is dropped and null returned, so the caller tries its next
        /// source.
        /// </summary>
        private static OrderGuestData BuildClientGuestData(object client)
        {
            if (client == null) return null;

            var name = GetStringProperty(client, "Name");
            var surname = GetStringProperty(client, "Surname");
            var fullName = GetStringProperty(client, "FullName");
            if (string.IsNullOrWhiteSpace(fullName))
            {
                fullName = Combine(name, surname);
            }

            var data = new OrderGuestData
            {
                Name = name,
                Surname = surname,
                FullName = fullName,
                Phone = GetStringProperty(client, "Phone") ?? GetClientPhone(client),
                CardNumber = GetStringProperty(client, "CardNumber")
            };

            return data.HasAny ? data : null;
        }

        /// <summary>
        /// {name} and {guestName} both give the first name; any unknown token gives null.
        /// </summary>
        private static string GetGuestDataValue(string template, OrderGuestData data)
        {
            switch (template)
            {
                case "{name}":
                case "{guestName}":
                    return data.Name;
                case "{guestSurname}":
                    return data.Surname;
                case "{guestFullName}":
                    return data.FullName;
                case "{guestPhone}":
                    return data.Phone;
                case "{guestCardNumber}":
                    return data.CardNumber;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Blank fields are left out as keys; GetOrderClientName depends on a missing "name" key to
        /// return null.
        /// </summary>
        private static void AddIfNotEmpty(Dictionary<string, string> values, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values[key] = value;
            }
        }

        /// <summary>
        /// Trims and joins the non-blank parts: " X " and "Y" give "X Y", and null with "  " gives
        /// null.
        /// </summary>
        private static string Combine(string name, string surname)
        {
            var parts = new[] { name, surname }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim());
            var combined = string.Join(" ", parts);
            return string.IsNullOrWhiteSpace(combined) ? null : combined;
        }

        /// <summary>
        /// Entries flagged IsMain sort first. Since OrderByDescending is stable, entries with equal
        /// flags keep their list order. Blank values are skipped, and a missing or non-bool IsMain
        /// counts as not main. Any reflection exception yields null.
        /// </summary>
        private static string GetClientPhone(object client)
        {
            if (client == null) return null;

            try
            {
                var phonesProp = client.GetType().GetProperty("Phones");
                if (!(phonesProp?.GetValue(client) is System.Collections.IEnumerable phones))
                {
                    return null;
                }

                var values = new List<KeyValuePair<bool, string>>();
                foreach (var phone in phones)
                {
                    if (phone == null) continue;

                    var value = phone.GetType().GetProperty("Value")?.GetValue(phone)?.ToString();
                    if (string.IsNullOrWhiteSpace(value)) continue;

                    var isMain = phone.GetType().GetProperty("IsMain")?.GetValue(phone) as bool? ?? false;
                    values.Add(new KeyValuePair<bool, string>(isMain, value));
                }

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
        /// The first path giving non-blank text wins. For {table_number}, "Tables.First().Number"
        /// is tried before "Table.Number", so an order that has both uses its first table.
        /// </summary>
        private string GetFirstOrderPropertyValue(object order, string[] propertyPaths)
        {
            foreach (var path in propertyPaths)
            {
                var value = GetPropertyValueByPath(order, path);
                if (value != null)
                {
                    var text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries three sources in order: the OrderServiceTypes collection (names comma-joined by
        /// the path walker), then the order type's Name, then its OrderServiceType value.
        /// </summary>
        private string GetOrderServiceTypeText(object order)
        {
            var serviceTypes = GetPropertyValueByPath(order, "OrderServiceTypes")?.ToString();
            if (!string.IsNullOrWhiteSpace(serviceTypes))
            {
                return serviceTypes;
            }

            var typeName = GetPropertyValueByPath(order, "OrderType.Name")?.ToString();
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                return typeName;
            }

            var serviceType = GetPropertyValueByPath(order, "OrderType.OrderServiceType")?.ToString();
            if (!string.IsNullOrWhiteSpace(serviceType))
            {
                return serviceType;
            }

            return null;
        }

        /// <summary>
        /// Guid.Empty counts as absent, whether the property holds a Guid or text that parses to
        /// one.
        /// </summary>
        private static Guid? GetGuidProperty(object entity, string propertyName)
        {
            var value = GetStringOrObjectProperty(entity, propertyName);
            if (value is Guid guidValue)
            {
                return guidValue == Guid.Empty ? null : (Guid?)guidValue;
            }

            if (value is string text && Guid.TryParse(text, out var guid) && guid != Guid.Empty)
            {
                return guid;
            }

            return null;
        }

        private static string GetStringProperty(object entity, string propertyName)
        {
            return GetStringOrObjectProperty(entity, propertyName)?.ToString();
        }

        private static object GetStringOrObjectProperty(object entity, string propertyName)
        {
            try
            {
                return entity?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(entity);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// {name} goes through guest resolution, and {orderServiceTypeText} uses its own fallback
        /// chain. Other tokens use the paths in _orderVariablesDescriptions, and any unlisted token
        /// gives null. A blank result is logged once per entity type and token.
        /// </summary>
        public string GetOrderVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null) return null;

            if (template == "{name}")
            {
                return GetOrderClientName(order);
            }

            if (template == "{orderServiceTypeText}")
            {
                var value = GetOrderServiceTypeText(order);
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogNotResolved(template, order,
                        new[] { "OrderServiceTypes", "OrderType.Name", "OrderType.OrderServiceType" });
                }

                return value;
            }

            if (_orderVariablesDescriptions.TryGetValue(template, out var propertyPaths))
            {
                var value = GetFirstOrderPropertyValue(order, propertyPaths);
                if (string.IsNullOrWhiteSpace(value))
                {
                    LogNotResolved(template, order, propertyPaths);
                }

                return value;
            }

            return null;
        }

        /// <summary>
        /// Without a logger nothing is recorded.
        /// </summary>
        private void LogNotResolved(string template, object entity, string[] propertyPaths)
        {
            if (_log == null || entity == null) return;

            var entityName = entity.GetType().Name;
            var key = entityName + "|" + template;
            if (!_loggedNotResolved.TryAdd(key, 0)) return;

            var paths = propertyPaths != null && propertyPaths.Length > 0
                ? string.Join(", ", propertyPaths)
                : "unknown";
            _log.Info("[VariablesHelper] '" + template + "' is not substituted for " + entityName +
                      ": no source data (tried: " + paths + ")");
        }

        /// <summary>
        /// Keys are token names without braces, and the first name appears under both "name" and
        /// "guestName". The dictionary is empty when no guest data is found.
        /// </summary>
        public Dictionary<string, string> GetOrderGuestValues(object order)
        {
            var values = new Dictionary<string, string>();
            if (order == null) return values;

            var guest = ResolveGuestData(order);
            if (guest == null) return values;

            AddIfNotEmpty(values, "name", guest.Name);
            AddIfNotEmpty(values, "guestName", guest.Name);
            AddIfNotEmpty(values, "guestSurname", guest.Surname);
            AddIfNotEmpty(values, "guestFullName", guest.FullName);
            AddIfNotEmpty(values, "guestPhone", guest.Phone);
            AddIfNotEmpty(values, "guestCardNumber", guest.CardNumber);

            return values;
        }

        /// <summary>
        /// Guest data is built straight from the given client object, so no snapshot is stored or
        /// read.
        /// </summary>
        public string GetGuestVariableValue(string template, object client)
        {
            if (string.IsNullOrEmpty(template) || client == null) return null;

            var data = BuildClientGuestData(client);
            return data != null ? GetGuestDataValue(template, data) : null;
        }

        /// <summary>
        /// "{name}" here is read from the object's Client.Name path, not through guest resolution.
        /// </summary>
        private readonly Dictionary<string, string> _reserveVariablesDescriptions = new Dictionary<string, string>
        {
            { "{name}", "Client.Name" }
        };

        /// <summary>
        /// Each token lists property paths tried in order. {name} and {orderServiceTypeText} are
        /// not keys here, so ReplaceOrderVariables leaves them in the text.
        /// </summary>
        private static readonly Dictionary<string, string[]> _orderVariablesDescriptions = new Dictionary<string, string[]>
        {
            { "{order_number}", new[] { "Number" } },
            { "{orderExternalNumber}", new[] { "ExternalNumber" } },
            { "{table_number}", new[] { "Tables.First().Number", "Table.Number" } },
            { "{orderTableNumber}", new[] { "Tables.First().Number", "Table.Number" } },
            { "{orderType}", new[] { "OrderType.Name", "OrderType" } },
            { "{orderSectionName}", new[] { "Tables.First().RestaurantSection.Name", "Tables.First().Section.Name", "Table.RestaurantSection.Name" } }
        };

        private static readonly string[] _guestVariablesTemplates = new[] { "{name}", "{guestName}", "{guestSurname}", "{guestFullName}", "{guestPhone}", "{guestCardNumber}" };

        /// <summary>
        /// Any token other than the reserve table's keys gives null.
        /// </summary>
        public string GetReserveVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null) return null;

            return _reserveVariablesDescriptions.TryGetValue(template, out var propertyPath)
                ? GetPropertyValueByPath(order, propertyPath)?.ToString() : null;
        }

        /// <summary>
        /// Every token in the table is looked up and replaced, with an empty string when
        /// unresolved. An order without tables therefore loses "{table_number}" from the text
        /// entirely. Each lookup runs whether or not the template contains the token.
        /// </summary>
        public string ReplaceOrderVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null) return template;

            foreach (var variable in _orderVariablesDescriptions.Keys)
            {
                var value = GetOrderVariableValue(variable, order);
                template = template.Replace(variable, value ?? string.Empty);
            }

            return template;
        }

        public string ReplaceReserveVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null) return template;

            foreach (var variable in _reserveVariablesDescriptions.Keys)
            {
                var value = GetReserveVariableValue(variable, order);
                template = template.Replace(variable, value ?? string.Empty);
            }

            return template;
        }

        /// <summary>
        /// Unlike the order and reserve variants, tokens whose value is null stay in the text
        /// unchanged.
        /// </summary>
        public string ReplaceGuestVariables(string template, object client)
        {
            if (string.IsNullOrEmpty(template) || client == null) return template;

            foreach (var variable in _guestVariablesTemplates)
            {
                var value = GetGuestVariableValue(variable, client);
                if (value != null)
                    template = template.Replace(variable, value ?? string.Empty);
            }

            return template;
        }
    }
}
