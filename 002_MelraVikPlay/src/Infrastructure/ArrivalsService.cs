/*
 * Tracks the Arrivals plugin's PlaySound and PlaySoundSettings external operations, keeps
 * per-display state and the screen settings the plugin returns, and sends sound files to those
 * displays. Registration is learned from discovery passes (a timer that keeps running while a
 * PlaySound module is registered) and from operation-changed events. Both paths update the shared
 * registeredModuleIds, _arrivalsDevices and the settings-registered flag. Displays come from
 * terminal settings and from parsed settings responses. Playback resolves displays by handler or
 * device code, optionally filters them by order visibility after fetching missing settings, then
 * holds per-display locks while sending and waiting. It reports whether the caller should use the
 * local speaker, and settings requests are throttled with only one background request at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Interacts with the external operations of the Arrivals plugin:
    /// discovers PlaySound and PlaySoundSettings and plays sounds on Arrivals displays.
    /// </summary>
    public class ArrivalsService : PlaySoundServiceBase, IArrivalsService
    {
        /// <summary>Arrivals external service.</summary>
        public const string ServiceName = "Brarovo.Front.Api.DigitalSignage.Arrivals";

        /// <summary>Arrivals operation to play a sound on screens.</summary>
        public const string OperationName = "PlaySound";

        /// <summary>Arrivals operation returning screen settings.</summary>
        public const string SoundSettingsOperationName = "PlaySoundSettings";

        /// <summary>Identifier of the built-in Arrivals plugin instance.</summary>
        public const int ArrivalsModuleId = 21083618;

        /// <summary>
        /// Defaults used when the constructor gets null: rediscovery every 60 s, 3 call retries and
        /// a 3 s voice timeout. Settings count as stale after 60 s, and RequestSettingsIfNeeded
        /// never asks again sooner than 15 s after the last request.
        /// </summary>
        private const int DefaultRediscoveryIntervalSeconds = 60;
        private const int DefaultCallRetryCount = 3;
        private const int DefaultVoiceTimeoutSeconds = 3;
        private const int DefaultSettingsRefreshIntervalSeconds = 60;
        private const int MinimumSettingsRequestIntervalSeconds = 15;

        /// <summary>Maximum wait for settings requested because of a display unknown in the settings.</summary>
        private static readonly TimeSpan UnknownDisplayRefreshTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Throttle for requests triggered by displays missing from the settings.
        /// EnsureDisplaySettingsAsync starts at most one such request per 5 s, and callers inside
        /// that window go on with the settings already held.
        /// </summary>
        private const int UnknownDisplayRefreshIntervalSeconds = 5;
        /// <summary>
        /// Operation name matched during discovery; same text as OperationName.
        /// </summary>
        private readonly string PlaySoundMethod = "PlaySound";

        /// <summary>Arrivals displays, key - display code (displayCode).</summary>
        private readonly ConcurrentDictionary<string, ArrivalsDeviceState> _arrivalsDevices = new ConcurrentDictionary<string, ArrivalsDeviceState>();

        /// <summary>Received from Arrivals plugin screen settings, key - pluginModuleId.</summary>
        private readonly ConcurrentDictionary<int, ArrivalsSoundSettings> _arrivalsSettings = new ConcurrentDictionary<int, ArrivalsSoundSettings>();

        /// <summary>Arrivals modules no longer registered (last received settings are retained).</summary>
        private readonly ConcurrentDictionary<int, byte> unloadedModuleIds = new ConcurrentDictionary<int, byte>();

        /// <summary>Last received screen settings, key - pluginModuleId.</summary>
        private readonly ConcurrentDictionary<int, string> _lastSettingsJson = new ConcurrentDictionary<int, string>();

        /// <summary>PlaySoundSettings signal state: -1 unknown, 0 not registered, 1 registered (updated from registration operation events).</summary>
        private int soundSettingsState = -1;

        /// <summary>True if PlaySoundSettings is registered.</summary>
        private bool SoundSettingsRegistered => Volatile.Read(ref soundSettingsState) == 1;

        /// <summary>
        /// _rediscoverySync guards _rediscoveryTimer and _stopped together, so no timer can be
        /// created after Stop has run. _lastSettingsRequestUtc starts at MinValue, so the first
        /// RequestSettingsIfNeeded check treats the settings as stale.
        /// </summary>
        private readonly object _rediscoverySync = new object();
        private Timer _rediscoveryTimer;
        private DateTime _lastSettingsRequestUtc = DateTime.MinValue;

        /// <summary>Whether Arrivals became unavailable (module lost or not found on startup).</summary>
        private volatile bool _arrivalsLost;

        private readonly int _rediscoveryIntervalSeconds;

        /// <summary>
        /// _stopped is set by Stop and read under _rediscoverySync. _settingsRefreshInProgress and
        /// settingsRequestPending are 0/1 flags changed only through Interlocked calls. The first
        /// marks a background settings request as running; the second asks that running request to
        /// start one more when it ends.
        /// </summary>
        private bool _stopped;
        private int settingsRequestPending;
        private int _settingsRefreshInProgress;

        /// <summary>
        /// _unknownDisplayRefreshTask is the in-flight settings request that concurrent playback
        /// calls share, and _lastUnknownDisplayRefreshUtc throttles new ones. Both change only
        /// under _unknownDisplayRefreshSync.
        /// </summary>
        private readonly object _unknownDisplayRefreshSync = new object();
        private Task _unknownDisplayRefreshTask;
        private DateTime _lastUnknownDisplayRefreshUtc = DateTime.MinValue;
        private readonly ArrivalsKnownDisplays knownDisplays;

        /// <inheritdoc />
        public ArrivalsDisplaySettings GetLastKnownDisplay(string displayCode, out int schemaVersion)
        {
            // Answers from knownDisplays, which ApplyArrivalsSettings feeds with every parsed
            // settings response through Remember.
            return knownDisplays.Find(displayCode, out schemaVersion);
        }

        /// <summary>
        /// Null arguments fall back to the defaults above: 60 s rediscovery here, while the base
        /// class receives 3 retries and a 3 s timeout when those are null.
        /// </summary>
        public ArrivalsService(IPluginLogger log, int? rediscoveryIntervalSeconds = null, int? callRetryCount = null, int? voiceTimeoutSeconds = null, string knownDisplaysFilePath = null)
            : base(log, callRetryCount ?? DefaultCallRetryCount, voiceTimeoutSeconds ?? DefaultVoiceTimeoutSeconds)
        {
            _rediscoveryIntervalSeconds = rediscoveryIntervalSeconds ?? DefaultRediscoveryIntervalSeconds;
            knownDisplays = new ArrivalsKnownDisplays(log, knownDisplaysFilePath);
        }

        /// <summary>Discovers Arrivals operations and logs the result without starting rediscovery.</summary>
        public void Discover()
        {
            // The result of DiscoverOperations is dropped here; OnArrivalsSettingsChangedAsync
            // calls it directly when it needs that result.
            DiscoverOperations();
        }

        /// <summary>
        /// Applies discovered Arrivals operations: registers PlaySound modules, removes lost ones
        /// and updates the PlaySoundSettings state.
        /// </summary>
        protected override void ApplyDiscoveredOperations(List<(int moduleId, string serviceName, string operationName)> operations)
        {
            // Rebuilds from this pass alone the set of modules exposing PlaySound; modules in
            // registeredModuleIds but absent from it are treated as gone in the second loop. The
            // settings flag is also recomputed from scratch, so a pass that doesn't see
            // PlaySoundSettings turns it off.
            HashSet<int> playSoundModuleIds = new HashSet<int>();
            bool soundSettingsRegistered = false;
            foreach ((int pluginModuleId, string service, string operation) in operations)
            {
                if (!string.Equals(service, ArrivalsService.ServiceName, StringComparison.OrdinalIgnoreCase)) continue;

                if (string.Equals(operation, ArrivalsService.SoundSettingsOperationName, StringComparison.OrdinalIgnoreCase))
                {
                    soundSettingsRegistered = true;
                    continue;
                }

                if (!string.Equals(operation, PlaySoundMethod, StringComparison.OrdinalIgnoreCase)) continue;

                playSoundModuleIds.Add(pluginModuleId);
                // Must be read before the assignment below. A module counts as newly discovered
                // only when it wasn't in registeredModuleIds. That choice picks the restore,
                // discovery or rediscovery log line and resets the not-registered log throttle.
                bool wasDiscovered = !registeredModuleIds.ContainsKey(pluginModuleId);
                registeredModuleIds[pluginModuleId] = 0;
                // A module that shows up again leaves unloadedModuleIds, so its last settings
                // count again and IsArrivalsUnloaded can turn false.
                MarkModuleLoaded(pluginModuleId);
                if (wasDiscovered) ResetNotRegisteredLogged();

                if (wasDiscovered && _arrivalsLost)
                {
                    _arrivalsLost = false;
                    _log.Info($"[Arrivals] Arrivals appeared after it was unavailable: pluginModuleId={pluginModuleId}. Routing to Arrivals is restored");
                }
                else if (wasDiscovered)
                {
                    _log.Info($"[Arrivals] Arrivals device discovered: pluginModuleId={pluginModuleId}");
                }
                else
                {
                    _log.Debug($"[Arrivals] Arrivals device rediscovered: pluginModuleId={pluginModuleId}");
                }
            }

            // Iterates a snapshot of the keys so entries can be removed inside the loop. Every
            // module not seen in this pass loses its displays and is marked unloaded. It also sets
            // _arrivalsLost, which stays set until a later pass finds a new module.
            foreach (int pluginModuleId in registeredModuleIds.Keys.ToList())
            {
                if (playSoundModuleIds.Contains(pluginModuleId)) continue;

                registeredModuleIds.TryRemove(pluginModuleId, out _);
                foreach (KeyValuePair<string, ArrivalsDeviceState> pair in _arrivalsDevices.ToList())
                {
                    if (pair.Value.ModuleId != pluginModuleId) continue;
                    _arrivalsDevices.TryRemove(pair.Key, out _);
                    _log.Warn($"[Arrivals] Display displayCode={pair.Key} (moduleId={pluginModuleId}) is no longer registered - removed");
                }

                _log.Warn($"[Arrivals] Arrivals device pluginModuleId={pluginModuleId} is no longer registered - removed");
                MarkModuleUnloaded(pluginModuleId);
                _arrivalsLost = true;
            }

            // Logs only when the registered state actually changes, so a pass every 60 s stays
            // quiet.
            SetSoundSettingsRegistered(soundSettingsRegistered);
            _log.Debug($"[Arrivals] Discovery completed: Arrivals modules found = {registeredModuleIds.Count}, " + $"PlaySoundSettings registered = {soundSettingsRegistered}");
        }

        /// <summary>
        /// Startup discovery: logs the result and, if an Arrivals module is found, starts rediscovery.
        /// </summary>
        /// <returns>True if an Arrivals device (PlaySound) is registered.</returns>
        public bool DiscoverOnStartup()
        {
            // Rediscovery starts only when a PlaySound module was found. Otherwise the timer stays
            // off until a registration event or a settings-changed notification calls
            // EnsureRediscoveryStarted.
            Discover();
            if (registeredModuleIds.Count > 0)
            {
                EnsureRediscoveryStarted();
                return true;
            }

            // Marks Arrivals as lost, so the first module a later discovery pass finds logs that
            // routing is restored.
            _arrivalsLost = true;
            _log.Warn("[Arrivals] Arrivals plugin is not available: settings sync and sound output to Arrivals screens are not available. Routing to local speaker until Arrivals registers its operations.");
            return false;
        }

        /// <summary>Arrivals saved new settings in its configuration screen; request the settings.</summary>
        public Task OnArrivalsSettingsChangedAsync(CancellationToken cancellationToken = default)
        {
            // If DiscoverOperations returns false, PlaySoundSettings is set as registered;
            // otherwise the request below would be skipped by its registration check.
            if (!DiscoverOperations()) SetSoundSettingsRegistered(true);
            EnsureRediscoveryStarted();
            return RequestSettingsFromArrivalsAsync(cancellationToken);
        }

        /// <summary>Handles discovery of the PlaySoundSettings operation.</summary>
        private void OnSoundSettingsOperationChanged(ExternalOperationChangedEventArgs args)
        {
            // The flag follows the event both ways. On unregistration nothing else happens, and
            // the last parsed settings stay in _arrivalsSettings.
            SetSoundSettingsRegistered(args.Registered);
            if (!args.Registered) return;

            _log.Info($"[Arrivals] ExternalOperationChanged: {ArrivalsService.SoundSettingsOperationName} registered, " + $"pluginModuleId={args.PluginModuleId}, requesting Arrivals settings");
            EnsureRediscoveryStarted();
            // repeatIfBusy means a registration that arrives during a running background request
            // still gets a fresh request once that one finishes, because the running one may have
            // been issued before the operation existed.
            StartBackgroundSettingsRequest(repeatIfBusy: true);
        }

        /// <summary>Updates PlaySoundSettings registration state and logs the transition once.</summary>
        private void SetSoundSettingsRegistered(bool registered)
        {
            int value = registered ? 1 : 0;
            if (Interlocked.Exchange(ref soundSettingsState, value) != value)
            {
                _log.Info("[Arrivals] PlaySoundSettings is " + (registered ? "registered" : "not registered") + ": " + (registered ? "Arrivals settings can be requested" : "Arrivals settings are not requested until it is registered"));
            }
        }

        /// <summary><see cref="PlaySoundServiceBase.IsTrackedOperation"/>: also PlaySoundSettings of the Arrivals service.</summary>
        protected override bool IsTrackedOperation(string operationName)
        {
            // Both operation names are tracked, compared ignoring case.
            return string.Equals(operationName, ArrivalsService.SoundSettingsOperationName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(operationName, ArrivalsService.OperationName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary><see cref="PlaySoundServiceBase.ApplyOperationChanged"/>; PlaySoundSettings and PlaySound.</summary>
        protected override void ApplyOperationChanged(ExternalOperationChangedEventArgs args)
        {
            if (string.Equals(args.OperationName, ArrivalsService.SoundSettingsOperationName, StringComparison.OrdinalIgnoreCase))
            {
                OnSoundSettingsOperationChanged(args);
                return;
            }

            OnPlaySoundOperationChanged(args);
        }

        /// <summary>Handles appearance/disappearance of the Arrivals PlaySound operation as an external operation.</summary>
        private void OnPlaySoundOperationChanged(ExternalOperationChangedEventArgs args)
        {
            if (args.Registered)
            {
                // Same bookkeeping as a discovery pass does for a new module, but driven by the
                // event, so playback can go to Arrivals before the next rediscovery tick.
                registeredModuleIds[args.PluginModuleId] = 0;
                MarkModuleLoaded(args.PluginModuleId);
                ResetNotRegisteredLogged();
                _log.Info($"[Arrivals] ExternalOperationChanged: operation registered, pluginModuleId={args.PluginModuleId}");
                EnsureRediscoveryStarted();
                return;
            }

            // On removal the module and every display bound to it are dropped, so ResolveTargets
            // finds nothing for it and playback falls back to the local speaker. The displays
            // return when terminal settings or a later settings response add them again.
            registeredModuleIds.TryRemove(args.PluginModuleId, out _);
            MarkModuleUnloaded(args.PluginModuleId);

            int removed = 0;
            foreach (KeyValuePair<string, ArrivalsDeviceState> pair in _arrivalsDevices.ToList())
            {
                if (pair.Value.ModuleId != args.PluginModuleId) continue;
                _arrivalsDevices.TryRemove(pair.Key, out _);
                removed++;
            }

            if (removed > 0)
                _log.Warn($"[Arrivals] ExternalOperationChanged: operation removed, pluginModuleId={args.PluginModuleId}, " + $"displays removed={removed}. Switching to local speaker.");
            else _log.Info($"[Arrivals] ExternalOperationChanged: operation removed, pluginModuleId={args.PluginModuleId} (was not in the list)");
        }

        /// <summary>Arrivals is unloaded: last settings are applied to devices bound to displays.</summary>
        public bool IsArrivalsUnloaded => !unloadedModuleIds.IsEmpty && _arrivalsSettings.Keys.All(unloadedModuleIds.ContainsKey);

        /// <summary>
        /// Only modules that have delivered settings are recorded as unloaded. Example: settings
        /// are held only for 21083618; when it unregisters, unloadedModuleIds becomes {21083618},
        /// every settings key is in it, and IsArrivalsUnloaded turns true. If no settings were ever
        /// received, nothing is recorded and IsArrivalsUnloaded stays false.
        /// </summary>
        private void MarkModuleUnloaded(int moduleId)
        {
            if (_arrivalsSettings.ContainsKey(moduleId) && unloadedModuleIds.TryAdd(moduleId, 0))
            {
                _log.Info($"[Arrivals] Arrivals pluginModuleId={moduleId} is no longer registered: " + "its settings are not applied to devices bound to displays");
            }
        }

        /// <summary>
        /// Called on discovery, on registration events and for each applied settings response.
        /// </summary>
        private void MarkModuleLoaded(int moduleId)
        {
            unloadedModuleIds.TryRemove(moduleId, out _);
        }

        private void EnsureRediscoveryStarted()
        {
            lock (_rediscoverySync)
            {
                // Does nothing once Stop has run or while a timer already exists, so repeated
                // calls from events and discovery share one timer.
                if (_stopped || _rediscoveryTimer != null) return;
                // Math.Max keeps the period at least 1 s, so a configured 0 or negative value
                // becomes 1 s. The first tick comes one interval after start, not immediately.
                TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, _rediscoveryIntervalSeconds));
                _rediscoveryTimer = new Timer(_ => OnRediscoveryTick(), null, interval, interval);
                _log.Info($"[Arrivals] Rediscovery started, interval = {interval.TotalSeconds} s");
            }
        }

        private void StopRediscoveryTimer()
        {
            lock (_rediscoverySync)
            {
                _rediscoveryTimer?.Dispose();
                _rediscoveryTimer = null;
            }
        }

        private void OnRediscoveryTick()
        {
            try
            {
                Discover();
                // When a tick finds no PlaySound module, the timer stops itself. It restarts only
                // through EnsureRediscoveryStarted, from a registration event or a
                // settings-changed notification.
                if (registeredModuleIds.IsEmpty)
                {
                    StopRediscoveryTimer();
                    _log.Info("[Arrivals] Rediscovery stopped: Arrivals is not registered, waiting for Arrivals to register its operations");
                    return;
                }

                // While modules are registered, each tick also lets RequestSettingsIfNeeded
                // refresh stale or incomplete settings, subject to its 15 s throttle.
                RequestSettingsIfNeeded();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; an unhandled exception in a
                // System.Threading.Timer callback would end the process.
                _log.Error("[Arrivals] Rediscovery tick failed: " + ex.Message, ex);
            }
        }

        /// <summary>Stops rediscovery of the device.</summary>
        public void Stop()
        {
            // _stopped is set under the same lock EnsureRediscoveryStarted uses. A concurrent
            // start either finishes first, and its timer is disposed below, or it sees the flag
            // and creates nothing.
            lock (_rediscoverySync)
            {
                _stopped = true;
            }

            StopRediscoveryTimer();
        }

        /// <summary>
        /// Registers Arrivals devices from terminal settings.
        /// </summary>
        public void UpdateFromTerminalSettings(IEnumerable<OutputDevice> outputDevices)
        {
            if (outputDevices is null) return;

            // Only output devices of type "arrivals" (any case) with a positive ArrivalsModuleId
            // are used; a null Displays list is read as empty.
            foreach (OutputDevice od in outputDevices.Where(d => string.Equals(d?.Type, "arrivals", StringComparison.OrdinalIgnoreCase)))
            {
                if (od.ArrivalsModuleId <= 0) continue;

                foreach (DisplayInfo d in od.Displays ?? new List<DisplayInfo>())
                {
                    // Displays are keyed by DisplayCode, or by DisplayId when no code is set. Keys
                    // are case-sensitive because the dictionary uses the default string comparer.
                    string key = !string.IsNullOrWhiteSpace(d.DisplayCode) ? d.DisplayCode : d.DisplayId;
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        _log.Warn("[Arrivals] Display without DisplayCode and DisplayId (DisplayName='" + d.DisplayName + "') skipped");
                        continue;
                    }

                    // GetOrAdd is followed by overwriting every field. So an entry created earlier
                    // from a settings response, which has no handlers, takes on the terminal's
                    // module, login, handlers and audio output.
                    ArrivalsDeviceState device = _arrivalsDevices.GetOrAdd(key, k => new ArrivalsDeviceState { ModuleId = od.ArrivalsModuleId, Login = od.ArrivalsLogin });
                    device.ModuleId = od.ArrivalsModuleId;
                    device.Login = od.ArrivalsLogin;
                    device.DisplayCode = d.DisplayCode;
                    device.DisplayId = d.DisplayId;
                    device.DisplayName = d.DisplayName;
                    device.HandlerIds = d.HandlerIds;
                    device.AudioOutput = d.AudioOutput;

                    _log.Info($"[Arrivals] Display updated: displayCode={device.DisplayCode}, displayId={device.DisplayId}, moduleId={device.ModuleId}, login={device.Login}, name='{device.DisplayName}'");
                }
            }
        }

        /// <summary>Returns all known displays.</summary>
        public IReadOnlyCollection<ArrivalsDeviceState> GetDevices() => _arrivalsDevices.Values.ToList();

        /// <summary>
        /// Returns Arrivals displays subscribed to the given manager (given handlerId).
        /// </summary>
        public IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId)
        {
            // Targets are copies of the device state at this moment, so later updates to
            // _arrivalsDevices don't change a list already handed out. A device with null
            // HandlerIds never matches.
            List<ArrivalsTarget> targets = new List<ArrivalsTarget>();
            foreach (ArrivalsDeviceState device in _arrivalsDevices.Values)
            {
                if (device.HandlerIds is null || !device.HandlerIds.Contains(handlerId)) continue;
                targets.Add(new ArrivalsTarget
                {
                    ModuleId = device.ModuleId,
                    Login = device.Login,
                    DisplayId = device.DisplayId,
                    DisplayName = device.DisplayName,
                    Code = device.DisplayCode
                });
            }

            return targets;
        }

        /// <summary>
        /// Returns Arrivals displays of the manager on which the order is visible according to the received settings.
        /// </summary>
        public IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId, ArrivalsOrderContext context)
        {
            IReadOnlyList<ArrivalsTarget> targets = ResolveTargets(handlerId);
            // A null context means no filtering. Otherwise each target goes through
            // IsOrderVisibleOnTarget, which keeps any target whose settings are missing.
            if (context is null) return targets;

            return targets.Where(t => IsOrderVisibleOnTarget(t, context)).ToList();
        }

        /// <summary>
        /// Checks whether the order matches the conditions of the Arrivals display settings.
        /// </summary>
        public async Task<bool> IsOrderVisibleOnDeviceAsync(string deviceCode, ArrivalsOrderContext context, CancellationToken cancellationToken = default)
        {
            if (context is null) return true;

            // deviceCode is either "displayId:displayCode" or a bare code. A code that can't be
            // parsed is treated as unrestricted rather than hiding the order.
            if (!TryParseArrivalsDeviceId(deviceCode, out string displayId, out string displayCode))
            {
                _log.Info("[Arrivals] Visibility filter: failed to parse deviceCode '" + deviceCode + "', no restrictions");
                return true;
            }

            // The target always uses the built-in module id, so only settings from that module are
            // consulted. Missing settings are fetched first, waiting at most 2 s.
            ArrivalsTarget target = new ArrivalsTarget { ModuleId = ArrivalsService.ArrivalsModuleId, DisplayId = displayId, Code = displayCode };
            await EnsureDisplaySettingsAsync(new[] { target }, cancellationToken).ConfigureAwait(false);
            return IsOrderVisibleOnTarget(target, context);
        }

        /// <summary>Returns the display settings block from the last settings of the target's Arrivals module.</summary>
        private ArrivalsDisplaySettings FindDisplaySettings(ArrivalsTarget target)
        {
            // Returns null when the target is null, no settings came from its module, or no
            // display block has its code. Codes match ignoring case, and the first match wins.
            if (target is null || !_arrivalsSettings.TryGetValue(target.ModuleId, out ArrivalsSoundSettings settings)) return null;
            return settings?.Displays?.FirstOrDefault(d => d is not null && string.Equals(d.Code, target.Code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// If the targets were discovered but their settings are not loaded yet (the plugin was restarted),
        /// requests settings and waits for them to arrive (<see cref="UnknownDisplayRefreshTimeout"/>).
        /// </summary>
        private async Task EnsureDisplaySettingsAsync(IEnumerable<ArrivalsTarget> targets, CancellationToken cancellationToken)
        {
            // Nothing is requested while no PlaySound module is registered or PlaySoundSettings
            // isn't, because RequestSettingsFromArrivalsAsync would skip the call anyway.
            if (registeredModuleIds.IsEmpty || !SoundSettingsRegistered) return;

            // A display is unknown when its target has a code but no display block in the held
            // settings. Targets without a code are never waited for.
            List<string> unknownDisplays = targets.Where(t => t is not null && !string.IsNullOrWhiteSpace(t.Code) && FindDisplaySettings(t) is null)
                .Select(t => t.Code).ToList();
            if (unknownDisplays.Count == 0) return;

            Task refreshTask;
            lock (_unknownDisplayRefreshSync)
            {
                // Only one refresh runs at a time; if one is in flight, this caller joins it
                // instead of starting another.
                if (_unknownDisplayRefreshTask == null || _unknownDisplayRefreshTask.IsCompleted)
                {
                    // Guard against a series of PlaySoundSettings requests while no settings have arrived
                    if (DateTime.UtcNow - _lastUnknownDisplayRefreshUtc < TimeSpan.FromSeconds(UnknownDisplayRefreshIntervalSeconds))
                        return;

                    _lastUnknownDisplayRefreshUtc = DateTime.UtcNow;
                    _log.Info("[Arrivals] Displays " + string.Join(", ", unknownDisplays) + " are missing in Arrivals settings, requesting settings before playback");
                    // Started with no cancellation token, so one caller's cancellation can't abort
                    // a request that other callers may be waiting on.
                    _unknownDisplayRefreshTask = RequestSettingsFromArrivalsAsync(default);
                }

                refreshTask = _unknownDisplayRefreshTask;
            }

            // Waits for the shared request or 2 s, whichever ends first. If the caller's token is
            // cancelled, the delay ends early and the check below throws. On a plain timeout,
            // playback goes on with the settings already held while the request keeps running.
            // Example: settings arrive after 3 s, so this call decides without them but the next
            // call finds them.
            if (await Task.WhenAny(refreshTask, Task.Delay(UnknownDisplayRefreshTimeout, cancellationToken)).ConfigureAwait(false) != refreshTask)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _log.Warn($"[Arrivals] Arrivals settings were not received within {UnknownDisplayRefreshTimeout.TotalSeconds} s, deciding by the last known settings");
            }
        }

        /// <summary>Evaluates order suitability for the Arrivals display target from the received settings.</summary>
        private bool IsOrderVisibleOnTarget(ArrivalsTarget target, ArrivalsOrderContext context)
        {
            // Every missing piece counts as visible: no code, no settings from the module, or no
            // block for the display all return true. So an order is never held back for lack of
            // data.
            if (target is null || string.IsNullOrWhiteSpace(target.Code))
            {
                _log.Info("[Arrivals] Visibility filter: display code is not set, no restrictions");
                return true;
            }

            if (!_arrivalsSettings.TryGetValue(target.ModuleId, out ArrivalsSoundSettings settings) || settings is null)
            {
                _log.Info($"[Arrivals] Visibility filter, display '{target.Code}': Arrivals settings (moduleId={target.ModuleId}) not received, no restrictions");
                // Also asks for settings in the background. RequestSettingsIfNeeded applies its
                // own throttle, so calling it once per target doesn't flood Arrivals.
                RequestSettingsIfNeeded();
                return true;
            }

            ArrivalsDisplaySettings display = FindDisplaySettings(target);
            if (display is null)
            {
                _log.Info("[Arrivals] Visibility filter, display '" + target.Code + "': display is missing in Arrivals settings, no restrictions; the Arrivals screen checks the order itself");
                return true;
            }

            // This is the only place a target can be filtered out; the evaluator's reason text is
            // logged either way.
            bool visible = ArrivalsVisibilityEvaluator.IsVisible(display, context, out string reason);
            _log.Info("[Arrivals] Visibility filter, display '" + target.Code + "': " + reason);
            return visible;
        }

        /// <summary>
        /// Returns known Arrivals displays with the given displayCode.
        /// </summary>
        public IReadOnlyList<ArrivalsTarget> ResolveTargetsByDisplayCode(string displayCode)
        {
            List<ArrivalsTarget> targets = new List<ArrivalsTarget>();
            // A null or blank code yields an empty list; codes compare ignoring case.
            if (string.IsNullOrWhiteSpace(displayCode)) return targets;

            foreach (ArrivalsDeviceState device in _arrivalsDevices.Values)
            {
                if (!string.Equals(device.DisplayCode, displayCode, StringComparison.OrdinalIgnoreCase)) continue;
                targets.Add(new ArrivalsTarget
                {
                    ModuleId = device.ModuleId,
                    Login = device.Login,
                    DisplayId = device.DisplayId,
                    DisplayName = device.DisplayName,
                    Code = device.DisplayCode ?? displayCode
                });
            }

            return targets;
        }

        /// <summary>Plays the sound file on Arrivals displays assigned to the request manager.</summary>
        /// <param name="soundFilePath">Path to the local sound file.</param>
        /// <param name="handlerId">Request manager - selects Arrivals displays.</param>
        /// <param name="context">The request order context. If set, displays not suited for the order are skipped.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Play result.</returns>
        public async Task<ArrivalsPlayResult> PlayOnDisplaysAsync(string soundFilePath, Guid handlerId, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default)
        {
            // A blank path can't be sent, so the caller is told to play locally.
            if (string.IsNullOrWhiteSpace(soundFilePath))
            {
                _log.Warn($"[Arrivals] soundFilePath is empty for handler '{handlerId}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            // This first check, with no specific module, covers the whole call. Each target is
            // checked again in the loop, because registration can change while this call waits for
            // locks.
            if (!IsPlaySoundRegistered(null, $"handler '{handlerId}'")) return NotRegisteredResult();

            // With an order context, settings for this handler's displays are fetched first, up to
            // 2 s, so the visibility filter below doesn't just let everything through.
            if (context is not null)
                await EnsureDisplaySettingsAsync(ResolveTargets(handlerId), cancellationToken).ConfigureAwait(false);

            IReadOnlyList<ArrivalsTarget> targets = ResolveTargets(handlerId, context);
            if (targets.Count == 0)
            {
                _log.Warn($"[Arrivals] No Arrivals display found for handler '{handlerId}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            // Locks are taken per distinct display key in ordinal order, so two calls that share
            // displays always lock them in the same sequence and can't deadlock. Example: if one
            // call's keys are B and A and another's are A and B, both lock A first, then B.
            List<string> displayKeys = targets
                .Select(t => GetPlaybackLockKey(t.Code)).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
            List<SemaphoreSlim> playbackLocks = displayKeys.Select(GetPlaybackLock).ToList();

            // Counts only the locks actually held, so the finally block releases just those. A
            // cancellation thrown while waiting for a lock leaves that lock uncounted.
            int acquiredLocks = 0;
            try
            {
                foreach (SemaphoreSlim playbackLock in playbackLocks)
                {
                    var lockWait = Stopwatch.StartNew();
                    await playbackLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                    lockWait.Stop();
                    acquiredLocks++;
                    // A wait of 50 ms or more means another phrase was holding the display, and it
                    // is logged.
                    if (lockWait.ElapsedMilliseconds >= 50)
                    {
                        _log.Info($"[Arrivals] Previous phrase is still playing on the display, waited {lockWait.ElapsedMilliseconds} ms before sending the next one");
                    }
                }

                int playedCount = 0;
                bool timedOut = false;
                bool notRegistered = false;

                foreach (ArrivalsTarget target in targets)
                {
                    // Cancellation is checked between targets; a cancelled call stops sending but
                    // still releases its locks in finally.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!IsPlaySoundRegistered(target.ModuleId, $"handler '{handlerId}', display '{target.DisplayName}'"))
                    {
                        notRegistered = true;
                        continue;
                    }

                    PlaySoundResponse response = await CallPlaySoundAsync(target.ModuleId, target.DisplayId, target.Code, soundFilePath, context, null, cancellationToken).ConfigureAwait(false);

                    if (response is not null && response.Accepted)
                    {
                        playedCount++;
                        _log.Info("[Arrivals] Sound sent to display '" + target.DisplayName + "' (" + target.DisplayId + ") of Arrivals '" +
                                  target.Login + "', accepted=true; playback is not confirmed by Arrivals");
                    }
                    else
                    {
                        string code = response?.ErrorCode ?? "EmptyResponse";
                        string message = response?.ErrorMessage ?? "Empty response from Arrivals";
                        LogNotAccepted(code, $"[Arrivals] Sound is not accepted (accepted=false). handler '{handlerId}' on " + $"display '{target.DisplayName}': {code} - {message}");
                        // A timeout is remembered because Arrivals may still play the phrase
                        // later; it suppresses the local fallback below.
                        if (IsTimeout(response)) timedOut = true;
                        // Operation-not-registered ends the loop, and the remaining targets are
                        // not tried.
                        if (IsOperationNotRegistered(response))
                        {
                            notRegistered = true;
                            break;
                        }
                    }
                }

                // The locks stay held during WaitPlaybackEndAsync, so a later phrase for the same
                // display can't be sent before this wait ends.
                if (playedCount > 0)
                {
                    await WaitPlaybackEndAsync(soundFilePath, cancellationToken).ConfigureAwait(false);
                }

                // Falls back only when nothing was accepted and nothing timed out. Example: first
                // display accepted, second timed out gives PlayedOnArrivals true, FallbackToLocal
                // false, count 1. Both refused with non-timeout errors gives FallbackToLocal true,
                // with ArrivalsNotRegistered true only if some target was not registered.
                return new ArrivalsPlayResult
                {
                    PlayedOnArrivals = playedCount > 0,
                    FallbackToLocal = playedCount == 0 && !timedOut,
                    PlayedDisplaysCount = playedCount,
                    ArrivalsNotRegistered = playedCount == 0 && !timedOut && notRegistered
                };
            }
            finally
            {
                // Releases the locks in reverse order of acquisition.
                for (int i = acquiredLocks - 1; i >= 0; i--)
                {
                    playbackLocks[i].Release();
                }
            }
        }

        /// <summary>Plays the sound file on an Arrivals device by deviceCode. Used after routing by manager.</summary>
        public async Task<ArrivalsPlayResult> PlayOnDeviceAsync(string soundFilePath, string deviceCode, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(soundFilePath))
            {
                _log.Warn($"[Arrivals] soundFilePath is empty for deviceCode '{deviceCode}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            // A device code that can't be parsed goes straight to the local speaker.
            if (!TryParseArrivalsDeviceId(deviceCode, out string displayId, out string displayCode))
            {
                _log.Warn("[Arrivals] Failed to parse deviceCode '" + deviceCode + "' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            // Registration of the built-in module is checked before waiting for the display lock
            // and again after it, because the operation may be removed while this call waits
            // behind another phrase.
            if (!IsPlaySoundRegistered(ArrivalsService.ArrivalsModuleId, $"deviceCode '{deviceCode}'")) return NotRegisteredResult();

            cancellationToken.ThrowIfCancellationRequested();
            // Same per-display lock as PlayOnDisplaysAsync, so both entry points play one phrase
            // at a time on a given display.
            SemaphoreSlim playbackLock = GetPlaybackLock(GetPlaybackLockKey(displayCode));
            var lockWait = Stopwatch.StartNew();
            await playbackLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            lockWait.Stop();
            if (lockWait.ElapsedMilliseconds >= 50)
            {
                _log.Info($"[Arrivals] Previous phrase is still playing on display '{displayCode}', waited {lockWait.ElapsedMilliseconds} ms");
            }

            try
            {
                if (!IsPlaySoundRegistered(ArrivalsService.ArrivalsModuleId, $"deviceCode '{deviceCode}'")) return NotRegisteredResult();

                PlaySoundResponse resp = await CallPlaySoundAsync(ArrivalsService.ArrivalsModuleId, displayId, displayCode, soundFilePath, context, null, cancellationToken).ConfigureAwait(false);

                if (resp is not null && resp.Accepted)
                {
                    _log.Info($"[Arrivals] Sound sent to Arrivals (moduleId={ArrivalsService.ArrivalsModuleId}, displayId={displayId}, displayCode={displayCode}), accepted=true; playback is not confirmed by Arrivals");
                    // The lock stays held through WaitPlaybackEndAsync, as in PlayOnDisplaysAsync.
                    await WaitPlaybackEndAsync(soundFilePath, cancellationToken).ConfigureAwait(false);
                    return new ArrivalsPlayResult { PlayedOnArrivals = true, FallbackToLocal = false, PlayedDisplaysCount = 1 };
                }

                string code = resp?.ErrorCode ?? "EmptyResponse";
                string message = resp?.ErrorMessage ?? "Empty response from Arrivals";
                LogNotAccepted(code, $"[Arrivals] Sound is not accepted (accepted=false) " + $"(moduleId={ArrivalsService.ArrivalsModuleId}, displayId={displayId}, displayCode={displayCode}): {code} - {message}");
                // A timeout keeps FallbackToLocal false. Any other refusal, or an empty response,
                // falls back, and ArrivalsNotRegistered is set when the response says the
                // operation isn't registered.
                return new ArrivalsPlayResult
                {
                    PlayedOnArrivals = false,
                    FallbackToLocal = !IsTimeout(resp),
                    PlayedDisplaysCount = 0,
                    ArrivalsNotRegistered = IsOperationNotRegistered(resp)
                };
            }
            finally
            {
                playbackLock.Release();
            }
        }

        private static ArrivalsPlayResult NotRegisteredResult()
        {
            // Tells the caller to use the local speaker because PlaySound isn't registered.
            return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true, ArrivalsNotRegistered = true };
        }

        /// <summary>
        /// Parses deviceCode of same-name local devices: "displayId:displayCode".
        /// If there is no ':' - deviceCode is a bare display code.
        /// </summary>
        public static bool TryParseArrivalsDeviceId(string deviceId, out string displayId, out string displayCode)
        {
            // Worked cases: "12:HALL" gives displayId 12 and code HALL, and "a:b:c" splits at the
            // first colon into a and b:c. ":HALL" (colon first) and "12:" (colon last) are taken
            // whole as codes. "12: " leaves an empty code and returns false, and null or blank
            // returns false with both outputs null.
            displayId = null;
            displayCode = null;

            if (string.IsNullOrWhiteSpace(deviceId)) return false;

            int colon = deviceId.IndexOf(':');
            if (colon > 0 && colon < deviceId.Length - 1)
            {
                displayId = deviceId.Substring(0, colon).Trim();
                displayCode = deviceId.Substring(colon + 1).Trim();
            }
            else
            {
                displayCode = deviceId.Trim();
            }

            return !string.IsNullOrWhiteSpace(displayCode);
        }

        protected override string ProductName => "Arrivals";

        protected override string PlaySoundServiceName => ServiceName;

        protected override void LogNotRegistered(string route, bool firstTime)
        {
            // The first not-registered notice is logged at Info and later ones at Debug, so
            // repeated calls while PlaySound is unregistered don't flood the log.
            if (firstTime)
            {
                _log.Info("[Arrivals] Arrivals PlaySound is not registered (" + route + "): Arrivals is not called, sound goes to the local speaker until Arrivals registers it");
            }
            else
            {
                _log.Debug("[Arrivals] Arrivals PlaySound is not registered (" + route + "), local speaker");
            }
        }

        protected override void LogPlaybackTimeout(int moduleId, string displayId, string code)
        {
            // Only logs; the play methods skip the local fallback on a timeout themselves.
            _log.Warn($"[Arrivals] Playback timeout (VoiceTimeout={CallTimeoutSeconds} s, moduleId={moduleId}, " + $"displayCode={code}) - Arrivals may accept it later, local fallback is skipped");
        }

        protected override void OnOperationNotRegisteredOnCall(int moduleId, int eventsVersion)
        {
            _log.Warn($"[Arrivals] PlaySound operation is not registered (moduleId={moduleId}): falling back to local speaker without retries");
            // A call reporting the operation missing triggers an immediate discovery pass, so
            // registration state and displays update without waiting for the next tick.
            Discover();
        }

        private void LogNotAccepted(string errorCode, string message)
        {
            // The not-registered code is logged as a warning; every other code, including
            // EmptyResponse, is logged as an error.
            if (string.Equals(errorCode, OperationNotRegisteredErrorCode, StringComparison.Ordinal))
            {
                _log.Warn(message);
                return;
            }

            _log.Error(message);
        }

        /// <summary>Returns received Arrivals settings, null - no settings have been received.</summary>
        public ArrivalsSoundSettings GetSoundSettings()
        {
            // Returns the first non-null settings in the dictionary's enumeration order, which
            // ConcurrentDictionary doesn't define; when only one module has sent settings, those
            // are returned.
            foreach (ArrivalsSoundSettings settings in _arrivalsSettings.Values)
            {
                if (settings is not null) return settings;
            }

            return null;
        }

        /// <summary>Requests sound settings from Arrivals (PlaySoundSettings) and parses them.</summary>
        public async Task RequestSettingsFromArrivalsAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!SoundSettingsRegistered)
            {
                _log.Debug("[Arrivals] PlaySoundSettings is not registered, settings request skipped");
                return;
            }

            // The timestamp is set before the call, so RequestSettingsIfNeeded measures its 15 s
            // and 60 s windows from the start of the last request, failed ones included.
            _lastSettingsRequestUtc = DateTime.UtcNow;
            // The operation-events version taken here lets the OperationRemoved handler tell
            // whether a registration event arrived during the call.
            int version = OperationEventsVersion;
            try
            {
                // Settings are always requested from the built-in module id. An empty reply is
                // only logged; ApplyArrivalsSettings then ignores it, and the previous settings
                // stay.
                string resp = await CallSoundSettingsAsync(ArrivalsService.ArrivalsModuleId, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(resp)) _log.Warn($"[Arrivals] Empty response to settings request (moduleId={ArrivalsService.ArrivalsModuleId})");

                ApplyArrivalsSettings(ArrivalsService.ArrivalsModuleId, resp);
            }
            catch (ExternalOperationCallingException ex) when (ex.Reason == ExternalOperationCallingExceptionReason.OperationRemoved)
            {
                _log.Warn($"[Arrivals] Arrivals plugin is not available (moduleId={ArrivalsService.ArrivalsModuleId}): " + "settings sync and sound output to Arrivals screens are not available");
                // Under registrationSync, the flag is cleared only if no operation event changed
                // the version meanwhile, so a registration that arrived during the failed call
                // isn't overwritten.
                lock (registrationSync)
                {
                    if (OperationEventsVersion == version) SetSoundSettingsRegistered(false);
                }
            }
            catch (Exception ex)
            {
                // Other failures are logged and not rethrown, so callers such as
                // EnsureDisplaySettingsAsync just see the task complete.
                _log.Error($"[Arrivals] Settings request failed (moduleId={ArrivalsService.ArrivalsModuleId}): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Requests settings from Arrivals if they are missing or have not been updated for too long.
        /// </summary>
        public void RequestSettingsIfNeeded()
        {
            if (registeredModuleIds.IsEmpty || !SoundSettingsRegistered) return;

            // Example: 10 s since the last request returns at once. At 30 s a request is made only
            // if some known display is missing from the settings. At 70 s a request is always made
            // because the settings are stale.
            TimeSpan sinceLastRequest = DateTime.UtcNow - _lastSettingsRequestUtc;
            if (sinceLastRequest < TimeSpan.FromSeconds(MinimumSettingsRequestIntervalSeconds)) return;

            bool stale = sinceLastRequest >= TimeSpan.FromSeconds(DefaultSettingsRefreshIntervalSeconds);
            if (!stale && !HasDisplaysMissingInSettings()) return;

            StartBackgroundSettingsRequest();
        }

        private void StartBackgroundSettingsRequest(bool repeatIfBusy = false)
        {
            // Only one background request runs at a time. The first caller flips
            // _settingsRefreshInProgress from 0 to 1 and runs the request. Others return, unless
            // repeatIfBusy asks for one more run after the current one.
            if (Interlocked.CompareExchange(ref _settingsRefreshInProgress, 1, 0) != 0)
            {
                if (!repeatIfBusy) return;
                // Setting pending and then retrying the exchange closes a race. If the running
                // task already cleared its flag and read pending before it was set, the retry
                // succeeds and this caller runs the request itself, clearing pending. Otherwise
                // the running task sees pending and starts another.
                Interlocked.Exchange(ref settingsRequestPending, 1);
                if (Interlocked.CompareExchange(ref _settingsRefreshInProgress, 1, 0) != 0) return;
                Interlocked.Exchange(ref settingsRequestPending, 0);
            }

            // Stamped before the task starts, so RequestSettingsIfNeeded calls that arrive
            // meanwhile are throttled.
            _lastSettingsRequestUtc = DateTime.UtcNow;
            // Runs on the thread pool and the task is discarded, so failures only reach the log.
            _ = Task.Run(async () =>
            {
                try
                {
                    await RequestSettingsFromArrivalsAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.Error("[Arrivals] Background settings refresh failed: " + ex.Message, ex);
                }
                finally
                {
                    // In-progress is cleared before pending is read, so the follow-up request can
                    // claim the flag; no follow-up starts after Stop.
                    Interlocked.Exchange(ref _settingsRefreshInProgress, 0);
                    if (Interlocked.Exchange(ref settingsRequestPending, 0) == 1 && !IsStopped())
                    {
                        StartBackgroundSettingsRequest();
                    }
                }
            });
        }

        private bool IsStopped()
        {
            lock (_rediscoverySync)
            {
                return _stopped;
            }
        }

        private bool HasDisplaysMissingInSettings()
        {
            // With no settings or no display list from the built-in module, any known display
            // counts as missing. Otherwise a display is missing when its code has no block in the
            // settings, compared ignoring case; displays without a code are ignored.
            if (!_arrivalsSettings.TryGetValue(ArrivalsService.ArrivalsModuleId, out ArrivalsSoundSettings settings) || settings?.Displays is null)
                return _arrivalsDevices.Count > 0;

            return _arrivalsDevices.Values.Any(device =>
                device is not null
                && !string.IsNullOrWhiteSpace(device.DisplayCode)
                && !settings.Displays.Any(display =>
                    display is not null && string.Equals(display.Code, device.DisplayCode, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Calls external operation of the Arrivals plugin - returns screen settings.</summary>
        protected virtual async Task<string> CallSoundSettingsAsync(int moduleId, CancellationToken cancellationToken)
        {
            // Task.Run moves the synchronous external call off the caller's thread. The token only
            // stops the call from starting, not a call already running. The argument sent is an
            // empty string, and the reply is the settings JSON.
            return await Task.Run(() => PluginContext.Operations.CallExternalOperation<string, string>(moduleId, ArrivalsService.ServiceName, ArrivalsService.SoundSettingsOperationName, string.Empty), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A response is used only if it parses as a JSON object with a displays array (name
        /// matched ignoring case). A blank, malformed or display-less response leaves the previous
        /// settings in place.
        /// </summary>
        public void ApplyArrivalsSettings(int moduleId, string settingsJson)
        {
            if (string.IsNullOrWhiteSpace(settingsJson)) return;

            ArrivalsSoundSettings parsed;
            List<ArrivalsDisplaySettings> displays;
            try
            {
                var root = JObject.Parse(settingsJson);
                if (root.GetValue("displays", StringComparison.OrdinalIgnoreCase) is not JArray)
                {
                    _log.Warn($"[Arrivals] Arrivals settings response has no displays (moduleId={moduleId}), the last received settings are kept: {settingsJson}");
                    return;
                }
                parsed = JsonConvert.DeserializeObject<ArrivalsSoundSettings>(settingsJson, ArrivalsService.PlaySoundJsonSettings);
                // changed only chooses the log line: the full JSON is logged when it differs, by
                // ordinal comparison, from the last reply for this module; otherwise a short
                // unchanged line is logged.
                bool changed = !_lastSettingsJson.TryGetValue(moduleId, out string previous) || !string.Equals(previous, settingsJson, StringComparison.Ordinal);
                _lastSettingsJson[moduleId] = settingsJson;
                if (changed)
                {
                    _log.Info($"[Arrivals settings] {settingsJson}");
                }
                else
                {
                    _log.Info($"[Arrivals settings] unchanged (moduleId={moduleId})");
                }
            }
            catch (JsonException ex)
            {
                // Only the exception type is logged at Warn; its message goes to Debug.
                _log.Warn($"[Arrivals] Failed to parse Arrivals settings (moduleId={moduleId}, " + $"error={ex.GetType().Name})");
                _log.Debug($"[Arrivals] Arrivals settings parse error (moduleId={moduleId}): {ex.Message}");
                return;
            }

            if (parsed is null) return;

            // Storing the settings and calling MarkModuleLoaded together mean a module that
            // replies again no longer counts toward IsArrivalsUnloaded.
            _arrivalsSettings[moduleId] = parsed;
            MarkModuleLoaded(moduleId);
            // knownDisplays receives every parsed response and is what GetLastKnownDisplay reads.
            knownDisplays.Remember(parsed);
            displays = parsed.Displays ?? new List<ArrivalsDisplaySettings>();
            _log.Info($"[Arrivals] Arrivals settings received (moduleId={moduleId}, schemaVersion={parsed.SchemaVersion}, displays={displays.Count})");
            foreach (ArrivalsDisplaySettings d in displays)
            {
                if (string.IsNullOrWhiteSpace(d.Code)) continue;

                // Each display with a code gets a device entry if it has none, and the entry is
                // bound to this module. New entries carry no HandlerIds, so
                // ResolveTargets(handlerId) skips them until terminal settings fill them in.
                // ResolveTargetsByDisplayCode and HasDisplaysMissingInSettings already see them.
                ArrivalsDeviceState device = _arrivalsDevices.GetOrAdd(d.Code, _ => new ArrivalsDeviceState { DisplayCode = d.Code });
                device.ModuleId = moduleId;
                device.DisplayCode = d.Code;
                _log.Debug($"[Arrivals] Display confirmed by Arrivals settings: displayCode={device.DisplayCode}, displayId={device.DisplayId}, name='{device.DisplayName}', moduleId={moduleId}");
            }
        }
    }
}
