/*
 * Builds an ArrivalsOrderContext from any order-like object by reading public properties through
 * reflection, so entities of unrelated types produce the same set of fields. Order and kitchen ids
 * come from interface checks, while source, order type and table data come from named properties.
 * A missing property or a throwing getter yields null for that field only. The terminal group id
 * is found by looking up the order's table in a static table-to-terminal-group map. That map is
 * built from the restaurant sections, kept for 30 minutes, rebuilt under a lock, and
 * force-refreshed once when a table is missing from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MelraVik.Common.Models;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Organization;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Extracts a uniform arrivals order context from order entities.
    /// </summary>
    public static class ArrivalsOrderContextBuilder
    {
        /// <summary>
        /// Once the map is older than this, the next lookup rebuilds it.
        /// </summary>
        private static readonly TimeSpan TerminalGroupsCacheLifetime = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Serializes map rebuilds. The fast path in GetTableToTerminalGroups reads the map
        /// reference without taking this lock.
        /// </summary>
        private static readonly object TerminalGroupsCacheSync = new object();
        /// <summary>
        /// Replaced as a whole on every successful rebuild and never mutated in place. Each value
        /// holds at most two group ids, which is enough to tell one group from several.
        /// </summary>
        private static IReadOnlyDictionary<Guid, Guid[]> tableToTerminalGroups =
            new Dictionary<Guid, Guid[]>();
        /// <summary>
        /// Starting at MinValue makes the first age check fail, so the first lookup builds the map.
        /// </summary>
        private static DateTime terminalGroupsCacheUpdatedUtc = DateTime.MinValue;

        /// <summary>
        /// Returns null only for a null entity. Each field is resolved on its own, so a partly
        /// shaped entity still gives a context with some fields null. SourceName prefers OriginName
        /// and uses SourceName only when OriginName is absent or null.
        /// </summary>
        public static ArrivalsOrderContext Build(object entity)
        {
            if (entity == null)
                return null;

            Type type = entity.GetType();

            return new ArrivalsOrderContext
            {
                SourceName = GetString(type, entity, "OriginName") ?? GetString(type, entity, "SourceName"),
                OrderServiceType = GetOrderServiceType(type, entity),
                OrderTypeId = GetOrderTypeProperty(type, entity, "Id"),
                OrderTypeName = GetOrderTypeProperty(type, entity, "Name"),
                TableNumber = GetTableNumber(type, entity),
                TerminalGroupId = GetTerminalGroupId(type, entity),
                OrderId = GetOrderId(entity),
                KitchenOrderId = entity is IKitchenOrder kitchenOrder ? FormatId(kitchenOrder.Id) : null
            };
        }

        /// <summary>
        /// Interfaces are checked in this order, so an entity that is an IKitchenOrder reports its
        /// BaseOrderId even if it also implements IOrder. Any other type gives null.
        /// </summary>
        private static string GetOrderId(object entity)
        {
            if (entity is IKitchenOrder kitchenOrder)
                return FormatId(kitchenOrder.BaseOrderId);

            if (entity is IOrder order)
                return FormatId(order.Id);

            return entity is IDeliveryOrder deliveryOrder ? FormatId(deliveryOrder.Id) : null;
        }

        /// <summary>
        /// Guid.Empty is treated as no id. Any other value becomes the hyphenated lowercase
        /// 36-character form.
        /// </summary>
        private static string FormatId(Guid id)
        {
            return id == Guid.Empty
                ? null
                : id.ToString("D").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the OrderType object first, then reads the named property from that object's own
        /// runtime type. The result is null if either step finds nothing.
        /// </summary>
        private static string GetOrderTypeProperty(Type type, object entity, string propertyName)
        {
            object orderType = GetValue(type, entity, "OrderType");
            return orderType == null
                ? null
                : GetString(orderType.GetType(), orderType, propertyName);
        }

        /// <summary>
        /// Three outcomes: no public OrderType property gives null; the property exists but is null
        /// gives "common"; otherwise the OrderServiceType value is lowercased, or, when that is
        /// null, the order type's Name is returned as is.
        /// </summary>
        private static string GetOrderServiceType(Type type, object entity)
        {
            object orderType = GetValue(type, entity, "OrderType");
            if (orderType == null)
            {
                // GetValue returns null both for a missing property and for a null value, so the
                // property is looked up again here to tell the two cases apart.
                return type.GetProperty("OrderType", BindingFlags.Instance | BindingFlags.Public) == null
                    ? null
                    : "common";
            }

            Type orderTypeType = orderType.GetType();
            object serviceType = GetValue(orderTypeType, orderType, "OrderServiceType");
            return serviceType == null
                ? GetValue(orderTypeType, orderType, "Name")?.ToString()
                : serviceType.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// A single Table wins over the Tables collection. From the collection, the first item with
        /// a non-null Number is used.
        /// </summary>
        private static string GetTableNumber(Type type, object entity)
        {
            object table = GetValue(type, entity, "Table");
            if (table != null)
            {
                object number = GetValue(table.GetType(), table, "Number");
                if (number != null)
                    return number.ToString();
            }

            if (GetValue(type, entity, "Tables") is System.Collections.IEnumerable tables)
            {
                foreach (object item in tables)
                {
                    object number = GetValue(item.GetType(), item, "Number");
                    if (number != null)
                        return number.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Gives an id only when the table maps to exactly one terminal group. An unmapped table or
        /// a table shared by several groups gives null.
        /// </summary>
        private static string GetTerminalGroupId(Type type, object entity)
        {
            Guid? tableId = GetTableId(type, entity);
            if (!tableId.HasValue)
                return null;

            if (!GetTableToTerminalGroups(forceRefresh: false)
                    .TryGetValue(tableId.Value, out Guid[] terminalGroupIds))
            {
                // A cache miss forces one rebuild, which picks up tables added since the last
                // build. If the rebuild fails, the old map is searched again and the id stays
                // null.
                GetTableToTerminalGroups(forceRefresh: true)
                    .TryGetValue(tableId.Value, out terminalGroupIds);
            }

            return terminalGroupIds?.Length == 1
                ? terminalGroupIds[0].ToString("D").ToLowerInvariant()
                : null;
        }

        /// <summary>
        /// Uses the same Table-then-Tables order as GetTableNumber, but scans separately. In a
        /// Tables collection, the number and the id can therefore come from different items.
        /// </summary>
        private static Guid? GetTableId(Type type, object entity)
        {
            Guid? tableId = GetGuid(GetValue(type, entity, "Table"), "Id");
            if (tableId.HasValue)
                return tableId;

            if (GetValue(type, entity, "Tables") is System.Collections.IEnumerable tables)
            {
                foreach (object table in tables)
                {
                    tableId = GetGuid(table, "Id");
                    if (tableId.HasValue)
                        return tableId;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts either a Guid value or a string that parses as one. An empty guid counts as
        /// absent.
        /// </summary>
        private static Guid? GetGuid(object entity, string propertyName)
        {
            if (entity == null)
                return null;

            object value = GetValue(entity.GetType(), entity, propertyName);
            if (value is Guid guid)
                return guid == Guid.Empty ? (Guid?)null : guid;

            return value is string text && Guid.TryParse(text, out guid) && guid != Guid.Empty
                ? guid
                : (Guid?)null;
        }
        /// <summary>
        /// Double-checked expiry: fresh maps are returned without locking. The age is checked again
        /// inside the lock, so callers that find the map expired at the same moment trigger only
        /// one rebuild. forceRefresh skips both checks.
        /// </summary>
        private static IReadOnlyDictionary<Guid, Guid[]> GetTableToTerminalGroups(
            bool forceRefresh = false)
        {
            DateTime now = DateTime.UtcNow;
            if (!forceRefresh &&
                now - terminalGroupsCacheUpdatedUtc <= TerminalGroupsCacheLifetime)
            {
                return tableToTerminalGroups;
            }

            lock (TerminalGroupsCacheSync)
            {
                now = DateTime.UtcNow;
                if (!forceRefresh &&
                    now - terminalGroupsCacheUpdatedUtc <= TerminalGroupsCacheLifetime)
                {
                    return tableToTerminalGroups;
                }

                IReadOnlyDictionary<Guid, Guid[]> loaded = BuildTableToTerminalGroupsMap();
                // A failed build leaves both the map and the timestamp unchanged, so the next call
                // tries again.
                if (loaded == null)
                    return tableToTerminalGroups;

                tableToTerminalGroups = loaded;
                terminalGroupsCacheUpdatedUtc = now;
                return tableToTerminalGroups;
            }
        }

        /// <summary>
        /// Flattens every section into (table, group) pairs, drops empty table ids and sections
        /// without a terminal group, then groups by table. For example, a table listed in two
        /// sections with different groups gets two ids, and GetTerminalGroupId then treats it as
        /// ambiguous. Any exception gives null.
        /// </summary>
        private static IReadOnlyDictionary<Guid, Guid[]> BuildTableToTerminalGroupsMap()
        {
            try
            {
                return PluginContext.Operations.GetRestaurantSections()
                    .SelectMany(section => section.Tables.Select(table => new
                    {
                        TableId = table.Id,
                        GroupId = section.TerminalsGroup?.Id
                    }))
                    .Where(row => row.TableId != Guid.Empty && row.GroupId.HasValue)
                    .Select(row => new
                    {
                        row.TableId,
                        GroupId = row.GroupId.Value
                    })
                    .ToList()
                    .GroupBy(row => row.TableId)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Select(row => row.GroupId)
                            .Distinct()
                            .Take(2)
                            .ToArray());
            }
            catch
            {
                // Keep the last successful table-to-terminal-group map.
                return null;
            }
        }

        private static string GetString(Type type, object entity, string propertyName)
        {
            return GetValue(type, entity, propertyName)?.ToString();
        }

        /// <summary>
        /// A null type, a missing property, or an exception while reading (such as an ambiguous
        /// match or a throwing getter) all give null.
        /// </summary>
        private static object GetValue(Type type, object entity, string propertyName)
        {
            try
            {
                return type?.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(entity);
            }
            catch
            {
                return null;
            }
        }
    }
}
