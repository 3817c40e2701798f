/*
 * Works out how an order number is spoken, either once for the whole sound config or once per
 * playback device. The Arrivals display bound to the device decides which number rules apply.
 * ResolveCore first builds the full spoken number from the Arrivals settings, or uses the plain
 * internal number when Arrivals does not apply. It then may shorten the number for orders with no
 * source, and logs the decision. Two static caches, shared by all callers and threads, keep each
 * number decision and each binding problem to one log line until a cache passes its size cap or
 * ClearLoggedFallbacks empties it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Infrastructure;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    public static class OrderNumberTextResolver
    {
        // Already logged decisions, so a repeating announcement is not dumped into the log over and over again
        private static readonly ConcurrentDictionary<string, byte> LoggedFallbacks = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        // Arrivals binding problems: logged once per problem, see FindBoundDisplay
        private static readonly ConcurrentDictionary<string, byte> LoggedBindings = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// Shared cap for both log caches: a cache is emptied once it holds more than 200 keys, so
        /// it can reach 201 entries, and after the clear earlier decisions are logged again once
        /// each.
        /// </summary>
        private const int MaxLoggedFallbacks = 200;

        /// <summary>
        /// Carries one decision of ResolveFullNumber into LogDecision: the dedup key, a label put
        /// before the quoted number, and the reason appended to the log message.
        /// </summary>
        private sealed class NumberDecision
        {
            private NumberDecision(string key, string numberLabel, string reason)
            {
                Key = key;
                NumberLabel = numberLabel;
                Reason = reason;
            }

            public static NumberDecision Internal(string key, string reason)
            {
                // The label is followed by a space because LogDecision writes it directly before
                // the quoted number, giving for example "voiced as internal '42'".
                return new NumberDecision(key, "internal ", reason);
            }

            public static NumberDecision Rule(string key, string reason)
            {
                // Rule decisions get an empty label: their reason already states whether the
                // number is internal or external.
                return new NumberDecision(key, string.Empty, reason);
            }

            // Decision key: each distinct decision is logged exactly once, see LogOnce
            public string Key { get; }
            public string NumberLabel { get; }
            public string Reason { get; }
        }

        // What is left of a number when no-source rule cut off its beginning
        private sealed class NoSourceLimit
        {
            public NoSourceLimit(OrderNumberSpeech speech, int length)
            {
                Speech = speech;
                Length = length;
            }

            public OrderNumberSpeech Speech { get; }
            public int Length { get; }

            /// <summary>
            /// For Length 3 and no prefix this returns " (NoSourceOrderNumberLength: the order has
            /// no OriginName, the last 3 characters are voiced)"; the leading space lets it be
            /// appended straight after the quoted number.
            /// </summary>
            public string Describe()
            {
                var prefixNote = Speech.Prefix == null
                    ? string.Empty
                    : ", leading zeros '" + Speech.Prefix + "' are spelled separately";
                return string.Format(" (NoSourceOrderNumberLength: the order has no OriginName, " +
                    "the last {0} characters are voiced{1})", Length, prefixNote);
            }
        }

        public static OrderNumberSpeech Resolve(object entity,
            int orderNumber,
            SoundConfig config,
            IArrivalsService arrivalsService,
            IPluginLogger log = null,
            object sourceEntity = null)
        {
            // A null display code means no bound screen: the merged external number rules of all
            // displays are used whenever Arrivals rules apply.
            return ResolveCore(entity, orderNumber, config, null, arrivalsService, log, sourceEntity);
        }

        // Speech text for every physical device bound to an Arrivals display.
        public static Dictionary<string, OrderNumberSpeech> ResolveByArrivalsDevice(object entity,
            int orderNumber,
            SoundConfig config,
            IArrivalsService arrivalsService,
            IPluginLogger log = null,
            object sourceEntity = null)
        {
            // Keys are device ids compared case-insensitively; when two devices share an id, only
            // the first one in the device list is resolved.
            var result = new Dictionary<string, OrderNumberSpeech>(StringComparer.OrdinalIgnoreCase);

            if (config == null)
            {
                return result;
            }

            foreach (var device in GetPlaybackDevices(config))
            {
                // Devices without an id cannot be keys, so they are skipped, for example the
                // device synthesized by GetPlaybackDevices when the config has no id.
                if (device?.DeviceId == null || result.ContainsKey(device.DeviceId))
                {
                    continue;
                }

                var displayCode = GetDisplayCode(device);
                // A device whose id or display hash does not parse as an Arrivals device id has no
                // variant of its own; callers fall back to the plain Resolve result.
                if (displayCode == null)
                {
                    continue;
                }

                // A bound screen is resolved through its own object in the Arrivals settings; when only the last
                // known copy of the display exists, that copy is passed on.
                MelraVik.Common.Models.ArrivalsDisplaySettings knownDisplay = null;
                // Arrivals widgets carry their display code in their own id and are resolved
                // directly against the current settings; only local screens with a display hash go
                // through FindBoundDisplay.
                if (device.DeviceType != DeviceType.Arrivals)
                {
                    bool lastKnown;
                    var display = FindBoundDisplay(device, arrivalsService, log, out lastKnown);
                    if (display == null)
                    {
                        // The display is not in the Arrivals settings and there is no remembered copy of it:
                        // the numbers are resolved without the binding (number and filter as without it)
                        displayCode = null;
                    }
                    else if (lastKnown)
                    {
                        // A display found in the current settings is left for
                        // GetExternalNumberSources to look up again; only a remembered copy has to
                        // be passed in, because it is not in the settings.
                        knownDisplay = display;
                    }
                }

                result[device.DeviceId] = ResolveCore(entity, orderNumber, config, displayCode, arrivalsService, log, sourceEntity, knownDisplay);
            }

            return result;
        }

        // Current Arrivals settings of the display bound to a device (local screen or Arrivals widget).
        // Priority: the display in the current Arrivals settings -> the last known settings of the display -> null.
        // null means the Arrivals settings are not available or the display is unknown.
        public static ArrivalsDisplaySettings FindBoundDisplay(SoundDevice device, IArrivalsService arrivalsService, IPluginLogger log)
        {
            bool lastKnown;
            return FindBoundDisplay(device, arrivalsService, log, out lastKnown);
        }

        public static ArrivalsDisplaySettings FindBoundDisplay(SoundDevice device, IArrivalsService arrivalsService, IPluginLogger log, out bool lastKnown)
        {
            // Cleared first so every early return reports "not last known".
            lastKnown = false;

            // Widgets are not bound to a display through a hash, so they have no bound display
            // here.
            if (device == null || device.DeviceType == DeviceType.Arrivals)
            {
                return null;
            }

            var displayCode = GetDisplayCode(device);
            if (displayCode == null)
            {
                return null;
            }

            var settings = arrivalsService != null ? arrivalsService.GetSoundSettings() : null;
            // The unloaded check runs only when settings exist, so arrivalsService is non-null at
            // that point.
            if (settings == null || arrivalsService.IsArrivalsUnloaded)
            {
                // Arrivals is not settled: the binding cannot be applied
                var reason = settings == null ? "Arrivals settings are not available" : "Arrivals is no longer registered";
                // The reason and display code are part of the key, so "not available" and "no
                // longer registered" are each logged once per device and display.
                LogBindingOnce(log, "no-settings|" + reason + "|" + device.DeviceName + "|" + displayCode,
                    "[RefDisplays] " + reason + ", the binding of device '" + device.DeviceName + "' to display '" +
                    displayCode + "' is not applied: number and filter as without the binding");
                return null;
            }

            // Display codes are matched case-insensitively, and the first match wins.
            var method = settings.Displays?.FirstOrDefault(d => d != null && string.Equals(d.Code, displayCode, StringComparison.OrdinalIgnoreCase));
            if (method != null)
            {
                return method;
            }

            var known = arrivalsService.GetLastKnownDisplay(displayCode, out var knownSchemaVersion);
            if (known != null)
            {
                lastKnown = true;
                // The key includes both schema versions, so when the current or the remembered
                // settings change, the fallback is reported again.
                LogBindingOnce(log,
                    string.Format("last-known|{0}|{1}|{2}|{3}", device.DeviceName, displayCode, settings.SchemaVersion, knownSchemaVersion),
                    "[RefDisplays] Display '" + displayCode + "' bound to device '" + device.DeviceName + "' is not in the current Arrivals settings " +
                    string.Format("(schemaVersion={0}, the screen is not connected, ", settings.SchemaVersion) +
                    "or the display was removed or skipped by Arrivals): " +
                    string.Format("the last known display settings (schemaVersion={0}) are used", knownSchemaVersion));
                return known;
            }

            // This is the only binding case logged as a warning: the display is neither current
            // nor remembered, so the binding has no effect at all.
            LogBindingOnce(log,
                string.Format("missing|{0}|{1}|{2}", device.DeviceName, displayCode, settings.SchemaVersion),
                "[RefDisplays] Display '" + displayCode + "' bound to device '" + device.DeviceName + "' is not in the Arrivals settings " +
                string.Format("(schemaVersion={0}) and was never received from Arrivals: number and filter as without the binding", settings.SchemaVersion),
                warn: true);
            return null;
        }

        // An Arrivals binding problem is a configuration problem, not a sound problem: it is logged once per
        // problem, not once per announcement
        private static void LogBindingOnce(IPluginLogger log, string key, string message, bool warn = false)
        {
            if (log == null)
            {
                return;
            }

            // Same emptying rule as LogOnce, but this cache is separate, so number decisions and
            // binding problems do not push each other out.
            if (LoggedBindings.Count > MaxLoggedFallbacks)
            {
                LoggedBindings.Clear();
            }

            // TryAdd succeeds for only one caller per key, so even concurrent resolutions log a
            // problem once.
            if (!LoggedBindings.TryAdd(key, 0))
            {
                return;
            }

            if (warn)
            {
                log.Warn(message);
            }
            else
            {
                log.Info(message);
            }
        }

        public static string GetDisplayCode(SoundDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // Arrivals widget: the code is in the device itself
            if (!ArrivalsService.TryParseArrivalsDeviceId(
                    device.DeviceType == DeviceType.Arrivals ? device.DeviceId : device.RefDisplayHash,
                    out _, out var code))
            {
                return null;
            }

            return code;
        }

        public static List<OrderNumberSpeech> ResolveVariants(object entity,
            int orderNumber,
            SoundConfig config,
            IArrivalsService arrivalsService,
            IPluginLogger log = null)
        {
            // The plain resolution always comes first. The per-device results then follow in
            // dictionary enumeration order, and Contains, using OrderNumberSpeech's own equality,
            // keeps only those not already listed.
            var result = new List<OrderNumberSpeech>
            {
                Resolve(entity, orderNumber, config, arrivalsService, log)
            };

            foreach (var variant in ResolveByArrivalsDevice(entity, orderNumber, config, arrivalsService, log).Values)
            {
                if (!result.Contains(variant))
                {
                    result.Add(variant);
                }
            }

            return result;
        }

        private static OrderNumberSpeech ResolveCore(object entity,
            int orderNumber,
            SoundConfig config,
            string displayCode,
            IArrivalsService arrivalsService,
            IPluginLogger log,
            object sourceEntity,
            MelraVik.Common.Models.ArrivalsDisplaySettings knownDisplay = null)
        {
            // The full number is resolved before the no-source limit because the limit shortens
            // that text and is skipped when it has a prefix.
            var fullNumber = ResolveFullNumber(entity, orderNumber, config, displayCode, knownDisplay, arrivalsService,
                log, out var decision);
            // The no-source check looks at sourceEntity when one is given, so the number can come
            // from one object while the order source is read from another.
            var limit = LimitNoSourceNumber(sourceEntity ?? entity, orderNumber, fullNumber, log);
            LogDecision(log, orderNumber, fullNumber, limit, decision);

            // The limited speech replaces the full one only when shortening actually changed the
            // text.
            return limit?.Speech ?? fullNumber;
        }

        // NoSourceOrderNumberLength: a number of an order with empty OriginName — speak the last
        // N characters only; numbers with a prefix are never limited
        private static NoSourceLimit LimitNoSourceNumber(object entity, int orderNumber,
            OrderNumberSpeech speech, IPluginLogger log)
        {
            // Numbers of zero or less and numbers with a spelled prefix are voiced unchanged; the
            // order-source check runs last, so it is skipped for those cases.
            if (orderNumber <= 0 || speech.HasPrefix
                || !NoSourceOrderNumberLimiter.HasNoOrderSource(entity, log))
            {
                return null;
            }

            var length = NoSourceOrderNumberLimiter.Length;
            var limited = NoSourceOrderNumberLimiter.Limit(speech.Text, length);
            // When Limit returns the same text, for example a number already no longer than the
            // limit, nothing is recorded or logged for the limit.
            if (string.Equals(limited, speech.Text, StringComparison.Ordinal))
            {
                return null;
            }

            // The leading zeros of the shortened text become the speech prefix, so they are
            // spelled separately rather than dropped when read as a number.
            var leadingZeros = NoSourceOrderNumberLimiter.GetLeadingZeros(limited);
            return new NoSourceLimit(new OrderNumberSpeech(limited, leadingZeros), length);
        }

        private static void LogDecision(IPluginLogger log, int orderNumber,
            OrderNumberSpeech fullNumber, NoSourceLimit limit, NumberDecision decision)
        {
            // Nothing is logged when both are null: numbers of zero or less, and exceptions in
            // ResolveFullNumber, which reset the decision.
            if (limit == null && decision == null)
            {
                return;
            }

            // With a limit, for example a full number '1042' shortened to '042', the text reads
            // "'042' instead of '1042' (NoSourceOrderNumberLength: ...)"; without a limit, it
            // reads label plus quoted number.
            var what = limit == null
                ? decision.NumberLabel + "'" + fullNumber.Text + "'"
                : "'" + limit.Speech.Text + "' instead of '" + fullNumber.Text + "'" + limit.Describe();
            // A limit adds order number, full text and length to the key, so the shortened and
            // unshortened forms of one decision are logged separately.
            var key = (decision?.Key ?? "no-decision") +
                (limit == null ? string.Empty : string.Format("|limited|{0}|{1}|{2}", orderNumber, fullNumber.Text, limit.Length));
            LogOnce(log, key, string.Format("[OrderNumberTextResolver] Order number {0} is voiced as {1}{2}",
                orderNumber, what, decision?.Reason));
        }

        private static OrderNumberSpeech ResolveFullNumber(object entity,
            int orderNumber,
            SoundConfig config,
            string displayCode,
            MelraVik.Common.Models.ArrivalsDisplaySettings knownDisplay,
            IArrivalsService arrivalsService,
            IPluginLogger log,
            out NumberDecision decision)
        {
            decision = null;
            // Invariant culture keeps the digits free of culture-specific formatting; this plain
            // text is what every fallback path voices.
            var numberText = orderNumber.ToString(CultureInfo.InvariantCulture);
            var fallback = new OrderNumberSpeech(numberText, null);
            // Non-positive numbers return without a decision, so they are never logged.
            if (orderNumber <= 0)
            {
                return fallback;
            }

            // Arrivals rules apply when the device has a bound display or when any device in the
            // config is an Arrivals participant; otherwise the internal number is voiced.
            if (displayCode == null && !UsesArrivalsRouting(config))
            {
                // Local screens only: never the Arrivals call numbers
                var entityTypeName = entity?.GetType().Name ?? "<none>";
                // The key holds only the entity type, so the local-only decision is logged once
                // per entity type, not once per order.
                decision = NumberDecision.Internal("local|" + entityTypeName,
                    " (entityType=" + entityTypeName + ", numberType=internal): sound goes to local devices only, " +
                    "Arrivals number rules are not applied");
                return fallback;
            }

            try
            {
                var settings = arrivalsService != null ? arrivalsService.GetSoundSettings() : null;
                if (settings == null)
                {
                    decision = NumberDecision.Internal("fallback|settings-not-available", ": Arrivals settings are not available yet");
                    return fallback;
                }

                if (entity == null)
                {
                    decision = NumberDecision.Internal("fallback|entity-null", ": order entity is not available");
                    return fallback;
                }

                // Settings and entity are both checked before this call; only a non-null entity
                // reaches the rule formatter.
                return ResolveByArrivalsRules(entity, orderNumber, settings, displayCode, knownDisplay, out decision);
            }
            catch (Exception exception)
            {
                // The decision is reset because ResolveByArrivalsRules may have set it before
                // throwing; this error is logged on every failure, not once.
                decision = null;
                log?.Error($"[OrderNumberTextResolver] Failed to format order number {orderNumber}: {exception.Message}");
            }

            return fallback;
        }

        private static OrderNumberSpeech ResolveByArrivalsRules(object entity, int orderNumber,
            ArrivalsSoundSettings settings, string displayCode, MelraVik.Common.Models.ArrivalsDisplaySettings knownDisplay, out NumberDecision decision)
        {
            // Only the external number sources depend on the display; hideExternalNumbers and
            // orderNumberSources always come from the common settings.
            var sources = GetExternalNumberSources(settings, displayCode, knownDisplay, out var scope);
            var result = ArrivalsOrderNumberFormatter.FormatWithDetails(
                entity,
                orderNumber,
                settings.HideExternalNumbers,
                settings.OrderNumberSources,
                sources);

            var entityTypeName = entity.GetType().Name;
            var displayPart = string.IsNullOrWhiteSpace(displayCode) ? string.Empty : ", display=" + displayCode;
            var numberType = result.UsesExternalNumber ? "external" : "internal";
            var sourcesDetails = string.Format("order: number={0}, ", orderNumber) +
                "OriginName='" + (result.OrderSourceName ?? "<none>") + "', ExternalNumber='" +
                (result.ExternalNumber ?? "<none>") + "'";
            var settingsDetails = string.Format("Arrivals settings: schemaVersion={0}, ", settings.SchemaVersion) +
                "hideExternalNumbers=" + settings.HideExternalNumbers.ToString().ToLowerInvariant() +
                ", externalOrderNumberSources (" + scope + ")=" +
                ArrivalsOrderNumberFormatter.DescribeExternalNumberSources(sources) +
                ", orderNumberSources=" + ArrivalsOrderNumberFormatter.DescribeOrderNumberSources(settings.OrderNumberSources);
            // The key includes the order, display, spoken text, prefix and the full settings
            // description, so any change to them logs the decision again.
            var key = string.Format("order|{0}|{1}|{2}|{3}|", entityTypeName, orderNumber, result.OrderSourceName,
                result.ExternalNumber) + displayCode + "|" + result.SpeechText + "|" + result.SpeechPrefix + "|" +
                settingsDetails;
            // For example a prefix "A" adds "prefix 'A' is spelled by letters, " before the
            // on-screen text in the reason.
            var prefixNote = result.SpeechPrefix == null
                ? string.Empty
                : "prefix '" + result.SpeechPrefix + "' is spelled by letters, ";
            // A fallback result reports the formatter's fallback reason; a rule result reports the
            // text shown on screen and the rule applied.
            var reason = result.IsFallback
                ? " without a source rule (entityType=" + entityTypeName + displayPart + ", numberType=" + numberType + "): " + result.FallbackReason
                : " (" + prefixNote + "on screen '" + result.Text + "', entityType=" + entityTypeName + displayPart +
                    ", numberType=" + numberType + "): " + result.AppliedRule;

            decision = NumberDecision.Rule(key, reason + "; " + sourcesDetails + "; " + settingsDetails);
            // Only the speech text and prefix go back to the caller; the on-screen text and the
            // details are for the log.
            return new OrderNumberSpeech(result.SpeechText, result.SpeechPrefix);
        }

        // With a bound screen: that screen's own external number rules; a display that is unknown
        // or has no rule of its own falls back to the merged settings of all displays.
        private static IReadOnlyList<ArrivalsExternalNumberSource> GetExternalNumberSources(ArrivalsSoundSettings settings,
            string displayCode, MelraVik.Common.Models.ArrivalsDisplaySettings knownDisplay, out string scope)
        {
            if (!string.IsNullOrWhiteSpace(displayCode))
            {
                // A remembered copy takes precedence over a lookup, because FindBoundDisplay
                // passes it only when the display is missing from the current settings.
                var display = knownDisplay
                    ?? settings.Displays?.FirstOrDefault(d => d != null && string.Equals(d.Code, displayCode, StringComparison.OrdinalIgnoreCase));
                // A display found but without its own list falls through to the merged list, like
                // an unknown display.
                if (display?.ExternalOrderNumberSources != null)
                {
                    scope = knownDisplay == null
                        ? "setting of display " + displayCode
                        : "last known setting of display " + displayCode;
                    return display.ExternalOrderNumberSources;
                }

                // The scope text goes into the log so it shows which rule list was used and why
                // the merged one was chosen.
                scope = display == null
                    ? "merged setting of all displays: display " + displayCode + " is not in the Arrivals settings"
                    : "merged setting of all displays: display " + displayCode + " has no own setting";
                return settings.ExternalOrderNumberSources;
            }

            scope = "merged setting of all displays";
            return settings.ExternalOrderNumberSources;
        }

        public static bool UsesArrivalsRouting(SoundConfig config)
        {
            if (config == null)
            {
                return false;
            }

            // Any registered Arrivals participant means the Arrivals settings are in effect. The
            // widget counts: it is the only participant when the local display is the sole screen type.
            return GetPlaybackDevices(config).Any(d => d != null
                && d.DeviceType != DeviceType.WindowsPlayer && d.DeviceType != DeviceType.LocalDisplay);
        }

        public static List<SoundDevice> GetPlaybackDevices(SoundConfig config)
        {
            // An empty Devices list is treated like a missing one.
            if (config?.Devices != null && config.Devices.Count > 0)
            {
                return config.Devices;
            }

            // Single-device configs are turned into a one-item list, so callers always loop over
            // devices; a null config gives one device with null name and id and the default type.
            return new List<SoundDevice>
            {
                new SoundDevice
                {
                    DeviceName = config?.DeviceName,
                    DeviceId = config?.DeviceId,
                    DeviceType = config?.DeviceType ?? default(DeviceType)
                }
            };
        }

        private static void LogOnce(IPluginLogger log, string decisionKey, string message)
        {
            if (log == null)
            {
                return;
            }

            // Emptying the cache as a whole, rather than removing old entries, keeps it bounded
            // without tracking age; the cost is that earlier decisions are logged once more.
            if (LoggedFallbacks.Count > MaxLoggedFallbacks)
            {
                LoggedFallbacks.Clear();
            }

            // Only the first caller to add a key logs it; every later repeat is silent until the
            // next clear.
            if (!LoggedFallbacks.TryAdd(decisionKey, 0))
            {
                return;
            }

            log.Info(message);
        }

        /// <summary>
        /// Clears the once-per-decision and the binding log caches.
        /// </summary>
        public static void ClearLoggedFallbacks()
        {
            LoggedFallbacks.Clear();
            LoggedBindings.Clear();
        }
    }
}
