/*
 * Turns order, kitchen, delivery and reserve events into audible notifications. Entity IDs are
 * registered and speech is pre-generated in the background. For each notification the code either
 * fills the configured phrase with order variables and fetches its audio from the TTS router, or
 * picks the first enabled sound file. Local devices are queued on the shared BaseAudioPlayer after
 * an optional check against a bound Arrivals display. Arrivals screens get a file path through the
 * static ArrivalsService, with speech written to short-lived temp .wav files, and the local
 * speaker is used when there are no local devices and no screen took the sound. Devices whose
 * screen shows the order number differently get their own audio, generated once per distinct
 * number text, and the cleanup methods free the ID sets and TTS caches once an entity is done.
 */
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Responses;
using MelraVik.Common.Models.Settings;
using MelraVik.Play.Audio.Players;
using MelraVik.Play.Helpers;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using MelraVik.Play.Services;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace MelraVik.Play.Handlers
{
    public class BaseHandler : IDisposable
    {
        /// <summary>
        /// Queue-based player used by Notify and Speak for every local playback and for the
        /// local-speaker fallback; Dispose releases it.
        /// </summary>
        protected readonly BaseAudioPlayer _player;
        protected SoundManager _soundManager;
        protected ITtsRoutingService _ttsRouter;
        protected VariablesHelper _variableHelper;
        /// <summary>
        /// When true, a blank device name is accepted and plays on the default device, and Enqueue
        /// is told it may fall back to the default device when the named one is not found. When
        /// false, a blank device name stops playback.
        /// </summary>
        protected readonly bool _useDefaultDevice;
        /// <summary>
        /// Taken from DelimiterCount and handed unchanged to PreGenerateSoundsAsync in
        /// PrepareOrderSounds.
        /// </summary>
        protected readonly int _parts;

        /// <summary>
        /// The Arrivals service used for order-derived templates and screen playback.
        /// </summary>
        public static IArrivalsService ArrivalsService { get; set; }

        /// <summary>
        /// Whether registration with Arrivals has succeeded.
        /// </summary>
        public static bool ArrivalsRegistered { get; set; }
        /// <summary>
        /// Set as the last constructor step; a null logger argument is replaced by an Info-level
        /// PluginLogger.
        /// </summary>
        protected readonly IPluginLogger Log;

        /// <summary>How long a per-order temp audio file lives before being deleted.</summary>
        private const int TempFileCleanupDelaySeconds = 10;

        // Collections for prepared sound identifiers
        public HashSet<Guid> _orderIds = new HashSet<Guid>();
        /// <summary>
        /// IDs registered for sound pre-generation, split by type: reserves go here and every other
        /// type goes to _orderIds. PrepareOrderSounds adds to these sets and RemoveOrderId removes
        /// from them.
        /// </summary>
        public HashSet<Guid> _reservesIds = new HashSet<Guid>();

        /// <summary>
        /// The player is built for the configured default device name. The device and delimiter
        /// settings are copied, and soundManager and ttsRouter are kept as given.
        /// </summary>
        protected BaseHandler(
            AppSettings settings,
            SoundManager soundManager,
            ITtsRoutingService ttsRouter,
            IPluginLogger log,
            IPlaybackIssueNotifier playbackIssueNotifier = null)
        {
            _player = new BaseAudioPlayer(settings.DefaultDeviceFriendlyName, log, playbackIssueNotifier);
            _useDefaultDevice = settings.UseDefaultDevice;
            _parts = settings.DelimiterCount;
            _soundManager = soundManager;
            _ttsRouter = ttsRouter;
            _variableHelper = new VariablesHelper(null, null, null, Log);
            Log = log ?? new PluginLogger(Interfaces.LogLevel.Info);
        }

        /// <summary>
        /// Release the player's audio objects when the handler is disposed (plugin shutdown).
        /// </summary>
        public void Dispose()
        {
            _player?.Dispose();
        }
        
        /// <summary>
        /// Free up resources (remove cache, sounds for order number)
        /// </summary>
        protected void CleanupOrderNumber(int orderNumber)
        {
            // Only the SoundManager entries for the number are dropped; the TTS router caches are
            // left to CleanupOrderSounds.
            _soundManager.RemoveOrderNumber(orderNumber);
        }

        /// <summary>
        /// Free up resources (remove cache, sounds for order number)
        /// </summary>
        protected void CleanupOrderSounds(Guid entityId, int? orderNumber = null, EntityType? entityType = null, Guid? additionalEntityId = null)
        {
            // The type prefix appears only when a type is given, e.g. "[Order]". The additional ID
            // is logged only when it is set and non-empty.
            var typeStr = entityType.HasValue ? $"[{entityType}]" : "";
            var additionalStr = additionalEntityId.HasValue && additionalEntityId.Value != Guid.Empty
                ? $", additionalEntityId={additionalEntityId.Value}"
                : "";

            Log.Info($"{typeStr}[BaseHandler] CleanupOrderSounds: entityId={entityId}, orderNumber={orderNumber}{additionalStr}");

            // Prepared sounds for the entity are removed first, then the TTS router caches keyed
            // by number and by entity.
            _soundManager.RemoveOrder(entityId);
            // Order-number caches are cleared only for positive numbers; a null or zero number
            // skips this step.
            if (orderNumber.HasValue && orderNumber.Value > 0)
            {
                _ttsRouter.CleanupOrderCache(orderNumber.Value);
            }

            _ttsRouter.CleanupEntityCache(entityId);

            // A second entity, such as a linked one, is cleared as well unless it is empty or
            // equals entityId, which was already cleared just above.
            if (additionalEntityId.HasValue && additionalEntityId.Value != Guid.Empty && additionalEntityId.Value != entityId)
            {
                _ttsRouter.CleanupEntityCache(additionalEntityId.Value);
            }
        }

        /// <summary>
        /// Whether <paramref name="text"/> is 'N#&lt;orderNumber&gt;'-specific (its sound is
        /// generated separately for every order) as opposed to a shared status phrase
        /// ('готов', 'доставлен'). Used by the notification path to drop such phrases from
        /// the shared TTS cache once playback is over, so the cache does not grow per order.
        /// </summary>
        public static bool IsOrderSpecificPhrase(string text, int orderNumber)
        {
            // Plain ordinal substring test on the decimal number. For orderNumber 42, 'Заказ 42
            // готов' matches while 'готов' does not. Zero, negative numbers and empty text give
            // false.
            return orderNumber > 0
                   && !string.IsNullOrEmpty(text)
                   && text.IndexOf(orderNumber.ToString(), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Removed the processed order identifier
        /// </summary>
        protected void RemoveOrderId(Guid entityId, EntityType type)
        {
            // Reserves live in their own set, and every other type is removed from _orderIds,
            // mirroring how PrepareOrderSounds adds them.
            if (type == EntityType.Reserve)
            {
                _reservesIds.Remove(entityId);
            }
            else
            {
                _orderIds.Remove(entityId);
            }
        }

        /// <summary>
        /// Register order ID for future sound preparation
        /// </summary>
        public void PrepareOrderSounds(Guid orderId, EntityType type)
        {
            // The ID is recorded before the lookup, so it stays registered even when the entity is
            // not found and the method returns early.
            if (type == EntityType.Reserve)
                _reservesIds.Add(orderId);
            else
                _orderIds.Add(orderId);

            // The switch fills these three values and hands them to PreGenerateSoundsAsync on the
            // thread pool. Its continuation runs only when that task faults and logs the base
            // exception message, so the caller neither waits for the generation nor sees its
            // errors.
            object entity = null;
            Guid entityId = Guid.Empty;
            int? number = null;

            // Each case fetches the entity from PluginContext.Operations and captures it with its
            // number and ID; a missing entity or an unknown type logs a warning and starts no
            // generation.
            switch (type)
            {
                case EntityType.Order:
                case EntityType.PreOrder:
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    if (order == null)
                    {
                        Log.Warn($"[BaseHandler] Order not found for ID {orderId}");
                        return;
                    }
                    entity = order;
                    number = order.Number;
                    entityId = order.Id;
                    break;

                case EntityType.Kitchen:
                    var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                    if (kitchenOrder == null)
                    {
                        Log.Warn($"[BaseHandler] Kitchen order not found for ID {orderId}");
                        return;
                    }
                    entity = kitchenOrder;
                    number = kitchenOrder.Number;
                    entityId = kitchenOrder.Id;
                    break;

                case EntityType.Delivery:
                    var deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(orderId);
                    if (deliveryOrder == null)
                    {
                        Log.Warn($"[BaseHandler] Delivery order not found for ID {orderId}");
                        return;
                    }
                    entity = deliveryOrder;
                    number = deliveryOrder.Number;
                    entityId = deliveryOrder.Id;
                    break;

                case EntityType.Reserve:
                    var reserve = PluginContext.Operations.TryGetReserveById(orderId);
                    if (reserve == null)
                    {
                        Log.Warn($"[BaseHandler] Reserve not found for ID {orderId}");
                        return;
                    }
                    entity = reserve;
                    // Reserves carry no order number, so generation gets null here.
                    number = null;
                    entityId = reserve.Id;
                    break;

                default:
                    Log.Warn($"[BaseHandler] Unknown order type: '{type}' for ID {orderId}");
                    return;
            }
            // Start asynchronous preparation
            Task.Run(() => _ttsRouter.PreGenerateSoundsAsync(_parts, entityId, number, entity, type))
                .ContinueWith(t => Log.Error("[BaseHandler] PreGenerateSoundsAsync failed: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Reads a handler config by reflection. It returns false when the config is null or its
        /// IsEnable property is false, and true otherwise. speechEnabled becomes true when any
        /// SoundConfig-typed property has EnableSpeakMode set, and only then is pre-generation
        /// started.
        /// </summary>
        protected bool TryPrepareSounds<TConfig>(
            TConfig config,
            string handlerName,
            Guid entityId,
            EntityType entityType,
            out bool speechEnabled) where TConfig : class
        {
            speechEnabled = false;
            if (config == null)
                return false;

            // A config type without an IsEnable property counts as enabled.
            var isEnableProp = typeof(TConfig).GetProperty("IsEnable");
            if (isEnableProp != null && !(bool)isEnableProp.GetValue(config))
            {
                Log.Info($"[{handlerName}] Notifications disabled in config");
                return false;
            }

            // Null SoundConfig values are allowed; the ?? below treats them as not speaking.
            var soundProps = typeof(TConfig).GetProperties()
                .Where(p => p.PropertyType == typeof(SoundConfig))
                .Select(p => p.GetValue(config) as SoundConfig);
            speechEnabled = soundProps.Any(sc => sc?.EnableSpeakMode ?? false);

            // Membership is looked up in _orderIds, so a repeated event for an ID already
            // registered there does not start a second pre-generation.
            if (speechEnabled && !_orderIds.Contains(entityId))
                PrepareOrderSounds(entityId, entityType);
            return true;
        }

        /// <summary>
        /// Main notification method
        /// </summary>
        public void ProcessNotificationSound(SoundConfig notificationConfig, int orderNumber, Guid entityId, object entity, object sourceEntity = null)
        {
            // Fire-and-forget wrapper. The continuation runs only when the async version faults,
            // and it logs the base exception message instead of rethrowing.
            ProcessNotificationSoundAsync(notificationConfig, orderNumber, entityId, entity, sourceEntity)
                .ContinueWith(t => Log.Error("[BaseHandler] ProcessNotificationSoundAsync failed: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Main notification method (awaitable version)
        /// </summary>
        public async Task ProcessNotificationSoundAsync(SoundConfig notificationConfig, int orderNumber, Guid entityId, object entity, object sourceEntity = null)
        {
            Log.Info(JsonConvert.SerializeObject(notificationConfig));

            // Nothing plays when both sound and speech are off; either flag alone lets the
            // notification continue.
            if (!notificationConfig.IsEnable && !notificationConfig.EnableSpeakMode)
            {
                return;
            }

            Log.Info("ProcessNotificationSound");

            // The Arrivals context is built once and used by the visibility checks and screen
            // calls of both the speech and the sound-file branch.
            var arrivalsContext = ArrivalsOrderContextBuilder.Build(entity);

            if (notificationConfig.EnableSpeakMode)
            {
                // Speech needs a target: a blank device name is accepted only when the default
                // device may be used.
                if (string.IsNullOrWhiteSpace(notificationConfig.DeviceName) && !_useDefaultDevice)
                {
                    Log.Warn("Playback disabled for default device, device not specified in settings");
                    return;
                }

                // Resolves how the order number is spoken for this config; its text fills
                // {order_number} in the main phrase.
                var orderNumberSpeech = OrderNumberTextResolver.Resolve(
                    entity, orderNumber, notificationConfig, ArrivalsService, Log, sourceEntity);

                var (spokenText, speech) = await GetEventSpeechAsync(
                        notificationConfig, entityId, entity, orderNumber, orderNumberSpeech)
                    .ConfigureAwait(false);
                // Missing or empty audio ends the notification here, before any per-device
                // variants are generated or anything is played.
                if (speech == null || speech.Length == 0)
                {
                    Log.Error("[BaseHandler] Audio was not received, phrase is not played: '" + spokenText + "'");
                    return;
                }

                // Holds the resolved text of every phrase that produced audio.
                // GetScreenSpeechAsync appends its successful variants, so the cache cleanup below
                // also covers them.
                var spokenTexts = new List<string> {spokenText};
                var speechByDevice = await GetScreenSpeechAsync(
                        notificationConfig, entityId, entity, sourceEntity, orderNumber,
                        orderNumberSpeech, spokenTexts)
                    .ConfigureAwait(false);

                // The main audio goes to every device without a variant; speechByDevice overrides
                // it by device ID.
                await PlayOnDevicesAsync(orderNumber, speech, null, notificationConfig, arrivalsContext,
                        speechByDevice)
                    .ConfigureAwait(false);

                // Order-specific phrases are generated per order, so once the sound is out
                // on every device they are dead weight in the shared TTS cache. Statuses
                // like 'готов' stay cached — they are shared by all orders.
                foreach (var spoken in spokenTexts)
                {
                    // Only order-specific phrases are evicted, for the voice this config used.
                    if (IsOrderSpecificPhrase(spoken, orderNumber))
                        _ttsRouter.RemoveCachedPhrase(spoken, notificationConfig.VoiceId);
                }
            }
            else
            {
                // Pick the first enabled sound
                var soundPath = notificationConfig.Sounds.FirstOrDefault(s => s.IsEnable)?.Path;
                // When no sound is enabled the notification is skipped without a log entry.
                if (!string.IsNullOrEmpty(soundPath))
                {
                    Log.Info("For " + notificationConfig.Name + " Sound notification " + soundPath);
                    await PlayOnDevicesAsync(orderNumber, speechBytes: null, soundPath, notificationConfig, arrivalsContext)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds the spoken phrase for the event with the given order number text and
        /// fetches its audio. Returns the resolved phrase text together with the audio.
        /// </summary>
        private async Task<(string spokenText, byte[] speech)> GetEventSpeechAsync(
            SoundConfig notificationConfig, Guid entityId, object entity, int orderNumber,
            OrderNumberSpeech orderNumberSpeech)
        {
            // A null entity leaves the type null, which is treated as 'Delivery' below, so it
            // takes the order-variable branch.
            var entityType = entity?.GetType();
            var speechText = notificationConfig.SpeechText;
            // {order_number} is replaced first with the resolved number text, before any variable
            // helper sees the phrase. A null SpeechText stays null.
            var textWithNumber = speechText != null && speechText.Contains("{order_number}")
                ? speechText.Replace("{order_number}", orderNumberSpeech.Text)
                : speechText;
            var spokenText = string.Empty;

            // Reserves fill placeholders in layers: reserve fields, then the linked Order and that
            // order's Client, then the reserve's own Client. Each pass works on the previous
            // pass's output, so a placeholder filled earlier is gone for later passes.
            if ((entityType?.Name ?? "Delivery") == "Reserve")
            {
                spokenText = _variableHelper.ReplaceReserveVariables(textWithNumber, entity);
                var reserveOrder = entityType?.GetProperty("Order")?.GetValue(entity);
                if (reserveOrder != null)
                {
                    spokenText = _variableHelper.ReplaceOrderVariables(spokenText, reserveOrder);
                    var guestFromOrder = reserveOrder.GetType().GetProperty("Client")?.GetValue(reserveOrder);
                    if (guestFromOrder != null)
                        spokenText = _variableHelper.ReplaceGuestVariables(spokenText, guestFromOrder);
                }

                var reserveGuest = entityType?.GetProperty("Client")?.GetValue(entity);
                if (reserveGuest != null)
                    spokenText = _variableHelper.ReplaceGuestVariables(spokenText, reserveGuest);
            }
            else
            {
                spokenText = _variableHelper.ReplaceOrderVariables(textWithNumber, entity);
            }

            // The value map, extended with the number speech entries, is sent to the router
            // together with the partly filled phrase.
            var variableValues = BuildVariableValues(entity, orderNumber);
            orderNumberSpeech.AddTo(variableValues);

            var speech = await _ttsRouter.GetSpeechAsync(entityId, spokenText, orderNumber,
                    notificationConfig.VoiceId, notificationConfig.DeviceName, variableValues)
                .ConfigureAwait(false);

            // ResolveText applies the same map to give the plain text returned for logging and
            // cache eviction; the audio comes unchanged from the router.
            return (PhraseTokenizer.ResolveText(spokenText, variableValues), speech);
        }

        /// <summary>
        /// Audio of the phrase for the devices whose order number is displayed differently
        /// than in the phrase, keyed by device. Returns an empty dictionary when every
        /// device uses the same order number text.
        /// </summary>
        private async Task<Dictionary<string, byte[]>> GetScreenSpeechAsync(
            SoundConfig notificationConfig, Guid entityId, object entity, object sourceEntity,
            int orderNumber, OrderNumberSpeech orderNumberSpeech, List<string> spokenTexts)
        {
            // Device keys are compared ordinal-ignore-case.
            var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Per-call cache keyed by number speech, so devices sharing a variant trigger one
            // generation. A failed generation is stored as null and is not retried for the next
            // device with that variant.
            var speechByNumber = new Dictionary<OrderNumberSpeech, byte[]>();
            var numbersByDevice = OrderNumberTextResolver.ResolveByArrivalsDevice(
                entity, orderNumber, notificationConfig, ArrivalsService, Log, sourceEntity);

            foreach (var screenNumber in numbersByDevice)
            {
                // Devices that speak the number as in the main phrase are left out and receive the
                // main audio.
                if (screenNumber.Value.Equals(orderNumberSpeech))
                    continue;

                if (!speechByNumber.TryGetValue(screenNumber.Value, out var speech))
                {
                    var (spokenText, bytes) = await GetEventSpeechAsync(
                            notificationConfig, entityId, entity, orderNumber, screenNumber.Value)
                        .ConfigureAwait(false);
                    // Empty audio is turned into null so that the single null check below covers
                    // both failures.
                    speech = bytes != null && bytes.Length != 0 ? bytes : null;
                    speechByNumber[screenNumber.Value] = speech;
                    if (speech != null)
                        spokenTexts.Add(spokenText);
                }

                // A failed device stays out of the result, so SpeechFor gives it the main audio
                // instead.
                if (speech == null)
                {
                    Log.Error("[BaseHandler] Audio with order number '" + screenNumber.Value.Text +
                             "' was not received for device " + screenNumber.Key +
                             ", the phrase with '" + orderNumberSpeech.Text + "' is played there");
                    continue;
                }

                result[screenNumber.Key] = speech;
            }

            return result;
        }

        /// <summary>
        /// Plays the prepared sound on every configured device: local devices on their
        /// own connection, Arrivals screens via the service. When there are no local
        /// devices and no Arrivals screen accepted the sound, it plays on the local speaker.
        /// </summary>
        private async Task PlayOnDevicesAsync(
            int orderNumber,
            byte[] speechBytes,
            string soundPath,
            SoundConfig config,
            ArrivalsOrderContext arrivalsContext,
            IReadOnlyDictionary<string, byte[]> speechByDevice = null)
        {
            // The device list comes from the config; both filters below drop null entries.
            var devices = OrderNumberTextResolver.GetPlaybackDevices(config);

            // Temp audio files written for the Arrivals devices; cleaned up afterwards.
            var tempFiles = new Dictionary<byte[], string>();
            // The finally block schedules deletion of every temp file PathFor wrote, even when a
            // play attempt throws.
            try
            {
                var localDevices = devices
                    .Where(d => d != null && d.DeviceType == DeviceType.Local)
                    .ToList();
                var arrivalsDevices = devices
                    .Where(d => d != null && d.DeviceType != DeviceType.Local)
                    .ToList();

                // Each local device is checked against its bound Arrivals display first, and a
                // device whose display hides the order is skipped.
                foreach (var device in localDevices)
                {
                    if (!await IsOrderVisibleOnRefDisplayAsync(device, arrivalsContext, orderNumber)
                            .ConfigureAwait(false))
                        continue;

                    // Non-null main audio means speech mode, and the device may get its own
                    // variant through SpeechFor; otherwise the sound file is played.
                    if (speechBytes != null)
                        Speak(orderNumber, SpeechFor(device), device.DeviceName);
                    else
                        Notify(orderNumber, soundPath, device.DeviceName);
                }

                // With no Arrivals devices the method ends here without the local fallback, so an
                // empty device list plays nothing.
                if (arrivalsDevices.Count == 0)
                    return;

                // All screens are tried concurrently. The Select lambda runs as WhenAll enumerates
                // it, so SpeechFor, PathFor and any temp-file writes happen in order on this
                // thread before the attempts are awaited.
                var arrivalsResults = await Task.WhenAll(arrivalsDevices
                        .Select(d => TryPlayOnArrivalsAsync(
                            CreatePerDeviceConfig(d, config), SpeechFor(d), PathFor(SpeechFor(d)),
                            arrivalsContext)))
                    .ConfigureAwait(false);

                // The fallback plays the main audio or file on config.DeviceName, not a per-device
                // variant.
                if (ShouldPlayLocally(arrivalsResults, localDevices.Count > 0))
                {
                    Log.Warn("[BaseHandler] No Arrivals screen accepted the sound - playing on local speaker");
                    if (speechBytes != null)
                        Speak(orderNumber, speechBytes, config?.DeviceName, localFallback: true);
                    else
                        Notify(orderNumber, soundPath, config?.DeviceName, localFallback: true);
                }
            }
            finally
            {
                foreach (var tempFilePath in tempFiles.Values)
                    ScheduleTempFileCleanup(tempFilePath);
            }

            // Returns the variant audio for the device ID, or else the main audio; in sound-file
            // mode both are null.
            byte[] SpeechFor(SoundDevice device)
            {
                // The dictionary built in GetScreenSpeechAsync compares device IDs ignoring case.
                if (speechByDevice != null && device?.DeviceId != null &&
                    speechByDevice.TryGetValue(device.DeviceId, out var deviceSpeech))
                {
                    return deviceSpeech;
                }

                return speechBytes;
            }

            // An Arrivals screen needs a sound file; device audio is written to a temp file,
            // one per distinct audio, shared by its screens.
            string PathFor(byte[] deviceSpeech)
            {
                // A configured sound file takes precedence, and missing audio also returns
                // soundPath, which may then be null.
                if (!string.IsNullOrWhiteSpace(soundPath) ||
                    deviceSpeech == null || deviceSpeech.Length == 0)
                {
                    return soundPath;
                }

                // byte[] keys compare by reference, so screens share a file only when SpeechFor
                // gave them the same array. For example, all screens without a variant share the
                // main audio's file.
                if (!tempFiles.TryGetValue(deviceSpeech, out var path))
                {
                    path = SaveTempAudioFile(deviceSpeech);
                    tempFiles[deviceSpeech] = path;
                }

                return path;
            }
        }

        /// <summary>
        /// Checks whether the Arrivals display bound to the device accepts the order.
        /// A failed check plays the device.
        /// </summary>
        private async Task<bool> IsOrderVisibleOnRefDisplayAsync(
            SoundDevice device, ArrivalsOrderContext arrivalsContext, int orderNumber)
        {
            // A device without a bound display hash, or a call without an order context, plays
            // without any check.
            if (string.IsNullOrWhiteSpace(device?.RefDisplayHash) || arrivalsContext == null)
                return true;

            try
            {
                var service = ArrivalsService;
                // A missing display counts as visible. fromService chooses the route below: the
                // display object is evaluated here against its saved filter, or else the service
                // is asked by hash.
                var display = OrderNumberTextResolver.FindBoundDisplay(
                    device, service, Log, out var fromService);
                if (display == null)
                    return true;

                string reason = null;
                var visible = fromService
                    ? ArrivalsVisibilityEvaluator.IsVisible(display, arrivalsContext, out reason)
                    : await service.IsOrderVisibleOnDeviceAsync(device.RefDisplayHash, arrivalsContext)
                        .ConfigureAwait(false);
                if (visible)
                    return true;

                // reason is only set by the local evaluator, so an answer from the service is
                // logged without a filter note.
                var why = reason == null ? string.Empty : "; saved display filter: " + reason;
                Log.Info("[BaseHandler] Device '" + device.DeviceName + "' skipped - order is not shown " +
                        "on the bound Arrivals display " +
                        $"'{device.RefDisplayHash}', order {orderNumber}{why}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("[BaseHandler] Visibility check on the bound Arrivals display '" +
                         device.RefDisplayHash + "' failed, " +
                         $"order {orderNumber} is played on device '{device.DeviceName}': {ex.Message}",
                    ex);
                // Any failure in the check plays the order rather than silencing the device.
                return true;
            }
        }

        /// <summary>
        /// Decides whether the sound falls back to the local speaker after the Arrivals
        /// attempts. Local devices speak for themselves, so the screens are only
        /// consulted when there are none.
        /// </summary>
        public static bool ShouldPlayLocally(
            IReadOnlyList<ArrivalsPlayResult> results, bool hasLocalDevice)
        {
            // Local devices have already played, so the screens' answers do not matter.
            if (hasLocalDevice)
                return false;
            // No attempts, or no results, means nothing reached a screen, so the local speaker
            // plays.
            if (results == null || results.Count == 0)
                return true;
            if (results.Any(r => r != null && r.PlayedOnArrivals))
                return false;
            // Example: results {Played=false, Fallback=true} and {Played=false, Fallback=false}
            // return false here, because one screen declined without asking for fallback. True is
            // reached only when all non-null results ask for fallback or every result is null.
            if (results.Any(r => r != null && !r.FallbackToLocal))
                return false;
            return true;
        }

        /// <summary>
        /// A copy of the configured device with the per-entry identity, so the per-device
        /// Arrivals attempt routes to its own point.
        /// </summary>
        private static SoundConfig CreatePerDeviceConfig(SoundDevice device, SoundConfig config)
        {
            // Only the device identity and HandlerId are set. Speech, voice and sound settings
            // stay at their defaults, and TryPlayOnArrivalsAsync does not read them.
            return new SoundConfig
            {
                DeviceName = device.DeviceName,
                DeviceId = device.DeviceId,
                DeviceType = device.DeviceType,
                HandlerId = config?.HandlerId
            };
        }

        /// <summary>
        /// Play a sound notification
        /// </summary>
        private void Notify(int orderNumber, string path, string deviceName = null, bool localFallback = false)
        {
            Log.Info("Attempting to play sound " + path + " on " + DescribePlaybackTarget(deviceName, localFallback));

            // Same device rule as the speech path, checked here because Notify is also the local
            // fallback for sound files.
            if (string.IsNullOrWhiteSpace(deviceName) && !_useDefaultDevice)
            {
                Log.Error(
                    "Playback disabled for default device UseDefaultDevice, device not specified in settings");
                return;
            }

            // Queued with no delay; _useDefaultDevice is passed as the flag that allows falling
            // back to the default device when the named one is not found.
            _player.Enqueue(orderNumber, path, speechBytes: null, deviceName,
                delayMilliseconds: 0, fallbackToDefaultWhenDeviceNotFound: _useDefaultDevice);
        }

        /// <summary>
        /// Builds log wording only. With localFallback, deviceName is the config device whose
        /// Arrivals attempt led to the fallback.
        /// </summary>
        private static string DescribePlaybackTarget(string deviceName, bool localFallback)
        {
            return localFallback
                ? "local speaker (fallback, device '" + deviceName + "' is an Arrivals screen)"
                : "device " + deviceName;
        }

        /// <summary>
        /// Speak the text-to-speech version of a notification
        /// </summary>
        private void Speak(int orderNumber, byte[] speak, string deviceName = null, bool localFallback = false)
        {
            // Empty audio only logs a warning; nothing is queued.
            if (speak == null || speak.Length == 0)
            {
                Log.Warn($"Empty audio file for order {orderNumber} on device {deviceName}");
                return;
            }

            // Enqueue errors are logged and swallowed, so one failing device does not stop the
            // device loop in PlayOnDevicesAsync.
            try
            {
                _player.Enqueue(orderNumber, soundPath: null, speechBytes: speak, deviceName,
                    delayMilliseconds: 0, fallbackToDefaultWhenDeviceNotFound: _useDefaultDevice);
                Log.Info(
                    $"Audio for order {orderNumber} successfully queued on {DescribePlaybackTarget(deviceName, localFallback)}");
            }
            catch (Exception ex)
            {
                Log.Error($"Error playing audio for order {orderNumber} on device {deviceName}: {ex}");
            }
        }

        /// <summary>
        /// Build dictionary of variable values from order data
        /// </summary>
        /// <param name="entity">Order entity</param>
        /// <param name="orderNumber">Order number</param>
        /// <returns>Dictionary of variable names and values</returns>
        private Dictionary<string, string> BuildVariableValues(object entity, int orderNumber)
        {
            var variableValues = new Dictionary<string, string>();

            // A null entity returns an empty map, without the order_number default added at the
            // end.
            if (entity == null)
            {
                return variableValues;
            }

            var entityType = entity.GetType();
            var typeName = entityType.Name;

            // Extract all order variables first, then guest variables. Each value is stored
            // under the template name without braces.
            foreach (var template in OrderTemplates)
            {
                // Templates with no value are skipped rather than stored as empty strings.
                var value = _variableHelper.GetOrderVariableValue(template, entity);
                if (value != null)
                {
                    variableValues[template.Trim('{', '}')] = value;
                }
            }

            // Guest values are written after the order values, so a guest key equal to an order
            // key overwrites it.
            foreach (var kvp in _variableHelper.GetOrderGuestValues(entity))
            {
                variableValues[kvp.Key] = kvp.Value;
            }

            // Handle reserve-specific variables
            if (typeName == "Reserve")
            {
                // Only the {name} variable is read from the reserve itself, and it is stored as
                // 'name'.
                var nameValue = _variableHelper.GetReserveVariableValue("{name}", entity);
                if (nameValue != null)
                {
                    variableValues["name"] = nameValue;
                }

                // The linked Order's values are written last and overwrite any read from the
                // reserve object under the same key.
                var orderValue = entityType.GetProperty("Order")?.GetValue(entity);
                if (orderValue != null)
                {
                    foreach (var template in OrderTemplates)
                    {
                        var value = _variableHelper.GetOrderVariableValue(template, orderValue);
                        if (value != null)
                        {
                            variableValues[template.Trim('{', '}')] = value;
                        }
                    }
                }
            }

            // Ensure order_number is set
            if (!variableValues.ContainsKey("order_number"))
            {
                // Example: orderNumber 57 stores "57" when no template produced an order_number
                // value.
                variableValues["order_number"] = orderNumber.ToString();
            }

            Log?.Info($"[BaseHandler] BuildVariableValues: type={typeName}, order_number={orderNumber}");

            return variableValues;
        }

        /// <summary>
        /// Templates read for every entity and for a reserve's linked Order; keys are stored with
        /// the braces trimmed, so '{table_number}' becomes 'table_number'.
        /// </summary>
        private static readonly string[] OrderTemplates =
            {"{order_number}", "{orderExternalNumber}", "{orderType}", "{orderServiceTypeText}", "{table_number}", "{orderSectionName}"};

        /// <summary>
        /// Отправляет звук на Arrivals-экран, привязанный к этому устройству
        /// конфигурации. Если Arrivals недоступен, не зарегистрирован или не вернул
        /// результат — возвращает результат с локальным воспроизведением.
        /// </summary>
        /// <param name="config">Конфигурация с идентичностью устройства</param>
        /// <param name="speechBytes">Аудио в памяти; если задано — временный файл для экрана</param>
        /// <param name="soundPath">Путь к файлу, если аудио нет</param>
        /// <param name="arrivalsContext">Контекст заказа для выбора экрана</param>
        private async Task<ArrivalsPlayResult> TryPlayOnArrivalsAsync(
            SoundConfig config,
            byte[] speechBytes,
            string soundPath,
            ArrivalsOrderContext arrivalsContext)
        {
            // Default outcome: nothing played and local fallback wanted. Every early exit returns
            // it, except the one for an order not shown on the screen.
            var result = new ArrivalsPlayResult
            {
                PlayedOnArrivals = false,
                FallbackToLocal = true,
                PlayedDisplaysCount = 0
            };

            // Заказ не показан на экране — локальное воспроизведение не нужно
            var nonAgentResult = new ArrivalsPlayResult
            {
                PlayedOnArrivals = false,
                FallbackToLocal = false,
                PlayedDisplaysCount = 0
            };

            // The static service is read once, so the checks and calls below use the same
            // instance.
            var service = ArrivalsService;

            // Two routes: a direct Arrivals entry addressed by DeviceId, or else the displays of
            // the handler named by HandlerId.
            var deviceHash = config?.HandlerId;
            var directDevice = config != null && config.DeviceType == DeviceType.Arrivals
                               && !string.IsNullOrWhiteSpace(config.DeviceId);

            // Сервис недоступен или нет канала к Arrivals — играет локально
            if (service == null || !directDevice && !deviceHash.HasValue)
                return result;

            // Without registration no call is made, and the caller may fall back to the local
            // speaker.
            if (!BaseHandler.ArrivalsRegistered)
            {
                var route = directDevice
                    ? $"deviceId {config.DeviceId}"
                    : $"handler {deviceHash}";
                Log.Warn($"[BaseHandler] Arrivals is not registered (_registeredArrivalsDevice=false, {route}) - local fallback will be used");
                return result;
            }

            // Если звук задан аудио в памяти — сохраняем во временный файл и отправляем файл;
            // в противном случае играем файл по указанному пути.
            var playFilePath = soundPath;
            string tempFilePath = null;
            // A temp file is written only when no path came in. From PlayOnDevicesAsync, PathFor
            // usually supplies the path already, and a file written here is cleaned up by this
            // call.
            if (string.IsNullOrEmpty(playFilePath) && speechBytes != null && speechBytes.Length > 0)
            {
                tempFilePath = SaveTempAudioFile(speechBytes);
                playFilePath = tempFilePath;
            }
            // No path and no audio leaves nothing to send, so the result asks for fallback.
            if (string.IsNullOrEmpty(playFilePath))
                return result;

            try
            {
                // Устройство привязано к конкретной записи Arrivals — обращаемся по deviceId
                // и сначала проверяем, показан ли заказ на этом экране.
                if (directDevice)
                {
                    var visible = await service.IsOrderVisibleOnDeviceAsync(
                            config.DeviceId, arrivalsContext)
                        .ConfigureAwait(false);
                    if (!visible)
                    {
                        Log.Info($"[BaseHandler] Arrivals screen skipped (deviceId {config.DeviceId}) - order is not shown on the Arrivals screen");
                        // This result asks for no fallback, so ShouldPlayLocally does not turn a
                        // hidden order into local playback.
                        return nonAgentResult;
                    }
                }

                var playResult = directDevice
                    ? await service.PlayOnDeviceAsync(playFilePath, config.DeviceId, arrivalsContext)
                        .ConfigureAwait(false)
                    : await service.PlayOnDisplaysAsync(playFilePath, deviceHash.Value, arrivalsContext)
                        .ConfigureAwait(false);

                // A null answer from the service is treated as a request for local fallback.
                if (playResult == null)
                    return result;

                var target = directDevice
                    ? $"deviceId {config.DeviceId}"
                    : $"handler {deviceHash.Value}";

                // The outcomes differ only in log level and wording; the service's result is
                // returned unchanged for ShouldPlayLocally.
                if (playResult.PlayedOnArrivals)
                    Log.Info($"[BaseHandler] Arrivals accepted the sound ({target}, displays={playResult.PlayedDisplaysCount}); screen playback is not confirmed by Arrivals");
                else if (playResult.ArrivalsNotRegistered)
                    Log.Debug($"[BaseHandler] Arrivals is not registered ({target}) - local speaker");
                else if (playResult.FallbackToLocal)
                    Log.Warn($"[BaseHandler] Arrivals did not accept the sound ({target}) - falling back to local speaker");
                else
                    Log.Warn($"[BaseHandler] Arrivals did not accept the sound ({target}) - local fallback skipped (timeout or screen handled)");

                return playResult;
            }
            finally
            {
                // Delete the temp file only after a short delay, so an Arrivals display that
                // reads the path asynchronously still finds it.
                if (tempFilePath != null)
                    ScheduleTempFileCleanup(tempFilePath);
            }
        }

        /// <summary>
        /// Сохраняет аудио во временный .wav-файл для воспроизведения на Arrivals-экране.
        /// </summary>
        private static string SaveTempAudioFile(byte[] bytes)
        {
            // All temp files go to one folder under the user temp path; CreateDirectory does
            // nothing when the folder already exists.
            var dir = Path.Combine(Path.GetTempPath(), "MelraVikArrivals");
            Directory.CreateDirectory(dir);
            // A fresh GUID in N format (32 hex digits) keeps concurrent writes from colliding on a
            // name.
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>Deletes an Arrivals temp file after a short delay (non-blocking).</summary>
        private void ScheduleTempFileCleanup(string filePath)
        {
            // Runs on the thread pool and is not awaited, so the caller goes on at once. The
            // 10-second wait gives a screen time to read the file, and a failed delete is only
            // logged as a warning.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(TempFileCleanupDelaySeconds)).ConfigureAwait(false);
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to delete temp file {filePath}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Использует ли конфигурация маршрутизацию на Arrivals-экраны.
        /// </summary>
        private static bool UsesArrivalsRouting(SoundConfig config)
        {
            return OrderNumberTextResolver.UsesArrivalsRouting(config);
        }
    }
}
