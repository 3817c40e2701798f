/*
 * Turns terminal settings received from the web into event descriptions and a plugin config, then
 * saves that config through PluginConfigManager. SaveSettings first builds a lookup of display
 * bindings per handler. It then maps each event's loose JSON properties to filter strings and
 * attaches the settings of the first handler that lists the event. MappingSettingsToPluginConfig
 * sends each event to one of four config objects by category, source or object type. There it
 * fills a SoundConfig property chosen by matching PropertyTypeKeyAttribute names against the
 * event's status filters. The file path is used to resolve sound file names, and the set of
 * warnings already logged persists across calls on the same instance.
 */
using MelraVik.Common.Attributes;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IPluginLogger = MelraVik.Play.Interfaces.IPluginLogger;
using EventHandler = MelraVik.Common.Models.EventHandler;
using EventDescription = MelraVik.Play.Models.EventDescription;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Converts public config server settings to mapped config data.
    /// </summary>
    public class MappingSettingsHelper
    {
        /// <summary>
        /// Passed with each sound FileUrl to ResourceNameHelper.ResolveUriToFileName in
        /// CreateSoundConfig.
        /// </summary>
        private readonly string filePath;
        /// <summary>
        /// May be null; every log call uses ?. so a missing logger simply drops messages.
        /// </summary>
        private readonly IPluginLogger _log;

        /// <summary>
        /// Creates settings helper.
        /// </summary>
        /// <param name="filePath">Saved media file path.</param>
        /// <param name="log">Optional plugin logger.</param>
        public MappingSettingsHelper(string filePath, IPluginLogger log = null)
        {
            this.filePath = filePath;
            this._log = log;
        }

        /// <summary>
        /// Converts terminal settings to plugin config.
        /// </summary>
        /// <param name="settingsData">Terminal settings model.</param>
        /// <returns>Mapped event descriptions.</returns>
        public List<EventDescription> SaveSettings(TerminalSettingFromWeb settingsData)
        {
            try
            {
                // Runs before the events are mapped because each handler's EventSettings copies
                // its display map from this lookup; bindings that fail validation are dropped here
                // and warned about once.
                var refDisplayLookup = BuildRefDisplayLookup(settingsData.RefDisplays, settingsData.OutputDevices);

                var data = settingsData.Events.ConvertAll(evt =>
                {
                    // Properties are reconverted for every field. Boolean flags count only when
                    // the text equals "true" ignoring case. An array value is comma-joined, so
                    // ["New","Cooking"] becomes "New,Cooking". The handler is the first whose
                    // EventIds contain the event id; with none, MappingSettings still returns
                    // settings with null fields and an empty hash list.
                    var eventDescription = new EventDescription
                    {
                        Id = evt.Id.ToString(),
                        Name = evt.Name,
                        Category = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "category"),
                        ObjectType = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "objectType"),
                        ShouldRemind = string.Equals(GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "shouldRemind"), "true", StringComparison.OrdinalIgnoreCase),
                        CourierAssigned = string.Equals(GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "courierAssigned"), "true", StringComparison.OrdinalIgnoreCase),
                        CourierAssignedValue = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "courierAssigned"),
                        Source = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "source"),

                        ServiceTypeFilter = GetPropertiesAsDictionary(evt.Properties).ContainsKey("serviceType") && !string.IsNullOrEmpty(GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "serviceType"))
                            ? new List<string> { GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "serviceType") }
                            : null,
                        OrderStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "orderStatus"),
                        ReserveStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "reserveStatus"),
                        ReserveСancelReason = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "cancelReason"),
                        KitchenStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "kitchenStatus"),
                        DeliveryStageFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "deliveryStage"),
                        DeliveryStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "deliveryStatus"),
                        Properties = GetPropertiesAsDictionary(evt.Properties).ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString()),
                        Settings = MappingSettings(settingsData.EventHandlers.Where(x => x.EventIds.Contains(evt.Id)).FirstOrDefault(), refDisplayLookup)
                    };

                    return eventDescription;
                });

                // The config is saved before the descriptions are returned; any exception in
                // mapping or saving is logged and rethrown, so callers never receive a partial
                // result.
                PluginConfigManager.Save(MappingSettingsToPluginConfig(data, settingsData.OutputDevices, settingsData.DefaultOutputDeviceHash));
                return data;
            }
            catch (Exception ex)
            {
                _log?.Error($"SaveSettings: error while saving settings: {ex.Message}", ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Converts event descriptions to active plugin config.
        /// </summary>
        /// <param name="events">Mapped event descriptions.</param>
        /// <param name="devices">Output devices.</param>
        /// <param name="defaultOutputDeviceHash">Default output device hash.</param>
        /// <returns>Plugin config.</returns>
        public PluginConfig MappingSettingsToPluginConfig(List<EventDescription> events, List<OutputDevice> devices, string defaultOutputDeviceHash = null)
        {
            // Fresh config objects on each call, so the result reflects only the events passed in
            // now.
            var balanserConfig = new BalanserConfig();
            var kitchenOrderConfig = new KitchenOrderConfig();
            var deliveryOrderConfig = new DeliveryOrderConfig();
            var reserveOrderConfig = new ReserveOrderConfig();

            // Picks the default device: the device whose hash matches defaultOutputDeviceHash
            // ignoring case, if that hash is not blank. Otherwise the first device whose Type is
            // not "arrivals", else the first device, else null. For example, [arrivals A, melravik
            // B] with no default hash picks B.
            var device = devices.FirstOrDefault(d => !string.IsNullOrWhiteSpace(defaultOutputDeviceHash) && string.Equals(d.Hash, defaultOutputDeviceHash, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                device = devices.FirstOrDefault(d => !string.Equals(d.Type, "arrivals", StringComparison.OrdinalIgnoreCase))
                    ?? devices.FirstOrDefault();
            }
            
            foreach (var evt in events)
            {
                // Each event uses its handler's output device hashes, falling back to the default
                // device when none resolve.
                var selectedDevices = ResolveDevices(evt, devices, device);

                // Matching is exact and case-sensitive. Within "orders_and_dishes", only source
                // "balanser" goes to the balanser config and every other source goes to the
                // kitchen config. An unknown category counts only when ObjectType is "reserve";
                // otherwise the event is ignored.
                switch (evt.Category)
                {
                    case "orders_and_dishes":
                        if (evt.Source == "balanser")
                        {
                            FillConfigFromType(evt, selectedDevices, ref balanserConfig);
                        }
                        else
                        {
                            FillConfigFromType(evt, selectedDevices, ref kitchenOrderConfig);
                        }
                        break;
                    case "delivery":
                        FillConfigFromType(evt, selectedDevices, ref deliveryOrderConfig);
                        break;
                    case "booking":
                        FillConfigFromType(evt, selectedDevices, ref reserveOrderConfig);
                        break;
                    default:
                        if (evt.ObjectType == "reserve")
                        {
                            FillConfigFromType(evt, selectedDevices, ref reserveOrderConfig);
                        }
                        break;
                }
            }

            // Speech is on when any event's VoiceType is exactly "text"; events built by
            // SaveSettings always carry a Settings object.
            var config = new PluginConfig
            {
                IsEnabled = true,
                IsSpeechEnabled = events.Any(x => x.Settings.VoiceType == "text"),
                Versions = new V1()
                {
                    VersionType = "V1",
                    BalanserConfig = balanserConfig,
                    KitchenOrderConfig = kitchenOrderConfig,
                    DeliveryOrderConfig = deliveryOrderConfig,
                    ReserveOrderConfig = reserveOrderConfig
                }
            };

            return config;
        }


        /// <summary>
        /// Unlike the other variants, IsEnable is set before the AnyStatus check, so a balanser
        /// event that stops early still enables the balanser config. The ref parameter lets a null
        /// config be replaced by a new one.
        /// </summary>
        private void FillConfigFromType(EventDescription evt, List<OutputDevice> devices, ref BalanserConfig balanserConfig)
        {
            if (balanserConfig == null)
            {
                balanserConfig = new BalanserConfig();
            }
            balanserConfig.IsEnable = true;

            if (!evt.AnyStatus)
            {
                return;
            }

            // Prefers the order status filter over the kitchen filter. Entries are split on
            // commas, trimmed, and empty entries are dropped. An empty filter string yields an
            // empty sequence rather than null, so the fallback is skipped, nothing matches, and
            // the failure is logged.
            var statuses = evt.OrderStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()) 
                ?? evt.KitchenStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

            if (statuses == null) return;

            // Only the first matching property receives a SoundConfig.
            var success = SetConfigSettings(evt, balanserConfig, devices, statuses);

            if (!success)
            {
                _log?.Error("Failed to match");
            }
        }

        /// <summary>
        /// Same flow as the balanser variant, except that the kitchen status filter takes priority
        /// over the order status filter, and enabling happens only after the AnyStatus check.
        /// </summary>
        private void FillConfigFromType(EventDescription evt, List<OutputDevice> devices, ref KitchenOrderConfig kitchenOrderConfig)
        {
            if (!evt.AnyStatus)
            {
                return;
            }

            if (kitchenOrderConfig == null)
            {
                kitchenOrderConfig = new KitchenOrderConfig();
            }

            kitchenOrderConfig.IsEnable = true;

            var statuses = evt?.KitchenStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
                           ?? evt?.OrderStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());


            if (statuses == null) return;

            var success = SetConfigSettings(evt, kitchenOrderConfig, devices, statuses);

            if (!success)
            {
                _log?.Error("Failed to match");
            }

        }

        /// <summary>
        /// The first device supplies the top-level device fields, while Devices lists every
        /// non-null device with its own type and display hash. A null or empty list leaves the
        /// device fields null, makes Devices null or empty, and gives DeviceType WindowsPlayer.
        /// </summary>
        private SoundConfig CreateSoundConfig(EventDescription evt, List<OutputDevice> devices)
        {
            var device = devices?.FirstOrDefault();
            var soundDevices = devices?.Where(d => d != null)
                .Select(d => new SoundDevice
                {
                    DeviceName = d.DeviceName,
                    DeviceId = d.DeviceId,
                    DeviceType = ResolveDeviceType(d),
                    RefDisplayHash = GetRefDisplayHash(evt, d)
                })
                .ToList();

            // Enabled when there is a sound file or a generation mask. Spoken text prefers the
            // mask over TTS. Sounds holds a single entry resolved from FileUrl against filePath,
            // or is empty when there is no file.
            return new SoundConfig()
            {
                Name = evt.Name,
                DeviceName = device?.DeviceName,
                DeviceId = device?.DeviceId,
                DeviceType = ResolveDeviceType(device),
                Devices = soundDevices,
                EnableSpeakMode = evt.Settings.VoiceType == "text",
                IsEnable = !string.IsNullOrWhiteSpace(evt.Settings.FileUrl) || !string.IsNullOrWhiteSpace(evt.Settings.GenerationMask),
                SpeechText = evt.Settings.GenerationMask ?? evt.Settings.TTS,
                Sounds = !string.IsNullOrWhiteSpace(evt.Settings.FileUrl)
                    ? new List<Sound>
                    {
                        new Sound
                        (
                            ResourceNameHelper.ResolveUriToFileName(evt.Settings.FileUrl, filePath),
                            true
                        )
                    }
                    : new List<Sound>(),
                VoiceId = evt.Settings.VoiceId,
                HandlerId = evt.Settings.HandlerId
            };
        }

        /// <summary>
        /// Walks the handler's hashes in order and matches each one to a device ignoring case;
        /// blank hashes are skipped and entries already in the list by Contains are not added
        /// again.
        /// </summary>
        private List<OutputDevice> ResolveDevices(EventDescription evt, List<OutputDevice> devices, OutputDevice defaultDevice)
        {
            var resolved = new List<OutputDevice>();
            var hashes = evt?.Settings?.OutputDeviceHashes;

            if (hashes != null)
            {
                foreach (var hash in hashes)
                {
                    if (string.IsNullOrWhiteSpace(hash)) continue;
                    var device = devices?.FirstOrDefault(d => string.Equals(d.Hash, hash, StringComparison.OrdinalIgnoreCase));

                    // An unknown hash with the "arrivals:" prefix produces an arrivals device
                    // whose DeviceId is the remainder, so "arrivals:abc" gives DeviceId "abc".
                    if (device == null && hash.StartsWith(ArrivalsHashPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        device = new OutputDevice
                        {
                            Type = "arrivals",
                            Hash = hash,
                            DeviceId = hash.Substring(ArrivalsHashPrefix.Length),
                            DeviceName = "Arrivals"
                        };
                    }

                    if (device != null && !resolved.Contains(device))
                    {
                        resolved.Add(device);
                    }
                }
            }

            // The default device is used only when no hash resolved, including when the handler
            // had no hashes at all; with no default either, the list stays empty.
            if (resolved.Count == 0 && defaultDevice != null)
            {
                resolved.Add(defaultDevice);
            }

            return resolved;
        }

        /// <summary>
        /// A null device counts as internal, and any unrecognised type string maps to Unknown.
        /// </summary>
        private DeviceType ResolveDeviceType(OutputDevice device)
        {
            // All type comparisons ignore case, and "melravik" maps to the same WindowsPlayer type
            // as a null device.
            if (device == null) return DeviceType.WindowsPlayer;
            if (string.Equals(device.Type, "arrivals", StringComparison.OrdinalIgnoreCase)) return DeviceType.Arrivals;
            if (string.Equals(device.Type, "webkds", StringComparison.OrdinalIgnoreCase)) return DeviceType.WebKDS;
            if (string.Equals(device.Type, "customer-screen", StringComparison.OrdinalIgnoreCase)) return DeviceType.LocalDisplay;
            if (string.Equals(device.Type, "melravik", StringComparison.OrdinalIgnoreCase)) return DeviceType.WindowsPlayer;
            return DeviceType.Unknown;
        }

        /// <summary>
        /// Statuses prefer the delivery status filter over the delivery stage filter; they are
        /// computed here but are used only after the courier branch.
        /// </summary>
        private void FillConfigFromType(EventDescription evt, List<OutputDevice> devices, ref DeliveryOrderConfig deliveryOrderConfig)
        {
            if (!evt.AnyStatus)
            {
                return;
            }
            if (deliveryOrderConfig == null)
            {
                deliveryOrderConfig = new DeliveryOrderConfig();
            }

            deliveryOrderConfig.IsEnable = true;
            var statuses = evt?.DeliveryStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()) 
                           ?? evt?.DeliveryStageFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

            // Courier events skip attribute matching. Filter "OnWay" fills DeliveryStatusOnWay,
            // and no filter fills DeliveryCourierAssigned. Any other filter value sets nothing,
            // yet the config stays enabled.
            if (evt.CourierAssigned)
            {
                if (evt.DeliveryStatusFilter == "OnWay")
                {
                    deliveryOrderConfig.DeliveryStatusOnWay = CreateSoundConfig(evt, devices);
                    return;
                }
                else if (evt.DeliveryStatusFilter == null)
                {
                    deliveryOrderConfig.DeliveryCourierAssigned = CreateSoundConfig(evt, devices);
                }
                return;
            }

            
            if (statuses == null) return;

            var success = SetConfigSettings(evt, deliveryOrderConfig, devices, statuses);

            if (!success)
            {
                _log?.Error("Failed to match");
            }
        }

        /// <summary>
        /// Reserve events do not use SetConfigSettings. Their key comparison is exact and
        /// case-sensitive, and it adds the object type and cancel reason to the status.
        /// </summary>
        private void FillConfigFromType(EventDescription evt, List<OutputDevice> devices, ref ReserveOrderConfig reserveOrderConfig)
        {
            if (!evt.AnyStatus)
            {
                return;
            }

            if (reserveOrderConfig == null)
            {
                reserveOrderConfig = new ReserveOrderConfig();
            }


            reserveOrderConfig.IsEnable = true;

            // Reminder events always go to ReservePrepReminder, whatever their status filter.
            if (evt.ShouldRemind)
            {
                reserveOrderConfig.ReservePrepReminder = CreateSoundConfig(evt, devices);
                return;
            }

            // Scans every public property, but only those carrying PropertyTypeKeyAttribute can be
            // matched.
            var soundConfigProperties = typeof(ReserveOrderConfig).GetProperties();
            var match = evt.ReserveStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

            // A missing reserve status filter returns without logging, unlike a filter that
            // matches no key.
            if (match == null) return;


            foreach (var property in soundConfigProperties)
            {
                if (property.GetCustomAttributes(typeof(PropertyTypeKeyAttribute), false).FirstOrDefault() is PropertyTypeKeyAttribute typeKeyAttribute)
                {
                    var keyValue = typeKeyAttribute.Name;

                    foreach (var status in match)
                    {
                        // The key joins ObjectType, "_", each split status and the cancel reason.
                        // For example, objectType "reserve", filter "new" and no reason give
                        // "reserve_new", while filter "a,b" tries "reserve_a" and "reserve_b".
                        if (keyValue == evt.ObjectType + "_" + status + evt.ReserveСancelReason)
                        {


                            // A slot that already has speak mode, is enabled or holds speech text
                            // is left alone, so among several events mapping to the same key the
                            // first one wins.
                            if (property.GetValue(reserveOrderConfig) is SoundConfig soundConfig)
                            {
                                if (soundConfig.EnableSpeakMode || soundConfig.IsEnable || !string.IsNullOrWhiteSpace(soundConfig.SpeechText))
                                {
                                    return;
                                }
                            }

                            var soundConfigInstance = CreateSoundConfig(evt, devices);
                            property.SetValue(reserveOrderConfig, soundConfigInstance);
                            return;
                        }
                    }
                }

            }
            // Reached only when no attributed property's key matched any status.
            _log?.Error("Failed to match");

        }
        /// <summary>
        /// Returns null for a null dictionary, a missing key or a null value. A bool value falls to
        /// the last branch and prints "True", which still counts as true because callers compare
        /// ignoring case.
        /// </summary>
        private string GetStringOrArray(IDictionary<string, object> properties, string key)
        {
            if (properties != null && properties.ContainsKey(key))
            {
                var value = properties[key];

                if (value is JArray jArray)
                {
                    return string.Join(",", jArray.Select(x => x.ToString()));
                }
                else if (value is JValue jValue)
                {
                    return jValue.ToString();
                }
                else if (value is string stringValue)
                {
                    return stringValue;
                }
                else if (value != null)
                {
                    return value.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// A null handler still yields an EventSettings, with null fields, an empty
        /// OutputDeviceHashes list and null RefDisplayHashes. The generation mask comes from the
        /// handler property "mask".
        /// </summary>
        private EventSettings MappingSettings(EventHandler eventHandler, Dictionary<Guid, Dictionary<string, string>> refDisplayLookup)
        {
            var properties = GetPropertiesAsDictionary(eventHandler?.Properties);
            return new EventSettings()
            {
                Name = eventHandler?.Name,
                VoiceType = eventHandler?.VoiceType,
                FileUrl = eventHandler?.FileUrl,
                VoiceId = eventHandler?.VoiceId,
                GenerationMask = properties.ContainsKey("mask") ? (string)properties["mask"] : null,
                TTS = eventHandler?.TTS,
                HandlerId = eventHandler?.Id,
                OutputDeviceHashes = MergeOutputDeviceHashes(eventHandler?.OutputDeviceHash, eventHandler?.OutputDeviceHashes),
                RefDisplayHashes = GetHandlerRefDisplays(eventHandler, refDisplayLookup)
            };
        }

        /// <summary>
        /// The single hash goes first, then list entries, skipping blanks and case-insensitive
        /// duplicates; "A" with ["a","B"," "] gives ["A","B"].
        /// </summary>
        private static List<string> MergeOutputDeviceHashes(string singleHash, List<string> hashes)
        {
            var result = new List<string>();
            if (!string.IsNullOrWhiteSpace(singleHash)) result.Add(singleHash);
            if (hashes != null)
            {
                foreach (var hash in hashes)
                {
                    if (!string.IsNullOrWhiteSpace(hash) && !result.Any(r => string.Equals(r, hash, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(hash);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Never returns null. A JObject is converted, a JArray is keyed by position as "0", "1"
        /// and so on, an existing Dictionary is returned as the same instance, and anything else,
        /// including null, gives a new empty dictionary. Positional keys mean named lookups such as
        /// "category" find nothing.
        /// </summary>
        private Dictionary<string, object> GetPropertiesAsDictionary(object properties)
        {
            if (properties is JObject jObject)
            {
                return jObject.ToObject<Dictionary<string, object>>();
            }
            else if (properties is JArray jArray)
            {
                var dictionary = new Dictionary<string, object>();
                for (int i = 0; i < jArray.Count; i++)
                {
                    dictionary[$"{i}"] = jArray[i];
                }
                return dictionary;
            }
            else if (properties is Dictionary<string, object> dictionary)
            {
                return dictionary;
            }

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Walks TConfig's public properties in the order GetProperties returns them. It compares
        /// each attribute name with every status ignoring case. The first property that matches any
        /// status gets a new SoundConfig, replacing its previous value, and the method returns
        /// true. For example, "Ready, Cooking" matches a property keyed "cooking" through its
        /// second entry.
        /// </summary>
        private bool SetConfigSettings<TConfig>(EventDescription evt, TConfig config, List<OutputDevice> devices, IEnumerable<string> statuses)
            where TConfig : class
        {
            var properties = typeof(TConfig).GetProperties();
            foreach (var property in properties)
            {
                if (property.GetCustomAttributes(typeof(PropertyTypeKeyAttribute), false).FirstOrDefault() is PropertyTypeKeyAttribute typeKeyAttribute)
                {
                    var keyValue = typeKeyAttribute.Name;

                    foreach (var status in statuses)
                    {
                        if (string.Equals(keyValue, status, StringComparison.OrdinalIgnoreCase))
                        {
                            var soundConfigInstance = CreateSoundConfig(evt, devices);
                            property.SetValue(config, soundConfigInstance);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds lookup: handlerId → (outputDeviceHash → displayHash).
        /// Invalid bindings are skipped with a warning.
        /// </summary>
        public Dictionary<Guid, Dictionary<string, string>> BuildRefDisplayLookup(
            List<RefDisplay> refDisplays, List<OutputDevice> devices)
        {
            var lookup = new Dictionary<Guid, Dictionary<string, string>>();
            if (refDisplays == null) return lookup;

            foreach (var refDisplay in refDisplays.Where(r => r != null))
            {
                Guid handlerId;
                if (!TryGetValidHandlerId(refDisplay, devices, out handlerId)) continue;

                // Inner maps compare device hashes ignoring case. A later binding for the same
                // handler and device hash replaces an earlier one, and display hashes are stored
                // trimmed.
                Dictionary<string, string> group;
                if (!lookup.TryGetValue(handlerId, out group))
                {
                    group = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    lookup[handlerId] = group;
                }
                group[refDisplay.OutputDeviceHash] = refDisplay.DisplayHash.Trim();
            }

            return lookup;
        }

        /// <summary>
        /// Marks a device hash that may name an arrivals display absent from the device list; see
        /// ResolveDevices.
        /// </summary>
        private const string ArrivalsHashPrefix = "arrivals:";
        /// <summary>
        /// Once more than this many distinct messages are stored, the set is cleared, so earlier
        /// warnings can be logged again.
        /// </summary>
        private const int MaxLoggedRefDisplayWarnings = 200;

        /// <summary>
        /// Used as a set of logged messages and shared by all calls on this instance; the byte
        /// values carry no meaning, and keys compare by exact case.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> loggedRefDisplayWarnings =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Checks run in order: a parseable handler Guid with a non-blank device hash, then the
        /// display hash format, then presence of the device hash among devices ignoring case. A
        /// null device list fails the last check, and each failure warns once with the binding
        /// details.
        /// </summary>
        private bool TryGetValidHandlerId(RefDisplay refDisplay, List<OutputDevice> devices, out Guid handlerId)
        {
            var bindingDetails = $"handler='{refDisplay.EventHandlerId}', outputDeviceHash='{refDisplay.OutputDeviceHash}', displayHash='{refDisplay.DisplayHash}'";

            if (!Guid.TryParse(refDisplay.EventHandlerId, out handlerId) ||
                string.IsNullOrWhiteSpace(refDisplay.OutputDeviceHash))
            {
                WarnOnce($"[RefDisplays] Binding is ignored, handler or output device is not set ({bindingDetails})");
                return false;
            }

            if (!IsDisplayHash(refDisplay.DisplayHash))
            {
                WarnOnce($"[RefDisplays] Binding is ignored, displayHash does not match '{{terminalId}}:{{displayCode}}' ({bindingDetails})");
                return false;
            }

            if (!(devices?.Any(d => d != null && string.Equals(d.Hash, refDisplay.OutputDeviceHash, StringComparison.OrdinalIgnoreCase)) ?? false))
            {
                WarnOnce($"[RefDisplays] Binding is ignored, output device is not in outputDevices ({bindingDetails})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a warning only once per unique message (prevents log flood on repeated polls).
        /// </summary>
        private void WarnOnce(string message)
        {
            // The size check runs before adding, so the set can briefly hold one entry over the
            // limit before it is cleared.
            if (loggedRefDisplayWarnings.Count > MaxLoggedRefDisplayWarnings)
            {
                loggedRefDisplayWarnings.Clear();
            }

            if (loggedRefDisplayWarnings.TryAdd(message, 0))
            {
                _log?.Warn(message);
            }
        }

        /// <summary>
        /// Indicates whether the value matches the physical display format {terminalId}:{displayCode}.
        /// </summary>
        public static bool IsDisplayHash(string displayHash)
        {
            // Parsing is delegated to ArrivalsService.TryParseArrivalsDeviceId, and both parsed
            // parts must also be non-blank.
            return MelraVik.Play.Infrastructure.ArrivalsService.TryParseArrivalsDeviceId(
                displayHash, out var terminalId, out var displayCode) &&
                !string.IsNullOrWhiteSpace(terminalId) &&
                !string.IsNullOrWhiteSpace(displayCode);
        }

        private static Dictionary<string, string> GetHandlerRefDisplays(
            EventHandler eventHandler,
            Dictionary<Guid, Dictionary<string, string>> refDisplayLookup)
        {
            // Null when there is no handler, no lookup, or no bindings for the handler's id.
            if (eventHandler == null || refDisplayLookup == null) return null;
            return refDisplayLookup.TryGetValue(eventHandler.Id, out var map) ? map : null;
        }

        private string GetRefDisplayHash(EventDescription evt, OutputDevice device)
        {
            // Display hashes attach only to devices of type "melravik", looked up by device
            // hash ignoring case.
            if (device == null || ResolveDeviceType(device) != DeviceType.WindowsPlayer) return null;
            // The map is the handler's group from BuildRefDisplayLookup, so only bindings whose
            // device hash appeared in outputDevices can match here.
            var map = evt?.Settings?.RefDisplayHashes;
            if (map == null || string.IsNullOrWhiteSpace(device.Hash)) return null;
            return map.TryGetValue(device.Hash, out var displayHash) ? displayHash : null;
        }
    }
}
