/*
 * Decides whether an order passes a screen's display settings by running four checks, all of which
 * must pass. At least one order area must accept the order's service type and source, the order
 * type filter must match, the table rule must allow the table, and the terminal group must be
 * allowed. Each check returns a bool and a short English phrase. IsVisible sorts these phrases
 * into shown or hidden lists, so the final reason lists only passing phrases for a visible order
 * and only failing ones for a hidden order. Global order types and sources override the per-area
 * ones, and every list is cleaned of nulls and "not use" markers before it acts as a restriction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelraVik.Common.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Determines whether an order can be displayed on an "Оповещение о готовности" (arrivals) screen,
    /// according to the screen display settings: order types, order sources, tables and terminal groups.
    /// </summary>
    /// <remarks>
    /// When a field is empty, no restriction for that field is applied.
    /// </remarks>
    public static class ArrivalsVisibilityEvaluator
    {
        /// <summary>
        /// Canonical table filter modes returned by NormalizeTableMode; any unrecognized mode
        /// becomes NotUse, which turns the table filter off.
        /// </summary>
        private const string ShowTables = "showTables";
        private const string HideTables = "hideTables";
        /// <summary>
        /// Markers meaning "no restriction", the second being the Russian form; WithoutNotUse
        /// strips both, compared after trimming and ignoring case.
        /// </summary>
        private const string NotUse = "notUse";
        private const string NotUseRu = "Не использовать";
        /// <summary>
        /// An entry equal to this in the order type filter, in any case, accepts every order type.
        /// </summary>
        private const string All = "all";

        /// <summary>
        /// The nil GUID in lower-case form: inside the settings list it means all terminal groups,
        /// and as an order's own group it counts as not set.
        /// </summary>
        private const string NilTerminalGroup = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Returns true when the given order matches the given display settings.
        /// </summary>
        public static bool IsVisible(ArrivalsDisplaySettings display, ArrivalsOrderContext order)
        {
            return IsVisible(display, order, out _);
        }

        /// <summary>
        /// Returns true when the given order matches the given display settings and describes the evaluation in reason.
        /// </summary>
        public static bool IsVisible(ArrivalsDisplaySettings display, ArrivalsOrderContext order, out string reason)
        {
            // Missing settings or a missing order short-circuit to visible without running any
            // check.
            if (display == null || order == null)
            {
                reason = "display settings or order are not set, no restrictions";
                return true;
            }

            var shown = new List<string>();
            var hidden = new List<string>();

            // Null areas are dropped, and with none left the order is hidden outright, unlike the
            // other checks, which treat an empty setting as unrestricted.
            var areas = (display.Areas ?? new List<ArrivalsAreaSettings>())
                .Where(a => a != null)
                .ToList();
            if (areas.Count == 0)
            {
                hidden.Add("screen has no order areas");
            }
            else
            {
                (AreasAccept(display, areas, order, out var areasInfo) ? shown : hidden).Add(areasInfo);
            }

            (OrderTypeFilterAccepts(display.OrderTypeFilter, order.OrderTypeId, order.OrderTypeName, out var orderTypeFilterInfo) ? shown : hidden).Add(orderTypeFilterInfo);

            (TableAccepts(display.TableFilterMode, display.SelectedTables, order.TableNumber, out var tableInfo) ? shown : hidden).Add(tableInfo);
            (TerminalGroupAccepts(display.TerminalGroups, order.TerminalGroupId, out var terminalGroupInfo) ? shown : hidden).Add(terminalGroupInfo);

            // Visible only when no check failed. Example: areas and order type pass but the table
            // is on the hidden list, so hidden holds one phrase and the reason ends with just that
            // table phrase.
            bool isVisible = hidden.Count == 0;
            reason = $"order {(isVisible ? "is shown" : "is hidden")} (order type {DescribeValue(order.OrderServiceType)}, source {DescribeValue(order.SourceName)}, table {DescribeValue(order.TableNumber)}, terminal group {DescribeValue(order.TerminalGroupId)}); {string.Join("; ", isVisible ? shown : hidden)}";
            return isVisible;
        }

        /// <summary>
        /// Trims and quotes a value for the reason text; null or blank becomes (not set).
        /// </summary>
        private static string DescribeValue(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return text.Length > 0 ? $"'{text}'" : "(not set)";
        }

        /// <summary>
        /// Formats a list as [a, b] with each entry trimmed; null entries print as empty.
        /// </summary>
        private static string DescribeList(List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                return "[]";
            }

            return "[" + string.Join(", ", values.Select(v => (v ?? string.Empty).Trim())) + "]";
        }

        /// <summary>
        /// Global order type check: after markers are removed an empty list accepts everything,
        /// otherwise the order's service type and each entry are normalized to one canonical
        /// spelling and compared. A blank order type normalizes to an empty string, which no entry
        /// matches, so it is rejected once the list is non-empty.
        /// </summary>
        private static bool OrderTypeAccepts(List<string> globalOrderTypes, string orderServiceType, out string info)
        {
            var allowedOrderTypes = WithoutNotUse(globalOrderTypes);
            if (allowedOrderTypes.Count == 0)
            {
                info = "order types are not restricted";
                return true;
            }

            var serviceType = NormalizeServiceType(orderServiceType);
            var isAllowed = allowedOrderTypes.Any(t => GlobalOrderTypeMatches(t, serviceType));
            info = $"order type {DescribeValue(orderServiceType)} {(isAllowed ? "is in" : "is not in")} {DescribeList(allowedOrderTypes)}";
            return isAllowed;
        }

        /// <summary>
        /// Maps English and Russian synonyms, trimmed and ignoring case, onto common, delivery or
        /// selfpickup; anything else is returned lower-cased and trimmed. Example: "
        /// DeliveryByCourier " and "courier" both become delivery, so they match each other.
        /// </summary>
        private static string NormalizeServiceType(string orderServiceType)
        {
            var value = (orderServiceType ?? string.Empty).Trim().ToLowerInvariant();
            switch (value)
            {
                case "common":
                case "ordinary":
                case "по умолчанию":
                    return "common";
                case "delivery":
                case "deliverybycourier":
                case "доставка курьером":
                case "courier":
                    return "delivery";
                case "pickup":
                case "доставка клиентом":
                case "deliverybyclient":
                case "selfpickup":
                case "доставка самовывоз":
                    return "selfpickup";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Blank entries never match, so they cannot accept a blank order type.
        /// </summary>
        private static bool GlobalOrderTypeMatches(string globalValue, string serviceType)
        {
            if (string.IsNullOrWhiteSpace(globalValue))
            {
                return false;
            }

            return NormalizeServiceType(globalValue) == serviceType;
        }

        /// <summary>
        /// An entry matches when it equals either the trimmed id or the trimmed name ignoring case,
        /// so selected ["ABC"] accepts an order named "abc" even when its id differs. An order with
        /// neither id nor name is rejected whenever the list is non-empty and has no "all" entry.
        /// The reason shows the name, falling back to the id.
        /// </summary>
        private static bool OrderTypeFilterAccepts(List<string> selectedTypes, string orderTypeId, string orderTypeName, out string info)
        {
            var selected = WithoutNotUse(selectedTypes);
            if (selected.Count == 0)
            {
                info = "order type filter is not set";
                return true;
            }

            if (selected.Any(t => string.Equals((t ?? string.Empty).Trim(), All, StringComparison.OrdinalIgnoreCase)))
            {
                info = "order type filter is set to \"all\"";
                return true;
            }

            var id = (orderTypeId ?? string.Empty).Trim();
            var name = (orderTypeName ?? string.Empty).Trim();
            var isMatched = (id.Length > 0 || name.Length > 0) && selected.Any(t => OrderTypeMatches(t, id, name));
            info = $"order type {DescribeValue(name.Length > 0 ? name : id)} {(isMatched ? "is in" : "is not in")} {DescribeList(selected)}";
            return isMatched;
        }

        /// <summary>
        /// Empty sides are skipped so a blank selected entry cannot match a blank id or name.
        /// </summary>
        private static bool OrderTypeMatches(string selected, string orderTypeId, string orderTypeName)
        {
            var value = (selected ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return false;
            }

            return (orderTypeId.Length > 0 && value.Equals(orderTypeId, StringComparison.OrdinalIgnoreCase))
                || (orderTypeName.Length > 0 && value.Equals(orderTypeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Global source check; unlike order types, the comparison is exact and case-sensitive
        /// after trimming, so "Site" and "site" differ.
        /// </summary>
        private static bool SourceAccepts(List<string> globalSources, string sourceName, out string info)
        {
            var allowedSources = WithoutNotUse(globalSources);
            if (allowedSources.Count == 0)
            {
                info = "order sources are not restricted";
                return true;
            }

            var name = (sourceName ?? string.Empty).Trim();
            var isAllowed = allowedSources.Any(s => string.Equals((s ?? string.Empty).Trim(), name, StringComparison.Ordinal));
            info = $"source {DescribeValue(sourceName)} {(isAllowed ? "is in" : "is not in")} {DescribeList(allowedSources)}";
            return isAllowed;
        }

        /// <summary>
        /// Walks the areas in order and stops at the first one that accepts both order type and
        /// source, reporting e.g. "area 2 of 3 shows the order". For each rejecting area it keeps
        /// only the failing phrase: the type phrase when the type failed, otherwise the source
        /// phrase.
        /// </summary>
        private static bool AreasAccept(ArrivalsDisplaySettings display, List<ArrivalsAreaSettings> areas, ArrivalsOrderContext order, out string info)
        {
            var areaInfos = new List<string>();

            for (var i = 0; i < areas.Count; i++)
            {
                var areaOrderTypeAccepts = AreaOrderTypeAccepts(display.OrderTypes, areas[i].OrderTypes, order.OrderServiceType, out var typeInfo);
                var areaSourceAccepts = AreaSourceAccepts(display.ShowOrderSources, areas[i], order.SourceName, out var sourceInfo);
                if (areaOrderTypeAccepts && areaSourceAccepts)
                {
                    info = $"area {(i + 1)} of {areas.Count} shows the order: {typeInfo}, {sourceInfo}";
                    return true;
                }

                areaInfos.Add($"area {(i + 1)}: {(areaOrderTypeAccepts ? sourceInfo : typeInfo)}");
            }

            info = $"no area shows the order ({string.Join("; ", areaInfos)})";
            return false;
        }

        private static bool AreaOrderTypeAccepts(List<string> globalOrderTypes, List<string> areaOrderTypes, string orderServiceType, out string info)
        {
            // Any non-blank global order type sends every area to the global list, ignoring the
            // area's own list; that global list can still reduce to unrestricted if it holds only
            // markers.
            if (globalOrderTypes != null && globalOrderTypes.Any(t => !string.IsNullOrWhiteSpace(t)))
            {
                return OrderTypeAccepts(globalOrderTypes, orderServiceType, out info);
            }

            var allowedOrderTypes = WithoutNotUse(areaOrderTypes);
            if (allowedOrderTypes.Count == 0)
            {
                info = "area order types are not restricted";
                return true;
            }

            // Unlike the global path, a blank order type passes the area list.
            if (string.IsNullOrWhiteSpace(orderServiceType))
            {
                info = "order type is not set, area order types are not applied";
                return true;
            }

            var serviceType = NormalizeServiceType(orderServiceType);
            var isAllowed = allowedOrderTypes.Any(t => GlobalOrderTypeMatches(t, serviceType));
            info = $"order type {DescribeValue(orderServiceType)} {(isAllowed ? "is in" : "is not in")} area order types {DescribeList(allowedOrderTypes)}";
            return isAllowed;
        }

        private static bool AreaSourceAccepts(List<string> globalSources, ArrivalsAreaSettings area, string sourceName, out string info)
        {
            // Global sources win when at least one non-null, non-marker entry remains; blank
            // strings count toward that.
            if (WithoutNotUse(globalSources).Count > 0)
            {
                return SourceAccepts(globalSources, sourceName, out info);
            }

            var selectedSources = area.SelectOrderSources ?? new List<string>();
            // The mode is lower-cased: "displayselectively" makes the area list an allow list and
            // "hide" a deny list, while any other mode or an empty list leaves the area
            // unrestricted.
            var mode = (area.DisplayOrderSources ?? string.Empty).Trim().ToLowerInvariant();
            if (selectedSources.Count == 0 || (mode != "displayselectively" && mode != "hide"))
            {
                info = "area order sources are not restricted";
                return true;
            }

            var name = (sourceName ?? string.Empty).Trim();
            // Exact, case-sensitive comparison after trimming both sides; a blank source matches
            // only a blank list entry.
            var isSelected = selectedSources.Any(s => (s ?? string.Empty).Trim() == name);
            if (mode == "displayselectively")
            {
                info = $"source {DescribeValue(sourceName)} {(isSelected ? "is in" : "is not in")} area shown sources {DescribeList(selectedSources)}";
                return isSelected;
            }

            info = $"source {DescribeValue(sourceName)} {(isSelected ? "is in" : "is not in")} area hidden sources {DescribeList(selectedSources)}";
            return !isSelected;
        }

        private static string NormalizeTableMode(string mode)
        {
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "showtables":
                    return ShowTables;
                case "hidetables":
                    return HideTables;
                default:
                    return NotUse;
            }
        }

        /// <summary>
        /// An unset or unknown mode and an empty list both turn the filter off. Otherwise the
        /// trimmed table number is compared exactly with each trimmed entry: with showTables a
        /// listed table passes, and with hideTables it fails. Example: hideTables with ["5", "7"]
        /// hides an order at table "5" and shows one at table "6".
        /// </summary>
        private static bool TableAccepts(string mode, List<string> tables, string tableNumber, out string info)
        {
            var normalizedMode = NormalizeTableMode(mode);
            if (normalizedMode == NotUse)
            {
                info = "table filter is not set";
                return true;
            }

            var selectedTables = tables ?? new List<string>();
            if (selectedTables.Count == 0)
            {
                info = "table list is empty, table filter is not applied";
                return true;
            }

            var table = (tableNumber ?? string.Empty).Trim();
            var isListed = selectedTables.Any(t => (t ?? string.Empty).Trim() == table);
            if (normalizedMode == ShowTables)
            {
                info = $"table {DescribeValue(tableNumber)} {(isListed ? "is in the shown list" : "is not in the shown list")} {DescribeList(selectedTables)}";
                return isListed;
            }

            info = $"table {DescribeValue(tableNumber)} {(isListed ? "is in the hidden list" : "is not in the hidden list")} {DescribeList(selectedTables)}";
            return !isListed;
        }

        private static bool TerminalGroupAccepts(List<string> terminalGroups, string orderTerminalGroupId, out string info)
        {
            var allowedGroups = NormalizeTerminalGroups(terminalGroups);
            if (allowedGroups.Count == 0)
            {
                info = "terminal groups are not restricted";
                return true;
            }

            // A nil GUID anywhere in the list opens the filter to every group.
            if (allowedGroups.Contains(NilTerminalGroup))
            {
                info = "terminal groups are set to all";
                return true;
            }

            // Lower-cased to match the normalized list, which makes the GUID comparison
            // case-insensitive.
            var orderGroup = (orderTerminalGroupId ?? string.Empty).Trim().ToLowerInvariant();
            // Once the list is non-empty, an order with no group or the nil group is always let
            // through.
            if (orderGroup.Length == 0 || orderGroup == NilTerminalGroup)
            {
                info = "order terminal group is not set, order is shown";
                return true;
            }

            var isAllowed = allowedGroups.Contains(orderGroup);
            info = $"terminal group {DescribeValue(orderTerminalGroupId)} {(isAllowed ? "is in" : "is not in")} {DescribeList(allowedGroups)}";
            return isAllowed;
        }

        /// <summary>
        /// Trims, lower-cases, drops blanks and removes duplicates, so each group appears once in
        /// the reason.
        /// </summary>
        private static List<string> NormalizeTerminalGroups(List<string> values)
        {
            if (values == null)
            {
                return new List<string>();
            }

            return values
                .Select(value => (value ?? string.Empty).Trim().ToLowerInvariant())
                .Where(value => value.Length > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Removes null entries and markers but keeps blank strings, which still count toward a
        /// list's size.
        /// </summary>
        private static List<string> WithoutNotUse(List<string> values)
        {
            if (values == null)
            {
                return new List<string>();
            }

            return values.Where(v => v != null && !IsNotUse(v)).ToList();
        }

        private static bool IsNotUse(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return string.Equals(text, NotUse, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, NotUseRu, StringComparison.OrdinalIgnoreCase);
        }
    }
}
