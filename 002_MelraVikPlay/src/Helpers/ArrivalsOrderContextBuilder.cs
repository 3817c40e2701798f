/*
 * Builds an ArrivalsOrderContext from any order-like object by reading public properties through
 * reflection, so kitchen orders, orders and delivery orders share one path. A missing property, or
 * a getter that throws, leaves the matching field null instead of failing. The terminal group
 * comes from a static table-to-groups map built from the restaurant sections and shared by all
 * callers. That map is reloaded after 30 minutes or on a lookup miss, and it is kept as it is when
 * loading fails.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelraVik.Common.Models;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;

namespace MelraVik.Play.Helpers
{
    public static class ArrivalsOrderContextBuilder
    {
        /// <summary>
        /// The map is replaced as a whole under TerminalGroupsCacheSync and never changed in place,
        /// so readers outside the lock see either the old map or the new one.
        /// </summary>
        private static readonly TimeSpan TerminalGroupsCacheLifetime = TimeSpan.FromMinutes(30);
        private static readonly object TerminalGroupsCacheSync = new object();
        private static IReadOnlyDictionary<Guid, Guid[]> tableToTerminalGroups = new Dictionary<Guid, Guid[]>();
        /// <summary>
        /// MinValue makes the first lookup load the map.
        /// </summary>
        private static DateTime terminalGroupsCacheUpdatedUtc = DateTime.MinValue;

        public static ArrivalsOrderContext Build(object entity)
        {
            // A null entity gives a null context, not an empty one.
            if (entity == null)
            {
                return null;
            }

            var type = entity.GetType();
            // SourceName prefers OriginName and falls back to SourceName only when OriginName is
            // missing or null. KitchenOrderId is set only for IKitchenOrder.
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

        // Для IKitchenOrder — идентификатор исходного заказа (BaseOrderId), для IOrder и
        // IDeliveryOrder — их Id. Формат — GUID в нижнем регистре.
        private static string GetOrderId(object entity)
        {
            if (entity is IKitchenOrder kitchenOrder)
            {
                return FormatId(kitchenOrder.BaseOrderId);
            }

            if (entity is IOrder order)
            {
                return FormatId(order.Id);
            }

            return entity is IDeliveryOrder deliveryOrder ? FormatId(deliveryOrder.Id) : null;
        }

        private static string FormatId(Guid id)
        {
            // Guid.Empty maps to null; other ids use the hyphenated form in lower case, for
            // example 3F2504E0-4F89-11D3-9A0C-0305E82C3301 becomes
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
            return id == Guid.Empty ? null : id.ToString("D").ToLowerInvariant();
        }

        private static string GetOrderTypeProperty(Type type, object entity, string propertyName)
        {
            // Null when the entity has no OrderType property or its value is null.
            var orderType = GetValue(type, entity, "OrderType");
            return orderType == null ? null : GetString(orderType.GetType(), orderType, propertyName);
        }

        /// <summary>
        /// Категория обслуживания типа заказа (OrderServiceType) в нижнем регистре.
        /// Если у типа заказа такого свойства нет, берётся его имя.
        /// </summary>
        private static string GetOrderServiceType(Type type, object entity)
        {
            var orderType = GetValue(type, entity, "OrderType");
            if (orderType == null)
            {
                // Свойства OrderType у объекта нет — категория не определяется;
                // свойство есть, но тип заказа не задан — «common».
                return type.GetProperty("OrderType", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public) == null
                    ? null
                    : "common";
            }

            var orderTypeType = orderType.GetType();
            var category = GetValue(orderTypeType, orderType, "OrderServiceType");
            // The category text is lowercased (Delivery becomes delivery), while the Name fallback
            // keeps its case.
            return category != null
                ? category.ToString().ToLowerInvariant()
                : GetValue(orderTypeType, orderType, "Name")?.ToString();
        }

        private static string GetTableNumber(Type type, object entity)
        {
            // A single Table with a Number wins; a Table without one falls through to the first
            // element of Tables that has a Number.
            var table = GetValue(type, entity, "Table");
            if (table != null)
            {
                var number = GetValue(table.GetType(), table, "Number");
                if (number != null)
                {
                    return number.ToString();
                }
            }

            if (GetValue(type, entity, "Tables") is IEnumerable tables)
            {
                foreach (var tableEntity in tables)
                {
                    var number = GetValue(tableEntity.GetType(), tableEntity, "Number");
                    if (number != null)
                    {
                        return number.ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Идентификатор терминальной группы по столу заказа. Если стол относится
        /// к нескольким группам или ни к одной, возвращается null.
        /// </summary>
        private static string GetTerminalGroupId(Type type, object entity)
        {
            var tableId = GetTableId(type, entity);
            if (!tableId.HasValue)
            {
                return null;
            }

            // A miss triggers exactly one forced reload, so each lookup of a table absent from the
            // configuration rereads the sections.
            if (!GetTableToTerminalGroups(forceRefresh: false).TryGetValue(tableId.Value, out var groupIds))
            {
                // Конфигурация могла измениться после последней загрузки — одна дополнительная
                // попытка с обновлением кэша.
                GetTableToTerminalGroups(forceRefresh: true).TryGetValue(tableId.Value, out groupIds);
            }

            // Only a single group gives an id. The map keeps at most two distinct groups per
            // table, which is enough to tell one from many: [g1] gives g1, while [g1, g2] or no
            // entry gives null.
            return groupIds is { Length: 1 } ? groupIds[0].ToString("D").ToLowerInvariant() : null;
        }

        private static Guid? GetTableId(Type type, object entity)
        {
            var table = GetValue(type, entity, "Table");
            // GetGuid accepts a null table, so a missing Table falls through to Tables.
            if (GetGuid(table, "Id") is { } id)
            {
                return id;
            }

            if (GetValue(type, entity, "Tables") is IEnumerable orderTables)
            {
                foreach (var tableEntity in orderTables)
                {
                    if (GetGuid(tableEntity, "Id") is { } tableId)
                    {
                        return tableId;
                    }
                }
            }

            return null;
        }

        private static Guid? GetGuid(object entity, string propertyName)
        {
            if (entity == null)
            {
                return null;
            }

            var value = GetValue(entity.GetType(), entity, propertyName);
            if (value is Guid guid)
            {
                return guid == Guid.Empty ? null : guid;
            }

            // Text values are parsed too, so an id stored as a string still works; empty or
            // unparsable text gives null.
            return value is string text && Guid.TryParse(text, out guid) && guid != Guid.Empty ? guid : null;
        }

        private static IReadOnlyDictionary<Guid, Guid[]> GetTableToTerminalGroups(bool forceRefresh = false)
        {
            var now = DateTime.UtcNow;
            // Fast path without the lock; the check is repeated inside the lock so that callers
            // racing after expiry load only once. forceRefresh skips both checks.
            if (!forceRefresh && now - terminalGroupsCacheUpdatedUtc <= TerminalGroupsCacheLifetime)
            {
                return tableToTerminalGroups;
            }

            lock (TerminalGroupsCacheSync)
            {
                now = DateTime.UtcNow;
                if (!forceRefresh && now - terminalGroupsCacheUpdatedUtc <= TerminalGroupsCacheLifetime)
                {
                    return tableToTerminalGroups;
                }

                var loadedTableToTerminalGroups = BuildTableToTerminalGroupsMap();
                // A failed load returns null: the old map and timestamp stay, so the next call
                // retries instead of waiting 30 minutes. If the first load fails, the map stays
                // empty.
                if (loadedTableToTerminalGroups != null)
                {
                    tableToTerminalGroups = loadedTableToTerminalGroups;
                    terminalGroupsCacheUpdatedUtc = now;
                }

                return tableToTerminalGroups;
            }
        }

        private static IReadOnlyDictionary<Guid, Guid[]> BuildTableToTerminalGroupsMap()
        {
            try
            {
                // Tables with an empty id and sections without a terminal group are dropped before
                // grouping by table id.
                return PluginContext.Operations.GetRestaurantSections()
                    .SelectMany(section => section.Tables.Select(table => new
                    {
                        TableId = table.Id,
                        GroupId = section.TerminalsGroup?.Id
                    }))
                    .Where(row => row.TableId != Guid.Empty && row.GroupId.HasValue)
                    .Select(row => new { row.TableId, GroupId = row.GroupId.Value })
                    .ToList()
                    .GroupBy(row => row.TableId)
                    .ToDictionary(group => group.Key, group => group
                        .Select(row => row.GroupId)
                        .Distinct()
                        .Take(2)
                        .ToArray());
            }
            catch
            {
                // Конфигурация недоступна: остаётся прежний кэш.
                return null;
            }
        }

        private static string GetString(Type type, object entity, string propertyName)
            => GetValue(type, entity, propertyName)?.ToString();

        /// <summary>
        /// Reads only public instance properties. A null type, a missing property or a getter that
        /// throws all give null, so callers cannot tell "absent" from "failed".
        /// </summary>
        private static object GetValue(Type type, object entity, string propertyName)
        {
            try
            {
                return type?.GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    ?.GetValue(entity);
            }
            catch
            {
                return null;
            }
        }
    }
}
