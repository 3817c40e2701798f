/*
 * Turns order, kitchen, delivery and reservation events into announcements and routes them to
 * playback devices. PrepareOrderSounds records an entity id and starts background pre-generation
 * through the TTS router. TryPrepareSounds starts that the first time speech is enabled for an id
 * not yet recorded. ProcessNotificationSoundAsync fills template variables and obtains synthesized
 * audio, plus per-screen variants where a screen shows a different order number, or picks a sound
 * file. PlayOnDevicesAsync then plays local devices in turn, starts WebKDS in the background,
 * sends to Arrivals screens in parallel and falls back to the local speaker when no screen takes
 * the sound. The static ArrivalsService and ArrivalsRegistered are shared by every handler
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Audio.Players;
using MelraVik.Play.Helpers;
using MelraVik.Play.Infrastructure;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace MelraVik.Play.Handlers
{
    /// <summary>
    /// Disposable because it owns the audio player created in the constructor; Dispose releases
    /// only that player.
    /// </summary>
    public class BaseHandler : IDisposable
    {
        /// <summary>
        /// Queue-based player behind every local playback (Speak and Notify), built from the
        /// settings' default device name.
        /// </summary>
        protected readonly BaseAudioPlayer _player;
        protected SoundManager _soundManager;
        /// <summary>
        /// When false, a blank device name plays nothing locally: speak mode in
        /// ProcessNotificationSoundAsync returns early and Notify refuses to queue; Speak passes
        /// the flag on to the player.
        /// </summary>
        protected readonly bool _useDefaultDevice;
        /// <summary>
        /// Delimiter count from settings, passed unchanged to PreGenerateSoundsAsync.
        /// </summary>
        protected readonly int _parts;
        protected readonly IPluginLogger Log;
        /// <summary>
        /// Optional; when null, StartPlayOnWebKds returns a completed task and no WebKDS screen is
        /// called.
        /// </summary>
        private readonly WebKdsService webKdsService;

        /// <summary>
        /// Delay before a temporary WAV file is deleted; the deletion runs on a background task and
        /// a failure is only logged.
        /// </summary>
        private const int TempFileCleanupDelaySeconds = 10;

        // Сервис Arrivals экранов для маршрутизации озвучки.
        // Если не задан - воспроизведение на Arrivals невозможно
        // (но доступен фолбэк на локальный динамик).
        public static IArrivalsService ArrivalsService { get; set; }

        // Признак успешной регистрации у Службы Arrivals.
        // Только при true озвучка/звонок маршрутизируется на Arrivals-экран; иначе - на локальный динамик.
        public static bool ArrivalsRegistered { get; set; }

        /// <summary>
        /// Synthesis and phrase cache: used for pre-generation, speech lookup and cache removal by
        /// order number, entity id and phrase text.
        /// </summary>
        protected readonly ITtsRoutingService _ttsRouter;
        protected VariablesHelper _variableHelper;

        /// <summary>
        /// Order placeholders copied into the variable map by BuildVariableValues; braces are
        /// trimmed, so "{order_number}" becomes the key "order_number".
        /// </summary>
        private static readonly string[] OrderTemplates =
        {
            "{order_number}",
            "{orderExternalNumber}",
            "{orderType}",
            "{orderServiceTypeText}",
            "{table_number}",
            "{orderSectionName}"
        };

        /// <summary>
        /// Ids already sent to pre-generation, reservations kept apart from every other type;
        /// TryPrepareSounds checks them so pre-generation starts once per id, RemoveOrderId forgets
        /// an id.
        /// </summary>
        public HashSet<Guid> _orderIds = new HashSet<Guid>();
        public HashSet<Guid> _reservesIds = new HashSet<Guid>();

        /// <summary>
        /// Playback settings are copied into fields here, so later changes to AppSettings are not
        /// seen by this handler.
        /// </summary>
        protected BaseHandler(AppSettings settings, SoundManager soundManager, ITtsRoutingService ttsRouter, IPluginLogger log, IPlaybackIssueNotifier playbackIssueNotifier = null, WebKdsService webKdsService = null)
        {
            this.webKdsService = webKdsService;
            _player = new BaseAudioPlayer(settings.DefaultDeviceFriendlyName, log, playbackIssueNotifier);
            _useDefaultDevice = settings.UseDefaultDevice;
            _parts = settings.DelimiterCount;
            _soundManager = soundManager;
            _ttsRouter = ttsRouter;
            _variableHelper = new VariablesHelper(null, null, null, Log);
            // Without a passed logger an Info-level PluginLogger is created, so the logging field
            // is set once construction ends.
            Log = log ?? new PluginLogger(LogLevel.Info);
        }

        public void Dispose()
        {
            _player?.Dispose();
        }

        /// <summary>
        /// Removes only the number-keyed entry in the sound manager; CleanupOrderSounds is the
        /// wider cleanup by entity id.
        /// </summary>
        protected void CleanupOrderNumber(int orderNumber)
        {
            _soundManager.RemoveOrderNumber(orderNumber);
        }

        /// <summary>
        /// Полная очистка всех кэшей при удалении заказа.
        /// </summary>
        protected void CleanupOrderSounds(Guid entityId, int? orderNumber = null, EntityType? entityType = null, Guid? additionalEntityId = null)
        {
            var typeLabel = entityType.HasValue ? $"[{entityType}]" : "";
            var additionalLabel = additionalEntityId.HasValue && additionalEntityId.Value != Guid.Empty
                ? $", additionalEntityId={additionalEntityId.Value}"
                : "";
            Log.Info($"{typeLabel}[BaseHandler] CleanupOrderSounds: entityId={entityId}, orderNumber={orderNumber}{additionalLabel}");

            // Order of removal: sound manager by entity id, then the router's number cache only
            // for a positive number (null or 0 skips it), then the router's entity cache.
            _soundManager.RemoveOrder(entityId);
            if (orderNumber.HasValue && orderNumber.Value > 0)
            {
                _ttsRouter.CleanupOrderCache(orderNumber.Value);
            }
            _ttsRouter.CleanupEntityCache(entityId);
            // The second id is cleaned only when set, non-empty and different from entityId, so
            // the same entity cache entry is not cleared twice.
            if (additionalEntityId.HasValue && additionalEntityId.Value != Guid.Empty && additionalEntityId.Value != entityId)
            {
                _ttsRouter.CleanupEntityCache(additionalEntityId.Value);
            }
        }

        /// <summary>
        /// Признак фразы, содержащей номер заказа.
        /// </summary>
        public static bool IsOrderSpecificPhrase(string text, int orderNumber)
        {
            if (orderNumber <= 0 || string.IsNullOrEmpty(text))
                return false;
            // Plain ordinal substring test on the decimal number: order 12 with "Order 12 is
            // ready" gives true; a number of 0 or below, or empty text, gives false.
            return text.IndexOf(orderNumber.ToString(), StringComparison.Ordinal) >= 0;
        }

        protected void RemoveOrderId(Guid entityId, EntityType type)
        {
            // Reserve ids live in _reservesIds, every other type in _orderIds, as in
            // PrepareOrderSounds; once removed, a later TryPrepareSounds for the same id
            // pre-generates again.
            if (type == EntityType.Reserve)
            {
                _reservesIds.Remove(entityId);
            }
            else
            {
                _orderIds.Remove(entityId);
            }
        }

        public void PrepareOrderSounds(Guid orderId, EntityType type)
        {
            // The id is recorded before the entity lookup, so an id whose entity is missing or
            // skipped still counts as prepared and TryPrepareSounds does not retry it.
            if (type == EntityType.Reserve)
            {
                _reservesIds.Add(orderId);
            }
            else _orderIds.Add(orderId);
            object entity = null;
            Guid entityId = default;
            int? number = null;

            // Each branch fetches the entity from the front API and captures the object, its
            // number and its id; a missing entity logs a warning and returns without
            // pre-generation. Default, Order and Banquet read ordinary orders.
            switch (type)
            {
                case EntityType.Default:
                case EntityType.Order:
                case EntityType.Banquet:
                    {
                        var order = PluginContext.Operations.TryGetOrderById(orderId);
                        if (order is null)
                        {
                            Log.Warn($"[BaseHandler] Order not found for ID {orderId}");
                            return;
                        }
                        entity = order;
                        number = order.Number;
                        entityId = order.Id;
                        break;
                    }
                case EntityType.KitchenOrder:
                    {
                        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                        if (kitchenOrder is null)
                        {
                            Log.Warn($"[BaseHandler] Kitchen order not found for ID {orderId}");
                            return;
                        }
                        entity = kitchenOrder;
                        number = kitchenOrder.Number;
                        entityId = kitchenOrder.Id;
                        break;
                    }
                case EntityType.DeliveryOrder:
                    {
                        var deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(orderId);
                        if (deliveryOrder is null)
                        {
                            Log.Warn($"[BaseHandler] Delivery order not found for ID {orderId}");
                            return;
                        }
                        // Завершённая/неактуальная доставка: её заранее не озвучиваем.
                        if (MelraVik.Play.Helpers.DeliveryOrderRules.IsPreGenerationSkipped(deliveryOrder.DeliveryStatus)
                            || deliveryOrder.Status == OrderStatus.Deleted)
                        {
                            Log.Info($"[BaseHandler] Delivery order #{deliveryOrder.Number} is finished ({deliveryOrder.DeliveryStatus}, order {deliveryOrder.Status}), pre-generation skipped");
                            return;
                        }
                        entity = deliveryOrder;
                        number = deliveryOrder.Number;
                        entityId = deliveryOrder.Id;
                        break;
                    }
                case EntityType.Reserve:
                    {
                        var reserve = PluginContext.Operations.TryGetReserveById(orderId);
                        if (reserve is null)
                        {
                            Log.Warn($"[BaseHandler] Reserve not found for ID {orderId}");
                            return;
                        }
                        entity = reserve;
                        // A reservation has no order number here, so pre-generation receives null.
                        number = null;
                        entityId = reserve.Id;
                        break;
                    }
                default:
                    Log.Warn($"[BaseHandler] Unknown order type: '{type}' for ID {orderId}");
                    return;
            }

            var partsSnapshot = _parts;
            var entityIdCaptured = entityId; var numberCaptured = number; var entityCaptured = entity; var typeCaptured = type;
            // Pre-generation runs on the thread pool and is not awaited: this method returns at
            // once and a fault is only logged by the OnlyOnFaulted continuation.
            Task.Run(() => _ttsRouter.PreGenerateSoundsAsync(partsSnapshot, entityIdCaptured, numberCaptured, entityCaptured, typeCaptured)).ContinueWith(
                t => Log.Error($"[BaseHandler] PreGenerateSoundsAsync failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Reads TConfig by reflection: a property named IsEnable that is false turns the whole
        /// config off, and a config without that property counts as enabled. Returns false for a
        /// null or disabled config, leaving speechEnabled false; otherwise returns true after
        /// starting pre-generation once per unseen id when speech is on.
        /// </summary>
        protected bool TryPrepareSounds<TConfig>(TConfig config, string handlerName, Guid entityId, EntityType entityType, out bool speechEnabled) where TConfig : class
        {
            speechEnabled = false;
            if (config == null)
            {
                return false;
            }

            var isEnableProp = typeof(TConfig).GetProperty("IsEnable");
            if (isEnableProp != null && !(bool)isEnableProp.GetValue(config))
            {
                Log.Info($"[{handlerName}] Notifications disabled in config");
                return false;
            }

            // Speech is on when any SoundConfig-typed property has EnableSpeakMode true; e.g. two
            // such properties, one null and one with speak mode on, give true.
            speechEnabled = typeof(TConfig).GetProperties()
                .Where(p => p.PropertyType == typeof(SoundConfig))
                .Select(p => p.GetValue(config) as SoundConfig)
                .Any(sc => sc?.EnableSpeakMode == true);

            var knownIds = entityType == EntityType.Reserve ? _reservesIds : _orderIds;
            if (speechEnabled && !knownIds.Contains(entityId))
            {
                PrepareOrderSounds(entityId, entityType);
            }

            return true;
        }

        public void ProcessNotificationSound(SoundConfig notificationConfig, int orderNumber, Guid entityId, object entity, object sourceEntity = null)
        {
            // Fire-and-forget wrapper: the caller does not wait for synthesis or playback, and
            // only a fault is logged.
            ProcessNotificationSoundAsync(notificationConfig, orderNumber, entityId, entity, sourceEntity).ContinueWith(
                t => Log.Error($"[BaseHandler] ProcessNotificationSoundAsync failed: {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        public async Task ProcessNotificationSoundAsync(SoundConfig notificationConfig, int orderNumber, Guid entityId, object entity, object sourceEntity = null)
        {
            // Debug log of the whole config serialized as JSON.
            Log.Debug(JsonConvert.SerializeObject(notificationConfig));

            // Skipped only when both sound-file mode and speak mode are off; when both are on,
            // speak mode is used.
            if (!notificationConfig.IsEnable && !notificationConfig.EnableSpeakMode)
            {
                return;
            }

            Log.Info("ProcessNotificationSound");

            // Built once per event and shared by the visibility checks and by every Arrivals and
            // WebKDS call.
            var arrivalsContext = ArrivalsOrderContextBuilder.Build(entity);

            if (notificationConfig.EnableSpeakMode)
            {
                // With no device name and no permission to use the default device, nothing plays
                // at all, not even on Arrivals or WebKDS devices.
                if (string.IsNullOrWhiteSpace(notificationConfig.DeviceName) && !_useDefaultDevice)
                {
                    Log.Warn("Playback disabled for default device, device not specified in settings");
                    return;
                }

                // Text for {order_number} in the main variant; GetEventSpeechAsync puts it into
                // the template before any other variable.
                var orderNumberSpeech = OrderNumberTextResolver.Resolve(
                    entity, orderNumber, notificationConfig, ArrivalsService, Log, sourceEntity);
                var (spokenText, speech) = await GetEventSpeechAsync(
                    notificationConfig, entityId, entity, orderNumber, orderNumberSpeech).ConfigureAwait(false);

                // Null or empty main audio cancels the whole event, per-screen variants included.
                if (speech != null && speech.Length > 0)
                {
                    // Collects every text actually synthesized, main and per-screen, so their
                    // cached phrases can be dropped after playback.
                    var spokenTexts = new List<string> { spokenText };
                    // Skipped local devices are found before per-screen synthesis, so a screen
                    // skipped on all its devices is never synthesized.
                    var skippedDevices = await GetSkippedBoundDevicesAsync(
                        notificationConfig, arrivalsContext, orderNumber).ConfigureAwait(false);
                    var speechByDevice = await GetScreenSpeechAsync(
                        notificationConfig, entityId, entity, sourceEntity,
                        orderNumber, orderNumberSpeech, spokenTexts, skippedDevices).ConfigureAwait(false);
                    await PlayOnDevicesAsync(orderNumber, speech, null, notificationConfig, arrivalsContext, skippedDevices, speechByDevice).ConfigureAwait(false);
                    // After playback is queued, phrases containing this order number are removed
                    // from the router cache for this voice; phrases without the number stay
                    // cached.
                    foreach (var text in spokenTexts)
                    {
                        if (IsOrderSpecificPhrase(text, orderNumber))
                            _ttsRouter.RemoveCachedPhrase(text, notificationConfig.VoiceId);
                    }
                }
                else
                {
                    Log.Error($"[BaseHandler] Audio was not received, phrase is not played: order {orderNumber}, textLength={spokenText?.Length ?? 0}");
                    Log.Debug($"[BaseHandler] Phrase not played: '{spokenText}'");
                }
            }
            else
            {
                // Режим звукового файла: путь к файлу берётся из конфигурации.
                var sound = notificationConfig.Sounds.FirstOrDefault(s => s.IsEnable)?.Path;
                // Only the first enabled sound entry is used; no enabled entry, or an empty path,
                // plays nothing.
                if (!string.IsNullOrEmpty(sound))
                {
                    Log.Info($"For {notificationConfig.Name} Sound notification {sound}");
                    var skippedDevices = await GetSkippedBoundDevicesAsync(
                        notificationConfig, arrivalsContext, orderNumber).ConfigureAwait(false);
                    // No speech and no per-device map, so every device gets the same file.
                    await PlayOnDevicesAsync(orderNumber, null, sound, notificationConfig, arrivalsContext, skippedDevices).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds the phrase for one order-number variant and asks the router for its audio.
        /// {order_number} is replaced first with the variant's text, then other variables are
        /// substituted. The returned text is the phrase with the variable map applied through
        /// PhraseTokenizer, the form used later for cache removal and logs.
        /// </summary>
        private async Task<(string Text, byte[] Speech)> GetEventSpeechAsync(
            SoundConfig notificationConfig,
            Guid entityId,
            object entity,
            int orderNumber,
            OrderNumberSpeech orderNumberSpeech)
        {
            var entityType = entity?.GetType();
            var baseSpeechText = notificationConfig.SpeechText;
            var workingText = baseSpeechText?.Contains("{order_number}") == true
                ? baseSpeechText.Replace("{order_number}", orderNumberSpeech.Text)
                : baseSpeechText;

            string speechText;
            // The type is matched by class name; a null entity is named "Delivery" and so takes
            // the order-variable path.
            var entityTypeName = entityType?.Name ?? "Delivery";

            // Reservation order of substitution: reservation variables, then those of the linked
            // order and that order's client, then the reservation's own client.
            if (entityTypeName == "Reserve")
            {
                speechText = _variableHelper.ReplaceReserveVariables(workingText, entity);
                var reservedOrder = entityType?.GetProperty("Order")?.GetValue(entity);
                if (reservedOrder != null)
                {
                    speechText = _variableHelper.ReplaceOrderVariables(speechText, reservedOrder);
                    var client = reservedOrder.GetType().GetProperty("Client")?.GetValue(reservedOrder);
                    if (client != null)
                    {
                        speechText = _variableHelper.ReplaceGuestVariables(speechText, client);
                    }
                }

                var guest = entityType?.GetProperty("Client")?.GetValue(entity);
                if (guest != null)
                {
                    speechText = _variableHelper.ReplaceGuestVariables(speechText, guest);
                }
            }
            else
            {
                speechText = _variableHelper.ReplaceOrderVariables(workingText, entity);
            }

            // The variable map goes to the router with the text; AddTo adds this order-number
            // variant to it.
            var variableValues = BuildVariableValues(entity, orderNumber);
            orderNumberSpeech.AddTo(variableValues);
            var speech = await _ttsRouter
                .GetSpeechAsync(entityId, speechText, orderNumber, notificationConfig.VoiceId, notificationConfig.DeviceName, variableValues)
                .ConfigureAwait(false);
            return (MelraVik.Play.Helpers.PhraseTokenizer.ResolveText(speechText, variableValues), speech);
        }


        /// <summary>
        /// Builds per-device audio for Arrivals screens that show the order number differently from
        /// the main variant. Screens matching the main variant, or skipped on all their devices,
        /// are left out. Each distinct variant is synthesized once, and a failed variant leaves its
        /// screen on the main audio. Keys are device ids compared case-insensitively, matching the
        /// lookup in PlayOnDevicesAsync.
        /// </summary>
        private async Task<Dictionary<string, byte[]>> GetScreenSpeechAsync(
            SoundConfig notificationConfig,
            Guid entityId,
            object entity,
            object sourceEntity,
            int orderNumber,
            OrderNumberSpeech orderNumberSpeech,
            List<string> spokenTexts,
            ISet<SoundDevice> skippedDevices)
        {
            var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Caches by variant, so screens A and B that both show variant X share one synthesis
            // and one array, which later gives one temporary file.
            var speechByNumber = new Dictionary<OrderNumberSpeech, byte[]>();
            var devices = OrderNumberTextResolver.GetPlaybackDevices(notificationConfig);
            foreach (var screenNumber in OrderNumberTextResolver.ResolveByArrivalsDevice(
                entity, orderNumber, notificationConfig, ArrivalsService, Log, sourceEntity))
            {
                // Основной вариант уже синтезирован; экран, пропускаемый всеми выбранными
                // устройствами, не требует ни синтеза, ни добавления текста в список.
                if (screenNumber.Value.Equals(orderNumberSpeech)
                    || IsSkippedOnAllDevices(screenNumber.Key, devices, skippedDevices))
                    continue;
                if (!speechByNumber.TryGetValue(screenNumber.Value, out var speech))
                {
                    var (spokenText, screenSpeech) = await GetEventSpeechAsync(
                        notificationConfig, entityId, entity, orderNumber, screenNumber.Value).ConfigureAwait(false);
                    // Empty audio is stored as null, so it counts as a failure for this screen and
                    // for later screens with the same variant.
                    speech = screenSpeech is { Length: > 0 } ? screenSpeech : null;
                    speechByNumber[screenNumber.Value] = speech;
                    // Only variants that produced audio are added for cache removal.
                    if (speech != null) spokenTexts.Add(spokenText);
                }
                if (speech == null)
                {
                    Log.Error($"[BaseHandler] Audio with order number '{screenNumber.Value.Text}' was not received for device {screenNumber.Key}, the phrase with '{orderNumberSpeech.Text}' is played there");
                    continue;
                }
                result[screenNumber.Key] = speech;
            }
            return result;
        }

        /// <summary>
        /// A non-null speechBytes means synthesized speech; otherwise soundPath is played. Device
        /// groups are handled in this order: local, WebKDS, then Arrivals with a possible local
        /// fallback.
        /// </summary>
        private async Task PlayOnDevicesAsync(int orderNumber, byte[] speechBytes, string soundPath, SoundConfig config, ArrivalsOrderContext arrivalsContext, ISet<SoundDevice> skippedDevices, IReadOnlyDictionary<string, byte[]> speechByDevice = null)
        {
            var devices = OrderNumberTextResolver.GetPlaybackDevices(config);

            // Локальные устройства (динамик ПК) обрабатываются СТРОГО последовательно.
            // WebKDS устройства запускаются в фоне (не ждём), Arrivals - WhenAll.
            Dictionary<byte[], string> tempFiles = null;
            // Returns soundPath when it is set; otherwise writes each distinct speech array, keyed
            // by reference, to one temporary WAV, so a variant shared by several devices or by
            // Arrivals and WebKDS is written once. Null or empty audio returns soundPath
            // unchanged.
            string GetSoundPath(byte[] deviceSpeech)
            {
                if (!string.IsNullOrWhiteSpace(soundPath)) return soundPath;
                if (deviceSpeech is null || deviceSpeech.Length == 0) return soundPath;
                tempFiles ??= new Dictionary<byte[], string>();
                if (!tempFiles.TryGetValue(deviceSpeech, out var path))
                {
                    path = SaveTempAudioFile(deviceSpeech);
                    tempFiles[deviceSpeech] = path;
                }
                return path;
            }
            string Path() => GetSoundPath(speechBytes);
            // Per-device variant by DeviceId when GetScreenSpeechAsync produced one, else the main
            // audio.
            byte[] Speech(SoundDevice device) =>
                speechByDevice != null && device?.DeviceId != null && speechByDevice.TryGetValue(device.DeviceId, out var deviceSpeech)
                    ? deviceSpeech
                    : speechBytes;
            // Each Arrivals device gets a reduced config carrying only its name, id, type and the
            // handler id.
            Task<ArrivalsPlayResult> Play(SoundDevice device)
            {
                var deviceSpeech = Speech(device);
                return TryPlayOnArrivalsAsync(CreatePerDeviceConfig(device, config), deviceSpeech, GetSoundPath(deviceSpeech), arrivalsContext);
            }

            Task webKdsTask = null;
            try
            {
                // Локальные устройства - строго последовательно.
                var localDevices = devices.Where(d => d != null && d.DeviceType == DeviceType.WindowsPlayer).ToList();
                var webKdsDevices = devices.Where(d => d != null && d.DeviceType == DeviceType.WebKDS).ToList();
                // Any type other than WindowsPlayer and WebKDS is treated as an Arrivals device;
                // null entries are dropped from all three lists.
                var arrivalsDevices = devices.Where(d => d != null && d.DeviceType != DeviceType.WindowsPlayer && d.DeviceType != DeviceType.WebKDS).ToList();

                foreach (var device in localDevices)
                {
                    // A skipped device is bound to an Arrivals display that does not show the
                    // order; every other local device gets its variant queued in list order.
                    if (skippedDevices.Contains(device)) continue;
                    if (speechBytes != null) Speak(orderNumber, Speech(device), device.DeviceName);
                    else Notify(orderNumber, Path(), device.DeviceName);
                }

                // WebKDS always gets the main path, never per-device variants; blank ids are
                // removed from the screen list. The task is kept only for temp-file cleanup.
                if (webKdsDevices.Count > 0)
                    webKdsTask = StartPlayOnWebKds(config?.HandlerId, () => Path(), arrivalsContext, webKdsDevices.Select(d => d.DeviceId).Where(id => !string.IsNullOrWhiteSpace(id)).ToList());

                // Without Arrivals devices no local fallback is considered; the finally block
                // still schedules cleanup.
                if (arrivalsDevices.Count == 0) return;

                // Arrivals devices are sent in parallel, and the method waits for every result
                // before deciding on the fallback.
                var results = await Task.WhenAll(arrivalsDevices.Select(Play)).ConfigureAwait(false);
                // Example: no local devices and two results, both not played with FallbackToLocal
                // true, so the speaker plays; if either has FallbackToLocal false, nothing plays
                // locally. The fallback uses the main audio on config.DeviceName.
                if (ShouldPlayLocally(results, localDevices.Count > 0))
                {
                    Log.Warn("[BaseHandler] No Arrivals screen accepted the sound - playing on local speaker");
                    if (speechBytes != null) Speak(orderNumber, speechBytes, config?.DeviceName, localFallback: true);
                    else Notify(orderNumber, Path(), config?.DeviceName, localFallback: true);
                }
            }
            finally
            {
                // Paths are copied now. Cleanup waits for the WebKDS task when one was started, so
                // its file is not deleted before sending; otherwise it starts at once.
                var tempFilesToClean = tempFiles?.Values.ToList() ?? new List<string>();
                if (webKdsTask == null)
                {
                    foreach (var filePath in tempFilesToClean)
                        ScheduleTempFileCleanup(filePath);
                }
                else
                {
                    // Удаляем временный файл только после фактического окончания WebKDS-вызова.
                    webKdsTask.ContinueWith(_ =>
                    {
                        foreach (var filePath in tempFilesToClean)
                            ScheduleTempFileCleanup(filePath);
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
            }
        }

        // Продолжается в фоне: озвучка на WebKDS не должна задерживать фолбэк локального динамика.
        // Путь файла берётся через getSoundPath при старте.
        private Task StartPlayOnWebKds(Guid? handlerId, Func<string> getSoundPath, ArrivalsOrderContext arrivalsContext, IReadOnlyCollection<string> screenIds)
        {
            // No service, no handler id, or playback unavailable for the handler gives a completed
            // task, so the caller's cleanup continuation runs at once.
            if (webKdsService == null || handlerId == null || !webKdsService.IsPlaySoundAvailable(handlerId.Value))
            {
                Log.Debug($"[BaseHandler] WebKDS screens are not called: service={webKdsService != null}, handler={handlerId}");
                return Task.CompletedTask;
            }

            // The path is resolved only after the availability check, so no temporary file is
            // written when WebKDS will not be called.
            var soundPath = getSoundPath();
            if (string.IsNullOrEmpty(soundPath))
            {
                Log.Debug($"[BaseHandler] WebKDS screens are not called: no sound file (handler {handlerId})");
                return Task.CompletedTask;
            }

            // Errors from the screens are caught and logged inside the task, so the returned task
            // does not fault.
            return Task.Run(async () =>
            {
                try
                {
                    await webKdsService.PlayOnScreensAsync(soundPath, handlerId.Value, arrivalsContext, screenIds).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Error($"[BaseHandler] Sending the sound to WebKDS screens failed (handler {handlerId}): {ex.Message}", ex);
                }
            });
        }

        /// <summary>
        /// Checks WindowsPlayer devices only, one after another; Arrivals and WebKDS devices never
        /// enter the set, and an empty set means nothing is skipped.
        /// </summary>
        private async Task<HashSet<SoundDevice>> GetSkippedBoundDevicesAsync(
            SoundConfig config, ArrivalsOrderContext arrivalsContext, int orderNumber)
        {
            var skippedDevices = new HashSet<SoundDevice>();
            foreach (var device in OrderNumberTextResolver.GetPlaybackDevices(config))
            {
                if (device is not null && device.DeviceType == DeviceType.WindowsPlayer
                    && !await IsOrderVisibleOnRefDisplayAsync(device, arrivalsContext, orderNumber).ConfigureAwait(false))
                    skippedDevices.Add(device);
            }
            return skippedDevices;
        }

        /// <summary>
        /// True only when at least one selected device has this id (case-insensitive) and all such
        /// devices are skipped. Example: id X configured twice with one copy skipped gives false,
        /// so its variant is still synthesized. An empty skipped set returns false at once.
        /// </summary>
        private static bool IsSkippedOnAllDevices(
            string deviceId, IEnumerable<SoundDevice> devices, ISet<SoundDevice> skippedDevices)
        {
            if (skippedDevices.Count == 0) return false;
            var matches = devices.Where(d => d is not null && string.Equals(
                d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)).ToList();
            return matches.Count > 0 && matches.All(skippedDevices.Contains);
        }

        // Проверка отображения до отправки звука: устройство, привязанное к Arrivals-экрану,
        // озвучивает заказ, только если он отображается на этом экране. Ошибка проверки -
        // играем, как без проверки.
        private async Task<bool> IsOrderVisibleOnRefDisplayAsync(
            SoundDevice device, ArrivalsOrderContext arrivalsContext, int orderNumber)
        {
            // No bound display hash, or no order context, means no check: the device plays.
            if (string.IsNullOrWhiteSpace(device?.RefDisplayHash) || arrivalsContext is null)
                return true;
            try
            {
                var arrivalsService = ArrivalsService;
                // A device with no binding plays. When FindBoundDisplay reports intentRead,
                // visibility is evaluated locally from the binding and gives a reason for the log;
                // otherwise the Arrivals service is asked by display hash, without a reason.
                var binding = OrderNumberTextResolver.FindBoundDisplay(device, arrivalsService, Log, out var intentRead);
                if (binding is null)
                    return true;
                string reason = null;
                var visible = intentRead
                    ? ArrivalsVisibilityEvaluator.IsVisible(binding, arrivalsContext, out reason)
                    : await arrivalsService.IsOrderVisibleOnDeviceAsync(
                        device.RefDisplayHash, arrivalsContext).ConfigureAwait(false);
                if (visible)
                    return true;
                var reasonText = reason == null ? string.Empty : $"; saved display filter: {reason}";
                Log.Info($"[BaseHandler] Device '{device.DeviceName}' skipped - order is not shown on the bound Arrivals display " +
                        $"'{device.RefDisplayHash}', order {orderNumber}{reasonText}");
                return false;
            }
            catch (Exception ex)
            {
                // Arrivals недоступен - играем на устройство, как без проверки.
                Log.Error($"[BaseHandler] Visibility check on the bound Arrivals display '{device.RefDisplayHash}' failed, " +
                         $"order {orderNumber} is played on device '{device.DeviceName}': {ex.Message}", ex);
                return true;
            }
        }

        // Темп применяется ровно один раз к каждому уникальному массиву звука (основному и
        // по устройствам). applied - темп изменил хотя бы один массив, notApplied - хотя бы
        // один массив вернулся без изменений.
        public static byte[] ApplySpeechRate(byte[] speech, Dictionary<string, byte[]> speechByDevice,
            double speechRate, out bool applied, out bool notApplied)
        {
            // Keyed by array reference, so a variant shared by several devices is processed once
            // and the devices keep sharing one result. A ChangeTempo result that is the input
            // array itself counts as not applied. Example: main M and two devices holding V give
            // two tempo calls, and both devices receive the new V. All-null input leaves both
            // flags false.
            var changedBySource = new Dictionary<byte[], byte[]>();
            byte[] Apply(byte[] source)
            {
                if (source is null) return null;
                if (!changedBySource.TryGetValue(source, out var result))
                {
                    result = AudioHelper.ChangeTempo(source, speechRate);
                    changedBySource[source] = result;
                }
                return result;
            }
            var main = Apply(speech);
            if (speechByDevice != null)
            {
                // Keys are copied to a list because values are replaced while iterating.
                foreach (var key in speechByDevice.Keys.ToList())
                    speechByDevice[key] = Apply(speechByDevice[key]);
            }
            applied = changedBySource.Any(kv => !ReferenceEquals(kv.Key, kv.Value));
            notApplied = changedBySource.Any(kv => ReferenceEquals(kv.Key, kv.Value));
            return main;
        }

        /// <summary>
        /// Нужно ли воспроизвести звук на локальном динамике: только если нет локальных устройств
        /// и ни одно Arrivals-устройство не приняло звук и не отменило фолбэк.
        /// </summary>
        public static bool ShouldPlayLocally(IReadOnlyList<ArrivalsPlayResult> results, bool hasLocalDevice)
        {
            if (hasLocalDevice) return false;
            // Null or empty results mean no screen took part, so the speaker plays; null entries
            // are ignored by the checks below, so all-null results also play locally.
            if (results is null || results.Count == 0) return true;
            if (results.Any(r => r != null && r.PlayedOnArrivals)) return false;
            // One result that turns the fallback off, such as an order not shown on its device's
            // screen, is enough to stay silent locally.
            if (results.Any(r => r != null && !r.FallbackToLocal)) return false;
            return true;
        }

        /// <summary>
        /// Only device fields and HandlerId are copied; TryPlayOnArrivalsAsync reads nothing else
        /// from the config.
        /// </summary>
        private static SoundConfig CreatePerDeviceConfig(SoundDevice device, SoundConfig config)
        {
            return new SoundConfig
            {
                DeviceName = device.DeviceName,
                DeviceId = device.DeviceId,
                DeviceType = device.DeviceType,
                HandlerId = config?.HandlerId,
            };
        }

        /// <summary>
        /// Queues a sound file on the local player; a blank device name is allowed only when
        /// UseDefaultDevice is set, otherwise nothing is queued.
        /// </summary>
        private void Notify(int orderNumber, string path, string deviceName = null, bool localFallback = false)
        {
            Log.Info($"Attempting to play sound {path} on {DescribePlaybackTarget(deviceName, localFallback)}");
            if (string.IsNullOrWhiteSpace(deviceName) && !_useDefaultDevice)
            {
                Log.Error($"Playback disabled for default device UseDefaultDevice, device not specified in settings");
                return;
            }
            _player.Enqueue(orderNumber, path, null, deviceName, 0, _useDefaultDevice);
        }

        // В логе должно быть видно, куда фактически ушёл звук: при срабатывании фолбэка выбранное
        // устройство - Arrivals-экран, а звук идёт на локальный динамик.
        private static string DescribePlaybackTarget(string deviceName, bool localFallback) =>
            localFallback ? $"local speaker (fallback, device '{deviceName}' is an Arrivals screen)" : $"device {deviceName}";

        /// <summary>
        /// Unlike Notify, it does not check UseDefaultDevice itself and passes the flag on; an
        /// Enqueue exception is logged, not thrown, so one failing device does not stop the local
        /// loop.
        /// </summary>
        private void Speak(int orderNumber, byte[] speak, string deviceName = null, bool localFallback = false)
        {
            if (speak == null || speak.Length == 0)
            {
                Log.Warn($"Empty audio file for order {orderNumber} on device {deviceName}");
                return;
            }

            try
            {
                _player.Enqueue(orderNumber, null, speak, deviceName, 0, _useDefaultDevice);
                Log.Info($"Audio for order {orderNumber} successfully queued on {DescribePlaybackTarget(deviceName, localFallback)}");
            }
            catch (Exception ex)
            {
                Log.Error($"Error playing audio for order {orderNumber} on device {deviceName}: {ex}");
            }
        }

        /// <summary>
        /// Map for the router: order placeholders without braces, then guest values, then for a
        /// Reserve its name and the linked order's placeholders, which overwrite earlier keys. A
        /// null entity returns an empty map without the order_number default.
        /// </summary>
        private Dictionary<string, string> BuildVariableValues(object entity, int orderNumber)
        {
            var result = new Dictionary<string, string>();
            if (entity == null)
                return result;

            var entityType = entity.GetType();
            var entityTypeName = entityType.Name;

            foreach (var name in OrderTemplates)
            {
                var val = _variableHelper.GetOrderVariableValue(name, entity);
                if (val != null)
                    result[name.Trim('{', '}')] = val;
            }

            foreach (var kvp in _variableHelper.GetOrderGuestValues(entity))
            {
                result[kvp.Key] = kvp.Value;
            }

            if (entityTypeName == "Reserve")
            {
                var cv = _variableHelper.GetReserveVariableValue("{name}", entity);
                if (cv != null)
                    result["name"] = cv;

                var ord = entityType.GetProperty("Order")?.GetValue(entity);
                if (ord != null)
                {
                    foreach (var name in OrderTemplates)
                    {
                        var val = _variableHelper.GetOrderVariableValue(name, ord);
                        if (val != null)
                            result[name.Trim('{', '}')] = val;
                    }
                }
            }

            // The numeric argument fills order_number only when no pass produced it.
            if (!result.ContainsKey("order_number"))
                result["order_number"] = orderNumber.ToString();

            Log?.Info($"[BaseHandler] BuildVariableValues: type={entityTypeName}, order_number={orderNumber}");
            return result;
        }

        private static bool UsesArrivalsRouting(SoundConfig config)
        {
            return OrderNumberTextResolver.UsesArrivalsRouting(config);
        }

        /// <summary>
        /// Отправка звука в Службу Arrivals: на привязанный экран устройства (deviceId) либо на экраны
        /// обработчика (handlerId). Если Arrivals недоступен, не зарегистрирован или не вернул результат,
        /// возвращается результат с FallbackToLocal = true.
        /// </summary>
        private async Task<ArrivalsPlayResult> TryPlayOnArrivalsAsync(SoundConfig config, byte[] speechBytes, string soundPath, ArrivalsOrderContext arrivalsContext)
        {
            // Default outcome for every early exit: nothing played, local fallback requested.
            var result = new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = true, PlayedDisplaysCount = 0 };
            // Заказ не отображается на экране устройства: ни Arrivals, ни локальный фолбэк.
            var localResult = new ArrivalsPlayResult { PlayedOnArrivals = false, FallbackToLocal = false, PlayedDisplaysCount = 0 };
            var service = ArrivalsService;
            var guestHandlerId = config?.HandlerId;
            // Device mode needs an Arrivals-typed config with a device id; otherwise the handler
            // id routes to the handler's displays, and with neither there is nothing to send.
            var isGuestOfDevice = config?.DeviceType == MelraVik.Common.Enums.DeviceType.Arrivals
                && !string.IsNullOrWhiteSpace(config.DeviceId);
            if (service is null || (!isGuestOfDevice && guestHandlerId is null))
                return result;
            if (!ArrivalsRegistered)
            {
                var reason = isGuestOfDevice
                    ? $"deviceId {config.DeviceId}"
                    : $"handler {guestHandlerId}";
                Log.Warn($"[BaseHandler] Arrivals is not registered (_registeredArrivalsDevice=false, {reason}) - local fallback will be used");
                return result;
            }

            // Временный WAV формируется только когда маршрут продолжается.
            var tempFilePath = soundPath;
            string tempFileToCleanup = null;
            // A temporary file is written here only when no path came in; such a file is scheduled
            // for deletion in finally, while a passed-in path is left to the caller.
            if (string.IsNullOrEmpty(tempFilePath) && speechBytes != null && speechBytes.Length > 0)
            {
                tempFileToCleanup = SaveTempAudioFile(speechBytes);
                tempFilePath = tempFileToCleanup;
            }
            if (string.IsNullOrEmpty(tempFilePath))
                return result;

            try
            {
                if (isGuestOfDevice)
                {
                    // Device mode checks visibility before sending; handler mode does no check
                    // here.
                    if (!await service.IsOrderVisibleOnDeviceAsync(config.DeviceId, arrivalsContext).ConfigureAwait(false))
                    {
                        Log.Info($"[BaseHandler] Arrivals screen skipped (deviceId {config.DeviceId}) - order is not shown on the Arrivals screen");
                        return localResult;
                    }
                }

                ArrivalsPlayResult playResult;
                if (isGuestOfDevice)
                {
                    playResult = await service.PlayOnDeviceAsync(tempFilePath, config.DeviceId, arrivalsContext).ConfigureAwait(false);
                }
                else
                {
                    playResult = await service.PlayOnDisplaysAsync(tempFilePath, guestHandlerId.Value, arrivalsContext).ConfigureAwait(false);
                }
                // A null reply from the service is treated as a request for local fallback.
                if (playResult is null)
                {
                    return result;
                }

                var label = isGuestOfDevice
                    ? $"deviceId {config.DeviceId}"
                    : $"handler {guestHandlerId.Value}";
                // Logging only: the service's result is returned unchanged, so its FallbackToLocal
                // decides the caller's fallback.
                if (playResult.PlayedOnArrivals)
                {
                    Log.Info($"[BaseHandler] Arrivals accepted the sound ({label}, displays={playResult.PlayedDisplaysCount}); screen playback is not confirmed by Arrivals");
                }
                else if (playResult.ArrivalsNotRegistered)
                {
                    Log.Debug($"[BaseHandler] Arrivals is not registered ({label}) - local speaker");
                }
                else if (playResult.FallbackToLocal)
                {
                    Log.Warn($"[BaseHandler] Arrivals did not accept the sound ({label}) - falling back to local speaker");
                }
                else
                {
                    Log.Warn($"[BaseHandler] Arrivals did not accept the sound ({label}) - local fallback skipped (timeout or screen handled)");
                }
                return playResult;
            }
            finally
            {
                if (tempFileToCleanup != null)
                    ScheduleTempFileCleanup(tempFileToCleanup);
            }
        }

        /// <summary>
        /// Unique name per call in a subfolder of the temp directory, created if missing; the bytes
        /// are written as given under a .wav extension.
        /// </summary>
        private static string SaveTempAudioFile(byte[] bytes)
        {
            var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MelraVikArrivals");
            System.IO.Directory.CreateDirectory(tempDir);
            var tempFile = System.IO.Path.Combine(tempDir, $"{Guid.NewGuid():N}.wav");
            System.IO.File.WriteAllBytes(tempFile, bytes);
            return tempFile;
        }
        /// <summary>
        /// Fire-and-forget: waits TempFileCleanupDelaySeconds, then deletes; File.Delete does not
        /// fail on a missing file, and other failures such as a file still in use are only logged.
        /// </summary>
        private void ScheduleTempFileCleanup(string filePath)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(TempFileCleanupDelaySeconds)).ConfigureAwait(false);
                    System.IO.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to delete temp file {filePath}: {ex.Message}");
                }
            });
        }
    }
}
