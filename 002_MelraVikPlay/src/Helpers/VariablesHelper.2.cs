/*
 * Fills placeholders in order, reservation and guest templates by reading entity properties
 * through reflection, so any object with the expected property names works. Order placeholders map
 * to lists of property paths that are tried in turn. A small path evaluator handles dotted chains,
 * First() on sequences, "A - B" subtraction and "Now - X" elapsed minutes. Guest data is resolved
 * through a chain of sources: the direct client, the base order's client, a delivery lookup, the
 * tab name and finally a snapshot remembered in a static store. Order placeholders that cannot be
 * resolved are logged once per entity type and template, and the client, order and delivery
 * lookups can be injected in place of the PluginContext.Operations defaults.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelraVik.Play.Interfaces;
using Brarovo.Front.Api;

namespace MelraVik.Play.Helpers
{
    public class VariablesHelper
    {
        /// <summary>
        /// Cache of reflected properties keyed by (type, property name).
        /// </summary>
        private static readonly ConcurrentDictionary<(Type Type, string Name), PropertyInfo> _propertyCache
            = new ConcurrentDictionary<(Type, string), PropertyInfo>();
        /// <summary>
        /// Maps a client id to a client object or null; used for each customer id of an order.
        /// </summary>
        private readonly Func<Guid, object> _clientResolver;
        private readonly Func<Guid, object> _orderResolver;
        /// <summary>
        /// Last guest source for kitchen orders that have no client of their own or on their base
        /// order; defaults to DeliveryOrderFallback.Find.
        /// </summary>
        private readonly Func<object, OrderGuestData> _deliveryOrderResolver;
        /// <summary>
        /// Optional logger for unresolved placeholders; when null, nothing is reported.
        /// </summary>
        private readonly IPluginLogger _log;
        /// <summary>
        /// Each unresolved (entity type, template) pair is reported only once.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _loggedNotResolved = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// Each placeholder maps to fallback paths tried in order, and the first non-blank value
        /// wins. Example: {table_number} tries Tables.First().Number, then Table.Number. This is
        /// the only set of keys that ReplaceOrderVariables substitutes.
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
        private readonly Dictionary<string, string> _reserveVariablesDescriptions = new Dictionary<string, string>
        {
            { "{name}", "Client.Name" }
        };
        /// <summary>
        /// The order in which ReplaceGuestVariables tries guest placeholders.
        /// </summary>
        private static readonly string[] _guestVariablesTemplates =
        {
            "{name}",
            "{guestName}",
            "{guestSurname}",
            "{guestFullName}",
            "{guestPhone}",
            "{guestCardNumber}"
        };
        /// <summary>
        /// Null arguments are replaced by the defaults, except the logger, which may stay null and
        /// then turns off not-resolved reporting.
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
        /// Defaults query PluginContext.Operations; any failure resolves to null.
        /// </summary>
        private static object DefaultClientResolver(Guid clientId)
        {
            try
            {
                return PluginContext.Operations.TryGetClientById(clientId);
            }
            catch
            {
                return null;
            }
        }
        private static object DefaultOrderResolver(Guid orderId)
        {
            try
            {
                return PluginContext.Operations.TryGetOrderById(orderId);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads CustomerIds through reflection and returns the client of the first non-empty id
        /// that resolves. An order without that property, or one where it is not an
        /// IEnumerable&lt;Guid&gt;, gives null.
        /// </summary>
        public object GetOrderClient(object order)
        {
            if (order == null)
            {
                return null;
            }
            var clientIds = order.GetType().GetProperty("CustomerIds")?.GetValue(order) as IEnumerable<Guid>;
            if (clientIds == null)
            {
                return null;
            }
            foreach (var clientId in clientIds)
            {
                if (clientId == Guid.Empty)
                {
                    continue;
                }
                var client = _clientResolver(clientId);
                if (client != null)
                {
                    return client;
                }
            }
            return null;
        }
        /// <summary>
        /// Guest name resolved for the order ("name" key of GetOrderGuestValues); null when nothing is available.
        /// </summary>
        public string GetOrderClientName(object order)
        {
            // This goes through the whole guest chain, so it can also record snapshots, and a
            // blank name comes back as null because blank values are never added.
            return GetOrderGuestValues(order).TryGetValue("name", out var name) ? name : null;
        }
        /// <summary>
        /// GetOrAdd also stores null for missing properties, so a failed lookup is not repeated for
        /// the same type and name.
        /// </summary>
        private static PropertyInfo GetCachedProperty(Type type, string propertyName)
        {
            var key = (type, propertyName);
            return _propertyCache.GetOrAdd(key, k =>
                k.Type.GetProperty(k.Name, BindingFlags.Public | BindingFlags.Instance));
        }
        /// <summary>
        /// Paths are evaluated on runtime types. Examples: "OrderType.Name" follows two properties,
        /// "Tables.First().Number" takes the first table, and "Now - OpenTime" gives elapsed
        /// minutes. A null object, an empty path or a missing property gives null.
        /// </summary>
        private object GetPropertyValueByPath(object obj, string propertyPath)
        {
            if (obj == null || string.IsNullOrEmpty(propertyPath)) return null;
            // Parse expressions like "A - B"
            if (propertyPath.Contains(" - "))
            {
                var parts = propertyPath.Split(new[] { " - " }, StringSplitOptions.None);
                // Only a single " - " splits the path; a path with several falls through to the
                // dotted handling below.
                if (parts.Length == 2)
                {
                    var left = parts[0].Trim();
                    var right = parts[1].Trim();
                    // Special support: "Now - ..." => (now - (value)).TotalMinutes
                    if (left == "Now")
                    {
                        var dateObj = GetPropertyValueByPath(obj, right);
                        if (dateObj is DateTime dateTime)
                        {
                            var diff = DateTime.Now - dateTime;
                            return (int)diff.TotalMinutes;
                        }
                        return null;
                    }
                    var leftValue = GetPropertyValueByPath(obj, left);
                    var rightValue = GetPropertyValueByPath(obj, right);
                    // Both sides are turned into strings and parsed as decimals with the current
                    // culture. Example: 10 and 3.5 give 6.5, and a non-numeric side gives null.
                    if (leftValue != null && rightValue != null &&
                        decimal.TryParse(leftValue.ToString(), out decimal l) &&
                        decimal.TryParse(rightValue.ToString(), out decimal r))
                    {
                        return l - r;
                    }
                    return null;
                }
            }
            // Support chained properties through '.', and special '.First()' on lists
            var parts2 = propertyPath.Split('.');
            object current = obj;
            for (int i = 0; i < parts2.Length; i++)
            {
                var propertyName = parts2[i].Trim();
                if (current == null) return null;
                // "Items.First()" takes the first element of Items, and a bare "First()" applies
                // to the current value. An empty or non-enumerable value ends the path with null.
                if (propertyName.EndsWith("First()"))
                {
                    var listProp = propertyName.Replace("First()", "");
                    object listObj;
                    if (string.IsNullOrEmpty(listProp))
                    {
                        listObj = current;
                    }
                    else
                    {
                        listObj = GetCachedProperty(current.GetType(), listProp)?.GetValue(current);
                    }
                    if (listObj is IEnumerable enumerable)
                    {
                        var enumerator = enumerable.GetEnumerator();
                        if (enumerator.MoveNext())
                            current = enumerator.Current;
                        else
                            return null;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    var prop = GetCachedProperty(current.GetType(), propertyName);
                    if (prop == null) return null;
                    var value = prop.GetValue(current);
                    // IEnumerable support in the final property
                    if (i == parts2.Length - 1 && value is IEnumerable enumerable2 && !(value is string))
                    {
                        // Concatenate *.Name values with ', ' (for skills etc):
                        var result = new List<string>();
                        foreach (var item in enumerable2)
                        {
                            if (item == null) continue;
                            var nameProp = GetCachedProperty(item.GetType(), "Name");
                            if (nameProp != null)
                            {
                                var nameValue = nameProp.GetValue(item);
                                if (nameValue != null) result.Add(nameValue.ToString());
                            }
                            else
                            {
                                result.Add(item.ToString());
                            }
                        }
                        return string.Join(", ", result);
                    }
                    // A collection in the middle of a path is not flattened; the next segment is
                    // looked up on the collection's own type.
                    current = value;
                }
            }
            return current;
        }
        /// <summary>
        /// Clears the order snapshot and delivery-order caches.
        /// </summary>
        public static void ClearCaches()
        {
            // Both stores are static, so clearing them affects every VariablesHelper instance.
            OrderSnapshotStore.Clear();
            DeliveryOrderFallback.ClearCache();
        }
        /// <summary>
        /// Resolves the guest behind an order: the order's own client, then the client of its base order, and for
        /// kitchen orders the delivery order, the tab name and finally the last remembered snapshot.
        /// </summary>
        private OrderGuestData ResolveGuestData(object order)
        {
            if (order == null)
            {
                return null;
            }
            // Each source that succeeds is remembered in OrderSnapshotStore, so a later call where
            // all live sources fail can still return the last known guest.
            var directGuest = BuildClientGuestData(GetOrderClient(order));
            if (directGuest != null)
            {
                OrderSnapshotStore.Remember(order, directGuest);
                return directGuest;
            }
            // A missing, empty or unparsable BaseOrderId skips this step.
            var baseOrderId = GetGuidProperty(order, "BaseOrderId");
            if (baseOrderId.HasValue)
            {
                var baseOrder = _orderResolver(baseOrderId.Value);
                if (baseOrder != null)
                {
                    var baseGuest = BuildClientGuestData(GetOrderClient(baseOrder));
                    if (baseGuest != null)
                    {
                        OrderSnapshotStore.Remember(order, baseGuest);
                        // The guest is remembered under both the kitchen order and its base order.
                        OrderSnapshotStore.Remember(baseOrder, baseGuest);
                        return baseGuest;
                    }
                }
            }
            // Orders without a BaseOrderId property stop here, so they never fall back to the
            // snapshot store.
            if (!IsKitchenOrder(order))
            {
                return null;
            }
            var deliveryOrder = _deliveryOrderResolver(order);
            if (deliveryOrder != null && deliveryOrder.HasAny)
            {
                OrderSnapshotStore.Remember(order, deliveryOrder);
                return deliveryOrder;
            }
            var tabName = GetStringProperty(order, "TabName");
            if (!string.IsNullOrWhiteSpace(tabName))
            {
                // The tab name fills only Name, so surname, phone and card placeholders stay
                // unresolved for this source.
                var tabStub = new OrderGuestData { Name = tabName.Trim() };
                OrderSnapshotStore.Remember(order, tabStub);
                return tabStub;
            }
            // This may be null, or data remembered on an earlier call, because the live sources
            // above found nothing.
            return OrderSnapshotStore.Get(order);
        }
        /// <summary>
        /// An order counts as a kitchen order only if its runtime type has a public BaseOrderId
        /// property, whatever its value.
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
        /// <summary>
        /// FullName is used when it is non-blank and is otherwise built from name and surname.
        /// Phone uses the Phone property, else the best entry from Phones. Gives null when no field
        /// has data.
        /// </summary>
        private static OrderGuestData BuildClientGuestData(object client)
        {
            if (client == null)
            {
                return null;
            }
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
        private static void AddIfNotEmpty(Dictionary<string, string> values, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values[key] = value;
            }
        }
        private static string Combine(string name, string surname)
        {
            // Example: " Ann " and null give "Ann"; two blank parts give null instead of an empty
            // string.
            var fullName = string.Join(" ", new[] { name, surname }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim()));
            return string.IsNullOrWhiteSpace(fullName) ? null : fullName;
        }
        private static string GetClientPhone(object client)
        {
            if (client == null)
            {
                return null;
            }
            try
            {
                // Picks from Phones entries that have a non-blank Value, preferring IsMain.
                // OrderByDescending is stable, so the earliest main number wins. Example:
                // (false,"111"), (true,"222") gives "222". Any reflection failure gives null.
                var phones = client.GetType().GetProperty("Phones")?.GetValue(client) as IEnumerable;
                if (phones == null)
                {
                    return null;
                }
                var phoneValues = new List<KeyValuePair<bool, string>>();
                foreach (var phone in phones)
                {
                    if (phone == null)
                    {
                        continue;
                    }
                    var value = phone.GetType().GetProperty("Value")?.GetValue(phone)?.ToString();
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }
                    // A missing or non-bool IsMain counts as false.
                    var isMain = phone.GetType().GetProperty("IsMain")?.GetValue(phone) as bool? ?? false;
                    phoneValues.Add(new KeyValuePair<bool, string>(isMain, value));
                }
                return phoneValues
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
        /// The first non-blank value among the property paths, in the given order.
        /// </summary>
        private string GetFirstOrderPropertyValue(object order, string[] propertyPaths)
        {
            foreach (var propertyPath in propertyPaths)
            {
                var value = GetPropertyValueByPath(order, propertyPath);
                if (value == null)
                {
                    continue;
                }
                var stringValue = value.ToString();
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    return stringValue;
                }
            }
            return null;
        }
        /// <summary>
        /// Fallback order: OrderServiceTypes, then OrderType.Name, then OrderType.OrderServiceType;
        /// only non-blank text is accepted.
        /// </summary>
        private string GetOrderServiceTypeText(object order)
        {
            var explicitValue = GetPropertyValueByPath(order, "OrderServiceTypes")?.ToString();
            if (!string.IsNullOrWhiteSpace(explicitValue))
            {
                return explicitValue;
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
        /// <summary>Guid-valued entity property that does not correspond to the empty Guid; null otherwise.</summary>
        private static Guid? GetGuidProperty(object entity, string propertyName)
        {
            // Accepts a Guid value or a string that parses as a Guid; Guid.Empty and anything else
            // give null.
            switch (GetStringOrObjectProperty(entity, propertyName))
            {
                case Guid guid:
                    return guid != Guid.Empty ? guid : (Guid?)null;
                case string text:
                    return Guid.TryParse(text, out var parsed) && parsed != Guid.Empty ? parsed : (Guid?)null;
                default:
                    return null;
            }
        }
        /// <summary>String value of an entity property (.NET reflection); null when the property does not exist or has no value.</summary>
        private static string GetStringProperty(object entity, string propertyName)
        {
            return GetStringOrObjectProperty(entity, propertyName)?.ToString();
        }
        /// <summary>
        /// Errors thrown by a getter are turned into null. Unlike GetCachedProperty, this does not
        /// cache lookups.
        /// </summary>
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
        /// Value of an order variable; null when the template is unknown or the order lacks the data.
        /// </summary>
        public string GetOrderVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
            {
                return null;
            }
            if (template == "{name}")
            {
                return GetOrderClientName(order);
            }
            if (template == "{orderServiceTypeText}")
            {
                var text = GetOrderServiceTypeText(order);
                if (string.IsNullOrWhiteSpace(text))
                {
                    LogNotResolved(template, order, new[] { "OrderServiceTypes", "OrderType.Name", "OrderType.OrderServiceType" });
                }
                return text;
            }
            if (_orderVariablesDescriptions.TryGetValue(template, out var propertyPaths))
            {
                var v = GetFirstOrderPropertyValue(order, propertyPaths);
                if (string.IsNullOrWhiteSpace(v))
                {
                    LogNotResolved(template, order, propertyPaths);
                }
                return v;
            }
            return null;
        }
        /// <summary>Reports an unresolved placeholder once per (entity type, template) pair.</summary>
        private void LogNotResolved(string template, object entity, string[] propertyPaths)
        {
            if (_log == null || entity == null)
            {
                return;
            }
            var typeName = entity.GetType().Name;
            var key = typeName + "|" + template;
            if (!_loggedNotResolved.TryAdd(key, 0))
            {
                return;
            }
            var tried = propertyPaths != null && propertyPaths.Length > 0 ? string.Join(", ", propertyPaths) : "unknown";
            _log.Info(
                "[VariablesHelper] '" + template + "' is not substituted for " + typeName +
                ": no source data (tried: " + tried + ")");
        }
        /// <summary>
        /// Guest values of the order keyed by variable name; empty when nothing resolves.
        /// </summary>
        public Dictionary<string, string> GetOrderGuestValues(object order)
        {
            var result = new Dictionary<string, string>();
            if (order == null)
            {
                return result;
            }
            var guest = ResolveGuestData(order);
            if (guest == null)
            {
                return result;
            }
            // name and guestName both carry Name. Keys have no braces, unlike the placeholder
            // templates.
            AddIfNotEmpty(result, "name", guest.Name);
            AddIfNotEmpty(result, "guestName", guest.Name);
            AddIfNotEmpty(result, "guestSurname", guest.Surname);
            AddIfNotEmpty(result, "guestFullName", guest.FullName);
            AddIfNotEmpty(result, "guestPhone", guest.Phone);
            AddIfNotEmpty(result, "guestCardNumber", guest.CardNumber);
            return result;
        }
        public string GetGuestVariableValue(string template, object client)
        {
            if (string.IsNullOrEmpty(template) || client == null)
            {
                return null;
            }
            // Guest data is built straight from the client, with no order chain and no snapshot.
            // An unknown template, or a client with no data, gives null.
            var data = BuildClientGuestData(client);
            if (data != null)
            {
                return GetGuestDataValue(template, data);
            }
            return null;
        }
        public string GetReserveVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
            {
                return null;
            }
            // Only {name} is known, read from the order's Client.Name.
            if (_reserveVariablesDescriptions.TryGetValue(template, out var propertyPath))
            {
                return GetPropertyValueByPath(order, propertyPath)?.ToString();
            }
            return null;
        }
        /// <summary>
        /// Only the keys of the paths table are replaced, so {name} and {orderServiceTypeText} stay
        /// as literal text. Unresolved keys become empty. Example: "Order {order_number}" with
        /// Number 15 gives "Order 15".
        /// </summary>
        public string ReplaceOrderVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null) return template;
            foreach (var v in _orderVariablesDescriptions.Keys)
            {
                var value = GetOrderVariableValue(v, order);
                template = template.Replace(v, value ?? string.Empty);
            }
            return template;
        }
        public string ReplaceReserveVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null) return template;
            // Unresolved reserve placeholders are replaced with an empty string.
            foreach (var v in _reserveVariablesDescriptions.Keys)
            {
                var value = GetReserveVariableValue(v, order);
                template = template.Replace(v, value ?? string.Empty);
            }
            return template;
        }
        /// <summary>
        /// Unlike the other Replace methods, this leaves a placeholder in place when its value is
        /// null. Guest data is rebuilt from the client for every one of the six templates.
        /// </summary>
        public string ReplaceGuestVariables(string template, object client)
        {
            if (string.IsNullOrEmpty(template) || client == null)
            {
                return template;
            }
            foreach (var item in _guestVariablesTemplates)
            {
                var value = GetGuestVariableValue(item, client);
                if (value != null)
                {
                    template = template.Replace(item, value ?? string.Empty);
                }
            }
            return template;
        }
    }
}
