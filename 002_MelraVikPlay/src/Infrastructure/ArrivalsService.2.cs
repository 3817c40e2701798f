/*
 * Routes sound playback to the displays of an external Arrivals plugin through platform external
 * operations, and keeps track of which plugin modules currently have PlaySound and
 * PlaySoundSettings registered. Two sources feed that registration state: a discovery snapshot of
 * all external operations, and ExternalOperationChanged events. Both are applied under
 * registrationSync, and a version counter stops an older snapshot from overwriting a newer event.
 * A device map built from terminal settings and Arrivals settings lets the play methods resolve
 * target displays and filter them by order visibility. They then take one semaphore per display,
 * call PlaySound with retries and a timeout, and hold the display for the sound's duration.
 * Settings are requested when PlaySoundSettings registers, on rediscovery timer ticks, and before
 * playback when a display has no settings yet, and every one of these routes is throttled.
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Делегирует воспроизведение звука пользовательскому плагину Arrivals через ExternalOperations.
    /// </summary>
    public class ArrivalsService : IArrivalsService
    {
        /// <summary>
        /// Discovery, change events and calls all match these service and operation names, and the
        /// matching in discovery and events ignores case.
        /// </summary>
        public const string ServiceName = "Brarovo.Front.Api.DigitalSignage.Arrivals";
        public const string OperationName = "PlaySound";
        public const string SoundSettingsOperationName = "PlaySoundSettings";
        /// <summary>
        /// Fixed module id used by device-code playback, device-code visibility checks, settings
        /// requests and HasDisplaysMissingInSettings; handler-based playback instead uses the
        /// ModuleId stored on each device.
        /// </summary>
        public const int ArrivalsModuleId = 21083618;
        private const int DefaultRediscoveryIntervalSeconds = 60;
        private const int DefaultCallRetryCount = 3;
        private const int DefaultVoiceTimeoutSeconds = 3;
        private const int DefaultSettingsRefreshIntervalSeconds = 60;
        /// <summary>
        /// RequestSettingsIfNeeded never starts a request within 15 s of the previous one; between
        /// 15 s and the 60 s refresh interval it starts one only when a known display is missing
        /// from the settings.
        /// </summary>
        private const int MinimumSettingsRequestIntervalSeconds = 15;
        /// <summary>
        /// EnsureDisplaySettingsAsync starts at most one new settings request per 5 s, and playback
        /// waits at most the 2 s timeout below for it.
        /// </summary>
        private const int UnknownDisplayRefreshIntervalSeconds = 5;
        private static readonly TimeSpan UnknownDisplayRefreshTimeout = TimeSpan.FromSeconds(2);
        private readonly IPluginLogger _log;
        /// <summary>
        /// Set when a PlaySound module disappears or startup finds none, and cleared by the first
        /// newly discovered module; it changes which message is logged when Arrivals comes back.
        /// </summary>
        private volatile bool _arrivalsLost;
        private readonly int _rediscoveryIntervalSeconds;
        private readonly int _callRetryCount;
        private readonly int _voiceTimeoutSeconds;
        /// <summary>
        /// Incremented under registrationSync for every relevant ExternalOperationChanged event;
        /// discovery and settings requests read it before their slow call and compare afterwards,
        /// so work based on state older than an event is not applied.
        /// </summary>
        private int operationEventsVersion;
        private const int DiscoverySnapshotAttempts = 3;
        /// <summary>
        /// Keyed by display code, or by DisplayId when the code is blank; filled by
        /// UpdateFromTerminalSettings and ApplyArrivalsSettings, and entries are dropped when their
        /// module unregisters PlaySound.
        /// </summary>
        private readonly ConcurrentDictionary<string, ArrivalsDeviceState> _arrivalsDevices = new ConcurrentDictionary<string, ArrivalsDeviceState>();
        /// <summary>
        /// Last parsed settings per module id; entries are replaced on each successful parse and
        /// are never removed here.
        /// </summary>
        private readonly ConcurrentDictionary<int, ArrivalsSoundSettings> _arrivalsSettings = new ConcurrentDictionary<int, ArrivalsSoundSettings>();
        /// <summary>
        /// Used as a set: only modules that already have settings are added, so IsArrivalsUnloaded
        /// reflects modules whose settings are known.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> unloadedModuleIds = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Raw settings JSON per module, kept only to log the full text when it differs from the
        /// previous response.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _lastSettingsJson = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Used as a set of module ids with PlaySound registered; whether it is empty, or contains
        /// a given id, decides whether sound goes to Arrivals or to the local speaker.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _arrivalsModuleIds = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Written with Interlocked.Exchange and read with Volatile.Read; starting at -1 makes the
        /// first SetSoundSettingsRegistered call always log, whichever value it sets.
        /// </summary>
        private int soundSettingsState = -1; // -1 unknown, 0 no settings operation, 1 available.
        /// <summary>
        /// Held while events and discovery results change the module set, so a snapshot is compared
        /// with and applied against a stable operationEventsVersion.
        /// </summary>
        private readonly object registrationSync = new object();
        /// <summary>
        /// 0/1 flag: 0 lets IsPlaySoundRegistered log the next skip at Info level; PlaySound
        /// registration resets it to 0.
        /// </summary>
        private int playSoundSkipLogged;
        /// <summary>
        /// Set to 1 when a repeat-if-busy request arrives while a background settings request runs;
        /// the running request then starts one more when it finishes.
        /// </summary>
        private int settingsRequestPending;
        /// <summary>
        /// One SemaphoreSlim(1,1) per normalized display code, created on first use and kept for
        /// the service's lifetime, so phrases on one display never overlap.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _playbackLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly object _rediscoverySync = new object();
        /// <summary>
        /// Created and disposed only under _rediscoverySync; once _stopped is true,
        /// EnsureRediscoveryStarted no longer creates it.
        /// </summary>
        private System.Threading.Timer _rediscoveryTimer;
        private bool _stopped;
        /// <summary>
        /// DateTime.MinValue makes the first throttling check see a huge interval, so the first
        /// request is never suppressed.
        /// </summary>
        private DateTime _lastSettingsRequestUtc = DateTime.MinValue;
        /// <summary>
        /// 0/1 flag claimed by compare-exchange, so only one background settings request runs at a
        /// time.
        /// </summary>
        private int _settingsRefreshInProgress;
        private readonly object _unknownDisplayRefreshSync = new object();
        /// <summary>
        /// Shared in-flight settings request for unknown displays; concurrent playbacks await the
        /// same task instead of each starting a request.
        /// </summary>
        private Task _unknownDisplayRefreshTask;
        private DateTime _lastUnknownDisplayRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Store of display settings built from received Arrivals settings and tied to the optional
        /// file path, read back by GetLastKnownDisplay.
        /// </summary>
        private readonly ArrivalsKnownDisplays knownDisplays;
        private const string OperationNotRegisteredErrorCode = "OperationNotRegistered";
        /// <summary>
        /// Same text as OperationName; discovery matches PlaySound through this field, ignoring
        /// case.
        /// </summary>
        private readonly string PlaySoundMethod = "PlaySound";
        /// <summary>
        /// The unknown state -1 counts as not registered, so settings are not requested before
        /// discovery or an event confirms PlaySoundSettings.
        /// </summary>
        private bool SoundSettingsRegistered
        {
            get { return Volatile.Read(ref soundSettingsState) == 1; }
        }

        /// <summary>
        /// Null arguments take the defaults of 60 s, 3 attempts and 3 s. A retry count of 0 makes
        /// CallPlaySoundAsync skip its loop and return CallFailed, and an interval below 1 s is
        /// raised to 1 s when the timer starts.
        /// </summary>
        public ArrivalsService(IPluginLogger log, int? rediscoveryIntervalSeconds = null, int? callRetryCount = null, int? voiceTimeoutSeconds = null, string knownDisplaysFilePath = null)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _rediscoveryIntervalSeconds = rediscoveryIntervalSeconds ?? DefaultRediscoveryIntervalSeconds;
            _callRetryCount = callRetryCount ?? DefaultCallRetryCount;
            _voiceTimeoutSeconds = voiceTimeoutSeconds ?? DefaultVoiceTimeoutSeconds;
            knownDisplays = new ArrivalsKnownDisplays(log, knownDisplaysFilePath);
        }

        /// <summary>
        /// Reads from the remembered-display store, not from _arrivalsSettings, so it can answer
        /// even before settings arrive from the live module.
        /// </summary>
        public ArrivalsDisplaySettings GetLastKnownDisplay(string displayCode, out int schemaVersion)
        {
            return knownDisplays.Find(displayCode, out schemaVersion);
        }

        /// <summary>
        /// Ignores the success flag: a discovery error is already logged by DiscoverOperations and
        /// leaves the state unchanged.
        /// </summary>
        public void Discover()
        {
            DiscoverOperations();
        }

        /// <summary>
        /// Takes a snapshot and applies it only when no ExternalOperationChanged event arrived
        /// while it was taken; for example, if an event raises the version from 4 to 5 during the
        /// call, the snapshot is dropped and taken again, up to 3 times. Returns false only when
        /// the operations list throws.
        /// </summary>
        private bool DiscoverOperations()
        {
            _log.Debug("[Arrivals] Discovery: GetExternalOperations() ...");

            try
            {
                for (int attempt = 0; attempt < DiscoverySnapshotAttempts; attempt++)
                {
                    var version = Volatile.Read(ref operationEventsVersion);
                    // The snapshot is taken outside the lock so a slow platform call does not
                    // block event handling; the version check inside the lock makes up for that.
                    var operations = GetExternalOperations().ToList();
                    lock (registrationSync)
                    {
                        if (operationEventsVersion == version)
                        {
                            ApplyDiscoveredOperations(operations);
                            return true;
                        }
                    }

                    _log.Debug("[Arrivals] Discovery result is older than ExternalOperationChanged, taking the list again");
                }

                _log.Debug("[Arrivals] Discovery result is not applied: ExternalOperationChanged keeps coming");
                return true; // Do not change registration state on unstable discovery.
            }
            catch (Exception ex)
            {
                // The false result makes OnArrivalsSettingsChangedAsync assume PlaySoundSettings
                // is registered and still try the settings request.
                _log.Error("[Arrivals] Error discovering devices: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Runs under registrationSync. For operations of this service, PlaySoundSettings only sets
        /// a flag, while each PlaySound adds its module id; afterwards every previously known id
        /// missing from this snapshot is removed together with its devices. Example: known {A, B},
        /// snapshot has PlaySound only for A, so B and its displays are removed and _arrivalsLost
        /// becomes true.
        /// </summary>
        private void ApplyDiscoveredOperations(IEnumerable<(int ModuleId, string OperationServiceName, string OperationName)> operations)
        {
            var seenArrivalsIds = new HashSet<int>();
            bool soundSettingsRegistered = false; // PlaySoundSettings is checked separately on every discovery.

            foreach (var op in operations)
            {
                var moduleId = op.ModuleId;
                var serviceName = op.OperationServiceName;
                var opName = op.OperationName;

                if (!string.Equals(serviceName, ServiceName, StringComparison.OrdinalIgnoreCase)) continue;

                if (string.Equals(opName, SoundSettingsOperationName, StringComparison.OrdinalIgnoreCase))
                {
                    soundSettingsRegistered = true; // Sound settings operation; the module is confirmed by PlaySound.
                    continue;
                }

                if (!string.Equals(opName, PlaySoundMethod, StringComparison.OrdinalIgnoreCase)) continue;

                seenArrivalsIds.Add(moduleId);

                // Checked before the assignment, so the new/rediscovered log message and the reset
                // of the skip-warning flag happen only on the first sighting.
                bool isNew = !_arrivalsModuleIds.ContainsKey(moduleId);
                _arrivalsModuleIds[moduleId] = 0;
                MarkModuleLoaded(moduleId); // The module is back after it was unloaded.
                // PlaySound is back: allow the skip warning once for the next unregistration.
                if (isNew) Interlocked.Exchange(ref playSoundSkipLogged, 0);

                // If Arrivals was not registered at the start, settings (PlaySoundSettings) are
                // requested on the first registration: see OnSoundSettingsOperationChanged.
                if (isNew && _arrivalsLost)
                {
                    _arrivalsLost = false;
                    _log.Info($"[Arrivals] Arrivals appeared after it was unavailable: pluginModuleId={moduleId}. Routing to Arrivals is restored");
                }
                else if (isNew)
                    _log.Info($"[Arrivals] Arrivals device discovered: pluginModuleId={moduleId}");
                else
                    _log.Debug($"[Arrivals] Arrivals device rediscovered: pluginModuleId={moduleId}");
            }

            // Remove plugins that are no longer available
            foreach (var moduleId in _arrivalsModuleIds.Keys.ToList())
            {
                // Comparing against ids seen in this snapshot means a module with only
                // PlaySoundSettings left also counts as gone.
                if (!seenArrivalsIds.Contains(moduleId))
                {
                    _arrivalsModuleIds.TryRemove(moduleId, out _);

                    // Removing the plugin invalidates the device list
                    foreach (var kv in _arrivalsDevices.ToList())
                    {
                        if (kv.Value.ModuleId == moduleId)
                        {
                            _arrivalsDevices.TryRemove(kv.Key, out _);
                            _log.Warn($"[Arrivals] Display displayCode={kv.Key} (moduleId={moduleId}) is no longer registered - removed");
                        }
                    }

                    _log.Warn($"[Arrivals] Arrivals device pluginModuleId={moduleId} is no longer registered - removed");

                    MarkModuleUnloaded(moduleId);
                    _arrivalsLost = true;
                }
            }

            // PlaySoundSettings missing from the snapshot sets the state to 0, so settings
            // requests stop until a discovery or event registers it again.
            SetSoundSettingsRegistered(soundSettingsRegistered);

            _log.Debug($"[Arrivals] Discovery completed: Arrivals modules found = {_arrivalsModuleIds.Count}, " + $"{SoundSettingsOperationName} registered = {soundSettingsRegistered}");
        }

        /// <summary>
        /// Starts the rediscovery timer only when a PlaySound module was found; otherwise
        /// registration events start it later, and playback goes to the local speaker meanwhile.
        /// </summary>
        public bool DiscoverOnStartup()
        {
            Discover();
            if (_arrivalsModuleIds.Count > 0)
            {
                EnsureRediscoveryStarted();
                return true;
            }

            _arrivalsLost = true;
            _log.Warn("[Arrivals] Arrivals plugin is not available: settings sync and sound output to Arrivals screens are not available. Routing to local speaker until Arrivals registers its operations.");
            return false;
        }

        /// <summary>
        /// When discovery throws, PlaySoundSettings is assumed registered so the request is still
        /// tried; that request sets the state back to false if the operation turns out to be
        /// missing.
        /// </summary>
        public Task OnArrivalsSettingsChangedAsync(CancellationToken cancellationToken = default)
        {
            if (!DiscoverOperations())
                SetSoundSettingsRegistered(true);
            EnsureRediscoveryStarted();
            return RequestSettingsFromArrivalsAsync(cancellationToken);
        }

        // Event of the PlaySoundSettings registration state in the management settings.
        private void OnSoundSettingsOperationChanged(ExternalOperationChangedEventArgs args)
        {
            SetSoundSettingsRegistered(args.Registered);
            if (!args.Registered) return;

            _log.Info($"[Arrivals] ExternalOperationChanged: {SoundSettingsOperationName} registered, " + $"pluginModuleId={args.PluginModuleId}, requesting Arrivals settings");
            EnsureRediscoveryStarted();
            StartBackgroundSettingsRequest(repeatIfBusy: true); // The background request can read a stale state.
        }

        // Only changes of the state are logged: the registration is checked often and mostly without changes.
        private void SetSoundSettingsRegistered(bool registered)
        {
            // Exchange returns the previous state, so only real transitions are logged; -1 to 0 on
            // the first call is also logged.
            var state = registered ? 1 : 0;
            if (Interlocked.Exchange(ref soundSettingsState, state) != state)
                _log.Info($"[Arrivals] {SoundSettingsOperationName} is " + (registered ? "registered" : "not registered") + ": " + (registered ? "Arrivals settings can be requested" : "Arrivals settings are not requested until it is registered"));
        }

        /// <summary>
        /// Overridable source of (module id, service, operation) tuples; the default reads the
        /// platform's current list of external operations.
        /// </summary>
        protected virtual IEnumerable<(int ModuleId, string OperationServiceName, string OperationName)> GetExternalOperations()
        {
            return Brarovo.Front.Api.PluginContext.Operations.GetExternalOperations();
        }

        // Subscription to the event about external operation registration:
        // registration or removal of the plugin rebuilds the devices list immediately.

        public void OnExternalOperationChanged(ExternalOperationChangedEventArgs args)
        {
            // Events for other services or other operations are ignored and do not bump the
            // version, so they never invalidate a discovery snapshot.
            if (args == null || !string.Equals(args.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
                return;

            var isSoundSettings = string.Equals(args.OperationName, SoundSettingsOperationName, StringComparison.OrdinalIgnoreCase);
            if (!isSoundSettings && !string.Equals(args.OperationName, OperationName, StringComparison.OrdinalIgnoreCase))
                return;

            lock (registrationSync)
            {
                // Bumped before handling, so a discovery that read the old version discards its
                // snapshot instead of undoing this event.
                operationEventsVersion++;
                if (isSoundSettings)
                {
                    OnSoundSettingsOperationChanged(args);
                    return;
                }
                OnPlaySoundOperationChanged(args);
            }
        }

        /// <summary>
        /// Registration adds the module, clears its unloaded mark, re-arms the skip warning and
        /// starts rediscovery; removal drops the module, marks it unloaded and removes every device
        /// bound to it.
        /// </summary>
        private void OnPlaySoundOperationChanged(ExternalOperationChangedEventArgs args)
        {
            if (args.Registered)
            {
                _arrivalsModuleIds[args.PluginModuleId] = 0;
                MarkModuleLoaded(args.PluginModuleId);
                Interlocked.Exchange(ref playSoundSkipLogged, 0); // The module is back: Allow the skip warning once.
                _log.Info($"[Arrivals] ExternalOperationChanged: operation registered, pluginModuleId={args.PluginModuleId}");
                EnsureRediscoveryStarted();
            }
            else
            {
                // After this removal, IsPlaySoundRegistered fails for this module, so playback to
                // its displays falls back to the local speaker.
                _arrivalsModuleIds.TryRemove(args.PluginModuleId, out _);
                MarkModuleUnloaded(args.PluginModuleId);
                var removed = 0;
                foreach (var kv in _arrivalsDevices.ToList())
                {
                    if (kv.Value.ModuleId == args.PluginModuleId)
                    {
                        _arrivalsDevices.TryRemove(kv.Key, out _);
                        removed++;
                    }
                }

                if (removed > 0)
                    _log.Warn($"[Arrivals] ExternalOperationChanged: operation removed, pluginModuleId={args.PluginModuleId}, displays removed={removed}. Switching to local speaker.");
                else
                    _log.Info($"[Arrivals] ExternalOperationChanged: operation removed, pluginModuleId={args.PluginModuleId} (was not in the list)");
            }
        }

        // True when every module whose settings were received is no longer registered.
        public bool IsArrivalsUnloaded
        {
            // False when nothing is marked unloaded. Only modules with settings are ever marked,
            // so the All check runs over a non-empty set: settings for {A, B} with {A} unloaded
            // gives false, with {A, B} unloaded gives true.
            get { return !unloadedModuleIds.IsEmpty && _arrivalsSettings.Keys.All(unloadedModuleIds.ContainsKey); }
        }

        private void MarkModuleUnloaded(int moduleId)
        {
            // TryAdd succeeds only for the first removal after a load, so the message is written
            // once per unload.
            if (_arrivalsSettings.ContainsKey(moduleId) && unloadedModuleIds.TryAdd(moduleId, 0))
                _log.Info($"[Arrivals] Arrivals pluginModuleId={moduleId} is no longer registered: its settings are not applied to devices bound to displays");
        }

        private void MarkModuleLoaded(int moduleId)
        {
            unloadedModuleIds.TryRemove(moduleId, out _);
        }

        // The periodic tick rediscovers the module operations while Arrivals is registered
        // and stops once no Arrivals module is registered any more.
        private void EnsureRediscoveryStarted()
        {
            // No-op after Stop or while a timer already exists, so repeated registrations never
            // create a second timer.
            lock (_rediscoverySync)
            {
                if (_stopped || _rediscoveryTimer != null) return;
                var interval = TimeSpan.FromSeconds(Math.Max(1, _rediscoveryIntervalSeconds));
                // The first tick fires after one full interval, not immediately, because discovery
                // has normally just run.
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

        /// <summary>
        /// Each tick rediscovers, stops the timer when no PlaySound module remains, and otherwise
        /// starts a throttled settings refresh; exceptions are logged so one failure does not end
        /// the schedule.
        /// </summary>
        private void OnRediscoveryTick()
        {
            try
            {
                Discover();
                if (_arrivalsModuleIds.IsEmpty)
                {
                    StopRediscoveryTimer();
                    _log.Info("[Arrivals] Rediscovery stopped: Arrivals is not registered, waiting for Arrivals to register its operations");
                    return;
                }

                RequestSettingsIfNeeded();
            }
            catch (Exception ex)
            {
                _log.Error("[Arrivals] Rediscovery tick failed: " + ex.Message, ex);
            }
        }

        public void Stop()
        {
            // _stopped is set under the same lock EnsureRediscoveryStarted uses, so a concurrent
            // registration cannot recreate the timer after Stop; running requests are not
            // cancelled.
            lock (_rediscoverySync) { _stopped = true; }
            StopRediscoveryTimer();
        }

        /// <summary>
        /// Only output devices of type "arrivals" (any case) with a positive module id are used.
        /// Existing entries are updated in place, and entries no longer present in the settings are
        /// kept.
        /// </summary>
        public void UpdateFromTerminalSettings(IEnumerable<OutputDevice> outputDevices)
        {
            if (outputDevices == null) return;

            foreach (var od in outputDevices.Where(d => string.Equals(d?.Type, "arrivals", StringComparison.OrdinalIgnoreCase)))
            {
                if (od.ArrivalsModuleId <= 0) continue;

                foreach (var display in od.Displays ?? new List<DisplayInfo>())
                {
                    // The display code wins as key, and DisplayId is used only when the code is
                    // blank; for example code "" and id "7" gives key "7", while entry.DisplayCode
                    // stays blank.
                    var key = !string.IsNullOrWhiteSpace(display.DisplayCode) ? display.DisplayCode : display.DisplayId;
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        _log.Warn($"[Arrivals] Display without DisplayCode and DisplayId (DisplayName='{display.DisplayName}') skipped");
                        continue;
                    }

                    // GetOrAdd may return an entry created by ApplyArrivalsSettings; every field
                    // is then overwritten below, so terminal settings supply login, handler ids
                    // and audio output.
                    var entry = _arrivalsDevices.GetOrAdd(key, _ => new ArrivalsDeviceState
                    {
                        ModuleId = od.ArrivalsModuleId,
                        Login = od.ArrivalsLogin
                    });

                    entry.ModuleId = od.ArrivalsModuleId;
                    entry.Login = od.ArrivalsLogin;
                    entry.DisplayCode = display.DisplayCode;
                    entry.DisplayId = display.DisplayId;
                    entry.DisplayName = display.DisplayName;
                    entry.HandlerIds = display.HandlerIds;
                    entry.AudioOutput = display.AudioOutput;

                    _log.Info($"[Arrivals] Display updated: displayCode={entry.DisplayCode}, displayId={entry.DisplayId}, moduleId={entry.ModuleId}, login={entry.Login}, name='{entry.DisplayName}'");
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while discovery or events change the map.
        /// </summary>
        public IReadOnlyCollection<ArrivalsDeviceState> GetDevices()
        {
            return _arrivalsDevices.Values.ToList();
        }

        /// <summary>
        /// Matches devices whose HandlerIds contain the handler; the device's module is not checked
        /// here, so IsPlaySoundRegistered is checked per target by the caller.
        /// </summary>
        public IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId)
        {
            var targets = new List<ArrivalsTarget>();
            foreach (var device in _arrivalsDevices.Values)
            {
                if (device.HandlerIds == null || !device.HandlerIds.Contains(handlerId)) continue;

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

        // With order context, targets whose visibility filter from Arrivals settings hides the order are excluded.
        public IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId, ArrivalsOrderContext context)
        {
            var targets = ResolveTargets(handlerId);
            if (context == null) return targets;
            return targets.Where(t => IsOrderVisibleOnTarget(t, context)).ToList();
        }

        /// <summary>
        /// Parses "displayId:code", builds a target on the fixed module, gives unknown settings a
        /// short chance to arrive, then evaluates visibility; a null context or an unparsable code
        /// means visible.
        /// </summary>
        public async Task<bool> IsOrderVisibleOnDeviceAsync(string deviceCode, ArrivalsOrderContext context, CancellationToken cancellationToken = default)
        {
            if (context == null) return true;

            if (!TryParseArrivalsDeviceId(deviceCode, out var displayId, out var displayCode))
            {
                _log.Info($"[Arrivals] Visibility filter: failed to parse deviceCode '{deviceCode}', no restrictions");
                return true;
            }

            var target = new ArrivalsTarget { ModuleId = ArrivalsModuleId, DisplayId = displayId, Code = displayCode };
            await EnsureDisplaySettingsAsync(new[] { target }, cancellationToken).ConfigureAwait(false);
            return IsOrderVisibleOnTarget(target, context);
        }

        /// <summary>
        /// Returns the first display section whose code equals the target's code, ignoring case, or
        /// null when the module has no settings or no displays list.
        /// </summary>
        private ArrivalsDisplaySettings FindDisplaySettings(ArrivalsTarget target)
        {
            if (target == null || !_arrivalsSettings.TryGetValue(target.ModuleId, out var settings) || settings?.Displays == null)
                return null;

            // Search by display code.
            return settings.Displays.FirstOrDefault(d => d != null && string.Equals(d.Code, target.Code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Does nothing unless PlaySound and PlaySoundSettings are registered and some target code
        /// has no display section. It then starts or joins one settings request and waits up to 2
        /// s. When a request finished less than 5 s ago and none is running, it returns at once and
        /// the last known settings are used.
        /// </summary>
        private async Task EnsureDisplaySettingsAsync(IEnumerable<ArrivalsTarget> targets, CancellationToken cancellationToken)
        {
            if (_arrivalsModuleIds.IsEmpty || !SoundSettingsRegistered) return;

            var unknownCodes = targets.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Code) && FindDisplaySettings(t) == null)
                                      .Select(t => t.Code)
                                      .ToList();
            if (unknownCodes.Count == 0) return;

            Task refreshTask;
            lock (_unknownDisplayRefreshSync)
            {
                if (_unknownDisplayRefreshTask == null || _unknownDisplayRefreshTask.IsCompleted)
                {
                    if (DateTime.UtcNow - _lastUnknownDisplayRefreshUtc < TimeSpan.FromSeconds(UnknownDisplayRefreshIntervalSeconds))
                        return;

                    _lastUnknownDisplayRefreshUtc = DateTime.UtcNow;
                    _log.Info($"[Arrivals] Displays {string.Join(", ", unknownCodes)} are missing in Arrivals settings, requesting settings before playback");
                    // Started without the caller's token, so cancelling one playback does not
                    // cancel the request that other playbacks share.
                    _unknownDisplayRefreshTask = RequestSettingsFromArrivalsAsync();
                }
                refreshTask = _unknownDisplayRefreshTask;
            }

            // Cancelling the token completes the delay, so WhenAny returns it and the check below
            // turns that into OperationCanceledException.
            var completed = await Task.WhenAny(refreshTask, Task.Delay(UnknownDisplayRefreshTimeout, cancellationToken)).ConfigureAwait(false);
            if (completed != refreshTask)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _log.Warn($"[Arrivals] Arrivals settings were not received within {UnknownDisplayRefreshTimeout.TotalSeconds} s, deciding by the last known settings");
            }
        }

        /// <summary>
        /// Any missing information means visible: a target with no code, a module with no settings
        /// yet, or a display absent from the settings; only a display with its own section is
        /// judged by ArrivalsVisibilityEvaluator.
        /// </summary>
        private bool IsOrderVisibleOnTarget(ArrivalsTarget target, ArrivalsOrderContext context)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.Code))
            {
                _log.Info("[Arrivals] Visibility filter: display code is not set, no restrictions");
                return true;
            }

            if (!_arrivalsSettings.TryGetValue(target.ModuleId, out var settings) || settings == null)
            {
                _log.Info($"[Arrivals] Visibility filter, display '{target.Code}': Arrivals settings (moduleId={target.ModuleId}) not received, no restrictions");
                // Throttled, so calling it on every visibility check starts at most one background
                // request per 15 s.
                RequestSettingsIfNeeded(); // The next time settings are checked again
                return true; // No basic parameters from Arrivals - no restrictions until they are received
            }

            var displaySettings = FindDisplaySettings(target);
            if (displaySettings == null)
            {
                // Settings received, but there is no section about the display:
                // no restrictions, Arrivals decides on the screen.
                _log.Info($"[Arrivals] Visibility filter, display '{target.Code}': display is missing in Arrivals settings, no restrictions; the Arrivals screen checks the order itself");
                return true;
            }

            var visible = ArrivalsVisibilityEvaluator.IsVisible(displaySettings, context, out var reason);
            _log.Info($"[Arrivals] Visibility filter, display '{target.Code}': {reason}");
            return visible;
        }

        /// <summary>
        /// Matches display codes ignoring case; a blank code returns an empty list; the target code
        /// falls back to the argument when the device has none.
        /// </summary>
        public IReadOnlyList<ArrivalsTarget> ResolveTargetsByDisplayCode(string displayCode)
        {
            var targets = new List<ArrivalsTarget>();
            if (string.IsNullOrWhiteSpace(displayCode)) return targets;

            foreach (var device in _arrivalsDevices.Values)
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

        /// <summary>
        /// Checks the path and PlaySound registration, refreshes settings when an order context is
        /// given, resolves visible targets, locks their displays, then calls each target in turn.
        /// It waits out the sound once if any display accepted it.
        /// </summary>
        public async Task<ArrivalsPlayResult> PlayOnDisplaysAsync(string soundFilePath, Guid handlerId, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(soundFilePath))
            {
                _log.Warn($"[Arrivals] soundFilePath is empty for handler '{handlerId}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            // A null module id means any module: playback proceeds when at least one PlaySound
            // module is registered, and each target's module is checked later.
            if (!IsPlaySoundRegistered(null, $"handler '{handlerId}'"))
                return NotRegisteredResult(); // Arrivals is not involved: The sound goes to the local speaker.

            // Settings may be stale after Arrivals is unloaded and registered again: the visibility rules must use the current settings.
            if (context != null)
                await EnsureDisplaySettingsAsync(ResolveTargets(handlerId), cancellationToken).ConfigureAwait(false);

            var targets = ResolveTargets(handlerId, context);
            if (targets.Count == 0)
            {
                _log.Warn($"[Arrivals] No Arrivals display found for handler '{handlerId}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            // Locks are taken in the order of display codes (ordinal) so that phrases sent to
            // several displays do not deadlock; phrases on the same display must not overlap.
            var lockKeys = targets.Select(t => GetPlaybackLockKey(t.Code)).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();
            // Keys are normalized, so codes "b", "A " and "a" give keys "B", "A", "A", and
            // distinct sorted gives [A, B]; two callers with overlapping displays always lock in
            // the same order.
            var playbackLocks = lockKeys.Select(GetPlaybackLock).ToList();
            // Counts locks actually taken, so when WaitAsync throws on cancellation, finally
            // releases only those.
            var acquiredLocks = 0;
            try
            {
                foreach (var playbackLock in playbackLocks)
                {
                    var lockWait = Stopwatch.StartNew();
                    await playbackLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                    lockWait.Stop();
                    acquiredLocks++;
                    // Waits of 50 ms or more mean another phrase held the display; shorter waits
                    // are not logged.
                    if (lockWait.ElapsedMilliseconds >= MinLoggedPauseMilliseconds)
                        _log.Info($"[Arrivals] Previous phrase is still playing on the display, waited {lockWait.ElapsedMilliseconds} ms before sending the next one");
                }

                var playedCount = 0;
                var timedOut = false;
                var notRegistered = false;
                foreach (var target in targets)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Checked per target because the module may have unregistered while this call
                    // waited for the locks.
                    if (!IsPlaySoundRegistered(target.ModuleId, $"handler '{handlerId}', display '{target.DisplayName}'"))
                    {
                        notRegistered = true;
                        continue;
                    }

                    // Targets are called one after another; each call can take up to the retry
                    // count times the voice timeout plus the retry delays.
                    var response = await CallPlaySoundAsync(target.ModuleId, target.DisplayId, target.Code, soundFilePath, context, null, cancellationToken).ConfigureAwait(false);
                    if (response != null && response.Accepted)
                    {
                        playedCount++;
                        _log.Info($"[Arrivals] Sound sent to display '{target.DisplayName}' ({target.DisplayId}) " + $"of Arrivals '{target.Login}', accepted=true; playback is not confirmed by Arrivals");
                    }
                    else
                    {
                        var errorCode = response?.ErrorCode ?? "EmptyResponse";
                        var errorMessage = response?.ErrorMessage ?? "Empty response from Arrivals";
                        LogNotAccepted(errorCode, $"[Arrivals] Sound is not accepted (accepted=false). handler '{handlerId}' on display '{target.DisplayName}': {errorCode} - {errorMessage}");
                        // A timeout suppresses the local fallback below, because Arrivals may
                        // still play the sound later.
                        if (IsTimeout(response)) timedOut = true;
                        if (IsOperationNotRegistered(response))
                        {
                            notRegistered = true;
                            break; // The module is unavailable: calls to the other displays would fail in exactly the same way.
                        }
                    }
                }

                // One wait covers all displays while every lock is still held, so the next phrase
                // on any of them starts after this one.
                if (playedCount > 0)
                    await WaitPlaybackEndAsync(soundFilePath, cancellationToken).ConfigureAwait(false);

                // Example: two targets, one accepted, so PlayedOnArrivals is true with count 1 and
                // no fallback; none accepted and one timed out gives no fallback and
                // ArrivalsNotRegistered false.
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
                // Release in the reverse order with taken locks only
                for (var i = acquiredLocks - 1; i >= 0; i--)
                    playbackLocks[i].Release();
            }
        }

        /// <summary>
        /// Same flow as PlayOnDisplaysAsync for a single "displayId:code" device on the fixed
        /// module, without the visibility filter: one lock, one call, and a wait for the sound when
        /// it is accepted.
        /// </summary>
        public async Task<ArrivalsPlayResult> PlayOnDeviceAsync(string soundFilePath, string deviceCode, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(soundFilePath))
            {
                _log.Warn($"[Arrivals] soundFilePath is empty for deviceCode '{deviceCode}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            if (!TryParseArrivalsDeviceId(deviceCode, out var displayId, out var displayCode))
            {
                _log.Warn($"[Arrivals] Failed to parse deviceCode '{deviceCode}' - falling back to local speaker");
                return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true };
            }

            if (!IsPlaySoundRegistered(ArrivalsModuleId, $"deviceCode '{deviceCode}'"))
                return NotRegisteredResult();

            // Checked before waiting for the lock; WaitAsync also observes the token, and the lock
            // is taken outside try, so a cancelled wait needs no release.
            cancellationToken.ThrowIfCancellationRequested();
            var playbackLock = GetPlaybackLock(GetPlaybackLockKey(displayCode));
            var lockWait = Stopwatch.StartNew();
            await playbackLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            lockWait.Stop();
            if (lockWait.ElapsedMilliseconds >= MinLoggedPauseMilliseconds)
                _log.Info($"[Arrivals] Previous phrase is still playing on display '{displayCode}', waited {lockWait.ElapsedMilliseconds} ms");
            try
            {
                // Another phrase may have brought the module offline while the lock was waiting.
                if (!IsPlaySoundRegistered(ArrivalsModuleId, $"deviceCode '{deviceCode}'"))
                    return NotRegisteredResult();

                var response = await CallPlaySoundAsync(ArrivalsModuleId, displayId, displayCode, soundFilePath, context, null, cancellationToken).ConfigureAwait(false);
                if (response != null && response.Accepted)
                {
                    _log.Info($"[Arrivals] Sound sent to Arrivals (moduleId={ArrivalsModuleId}, displayId={displayId}, displayCode={displayCode}), " + $"accepted=true; playback is not confirmed by Arrivals");
                    await WaitPlaybackEndAsync(soundFilePath, cancellationToken).ConfigureAwait(false);
                    return new ArrivalsPlayResult
                    {
                        PlayedOnArrivals = true,
                        FallbackToLocal = false,
                        PlayedDisplaysCount = 1
                    };
                }

                var errorCode = response?.ErrorCode ?? "EmptyResponse";
                var errorMessage = response?.ErrorMessage ?? "Empty response from Arrivals";
                LogNotAccepted(errorCode, $"[Arrivals] Sound is not accepted (accepted=false) (moduleId={ArrivalsModuleId}, displayId={displayId}, displayCode={displayCode}): {errorCode} - {errorMessage}");
                // A timeout gives no local fallback; an OperationNotRegistered response sets
                // ArrivalsNotRegistered while FallbackToLocal stays true.
                return new ArrivalsPlayResult
                {
                    PlayedOnArrivals = false,
                    FallbackToLocal = !IsTimeout(response),
                    PlayedDisplaysCount = 0,
                    ArrivalsNotRegistered = IsOperationNotRegistered(response)
                };
            }
            finally
            {
                playbackLock.Release();
            }
        }

        // The warning about the unregistered module is written once since the last registration of PlaySound.
        private bool IsPlaySoundRegistered(int? moduleId, string route)
        {
            // moduleId=null means any module.
            if (moduleId.HasValue ? _arrivalsModuleIds.ContainsKey(moduleId.Value) : !_arrivalsModuleIds.IsEmpty)
                return true;

            // Exchange to 1 returns 0 only for the first skip since PlaySound last registered;
            // that skip is logged at Info, and the following ones at Debug.
            if (Interlocked.Exchange(ref playSoundSkipLogged, 1) == 0)
                _log.Info($"[Arrivals] Arrivals PlaySound is not registered ({route}): Arrivals is not called, sound goes to the local speaker until Arrivals registers it");
            else
                _log.Debug($"[Arrivals] Arrivals PlaySound is not registered ({route}), local speaker");
            return false;
        }

        /// <summary>
        /// Used when PlaySound is not registered: nothing is sent to Arrivals and the caller plays
        /// locally.
        /// </summary>
        private static ArrivalsPlayResult NotRegisteredResult()
        {
            return new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true, ArrivalsNotRegistered = true };
        }

        /// <summary>
        /// Matches the error code CallPlaySoundAsync returns for OperationNotFound, compared
        /// ordinally.
        /// </summary>
        private static bool IsOperationNotRegistered(PlaySoundResponse response)
        {
            return response != null && string.Equals(response.ErrorCode, OperationNotRegisteredErrorCode, StringComparison.Ordinal);
        }

        /// <summary>
        /// Trim and invariant upper case make "a1 " and "A1" share a lock; a null code becomes "",
        /// so targets without a code share one lock.
        /// </summary>
        private static string GetPlaybackLockKey(string displayCode)
        {
            return (displayCode ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// GetOrAdd returns the stored instance, so all callers for one key wait on the same
        /// semaphore.
        /// </summary>
        private SemaphoreSlim GetPlaybackLock(string key)
        {
            return _playbackLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        // Phrase length comes from AudioDurationHelper, so the next phrase on a display waits until this one has played.
        protected virtual TimeSpan GetSoundDuration(string soundFilePath)
        {
            // An unknown duration becomes zero, and WaitPlaybackEndAsync then returns at once
            // without holding the display.
            return AudioDurationHelper.TryGetDuration(soundFilePath) ?? TimeSpan.Zero;
        }

        /// <summary>
        /// Waits for the duration plus 250 ms, capped at 60 s; for example 3.2 s waits 3.45 s and
        /// 70 s waits 60 s. Cancellation throws out to the play method, whose finally releases the
        /// locks.
        /// </summary>
        private async Task WaitPlaybackEndAsync(string soundFilePath, CancellationToken cancellationToken)
        {
            var duration = GetSoundDuration(soundFilePath);
            if (duration <= TimeSpan.Zero) return;

            var wait = duration + PlaybackTailGap;
            if (wait > MaxPlaybackWait) wait = MaxPlaybackWait;

            _log.Info($"[Arrivals] Next phrase on the same display will be sent after {wait.TotalSeconds:F2} s");
            await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Splits at the first colon when it has text on both sides: "12:A5" gives id "12" and code
        /// "A5". ":A5" and "12:" are kept whole as the code with a null id, and a blank input
        /// returns false.
        /// </summary>
        public static bool TryParseArrivalsDeviceId(string deviceId, out string displayId, out string displayCode)
        {
            displayId = null;
            displayCode = null;

            if (string.IsNullOrWhiteSpace(deviceId))
                return false;

            var sep = deviceId.IndexOf(':');
            if (sep > 0 && sep < deviceId.Length - 1)
            {
                displayId = deviceId.Substring(0, sep).Trim();
                displayCode = deviceId.Substring(sep + 1).Trim();
            }
            else
            {
                displayCode = deviceId.Trim();
            }

            return !string.IsNullOrWhiteSpace(displayCode);
        }

        /// <summary>
        /// Serializes a camelCase request once and tries up to _callRetryCount times with a
        /// per-attempt timeout. Only NetworkProblem is retried; a missing operation triggers
        /// rediscovery and returns at once, other call errors stop retrying, and the result is
        /// always a response object.
        /// </summary>
        protected virtual async Task<PlaySoundResponse> CallPlaySoundAsync(int moduleId, string displayId, string code, string soundFilePath, ArrivalsOrderContext context, ITerminal terminal, CancellationToken cancellationToken)
        {
            var jsonSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            var request = JsonConvert.SerializeObject(new PlaySoundRequest
            {
                SoundFilePath = soundFilePath,
                DisplayId = displayId,
                Code = code,
                OrderId = context?.OrderId,
                KitchenOrderId = context?.KitchenOrderId
            }, jsonSettings);

            Exception lastException = null;

            for (var attempt = 0; attempt < _callRetryCount; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (attempt > 0)
                {
                    // Delay is 500 ms times 2^(attempt-1), capped at 8000 ms: attempt 1 waits 500,
                    // 2 waits 1000, 3 waits 2000, and from attempt 5 on the wait is 8000.
                    var delayMs = GetExponentialDelayMs(attempt);
                    _log.Info($"[Arrivals] Retry {attempt + 1}/{_callRetryCount} in {delayMs} ms ...");
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                }

                try
                {
                    // task timeout, operation does not support cancellationToken
                    var callTask = Task.Run(() => InvokePlaySoundOperation(moduleId, request, terminal));

                    // Each attempt waits at most the voice timeout; a cancelled token completes
                    // the delay early, and that is rethrown just below.
                    var completedTask = await Task.WhenAny(callTask, Task.Delay(TimeSpan.FromSeconds(_voiceTimeoutSeconds), cancellationToken)).ConfigureAwait(false);

                    if (completedTask != callTask)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // We don't wait for the call to be completed: Arrivals may accept it later.
                        // After a timeout, we log a warning and exit. No fallback to a local speaker.
                        callTask.ContinueWith(t => t.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                        _log.Warn($"[Arrivals] Playback timeout (VoiceTimeout={_voiceTimeoutSeconds} s, moduleId={moduleId}, displayCode={displayId}) - Arrivals may accept it later, local fallback is skipped");
                        // A timeout returns without retrying; the error code "Timeout" is what
                        // IsTimeout checks to suppress the local fallback.
                        return new PlaySoundResponse { Accepted = false, ErrorCode = "Timeout", ErrorMessage = "VoiceTimeout exceeded" };
                    }

                    var resultJson = await callTask.ConfigureAwait(false);

                    if (string.IsNullOrEmpty(resultJson))
                    {
                        _log.Warn($"[Arrivals] Empty response from Arrivals (moduleId={moduleId}, displayCode={displayId})");
                        return new PlaySoundResponse { Accepted = false, ErrorCode = "EmptyResponse", ErrorMessage = "Empty response from Arrivals" };
                    }

                    try
                    {
                        // A JSON body of "null" deserializes to null, and callers then report it
                        // as EmptyResponse.
                        return JsonConvert.DeserializeObject<PlaySoundResponse>(resultJson, jsonSettings);
                    }
                    catch (JsonException jsonEx)
                    {
                        _log.Warn($"[Arrivals] Failed to parse Arrivals response (moduleId={moduleId}, displayCode={displayId}): {jsonEx.Message}. Response: {resultJson}");
                        return new PlaySoundResponse { Accepted = false, ErrorCode = "ParseError", ErrorMessage = "Failed to parse response" };
                    }
                }
                catch (ExternalOperationCallingException callEx) when (callEx.Reason == ExternalOperationCallingExceptionReason.OperationNotFound)
                {
                    // The module operation is not registered: retries are pointless,
                    // the local fallback must be fast.
                    _log.Warn($"[Arrivals] PlaySound operation is not registered (moduleId={moduleId}): falling back to local speaker without retries");
                    Discover(); // The external operation may have been removed.
                    // Returned without retries; callers recognize this error code through
                    // IsOperationNotRegistered and stop calling the remaining displays.
                    return new PlaySoundResponse { Accepted = false, ErrorCode = OperationNotRegisteredErrorCode, ErrorMessage = callEx.Message };
                }
                catch (ExternalOperationCallingException callEx) when (callEx.Reason == ExternalOperationCallingExceptionReason.NetworkProblem)
                {
                    lastException = callEx;
                    _log.Warn($"[Arrivals] NetworkProblem while calling PlaySound (attempt {attempt + 1}/{_callRetryCount}): {callEx.Message}");
                }
                catch (ExternalOperationCallingException callEx)
                {
                    lastException = callEx;
                    _log.Error($"[Arrivals] PlaySound call error (OperationFailed): {callEx.Message}");
                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
                {
                    lastException = ex;
                    _log.Error($"[Arrivals] Unexpected error while calling PlaySound: {ex.Message}", ex);
                    break;
                }
            }

            // Reached when retries are exhausted after NetworkProblem, after a break on another
            // error, or when the retry count is 0 and no attempt ran.
            return new PlaySoundResponse { Accepted = false, ErrorCode = "CallFailed", ErrorMessage = lastException?.Message ?? "Failed to call PlaySound" };
        }

        /// <summary>
        /// Overridable synchronous call of PlaySound on the given module; callers in this file pass
        /// a null terminal.
        /// </summary>
        protected virtual string InvokePlaySoundOperation(int moduleId, string request, ITerminal terminal)
        {
            return Brarovo.Front.Api.PluginContext.Operations.CallExternalOperation<string, string>(moduleId, ServiceName, OperationName, request, terminal);
        }

        // A missing PlaySound operation is expected while Arrivals is unloaded, so it is logged at Warn level.
        private void LogNotAccepted(string errorCode, string message)
        {
            // Other rejection codes, such as Timeout, EmptyResponse or ParseError, are logged as
            // errors.
            if (string.Equals(errorCode, OperationNotRegisteredErrorCode, StringComparison.Ordinal))
                _log.Warn(message);
            else
                _log.Error(message);
        }

        private static int GetExponentialDelayMs(int attempt)
        {
            return (int)Math.Min(500 * Math.Pow(2, attempt - 1), 8000);
        }

        private static bool IsTimeout(PlaySoundResponse response)
        {
            // Compared ignoring case, unlike the ordinal OperationNotRegistered check, and matches
            // the "Timeout" code set by CallPlaySoundAsync.
            return response != null && string.Equals(response.ErrorCode, "Timeout", StringComparison.OrdinalIgnoreCase);
        }

        // Returns the settings of any module that sent them.
        public ArrivalsSoundSettings GetSoundSettings()
        {
            foreach (var settings in _arrivalsSettings.Values)
                if (settings != null) return settings;
            return null;
        }

        /// <summary>
        /// Skipped while PlaySoundSettings is not registered. The request time is stamped before
        /// the call, so throttling also counts failed requests. Errors are logged, not rethrown;
        /// only a token already cancelled on entry throws.
        /// </summary>
        public async Task RequestSettingsFromArrivalsAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!SoundSettingsRegistered)
            {
                _log.Debug($"[Arrivals] {SoundSettingsOperationName} is not registered, settings request skipped");
                return;
            }

            _lastSettingsRequestUtc = DateTime.UtcNow;
            // On OperationNotFound the registration is cleared only if no event arrived during the
            // call, so a registration event received meanwhile is not overwritten.
            var version = Volatile.Read(ref operationEventsVersion);
            try
            {
                var resultJson = await CallSoundSettingsAsync(ArrivalsModuleId, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(resultJson))
                {
                    _log.Warn($"[Arrivals] Empty response to settings request (moduleId={ArrivalsModuleId})");
                }

                // An empty response is passed on anyway; ApplyArrivalsSettings ignores blank
                // input, so the previous settings stay.
                ApplyArrivalsSettings(ArrivalsModuleId, resultJson);
            }
            catch (ExternalOperationCallingException callEx) when (callEx.Reason == ExternalOperationCallingExceptionReason.OperationNotFound)
            {
                _log.Warn($"[Arrivals] Arrivals plugin is not available (moduleId={ArrivalsModuleId}): " + "settings sync and sound output to Arrivals screens are not available");
                lock (registrationSync) if (operationEventsVersion == version) SetSoundSettingsRegistered(false);
            }
            catch (Exception ex)
            {
                _log.Error($"[Arrivals] Settings request failed (moduleId={ArrivalsModuleId}): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Example: a request 20 s ago with every display present in the settings means no request;
        /// the same with a display missing starts one; 70 s since the last request starts one
        /// either way; under 15 s never.
        /// </summary>
        public void RequestSettingsIfNeeded()
        {
            if (_arrivalsModuleIds.IsEmpty || !SoundSettingsRegistered)
                return;

            var sinceRequest = DateTime.UtcNow - _lastSettingsRequestUtc;

            if (sinceRequest < TimeSpan.FromSeconds(MinimumSettingsRequestIntervalSeconds))
                return;

            var displayMissingInSettings = HasDisplaysMissingInSettings();
            if (sinceRequest < TimeSpan.FromSeconds(DefaultSettingsRefreshIntervalSeconds) && !displayMissingInSettings)
                return;

            StartBackgroundSettingsRequest();
        }

        /// <summary>
        /// Only one background request runs at a time. With repeatIfBusy, a busy call sets the
        /// pending flag and then tries to claim the slot again; this covers a request that finished
        /// between the two checks, and clears the flag when the slot is won.
        /// </summary>
        private void StartBackgroundSettingsRequest(bool repeatIfBusy = false)
        {
            if (Interlocked.CompareExchange(ref _settingsRefreshInProgress, 1, 0) != 0)
            {
                if (!repeatIfBusy)
                    return;

                Interlocked.Exchange(ref settingsRequestPending, 1);
                if (Interlocked.CompareExchange(ref _settingsRefreshInProgress, 1, 0) != 0)
                    return;

                Interlocked.Exchange(ref settingsRequestPending, 0);
            }

            // Stamped here as well as inside the request, so throttled callers see the attempt
            // immediately, before the task starts.
            _lastSettingsRequestUtc = DateTime.UtcNow;
            Task.Run(async () =>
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
                    Interlocked.Exchange(ref _settingsRefreshInProgress, 0);
                    // A pending repeat runs once more after the current request, unless Stop was
                    // called; the repeat does not pass repeatIfBusy.
                    if (Interlocked.Exchange(ref settingsRequestPending, 0) == 1 && !IsStopped())
                        StartBackgroundSettingsRequest();
                }
            });
        }

        private bool IsStopped()
        {
            lock (_rediscoverySync) return _stopped;
        }

        /// <summary>
        /// Checks only the fixed module's settings: with no settings, any known device counts as
        /// missing; otherwise a device counts when its non-blank code has no matching display
        /// section, ignoring case.
        /// </summary>
        private bool HasDisplaysMissingInSettings()
        {
            if (!_arrivalsSettings.TryGetValue(ArrivalsModuleId, out var settings) || settings?.Displays == null)
                return _arrivalsDevices.Count > 0;

            return _arrivalsDevices.Values.Any(device => device != null && !string.IsNullOrWhiteSpace(device.DisplayCode) && !settings.Displays.Any(d => d != null && string.Equals(d.Code, device.DisplayCode, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Sends an empty request string; the token only prevents the call from starting, and a
        /// call already running is not interrupted.
        /// </summary>
        protected virtual async Task<string> CallSoundSettingsAsync(int moduleId, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
                Brarovo.Front.Api.PluginContext.Operations.CallExternalOperation<string, string>(moduleId, ServiceName, SoundSettingsOperationName, string.Empty),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Ignores blank input, JSON without a displays array, unparsable JSON and a null result,
        /// keeping the previous settings. Otherwise stores the settings, clears the module's
        /// unloaded mark, remembers the displays and adds each coded display to the device map.
        /// </summary>
        public void ApplyArrivalsSettings(int moduleId, string settingsJson)
        {
            if (string.IsNullOrWhiteSpace(settingsJson)) return;

            ArrivalsSoundSettings settings;
            List<ArrivalsDisplaySettings> displays;
            try
            {
                // A response without a displays array does not overwrite the last received settings.
                // The key is looked up case-insensitively.
                if (!(JObject.Parse(settingsJson).GetValue("displays", StringComparison.OrdinalIgnoreCase) is JArray))
                {
                    _log.Warn($"[Arrivals] Arrivals settings response has no displays (moduleId={moduleId}), the last received settings are kept: {settingsJson}");
                    return;
                }

                var jsonSettings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };

                settings = JsonConvert.DeserializeObject<ArrivalsSoundSettings>(settingsJson, jsonSettings);

                var changed = !_lastSettingsJson.TryGetValue(moduleId, out var previousJson)
                              || !string.Equals(previousJson, settingsJson, StringComparison.Ordinal);
                // The raw JSON is stored before the null check, so an identical later response
                // logs as unchanged.
                _lastSettingsJson[moduleId] = settingsJson;

                if (changed)
                    _log.Info("[Arrivals settings] " + settingsJson);
                else
                    _log.Info($"[Arrivals settings] unchanged (moduleId={moduleId})");
            }
            catch (JsonException jsonEx)
            {
                _log.Warn($"[Arrivals] Failed to parse Arrivals settings (moduleId={moduleId}): {jsonEx.Message}");
                return;
            }

            if (settings == null) return;

            _arrivalsSettings[moduleId] = settings;
            MarkModuleLoaded(moduleId);
            knownDisplays.Remember(settings);

            displays = settings.Displays ?? new List<ArrivalsDisplaySettings>();
            _log.Info($"[Arrivals] Arrivals settings received (moduleId={moduleId}, schemaVersion={settings.SchemaVersion}, displays={displays.Count})");

            foreach (var display in displays)
            {
                if (string.IsNullOrWhiteSpace(display.Code)) continue;

                // New entries made here carry only the code and module, with no login or handler
                // ids, so handler-based routing skips them until terminal settings fill them in;
                // ResolveTargetsByDisplayCode finds them immediately.
                var entry = _arrivalsDevices.GetOrAdd(display.Code, key => new ArrivalsDeviceState { DisplayCode = key });
                entry.ModuleId = moduleId;
                entry.DisplayCode = display.Code;
                
                _log.Debug($"[Arrivals] Display confirmed by Arrivals settings: displayCode={entry.DisplayCode}, displayId={entry.DisplayId}, name='{entry.DisplayName}', moduleId={moduleId}");
            }
        }

        private static readonly JsonSerializerSettings PlaySoundJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        // The next phrase on a display is sent after the current file has played:
        // its duration plus a gap, at most 60 s.
        private static readonly TimeSpan PlaybackTailGap = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan MaxPlaybackWait = TimeSpan.FromSeconds(60);
        // Lock waits at least this long are logged as "Previous phrase is still playing".
        private const int MinLoggedPauseMilliseconds = 50;
    }
}
