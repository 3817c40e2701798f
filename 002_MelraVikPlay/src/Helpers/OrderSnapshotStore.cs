/*
 * Keeps guest data per order in a static, lock-guarded dictionary, so it can be found again later.
 * Remember stores one entry under up to two keys: a base key from BaseOrderId, or from Id when
 * that is missing, and a key from the trimmed, lower-cased external number. Get looks up the base
 * key first and then the external one. Each call first drops entries older than four hours. When
 * 5000 keys are reached, the oldest entry is evicted to make room for a new key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelraVik.Play.Helpers
{
    internal static class OrderSnapshotStore
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromHours(4);
        /// <summary>
        /// Counts keys, not orders; each remembered order can take two.
        /// </summary>
        private const int MaxItems = 5000;
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Entry> Items = new Dictionary<string, Entry>(
            StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public OrderGuestData Data { get; set; }

            public DateTime UpdatedUtc { get; set; }
        }

        /// <summary>
        /// Only data with HasAny is stored. The entry keeps the same OrderGuestData instance, so
        /// later changes by the caller show through.
        /// </summary>
        public static void Remember(object order, OrderGuestData data)
        {
            if (order == null || data == null || !data.HasAny)
            {
                return;
            }

            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                // Expiry runs on every Remember and Get, so no separate cleanup is needed.
                RemoveExpired(now);
                Set(GetBaseKey(order), data, now);
                Set(GetExternalKey(order), data, now);
            }
        }

        public static OrderGuestData Get(object order)
        {
            if (order == null)
            {
                return null;
            }

            lock (Sync)
            {
                RemoveExpired(DateTime.UtcNow);
                // A lookup by id wins. The external number is the fallback when the ids differ or
                // are missing.
                return TryGet(GetBaseKey(order)) ?? TryGet(GetExternalKey(order));
            }
        }

        public static void Clear()
        {
            lock (Sync)
            {
                Items.Clear();
            }
        }

        private static void Set(string key, OrderGuestData data, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Eviction happens only when the key is new. Overwriting an existing key needs no
            // room. The oldest is found by sorting all entries by UpdatedUtc.
            if (Items.Count >= MaxItems && !Items.ContainsKey(key))
            {
                KeyValuePair<string, Entry> oldest = Items
                    .OrderBy(item => item.Value.UpdatedUtc)
                    .FirstOrDefault();

                if (!string.IsNullOrEmpty(oldest.Key))
                {
                    Items.Remove(oldest.Key);
                }
            }

            // Rewriting a key refreshes its timestamp, which resets both its expiry and its place
            // in eviction order.
            Items[key] = new Entry { Data = data, UpdatedUtc = nowUtc };
        }

        private static OrderGuestData TryGet(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            Entry entry;
            return Items.TryGetValue(key, out entry) ? entry.Data : null;
        }

        private static void RemoveExpired(DateTime nowUtc)
        {
            // The keys are copied with ToList first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (string key in Items
                .Where(item => nowUtc - item.Value.UpdatedUtc > Lifetime)
                .Select(item => item.Key)
                .ToList())
            {
                Items.Remove(key);
            }
        }

        /// <summary>
        /// BaseOrderId takes priority over Id, so related orders sharing a base id map to the same
        /// "base:" key; with neither, the key is null and Set skips it.
        /// </summary>
        private static string GetBaseKey(object order)
        {
            Guid? baseOrderId = GetGuid(order, "BaseOrderId");
            if (baseOrderId.HasValue)
            {
                return "base:" + baseOrderId.Value.ToString("D");
            }

            Guid? orderId = GetGuid(order, "Id");
            return orderId.HasValue ? "base:" + orderId.Value.ToString("D") : null;
        }

        private static string GetExternalKey(object order)
        {
            string externalNumber = GetString(order, "ExternalNumber");
            // Trimming and lower-casing make " AB12" and "ab12" the same key.
            return string.IsNullOrWhiteSpace(externalNumber)
                ? null
                : "ext:" + externalNumber.Trim().ToLowerInvariant();
        }

        private static Guid? GetGuid(object entity, string propertyName)
        {
            object value = GetValue(entity, propertyName);

            if (value is Guid)
            {
                Guid guid = (Guid)value;
                // An empty Guid is treated as absent, so it never becomes a shared key for
                // unrelated orders.
                return guid == Guid.Empty ? (Guid?)null : guid;
            }

            string text = value as string;

            Guid parsed;
            return text != null
                && Guid.TryParse(text, out parsed)
                && parsed != Guid.Empty
                    ? parsed
                    : (Guid?)null;
        }

        private static string GetString(object entity, string propertyName)
        {
            object value = GetValue(entity, propertyName);
            return value == null ? null : value.ToString();
        }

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
