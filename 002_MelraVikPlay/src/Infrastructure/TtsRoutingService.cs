/*
 * Produces spoken audio for orders, kitchen orders, deliveries, standing orders and reservations,
 * using one of two modes fixed at construction. In Generator mode, speech masks come from the
 * current plugin config for the entity's type. Placeholder values are read from the entity by
 * reflection, and each mask is synthesized through the phrase generator with a phrase cache. The
 * other mode passes pre-generation to SoundManager and answers speech requests from SoundManager's
 * per-entity sounds or a direct synthesis call. Two concurrent maps record the cache keys made for
 * each entity and the spoken forms of each order number. CleanupEntityCache and CleanupOrderCache
 * read these maps to delete audio, so they find only what generation tracked before they ran.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using MelraVik.Play.Clients;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Kitchen;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Chooses per call between the generator path and the legacy path based on Mode, and keeps the
    /// bookkeeping needed to delete entity-specific audio later.
    /// </summary>
    public class TtsRoutingService : ITtsRoutingService
    {
        private readonly SoundManager _soundManager;
        private readonly PhraseGenerator _phraseGenerator;
        private readonly AppSettings _appSettings;
        private readonly VariablesHelper _variableHelper;
        private readonly IPluginLogger _log;
        private readonly IArrivalsService _arrivalsService;
        /// <summary>
        /// Maps an entity id to the cache keys of phrases and chunks generated for it. A bag allows
        /// the same key to be added more than once, so cleanup removes duplicates before deleting.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentBag<string>> _entityCacheKeys = new ConcurrentDictionary<Guid, ConcurrentBag<string>>();
        /// <summary>
        /// Maps an order number to the set of string forms it was spoken or stored under. The inner
        /// dictionary works as a concurrent set: only its keys matter, and the byte value is always
        /// 0.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, byte>> _orderNumberVariants = new ConcurrentDictionary<int, ConcurrentDictionary<string, byte>>();
        /// <summary>
        /// Once more than 5000 order numbers are tracked, the whole map is cleared. Later cleanups
        /// for those orders then fall back to the plain number only.
        /// </summary>
        private const int MaxTrackedOrderNumbers = 5000;

        /// <summary>
        /// Set once in the constructor. Every public method branches on it.
        /// </summary>
        public TtsMode Mode { get; }

        /// <summary>
        /// soundManager and appSettings are required and throw when null. phraseGenerator may be
        /// null; then the generator paths of GetSpeechAsync return null, and RemoveCachedPhrase and
        /// the cleanup methods do nothing.
        /// </summary>
        public TtsRoutingService(
            SoundManager soundManager,
            PhraseGenerator phraseGenerator,
            AppSettings appSettings,
            TtsMode mode,
            IPluginLogger log = null,
            IArrivalsService arrivalsService = null)
        {
            _soundManager = soundManager ?? throw new ArgumentNullException(nameof(soundManager));
            _phraseGenerator = phraseGenerator;
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            Mode = mode;
            _log = log;
            _arrivalsService = arrivalsService;
            // This helper is created with only the logger. It is used solely to read placeholder
            // values from entities, orders, reserves and guests.
            _variableHelper = new VariablesHelper(null, null, null, _log);
            _log?.Info($"[TtsRoutingService] Initialized. Mode: {Mode}, PhraseGenerator: {(_phraseGenerator != null ? "available" : "null")}, VoiceServer: {_appSettings.VoiceServer}, Voice: {_appSettings.Voice}");
        }

        /// <summary>
        /// In Generator mode, synthesizes ahead of time every enabled phrase configured for the
        /// entity type, so later GetSpeechAsync calls hit the cache. Any other mode forwards all
        /// arguments, including parts, to SoundManager.GenerateSounds.
        /// </summary>
        public async Task PreGenerateSoundsAsync(
            int? parts,
            Guid? entityId,
            int? orderNumber,
            object entity,
            EntityType? entityType)
        {
            // Generator mode needs the entity object, its id and its type. Pre-generation also
            // stops at once if the live entity is already deleted, canceled or finished.
            if (Mode == TtsMode.Generator)
            {
                if (entity == null || entityId == null)
                {
                    _log?.Info("[TtsRoutingService] Generator mode: entity=null, pre-generation skipped");
                    return;
                }

                if (entityType == null)
                {
                    _log?.Info("[TtsRoutingService] Generator mode: entityType is null — pre-generation skipped");
                    return;
                }

                if (!IsEntityActive(entityId.Value, entityType.Value, entity))
                {
                    _log?.Info($"[TtsRoutingService] Generator mode: entity {entityId} ({entityType}) is no longer active — pre-generation skipped");
                    return;
                }

                // Generation errors are logged and swallowed, so callers never see an exception
                // from Generator-mode pre-generation.
                try
                {
                    var rawMasks = ResolveRawGenerationMasks(entity, entityType.Value, orderNumber);

                    if (rawMasks.Count == 0)
                    {
                        _log?.Info($"[TtsRoutingService] Generator mode: no generationMask for entityId={entityId}");
                        return;
                    }

                    // Used for any mask whose own config names no voice.
                    var defaultVoiceId = GetVoiceIdFromConfig();

                    foreach (var (rawMask, variableValues, voiceId) in rawMasks)
                    {
                        Guid? effectiveVoiceId = voiceId ?? defaultVoiceId;

                        // Rechecked before each mask so that a deletion mid-loop stops further
                        // synthesis. The loop uses break rather than return so the cleanup after
                        // the loop still runs.
                        if (IsOrderDeletedOrGone(entityId.Value, entityType.Value))
                        {
                            _log?.Info($"[TtsRoutingService] Generator mode: entity {entityId} ({entityType}) is deleted - pre-generation stopped");
                            break;
                        }

                        // Order-number forms are recorded before synthesis so that
                        // CleanupOrderCache can find files stored under them even if generation
                        // fails.
                        if (orderNumber.HasValue)
                        {
                            TrackOrderNumberVariants(orderNumber.Value, variableValues);
                        }

                        // A mask without '{' resolves to itself. If it is already cached under
                        // that text, synthesis is skipped; masks with placeholders are always
                        // regenerated.
                        bool isStaticPhrase = !rawMask.Contains("{");

                        if (isStaticPhrase)
                        {
                            var cached = await _phraseGenerator
                                .TryGetCachedSoundAsync(rawMask, effectiveVoiceId)
                                .ConfigureAwait(false);

                            if (cached != null)
                            {
                                _log?.Debug($"[TtsRoutingService] Generator mode: static phrase '{TruncateText(rawMask, 150)}' already cached - pre-generation skipped");
                                continue;
                            }
                        }

                        _log?.Info($"[TtsRoutingService] Generator mode: pre-generation for entityId={entityId}, variables={variableValues.Count}");
                        _log?.Debug($"[TtsRoutingService] Pre-generation mask='{TruncateText(rawMask, 150)}'");

                        // The generator returns the audio, the text after substitution and the
                        // keys of chunks it newly produced.
                        var (wavBytes, resolvedText, newChunkKeys) = await _phraseGenerator
                            .GenerateEventPhraseAsync(rawMask, effectiveVoiceId, variableValues)
                            .ConfigureAwait(false);

                        if (wavBytes != null && wavBytes.Length > 0)
                        {
                            // The phrase is cached under the resolved text. The static flag is
                            // true only when that text has no braces and no digits: "Your order is
                            // ready" is static, "Order 15 is ready" is not.
                            await _phraseGenerator
                                .SaveCachedSoundAsync(resolvedText, effectiveVoiceId, wavBytes, IsStaticPhrase(resolvedText))
                                .ConfigureAwait(false);

                            if (entityId.HasValue && resolvedText != null && effectiveVoiceId.HasValue)
                            {
                                // Only placeholder masks are tied to the entity. Fully static
                                // phrases are shared between entities, so deleting one entity must
                                // not remove them.
                                bool hasPlaceholders = rawMask.Contains("{");

                                if (hasPlaceholders)
                                {
                                    var cacheKey = _phraseGenerator.ComputeCacheKey(resolvedText, effectiveVoiceId.Value);
                                    TrackEntityCacheKey(entityId.Value, cacheKey);

                                    if (newChunkKeys != null)
                                    {
                                        foreach (var chunkKey in newChunkKeys)
                                        {
                                            // Chunks that OrderNumberPrefixSpeller reports as
                                            // spelled symbols are not tied to the entity, so
                                            // entity cleanup leaves them in the cache.
                                            if (OrderNumberPrefixSpeller.IsSpelledSymbol(chunkKey)) continue;
                                            var ck = _phraseGenerator.ComputeCacheKey(chunkKey, effectiveVoiceId.Value);
                                            TrackEntityCacheKey(entityId.Value, ck);
                                        }
                                    }
                                }
                            }

                            if (orderNumber.HasValue)
                            {
                                // Runs after every saved phrase that has an order number, passing
                                // the number in its default string form.
                                _phraseGenerator.CleanupOrderSpecificChunks(resolvedText, effectiveVoiceId, orderNumber.Value.ToString());
                            }
                        }
                    }

                    // A deletion can land while the loop is still saving audio. This recheck
                    // removes what was just cached, by entity key and by order number, so no audio
                    // outlives the entity.
                    if (IsOrderDeletedOrGone(entityId.Value, entityType.Value))
                    {
                        _log?.Info($"[TtsRoutingService] Generator mode: entity {entityId} ({entityType}) is deleted after pre-generation - cleaning cached files");
                        CleanupEntityCache(entityId.Value);
                        if (orderNumber.HasValue)
                        {
                            CleanupOrderCache(orderNumber.Value);
                        }
                    }

                    _log?.Info($"[TtsRoutingService] Generator mode: pre-generation completed for entityId={entityId}, processed masks: {rawMasks.Count}");
                }
                catch (Exception ex)
                {
                    _log?.Error($"[TtsRoutingService] Generator mode: error during pre-generation for entityId={entityId}: {ex.Message}");
                }

                // Keeps Generator mode from falling through to the SoundManager path.
                return;
            }

            await _soundManager.GenerateSounds(parts, entityId, orderNumber, entity, entityType).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses the config group by entity type. Orders and kitchen orders share
        /// KitchenOrderConfig, and standing orders use BalanserConfig. Only configs that are
        /// enabled and have non-blank SpeechText are kept. Each config yields one tuple for its
        /// base values plus one per extra order-number variant. Returns an empty list when the
        /// current config is not V1.
        /// </summary>
        private List<(string RawMask, Dictionary<string, string> VariableValues, Guid? VoiceId)> ResolveRawGenerationMasks(
            object entity,
            EntityType entityType,
            int? orderNumber)
        {
            var results = new List<(string, Dictionary<string, string>, Guid?)>();

            var versionsV1 = PluginConfigManager.Current.Versions as Common.Models.Configs.V1;
            if (versionsV1 == null)
            {
                return results;
            }

            IEnumerable<SoundConfig> candidates;
            switch (entityType)
            {
                case EntityType.Reserve:
                    candidates = GetSoundConfigsFromObject(versionsV1.ReserveOrderConfig);
                    break;
                case EntityType.KitchenOrder:
                    candidates = GetSoundConfigsFromObject(versionsV1.KitchenOrderConfig);
                    break;
                case EntityType.DeliveryOrder:
                    candidates = GetSoundConfigsFromObject(versionsV1.DeliveryOrderConfig);
                    // For deliveries, phrases that DeliveryOrderRules skips are removed. That
                    // choice depends on whether the order is a pickup and whether the host
                    // restaurant enables the packed status during cooking.
                    if (entity is IDeliveryOrder deliveryEntity)
                    {
                        var isPickup = DeliveryOrderRules.IsPickup(deliveryEntity.OrderType?.OrderServiceType);
                        var hostPackedEnabled = PluginContext.Operations.GetHostRestaurant().PackedStatusOnCookingEnabled;
                        candidates = candidates.Except(
                            DeliveryOrderRules.GetSkippedPhrases(
                                versionsV1.DeliveryOrderConfig,
                                isPickup,
                                hostPackedEnabled));
                    }
                    break;
                case EntityType.StandingOrder:
                    candidates = GetSoundConfigsFromObject(versionsV1.BalanserConfig);
                    break;
                case EntityType.Order:
                    candidates = GetSoundConfigsFromObject(versionsV1.KitchenOrderConfig);
                    break;
                default:
                    candidates = Array.Empty<SoundConfig>();
                    break;
            }

            // The runtime type name, not the EntityType value, drives
            // BuildVariableValuesFromEntity. It matches "Kitchen" and "Delivery" as substrings and
            // "Reserve" exactly.
            var entityTypeName = entity.GetType().Name;

            foreach (var soundConfig in candidates)
            {
                if (soundConfig == null || !soundConfig.EnableSpeakMode || string.IsNullOrWhiteSpace(soundConfig.SpeechText))
                    continue;

                var variableValues = BuildVariableValuesFromEntity(entity, entityTypeName, soundConfig, orderNumber, out var screenOrderNumbers);
                // A Guid.Empty voice is treated as none, so the default voice from config applies
                // later.
                Guid? voiceId = soundConfig.VoiceId.HasValue && soundConfig.VoiceId.Value != Guid.Empty
                    ? soundConfig.VoiceId
                    : null;
                results.Add((soundConfig.SpeechText, variableValues, voiceId));

                // Each extra variant copies the base values and overlays its own order-number
                // values. A resolver result of three variants therefore gives three tuples for the
                // same mask, one per spoken form of the number.
                foreach (var screenOn in screenOrderNumbers)
                {
                    var variableValuesOn = new Dictionary<string, string>(variableValues);
                    screenOn.AddTo(variableValuesOn);
                    results.Add((soundConfig.SpeechText, variableValuesOn, voiceId));
                }
            }

            return results;
        }

        /// <summary>
        /// Builds a map from placeholder name without braces to value. Sources are applied in
        /// order: order fields of the entity, then those of its base order for kitchen and delivery
        /// entities, then guest values. Reserves add reserve, order and guest fields, and
        /// order-number variants come last. Later non-null values overwrite earlier ones, so the
        /// final source wins.
        /// </summary>
        private Dictionary<string, string> BuildVariableValuesFromEntity(
            object entity,
            string entityType,
            SoundConfig config,
            int? orderNumber,
            out List<OrderNumberSpeech> screenOrderNumbers)
        {
            var values = new Dictionary<string, string>();
            screenOrderNumbers = new List<OrderNumberSpeech>();

            if (entity == null)
                return values;

            var numericKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Skips null values so that a missing field never erases a value found earlier. Keys
            // listed in numericKeys are also never written here.
            void AddIfNotNumeric(string key, string value)
            {
                if (value != null && !numericKeys.Contains(key))
                {
                    values[key] = value;
                }
            }

            foreach (var templ in DeliveryOrderTemplates)
            {
                var val = _variableHelper.GetOrderVariableValue(templ, entity);
                // Trim strips the braces, so "{order_number}" is stored under "order_number".
                AddIfNotNumeric(templ.Trim('{', '}'), val);
            }

            object orderContext = entity;
            // Ordinal, case-sensitive match on the runtime type name.
            bool isKitchenEntity = entityType.IndexOf("Kitchen", StringComparison.Ordinal) >= 0;
            if (isKitchenEntity || entityType.Contains("Delivery"))
            {
                // BaseOrderId is read by name through reflection. A property of any type other
                // than Guid or Guid? yields null through the cast and is ignored. A found base
                // order's values overwrite the entity's own. Only for kitchen entities does the
                // base order also become the context for order-number resolution.
                var baseOrderIdProp = entity.GetType().GetProperty("BaseOrderId");
                if (baseOrderIdProp != null)
                {
                    var baseOrderId = baseOrderIdProp.GetValue(entity) as Guid?;
                    if (baseOrderId.HasValue && baseOrderId.Value != Guid.Empty)
                    {
                        try
                        {
                            var order = PluginContext.Operations.TryGetOrderById(baseOrderId.Value);
                            if (order != null)
                            {
                                foreach (var templ in DeliveryOrderTemplates)
                                {
                                    var val = _variableHelper.GetOrderVariableValue(templ, order);
                                    AddIfNotNumeric(templ.Trim('{', '}'), val);
                                }

                                if (isKitchenEntity)
                                {
                                    orderContext = order;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.Error($"[TtsRoutingService] Failed to read base order {baseOrderId.Value} for placeholder values", ex);
                        }
                    }
                }
            }

            // Guest values are written without the null filter and overwrite any same-named key
            // set above.
            var guestValues = _variableHelper.GetOrderGuestValues(entity);
            foreach (var kvp in guestValues)
            {
                values[kvp.Key] = kvp.Value;
            }

            // For reserves, the reserve's fields are read first, then the fields of its Order
            // property and that order's client. The reserve's own client comes last, so its guest
            // data wins over the order client's.
            if (entityType == "Reserve")
            {
                foreach (var templ in ReserveTemplates)
                {
                    var val = _variableHelper.GetReserveVariableValue(templ, entity);
                    AddIfNotNumeric(templ.Trim('{', '}'), val);
                }

                var orderObj = entity.GetType().GetProperty("Order")?.GetValue(entity);
                if (orderObj != null)
                {
                    foreach (var templ in OrderTemplatesForReserve)
                    {
                        var val = _variableHelper.GetOrderVariableValue(templ, orderObj);
                        AddIfNotNumeric(templ.Trim('{', '}'), val);
                    }

                    var orderClient = _variableHelper.GetOrderClient(orderObj);
                    if (orderClient != null)
                    {
                        foreach (var templ in GuestTemplates)
                        {
                            var val = _variableHelper.GetGuestVariableValue(templ, orderClient);
                            if (val != null)
                            {
                                values[templ.Trim('{', '}')] = val;
                            }
                        }
                    }
                }
                var guestClient = _variableHelper.GetOrderClient(entity);
                if (guestClient != null)
                {
                    foreach (var templ in GuestTemplates)
                    {
                        var val = _variableHelper.GetGuestVariableValue(templ, guestClient);
                        if (val != null)
                        {
                            values[templ.Trim('{', '}')] = val;
                        }
                    }
                }
            }

            // Only positive order numbers are resolved. The first variant fills the base values,
            // and the remaining variants go back to the caller as extra order-number forms.
            if (orderNumber.HasValue && orderNumber.Value > 0)
            {
                var resolved = OrderNumberTextResolver.ResolveVariants(orderContext, orderNumber.Value, config, _arrivalsService, _log);
                resolved[0].AddTo(values);
                screenOrderNumbers.AddRange(resolved.Skip(1));
            }

            return values;
        }

        /// <summary>
        /// Scans kitchen, balancer, delivery and reserve configs in that order and returns the
        /// first non-empty VoiceId. Returns null when no config or no voice is set.
        /// </summary>
        private Guid? GetVoiceIdFromConfig()
        {
            var versionsV1 = PluginConfigManager.Current?.Versions as Common.Models.Configs.V1;
            if (versionsV1 == null)
            {
                return null;
            }

            var allConfigs = GetSoundConfigsFromObject(versionsV1.KitchenOrderConfig)
                .Concat(GetSoundConfigsFromObject(versionsV1.BalanserConfig))
                .Concat(GetSoundConfigsFromObject(versionsV1.DeliveryOrderConfig))
                .Concat(GetSoundConfigsFromObject(versionsV1.ReserveOrderConfig));

            foreach (var soundConfig in allConfigs)
            {
                if (soundConfig != null && soundConfig.VoiceId.HasValue && soundConfig.VoiceId.Value != Guid.Empty)
                {
                    return soundConfig.VoiceId;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads every public instance property whose declared type is exactly SoundConfig and
        /// drops null values. Returns an empty array for a null config object.
        /// </summary>
        private static SoundConfig[] GetSoundConfigsFromObject(object configObj)
        {
            if (configObj == null)
                return Array.Empty<SoundConfig>();

            var properties = configObj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            return properties
                .Where(p => p.PropertyType == typeof(SoundConfig))
                .Select(p => p.GetValue(configObj) as SoundConfig)
                .Where(sc => sc != null)
                .ToArray();
        }

        /// <summary>
        /// Returns WAV bytes, or null on failure. Generator mode uses the phrase generator and its
        /// cache. Otherwise it uses SoundManager's cached sounds or a direct request, with the
        /// order-number speech rebuilt from variableValues. deviceName only appears in the log.
        /// </summary>
        public async Task<byte[]> GetSpeechAsync(
            Guid entityId,
            string text,
            int orderNumber,
            Guid? voiceId,
            string deviceName = null,
            Dictionary<string, string> variableValues = null)
        {
            var sw = Stopwatch.StartNew();
            _log?.Info($"[TtsRoutingService] GetSpeechAsync: entityId={entityId}, orderNumber={orderNumber}, textLength={text?.Length ?? 0}, mode={Mode}, deviceName={deviceName ?? "default"}, variableValues.Count={variableValues?.Count ?? 0}");

            byte[] result;
            if (Mode == TtsMode.Generator)
            {
                result = await GenerateViaGeneratorAsync(entityId, orderNumber, voiceId, text, variableValues).ConfigureAwait(false);
            }
            else
            {
                result = await GetViaLegacyAsync(entityId, text,
                        OrderNumberSpeech.FromVariables(variableValues))
                    .ConfigureAwait(false);
            }

            sw.Stop();
            _log?.Info($"[TtsRoutingService] GetSpeechAsync completed: entityId={entityId}, mode={Mode}, length={(result != null ? result.Length : 0)} bytes, time={sw.ElapsedMilliseconds}ms");

            return result;
        }

        /// <summary>
        /// Does nothing outside Generator mode or when no phrase generator exists.
        /// </summary>
        public void RemoveCachedPhrase(string text, Guid? voiceId)
        {
            if (Mode == TtsMode.Generator && _phraseGenerator != null)
            {
                _phraseGenerator.RemoveCachedSound(text, voiceId);
            }
        }

        /// <summary>
        /// True only for non-blank text with no '{'. Text that still holds a placeholder is never
        /// looked up in the phrase cache.
        /// </summary>
        public static bool CanUsePhraseCache(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && !text.Contains("{");
        }

        /// <summary>
        /// Stricter than CanUsePhraseCache because it also rejects digits. "Table 7 is ready"
        /// returns false and "Your table is ready" returns true.
        /// </summary>
        public static bool IsStaticPhrase(string text)
        {
            if (!CanUsePhraseCache(text))
            {
                return false;
            }

            return !text.Any(char.IsDigit);
        }

        /// <summary>
        /// True only for a placeholder mask that arrives with at least one variable value. Such
        /// phrases differ per entity, so their cache entries are tied to the entity.
        /// </summary>
        public static bool ShouldTrackEntityCacheKey(string text, IDictionary<string, string> variableValues)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (variableValues == null || variableValues.Count == 0)
            {
                return false;
            }

            if (!text.Contains("{"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks, case-insensitively, whether the chunk contains the trimmed value of any
        /// entity-specific key. Values shorter than two characters are ignored. With order_number
        /// "42", the chunk "Order 42 is ready" matches; a table_number of "7" is too short to mark
        /// any chunk.
        /// </summary>
        public static bool IsEntitySpecificChunk(string chunkText, IDictionary<string, string> variableValues)
        {
            if (string.IsNullOrWhiteSpace(chunkText) || variableValues == null)
            {
                return false;
            }

            string chunkLower = chunkText.Trim().ToLowerInvariant();

            foreach (var kvp in variableValues)
            {
                if (EntitySpecificVariableKeys.Contains(kvp.Key))
                {
                    string valLower = kvp.Value?.Trim().ToLowerInvariant();
                    if (!string.IsNullOrEmpty(valLower) && valLower.Length >= 2 && chunkLower.Contains(valLower))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void TrackEntityCacheKey(Guid entityId, string cacheKey)
        {
            // The same key may be added several times. CleanupEntityCache removes duplicates.
            var bag = _entityCacheKeys.GetOrAdd(entityId, _ => new ConcurrentBag<string>());
            bag.Add(cacheKey);
        }

        /// <summary>
        /// TryRemove detaches the entity's keys atomically, so concurrent cleanups for one entity
        /// delete its keys only once.
        /// </summary>
        public void CleanupEntityCache(Guid entityId)
        {
            if (Mode != TtsMode.Generator || _phraseGenerator == null)
            {
                return;
            }

            if (_entityCacheKeys.TryRemove(entityId, out var keys))
            {
                var uniqueKeys = keys.Distinct().ToList();
                foreach (var key in uniqueKeys)
                {
                    _phraseGenerator.RemoveByCacheKey(key);
                }
                _log?.Info($"[TtsRoutingService] CleanupEntityCache: entityId={entityId}, removed {uniqueKeys.Count} entries");
            }
            else
            {
                _log?.Info($"[TtsRoutingService] CleanupEntityCache: entityId={entityId}, no tracked entries found");
            }
        }

        /// <summary>
        /// Always records the number in invariant form, such as "1042". The voiced order_number
        /// value is recorded too, trimmed, unless it is only a shorter tail of the internal number.
        /// With internal 1042, the voiced value "42" is not added, but "A-42" is.
        /// </summary>
        private void TrackOrderNumberVariants(int orderNumber, Dictionary<string, string> variableValues)
        {
            if (orderNumber <= 0)
            {
                return;
            }

            // Size cap: exceeding MaxTrackedOrderNumbers drops all recorded variants at once.
            if (_orderNumberVariants.Count > MaxTrackedOrderNumbers)
            {
                _orderNumberVariants.Clear();
            }

            var variants = _orderNumberVariants.GetOrAdd(orderNumber, _ =>
                new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));

            var internalVariant = orderNumber.ToString(CultureInfo.InvariantCulture);
            variants.TryAdd(internalVariant, 0);

            if (variableValues != null
                && variableValues.TryGetValue("order_number", out var voicedOrderNumber)
                && !string.IsNullOrWhiteSpace(voicedOrderNumber)
                && !IsShortenedInternalNumber(voicedOrderNumber.Trim(), internalVariant))
            {
                variants.TryAdd(voicedOrderNumber.Trim(), 0);
            }
        }

        /// <summary>
        /// "42" against "1042" returns true. "1042" against "1042" returns false because it is not
        /// shorter, and "43" returns false because it is not a suffix.
        /// </summary>
        private static bool IsShortenedInternalNumber(string voiced, string internalNumber)
        {
            return voiced.Length < internalNumber.Length
                && internalNumber.EndsWith(voiced, StringComparison.Ordinal);
        }

        /// <summary>
        /// The plain number is always included, even when nothing was recorded for it. Recorded
        /// forms are merged in with ordinal duplicate removal. Because the entry is removed, a
        /// second call for the same number sends only the plain number.
        /// </summary>
        public void CleanupOrderCache(int orderNumber)
        {
            _log?.Info($"[TtsRoutingService] CleanupOrderCache: orderNumber={orderNumber}, mode={Mode}");
            if (Mode == TtsMode.Generator && _phraseGenerator != null)
            {
                var orderNumberVariants = new List<string>
                {
                    orderNumber.ToString(CultureInfo.InvariantCulture)
                };

                if (_orderNumberVariants.TryRemove(orderNumber, out var recordedVariants))
                {
                    orderNumberVariants = orderNumberVariants
                        .Concat(recordedVariants.Keys)
                        .Distinct(StringComparer.Ordinal)
                        .ToList();
                }

                _log?.Info($"[TtsRoutingService] CleanupOrderCache: orderNumber={orderNumber}, variants='{string.Join("', '", orderNumberVariants)}'");
                _phraseGenerator.CleanupOrderCacheByOrderNumbers(orderNumberVariants);
            }
        }

        /// <summary>
        /// Looks up SoundManager's sounds for the entity by exact text. On a miss, it spells the
        /// order-number prefix into the text and calls the synthesis service directly. That result
        /// is not stored in any cache.
        /// </summary>
        private async Task<byte[]> GetViaLegacyAsync(Guid entityId, string text, OrderNumberSpeech orderNumber)
        {
            if (_soundManager._ordersSounds.TryGetValue(entityId, out var soundsCache) &&
                soundsCache.TryGetValue(text, out var wavBytes) &&
                wavBytes != null)
            {
                _log?.Info($"[TtsRoutingService] Legacy: cache found, textLength={text?.Length ?? 0}");
                return wavBytes;
            }

            _log?.Info($"[TtsRoutingService] Legacy: cache not found, direct TTS request, textLength={text?.Length ?? 0}");
            var prefixedText = OrderNumberPrefixSpeller.SpellPrefixInText(text, orderNumber);
            return await DirectTtsRequestAsync(prefixedText).ConfigureAwait(false);
        }

        /// <summary>
        /// Order-number forms are tracked before the generator null check, so they are recorded
        /// even when synthesis cannot run. The cache key is the text after placeholder
        /// substitution, but generation is still given the raw mask and values.
        /// </summary>
        private async Task<byte[]> GenerateViaGeneratorAsync(
            Guid entityId,
            int orderNumber,
            Guid? voiceId,
            string text,
            Dictionary<string, string> variableValues = null)
        {
            var sw = Stopwatch.StartNew();
            _log?.Info($"[TtsRoutingService] Generator: start generation by PhraseGenerator for entityId={entityId}, textLength={text?.Length ?? 0}, variableValues.Count={variableValues?.Count ?? 0}");
            TrackOrderNumberVariants(orderNumber, variableValues);

            if (_phraseGenerator == null)
            {
                _log?.Error($"[TtsRoutingService] Generator: PhraseGenerator not initialized, can't generate phrase (entityId={entityId})");
                sw.Stop();
                return null;
            }

            try
            {
                _log?.Debug($"[TtsRoutingService] Generator: voiceId={voiceId}, text='{TruncateText(text, 200)}'");

                var cacheText = PhraseTokenizer.ResolveText(text, variableValues);

                // Cache lookup uses the resolved text, never the raw mask.
                if (CanUsePhraseCache(cacheText))
                {
                    var cachedWav = await _phraseGenerator
                        .TryGetCachedSoundAsync(cacheText, voiceId)
                        .ConfigureAwait(false);
                    if (cachedWav != null)
                    {
                        sw.Stop();
                        _log?.Info($"[TtsRoutingService] Generator: WAV taken from cache ({cachedWav.Length} bytes, {sw.ElapsedMilliseconds}ms) for entityId={entityId}");
                        return cachedWav;
                    }
                }
                else
                {
                    _log?.Info($"[TtsRoutingService] Generator: skipping cache — text still contains placeholders, generating fresh");
                }

                var (wavBytes, _, newChunkKeys) = await _phraseGenerator
                    .GenerateEventPhraseAsync(text, voiceId, variableValues)
                    .ConfigureAwait(false);
                sw.Stop();

                // Anything shorter than the 44-byte canonical WAV header counts as an empty result
                // and is neither cached nor returned.
                if (wavBytes == null || wavBytes.Length < AudioHelper.WavHeaderSize)
                {
                    _log?.Error($"[TtsRoutingService] Generator: PhraseGenerator returned empty result (in {sw.ElapsedMilliseconds}ms) for entityId={entityId}");
                    return null;
                }

                await _phraseGenerator
                    .SaveCachedSoundAsync(cacheText, voiceId, wavBytes, IsStaticPhrase(cacheText))
                    .ConfigureAwait(false);

                // Only placeholder masks with values are tied to the entity. Unlike
                // pre-generation, new chunks are tracked here only if they contain an
                // entity-specific value such as the order number or guest name.
                if (entityId != Guid.Empty && voiceId.HasValue && ShouldTrackEntityCacheKey(text, variableValues))
                {
                    var cacheKey = _phraseGenerator.ComputeCacheKey(cacheText, voiceId.Value);
                    TrackEntityCacheKey(entityId, cacheKey);

                    if (newChunkKeys != null)
                    {
                        foreach (var chunkKey in newChunkKeys)
                        {
                            if (IsEntitySpecificChunk(chunkKey, variableValues))
                            {
                                var ck = _phraseGenerator.ComputeCacheKey(chunkKey, voiceId.Value);
                                TrackEntityCacheKey(entityId, ck);
                            }
                        }
                    }
                }

                _log?.Info($"[TtsRoutingService] Generator: successfully obtained {wavBytes.Length} bytes of WAV in {sw.ElapsedMilliseconds}ms for entityId={entityId}");
                return wavBytes;
            }
            catch (Exception ex)
            {
                sw.Stop();
                _log?.Error($"[TtsRoutingService] Generator: error during generation (in {sw.ElapsedMilliseconds}ms) for entityId={entityId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Creates a new client for each call and sends the configured voice, server and API key.
        /// Exceptions are logged and turn into a null result.
        /// </summary>
        private async Task<byte[]> DirectTtsRequestAsync(string text)
        {
            var sw = Stopwatch.StartNew();
            _log?.Info($"[TtsRoutingService] Direct TTS: sending request textLength={text?.Length ?? 0}, voice={_appSettings.Voice}, server={_appSettings.VoiceServer}");

            try
            {
                var voiceoverClient = new VoiceoverClient(_log);
                var request = new TtsRequest
                {
                    speaker = _appSettings.Voice,
                    text = text
                };

                var result = await voiceoverClient.GetSpeak(_appSettings.VoiceServer, _appSettings.ApiKey, request).ConfigureAwait(false);
                sw.Stop();

                _log?.Info($"[TtsRoutingService] Direct TTS: received {(result != null ? result.Length : 0)} bytes in {sw.ElapsedMilliseconds}ms");
                return result;
            }
            catch (Exception ex)
            {
                sw.Stop();
                _log?.Error($"[TtsRoutingService] Direct TTS: error {ex.Message} (in {sw.ElapsedMilliseconds}ms)");
                return null;
            }
        }

        /// <summary>
        /// Used only for log lines. Null or empty text is returned as is, and a 200-character text
        /// with maxLength 150 becomes 150 characters plus "...".
        /// </summary>
        private static string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (text.Length > maxLength)
            {
                return text.Substring(0, maxLength) + "...";
            }

            return text;
        }

        /// <summary>
        /// Reads the live state by id. A kitchen order counts as gone when it is missing or its
        /// base order is missing or deleted. A kitchen order with no base order counts as present.
        /// Reserves and other types never count as gone, and a failed lookup returns false, so
        /// pre-generation carries on.
        /// </summary>
        private static bool IsOrderDeletedOrGone(Guid entityId, EntityType entityType)
        {
            try
            {
                switch (entityType)
                {
                    case EntityType.Order:
                    case EntityType.StandingOrder:
                        var order = PluginContext.Operations.TryGetOrderById(entityId);
                        return order == null || order.Status == OrderStatus.Deleted;

                    case EntityType.KitchenOrder:
                        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(entityId);
                        if (kitchenOrder == null)
                            return true;
                        if (kitchenOrder.BaseOrderId == Guid.Empty)
                            return false;
                        var parentOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                        return parentOrder == null || parentOrder.Status == OrderStatus.Deleted;

                    case EntityType.DeliveryOrder:
                        // A delivery counts as gone only when it is missing or truly finished.
                        var deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(entityId);
                        return deliveryOrder == null
                               || DeliveryOrderRules.IsDeliveryFinished(deliveryOrder.DeliveryStatus);

                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The entity object is only null-checked; activity is judged from the live record fetched
        /// by id. Kitchen orders are judged here by their own processing status, not by the base
        /// order. Unknown types and failed lookups count as active.
        /// </summary>
        private static bool IsEntityActive(Guid entityId, EntityType entityType, object entity)
        {
            if (entity == null)
            {
                return false;
            }

            try
            {
                switch (entityType)
                {
                    case EntityType.Order:
                    case EntityType.StandingOrder:
                        var order = PluginContext.Operations.TryGetOrderById(entityId);
                        if (order == null)
                        {
                            return false;
                        }
                        // Return false ONLY if the order is deleted.
                        return order.Status != OrderStatus.Deleted;

                    case EntityType.KitchenOrder:
                        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(entityId);
                        if (kitchenOrder == null)
                        {
                            return false;
                        }
                        // Return false ONLY if the kitchen order is deleted.
                        return kitchenOrder.ProcessingStatus != KitchenOrderProcessingStatus.Deleted;

                    case EntityType.DeliveryOrder:
                        var deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(entityId);
                        if (deliveryOrder == null)
                        {
                            return false;
                        }
                        // Keep pre-generating until the delivery is truly finished — see
                        // IsOrderDeletedOrGone above.
                        return !DeliveryOrderRules.IsDeliveryFinished(
                            deliveryOrder.DeliveryStatus);

                    case EntityType.Reserve:
                        var reserve = PluginContext.Operations.TryGetReserveById(entityId);
                        if (reserve == null)
                        {
                            return false;
                        }
                        // Return false ONLY if the reserve is canceled.
                        return reserve.Status != Brarovo.Front.Api.Data.Brd.ReserveStatus.Canceled;

                    default:
                        return true;
                }
            }
            catch
            {
                return true; // Default to active if check throws unexpectedly
            }
        }

        /// <summary>
        /// Order fields read from every entity, and from a kitchen or delivery entity's base order,
        /// whatever the entity type.
        /// </summary>
        private static readonly string[] DeliveryOrderTemplates = new[]
        {
            "{order_number}",
            "{orderExternalNumber}",
            "{orderType}",
            "{orderServiceTypeText}",
            "{table_number}",
            "{orderSectionName}"
        };

        /// <summary>
        /// Guest fields read from a reserve's client and from its order's client.
        /// </summary>
        private static readonly string[] GuestTemplates = new[]
        {
            "{name}",
            "{guestSurname}",
            "{guestFullName}",
            "{guestPhone}",
            "{guestCardNumber}"
        };

        /// <summary>
        /// Fields read from a reserve entity itself. "{name}" also appears in GuestTemplates, so a
        /// client found later overwrites it.
        /// </summary>
        private static readonly string[] ReserveTemplates = new[]
        {
            "{reserveClientName}",
            "{name}",
            "{reserveGuestsCount}",
            "{reserveTableNumbers}",
            "{reserveEstimatedStartTime}",
            "{reserveComment}"
        };

        /// <summary>
        /// Order fields read from a reserve's Order property. The list is wider than
        /// DeliveryOrderTemplates and includes sums, guest count and times.
        /// </summary>
        private static readonly string[] OrderTemplatesForReserve = new[]
        {
            "{order_number}",
            "{orderExternalNumber}",
            "{orderType}",
            "{orderServiceTypeText}",
            "{orderResultSum}",
            "{orderNotPaidSum}",
            "{orderGuestsCount}",
            "{table_number}",
            "{orderSectionName}",
            "{orderOpenedTime}",
            "{orderWaitTimeMinutes}"
        };

        /// <summary>
        /// Keys whose values tie a generated chunk to one entity in IsEntitySpecificChunk. Matching
        /// on keys is case-insensitive.
        /// </summary>
        private static readonly HashSet<string> EntitySpecificVariableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "order_number",
            "orderExternalNumber",
            "table_number",
            "name",
            "guestName",
            "guestSurname",
            "guestFullName",
            "guestPhone",
            "guestCardNumber"
        };
    }
}
