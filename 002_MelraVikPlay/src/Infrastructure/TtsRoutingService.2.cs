using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Clients;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using Brarovo.Front.Api;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Routes speech requests to either PhraseGenerator with its phrase cache or the SoundManager
    /// legacy path, by Mode. It also records which cache entries belong to which entity and order
    /// number, so they can be removed later.
    /// </summary>
    public class TtsRoutingService : ITtsRoutingService
    {
        private readonly SoundManager _soundManager;
        private readonly PhraseGenerator _phraseGenerator;
        private readonly AppSettings _appSettings;
        private readonly VariablesHelper _variableHelper;
        private readonly IPluginLogger _log;
        private readonly IArrivalsService _arrivalsService;

        // Delivery order template keys
        private static readonly string[] DeliveryOrderTemplates = new[]
        {
            "{order_number}", "{orderExternalNumber}", "{orderType}", "{orderServiceTypeText}", "{table_number}", "{orderSectionName}"
        };

        // Guest template keys
        private static readonly string[] GuestTemplates = new[]
        {
            "{name}", "{guestSurname}", "{guestFullName}", "{guestPhone}", "{guestCardNumber}"
        };

        // Reserve template keys
        private static readonly string[] ReserveTemplates = new[]
        {
            "{reserveClientName}", "{name}", "{reserveGuestsCount}", "{reserveTableNumbers}", "{reserveEstimatedStartTime}", "{reserveComment}"
        };

        // Order template keys resolved from the order attached to a reserve
        private static readonly string[] OrderTemplatesForReserve = new[]
        {
            "{order_number}", "{orderExternalNumber}", "{orderType}", "{orderServiceTypeText}",
            "{orderResultSum}", "{orderNotPaidSum}", "{orderGuestsCount}", 
            "{table_number}", "{orderSectionName}", "{orderOpenedTime}", "{orderWaitTimeMinutes}"
        };

        /// <summary>
        /// Fixed at construction. Every public method branches on it.
        /// </summary>
        public TtsMode Mode { get; }

        // Tracks all cache keys generated per entity (by entity ID) so they can be cleaned up later
        private readonly ConcurrentDictionary<Guid, ConcurrentBag<string>> _entityCacheKeys = new ConcurrentDictionary<Guid, ConcurrentBag<string>>();
        // Variants a {order_number} placeholder could have acquired during a real announcement.
        // These are the keys removed from cache when the order is deleted.
        // Bounded so orders erased without a deletion signal cannot grow the store forever.
        private const int MaxTrackedOrderNumbers = 5000;
        /// <summary>
        /// Maps an order number to the set of its string forms. The byte value is unused, and the
        /// inner dictionary serves as a concurrent set.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, byte>> _orderNumberVariants =
            new ConcurrentDictionary<int, ConcurrentDictionary<string, byte>>();

        // Variable keys that are entity-specific (order_number, table_number, name, etc.)
        // Static chunks like "iikoник" should NEVER be tracked as entity-specific
        private static readonly HashSet<string> EntitySpecificVariableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Order variables
            "order_number", "orderExternalNumber", "table_number",
            // Guest variables
            "name", "guestName", "guestSurname", "guestFullName", "guestPhone", "guestCardNumber"
        };
        public TtsRoutingService(
            SoundManager soundManager,
            PhraseGenerator phraseGenerator,
            AppSettings appSettings,
            TtsMode mode,
            IPluginLogger log = null,
            IArrivalsService arrivalsService = null)
        {
            _soundManager = soundManager ?? throw new ArgumentNullException(nameof(soundManager));
            // May be null. GetSpeechAsync, RemoveCachedPhrase and CleanupEntityCache check for it
            // before use.
            _phraseGenerator = phraseGenerator;
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            Mode = mode;
            _log = log;
            _arrivalsService = arrivalsService;
            _variableHelper = new VariablesHelper(null, null, null, _log);

            _log?.Info($"[TtsRoutingService] Initialized. Mode: {Mode}, PhraseGenerator: {(_phraseGenerator != null ? "available" : "null")}, VoiceServer: {_appSettings.VoiceServer}, Voice: {_appSettings.Voice}");
        }

        /// <summary>
        /// Pre-generates announcement sounds for an entity.
        /// In Generator mode — synthesizes the phrase via PhraseGenerator and stores it in the PhraseCache.
        /// In Legacy mode — calls SoundManager.GenerateSounds() (requests TTS API, saves to memory).
        /// Called in a background task when an order is inserted into the monitor so that by the time
        /// of announcement sounds are already in cache.
        /// </summary>
        public async Task PreGenerateSoundsAsync(int? parts, Guid? entityId, int? orderNumber, object entity, EntityType? entityType)
        {
            // Generator mode needs an entity, an id and a type. Legacy mode passes everything to
            // SoundManager unchecked.
            if (Mode == TtsMode.Generator)
            {
                if (entity == null || entityId == null)
                {
                    _log?.Info($"[TtsRoutingService] Generator mode: entity=null, pre-generation skipped");
                    return;
                }

                if (entityType == null)
                {
                    _log?.Info($"[TtsRoutingService] Generator mode: entityType is null — pre-generation skipped");
                    return;
                }

                // Skip pre-generation for entities that are NO LONGER active.
                // Prevents creating orphaned cache files with dead entityIds
                // from orders that disappeared from the monitor between fetching data
                // and starting generation.
                if (!IsEntityActive(entityId.Value, entityType.Value, entity))
                {
                    _log?.Info($"[TtsRoutingService] Generator mode: entity {entityId} ({entityType}) is no longer active — pre-generation skipped");
                    return;
                }

                try
                {
                    // Resolve RAW masks (not pre-resolved text) so TrackEntityCacheKey
                    // generates the same cache key that GetSpeechAsync uses.
                    //
                    // Returns a list of (rawMask, variableValues): the main phrase announcement
                    // plus further variants of the order number (see ResolveRawGenerationMasks).
                    var rawMasks = ResolveRawGenerationMasks(entity, entityType.Value, orderNumber);
                    // Empty when the config is not V1, the entity type has no config, or no config
                    // is enabled with non-blank SpeechText.
                    if (rawMasks.Count == 0)
                    {
                        _log?.Info($"[TtsRoutingService] Generator mode: no generationMask for entityId={entityId}");
                        return;
                    }

                    // Null when no config carries a non-empty VoiceId. Generation still runs, but
                    // entity key tracking below is skipped.
                    var voiceId = GetVoiceIdFromConfig();

                    foreach (var (rawMask, variableValues) in rawMasks)
                    {
                        // Checked before each mask, so a deletion stops the remaining masks. The
                        // cleanup after the loop still runs and removes whatever was already
                        // saved.
                        if (IsOrderDeletedOrGone(entityId.Value, entityType.Value))
                        {
                            _log?.Info($"[TtsRoutingService] Generator mode: entity {entityId} ({entityType}) is deleted - pre-generation stopped");
                            break;
                        }

                        // Track the order-number variants seen for this {order_number} raw mask
                        // so that cleanup can remove the full phrases keyed under those forms.
                        if (orderNumber != null)
                        {
                            // Recorded before the static-skip and before generation, so cleanup
                            // knows the variant even if generation fails or the mask is skipped.
                            TrackOrderNumberVariants(orderNumber.Value, variableValues);
                        }

                        // SKIP — static mask (no placeholders) already cached.
                        // For templates with placeholders, always regenerate.
                        if (!rawMask.Contains("{")
                            && await _phraseGenerator.TryGetCachedSoundAsync(rawMask, voiceId).ConfigureAwait(false) != null)
                        {
                            _log?.Info($"[TtsRoutingService] Generator mode: static phrase '{TruncateText(rawMask, 150)}' already cached - pre-generation skipped");
                            continue;
                        }

                        _log?.Info($"[TtsRoutingService] Generator mode: pre-generation for entityId={entityId}, mask='{TruncateText(rawMask, 150)}', variables={variableValues.Count}");

                        var (wavBytes, resolvedText, newChunkKeys) = await _phraseGenerator.GenerateEventPhraseAsync(
                            rawMask, voiceId, variableValues).ConfigureAwait(false);

                        if (wavBytes != null && wavBytes.Length > 0)
                        {
                            // Save the complete phrase by the resolved text — GetSpeechAsync resolves
                            // the mask to the exact same text at announcement time, so this is the
                            // cache hit that announcements actually read.
                            await _phraseGenerator.SaveCachedSoundAsync(resolvedText, voiceId, wavBytes,
                                IsStaticPhrase(resolvedText)).ConfigureAwait(false);

                            // Also track CHUNK keys so cleanup removes newly generated chunk files
                            // rather than leaving orphaned cache files.
                            if (entityId != null && resolvedText != null && voiceId != null && rawMask.Contains("{"))
                            {
                                string fullKey = _phraseGenerator.ComputeCacheKey(resolvedText, voiceId.Value);
                                TrackEntityCacheKey(entityId.Value, fullKey);
                                if (newChunkKeys != null)
                                {
                                    foreach (var chunkKey in newChunkKeys)
                                    {
                                        // Spelled symbols are shared between orders and are not tracked
                                        if (!OrderNumberPrefixSpeller.IsSpelledSymbol(chunkKey))
                                        {
                                            string chunkCacheKey = _phraseGenerator.ComputeCacheKey(chunkKey, voiceId.Value);
                                            TrackEntityCacheKey(entityId.Value, chunkCacheKey);
                                        }
                                    }
                                }
                            }

                            // Cleanup chunks whose resolved text contained the order number.
                            // These are order-specific and will never be reused by other orders,
                            // so they should not linger in the cache.
                            if (orderNumber != null)
                            {
                                // Runs after the full phrase is saved, so only the intermediate
                                // chunks carrying the number are dropped while the complete phrase
                                // stays readable by GetSpeechAsync.
                                _phraseGenerator.CleanupOrderSpecificChunks(resolvedText, voiceId, orderNumber.Value.ToString());
                            }
                        }
                    }

                    // Check if entity was deleted while pre-generation was running.
                    // If so, clean up any cache files we just created to avoid orphaned cache entries
                    if (IsOrderDeletedOrGone(entityId.Value, entityType.Value))
                    {
                        _log?.Info($"[TtsRoutingService] Generator mode: entity {entityId} ({entityType}) is deleted after pre-generation - cleaning cached files");
                        CleanupEntityCache(entityId.Value);
                        if (orderNumber != null)
                        {
                            // Also clears by order number, reaching every variant form recorded
                            // above, including entries not tied to this entityId.
                            CleanupOrderCache(orderNumber.Value);
                        }
                    }

                    _log?.Info($"[TtsRoutingService] Generator mode: pre-generation completed for entityId={entityId}, processed masks: {rawMasks.Count}");
                }
                catch (Exception ex)
                {
                    // Only the message is logged. A failure on one mask ends the loop, so later
                    // masks and the post-loop deletion cleanup are skipped.
                    _log?.Error($"[TtsRoutingService] Generator mode: error during pre-generation for entityId={entityId}: {ex.Message}");
                }
                // Prevents Generator mode from falling through to the legacy SoundManager path.
                return;
            }

            // Legacy mode: SoundManager.GenerateSounds() — requests TTS API and stores audio in _ordersSounds
            await _soundManager.GenerateSounds(parts, entityId, orderNumber, entity, entityType).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the raw announcement masks for an entity without pre-resolving placeholders,
        /// so cache keys match what GenerateEventPhraseAsync / GetSpeechAsync use.
        ///
        /// The first mask of each config is the full phrase. Each further order-number variant
        /// returned by OrderNumberTextResolver adds the same mask with its own variable set.
        /// </summary>
        private List<(string rawMask, Dictionary<string, string> variableValues)> ResolveRawGenerationMasks(
            object entity, EntityType entityType, int? orderNumber)
        {
            var masks = new List<(string, Dictionary<string, string>)>();
            // Any other Versions type yields no masks, so nothing is pre-generated.
            var versions = PluginConfigManager.Current.Versions as V1;
            if (versions == null) return masks;

            IEnumerable<SoundConfig> configs;
            switch (entityType)
            {
                case EntityType.ReserveOrder:
                    configs = GetSoundConfigsFromObject(versions.ReserveOrderConfig);
                    break;
                case EntityType.KitchenOrder:
                    configs = GetSoundConfigsFromObject(versions.KitchenOrderConfig);
                    break;
                case EntityType.DeliveryOrder:
                    configs = GetSoundConfigsFromObject(versions.DeliveryOrderConfig);
                    break;
                case EntityType.BalanserOrder:
                    configs = GetSoundConfigsFromObject(versions.BalanserConfig);
                    break;
                case EntityType.Order:
                    // Plain orders use the kitchen order config, so a change there affects both
                    // entity types.
                    configs = GetSoundConfigsFromObject(versions.KitchenOrderConfig); // most common
                    break;
                default:
                    configs = Array.Empty<SoundConfig>();
                    break;
            }

            // The runtime type name, not EntityType, drives BuildVariableValuesFromEntity. It
            // matches "Kitchen" and "Delivery" as substrings, but the reserve branch runs only
            // when the name is exactly "Reserve".
            var entityTypeName = entity.GetType().Name;
            foreach (var config in configs)
            {
                if (config != null && config.EnableSpeakMode && !string.IsNullOrWhiteSpace(config.SpeechText))
                {
                    Dictionary<string, string> variableValues =
                        BuildVariableValuesFromEntity(entity, entityTypeName, config, orderNumber,
                            out var screenOrderNumbers);
                    masks.Add((config.SpeechText, variableValues));

                    // Each further order-number variant gets its own generation, cached under
                    // its own resolved text.
                    foreach (var screenOrderNumber in screenOrderNumbers)
                    {
                        // A copy per variant, so adding one variant's order-number values cannot
                        // overwrite the base set or another variant's set.
                        var detailValues = new Dictionary<string, string>(variableValues);
                        screenOrderNumber.AddTo(detailValues);
                        masks.Add((config.SpeechText, detailValues));
                    }
                }
            }
            return masks;
        }

        /// <summary>
        /// Builds variableValues dictionary from entity for placeholder resolution.
        /// Resolves {order_number}, {orderExternalNumber}, {table_number}, {name}, etc.
        /// from the entity itself and, for Kitchen/Delivery, from the order referenced by BaseOrderId.
        /// </summary>
        private Dictionary<string, string> BuildVariableValuesFromEntity(object entity, string entityType, SoundConfig config, int? orderNumber, out List<OrderNumberSpeech> screenOrderNumbers)
        {
            var values = new Dictionary<string, string>();
            screenOrderNumbers = new List<OrderNumberSpeech>();
            if (entity == null) return values;

            // Keys excluded from order-level values
            var numericKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null values are skipped, so a later source only overrides a key when it actually has
            // a value. Order values from the base order therefore replace the entity's own values
            // only where the base order provides one.
            void AddIfNotNumeric(string key, string value)
            {
                if (value != null && !numericKeys.Contains(key))
                    values[key] = value;
            }

            // 1. Order-level variables ({order_number}, {orderExternalNumber}, etc.)
            foreach (var tmpl in DeliveryOrderTemplates)
            {
                var val = _variableHelper.GetOrderVariableValue(tmpl, entity);
                AddIfNotNumeric(tmpl.Trim('{', '}'), val);
            }

            // 2. For kitchen and delivery entities, resolve order variables from the base order
            object iOrderSource = entity;
            // Ordinal and case-sensitive match on the runtime type name.
            bool isKitchenOrder = entityType.IndexOf("Kitchen", StringComparison.Ordinal) >= 0;
            if (isKitchenOrder || entityType.Contains("Delivery"))
            {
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
                                foreach (var tmpl in DeliveryOrderTemplates)
                                {
                                    var val = _variableHelper.GetOrderVariableValue(tmpl, order);
                                    AddIfNotNumeric(tmpl.Trim('{', '}'), val);
                                }
                                // Only kitchen entities switch the source for order-number
                                // resolution to the base order. Delivery entities take order
                                // values from it but keep themselves as the source.
                                if (isKitchenOrder)
                                    iOrderSource = order;
                            }
                        }
                        catch { /* order may not be accessible */ }
                    }
                }
            }

            // Guest variables of the entity
            foreach (var guestValue in _variableHelper.GetOrderGuestValues(entity))
            {
                // Guest values overwrite unconditionally, including any same-named key set above.
                values[guestValue.Key] = guestValue.Value;
            }

            // 3. Entity-type-specific extra fields
            //    Reserve: reserveClientName, reserveGuestsCount, reserveTableNumbers, reserveComment
            if (entityType == "Reserve")
            {
                // Reserve-specific variables: {reserveClientName}, {reserveGuestsCount}, etc.
                foreach (var tmpl in ReserveTemplates)
                {
                    var val = _variableHelper.GetReserveVariableValue(tmpl, entity);
                    AddIfNotNumeric(tmpl.Trim('{', '}'), val);
                }

                // Also resolve order/guest variables from the Reserve's entity.Order if available
                {
                    var reserveIOrder = entity.GetType().GetProperty("Order")?.GetValue(entity);
                    // Values from the reserve's order are added first. Values from the reserve's
                    // own client below override the order client's values for the same guest keys.
                    if (reserveIOrder != null)
                    {
                        foreach (var tmpl in OrderTemplatesForReserve)
                        {
                            var val = _variableHelper.GetOrderVariableValue(tmpl, reserveIOrder);
                            AddIfNotNumeric(tmpl.Trim('{', '}'), val);
                        }
                        var reserveClient = _variableHelper.GetOrderClient(reserveIOrder);
                        if (reserveClient != null)
                        {
                            foreach (var tmpl in GuestTemplates)
                            {
                                var val = _variableHelper.GetGuestVariableValue(tmpl, reserveClient);
                                if (val != null)
                                    values[tmpl.Trim('{', '}')] = val;
                            }
                        }
                    }
                    // Also check entity.Client (IReserve.Client is IClient)
                    var clientOnReserve = _variableHelper.GetOrderClient(entity);
                    if (clientOnReserve != null)
                    {
                        foreach (var tmpl in GuestTemplates)
                        {
                            var val = _variableHelper.GetGuestVariableValue(tmpl, clientOnReserve);
                            if (val != null)
                                values[tmpl.Trim('{', '}')] = val;
                        }
                    }
                }
            }

            // 4. Order number from parameter: the first variant goes into the values,
            //    the remaining variants are returned for their own generations.
            if (orderNumber.HasValue && orderNumber.Value > 0)
            {
                // Index 0 requires ResolveVariants to return at least one entry. The first entry
                // fills the shared values and every later entry becomes its own mask in
                // ResolveRawGenerationMasks.
                var orderNumberSpeech = OrderNumberTextResolver.ResolveVariants(iOrderSource, orderNumber.Value, config, _arrivalsService, _log);
                orderNumberSpeech[0].AddTo(values);
                screenOrderNumbers.AddRange(orderNumberSpeech.Skip(1));
            }

            return values;
        }

        /// <summary>
        /// Gets the first VoiceId from the configuration.
        /// </summary>
        private Guid? GetVoiceIdFromConfig()
        {
            // Returns the first non-empty VoiceId, searching kitchen, then balanser, then
            // delivery, then reserve configs.
            var versions = PluginConfigManager.Current?.Versions as V1;
            if (versions == null) return null;

            // Try kitchen order config first as it has voice settings
            var configs = GetSoundConfigsFromObject(versions.KitchenOrderConfig)
                .Concat(GetSoundConfigsFromObject(versions.BalanserConfig))
                .Concat(GetSoundConfigsFromObject(versions.DeliveryOrderConfig))
                .Concat(GetSoundConfigsFromObject(versions.ReserveOrderConfig));

            foreach (var config in configs)
            {
                if (config != null && config.VoiceId.HasValue && config.VoiceId != Guid.Empty)
                    return config.VoiceId;
            }

            return null;
        }

        /// <summary>
        /// Gets SoundConfig objects from a versions config object via reflection.
        /// </summary>
        private static SoundConfig[] GetSoundConfigsFromObject(object configObj)
        {
            if (configObj == null) return Array.Empty<SoundConfig>();
            
            // Only public instance properties declared exactly as SoundConfig are collected. Null
            // values are dropped.
            return configObj.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(SoundConfig))
                .Select(p => p.GetValue(configObj) as SoundConfig)
                .Where(sc => sc != null)
                .ToArray();
        }

        /// <summary>
        /// Returns WAV bytes for status change announcement.
        /// In Generator mode — generates via PhraseGenerator → WavGenerator, caches the result.
        /// In Legacy mode — retrieves from the SoundManager.GenerateSounds() cache or from the TTS API.
        /// </summary>
        /// <param name="entityId">Entity ID (order/kitchen/reserve).</param>
        /// <param name="text">Announcement text (for Legacy mode).</param>
        /// <param name="orderNumber">Order number for insertion into placeholders.</param>
        /// <param name="voiceId">Voice ID for generation/cache lookup (Generator mode only).</param>
        /// <param name="deviceName">Device name, used for logging.</param>
        /// <param name="variableValues">Variable values for placeholder resolution (e.g. summary, event_type).</param>
        public async Task<byte[]> GetSpeechAsync(Guid entityId, string text, int orderNumber, Guid? voiceId, string deviceName = null, Dictionary<string, string> variableValues = null)
        {
            var sw = Stopwatch.StartNew();
            _log?.Info($"[TtsRoutingService] GetSpeechAsync: entityId={entityId}, orderNumber={orderNumber}, text='{TruncateText(text, 100)}', mode={Mode}, deviceName={deviceName ?? "default"}, variableValues.Count={variableValues?.Count ?? 0}");

            byte[] result;
            if (Mode == TtsMode.Generator)
            {
                result = await GenerateViaGeneratorAsync(entityId, orderNumber, voiceId, text, variableValues).ConfigureAwait(false);
            }
            else
            {
                // Legacy mode ignores voiceId and orderNumber. The order-number speech is rebuilt
                // from variableValues.
                result = await GetViaLegacyAsync(entityId, text, OrderNumberSpeech.FromVariables(variableValues)).ConfigureAwait(false);
            }

            sw.Stop();
            _log?.Info($"[TtsRoutingService] GetSpeechAsync completed: entityId={entityId}, mode={Mode}, length={result?.Length ?? 0} bytes, time={sw.ElapsedMilliseconds}ms");
            return result;
        }

        /// <summary>
        /// Removes a specific cached sound from the PhraseCache (Generator mode only).
        /// Called when mp3 validation fails — removes the cached file so it gets re-generated.
        /// </summary>
        public void RemoveCachedPhrase(string text, Guid? voiceId)
        {
            if (Mode == TtsMode.Generator && _phraseGenerator != null)
            {
                _phraseGenerator.RemoveCachedSound(text, voiceId);
            }
        }

        public static bool CanUsePhraseCache(string text)
        {
            // Any '{' disqualifies the text, including a literal brace, so such text never reaches
            // the phrase cache.
            return !string.IsNullOrWhiteSpace(text) && !text.Contains("{");
        }

        public static bool IsStaticPhrase(string text)
        {
            if (!CanUsePhraseCache(text)) return false;
            // Example: "Order ready" is static, "Order 12 ready" is not, because any digit counts.
            return !text.Any(char.IsDigit);
        }

        /// <summary>
        /// Checks whether a phrase should be tracked for entity-level cleanup.
        /// Only phrases that contain at least one placeholder ({...}) and that were
        /// resolved with at least one variable value are tracked.
        /// Static phrases without placeholders should never be tracked because they would be
        /// deleted when the entity is removed, even though the same cached file is shared by
        /// other orders.
        /// </summary>
        public static bool ShouldTrackEntityCacheKey(string text, IDictionary<string, string> variableValues)
        {
            // Both conditions are needed. A raw mask with placeholders but no values, or values
            // with a mask lacking placeholders, is not tracked.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // No variables = no placeholders generated = static cache, don't track for cleanup
            if (variableValues == null || variableValues.Count == 0) return false;
            // No placeholders in the recorded variable mask = nothing to clean up
            return text.Contains("{");
        }

        /// <summary>
        /// Determines whether a cache chunk text is entity-specific.
        /// A chunk is considered entity-specific if it contains at least one
        /// value from EntitySpecificVariableKeys (order_number, name, etc.).
        /// Static chunks like "iikoник", "со специальными символами", "открыт 5 минут назад"
        /// do NOT contain entity-specific substitutions and should NOT be tracked.
        /// Case-insensitive containment check handles Russian declension.
        /// </summary>
        public static bool IsEntitySpecificChunk(string chunkText, IDictionary<string, string> variableValues)
        {
            if (string.IsNullOrWhiteSpace(chunkText) || variableValues == null) return false;

            var chunkLower = chunkText.Trim().ToLowerInvariant();

            foreach (var kvp in variableValues)
            {
                if (EntitySpecificVariableKeys.Contains(kvp.Key))
                {
                    var valueLower = kvp.Value?.Trim().ToLowerInvariant();
                    // Values shorter than two characters are ignored, so a one-digit order number
                    // like "7" never marks a chunk as entity-specific. Containment is a plain
                    // substring test: order_number "12" also matches a chunk containing "112".
                    if (!string.IsNullOrEmpty(valueLower) && valueLower.Length >= 2)
                    {
                        if (chunkLower.Contains(valueLower))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tracks that a particular cache key was generated for a specific entity,
        /// so we know what to delete when the entity is removed.
        /// </summary>
        private void TrackEntityCacheKey(Guid entityId, string cacheKey)
        {
            // The bag keeps duplicates when the same key is tracked twice. CleanupEntityCache
            // removes them with Distinct.
            _entityCacheKeys.GetOrAdd(entityId, _ => new ConcurrentBag<string>()).Add(cacheKey);
        }

        /// <summary>
        /// Removes all cache entries associated with a specific entity.
        /// Called when an order is closed or removed from the monitor.
        /// </summary>
        public void CleanupEntityCache(Guid entityId)
        {
            // In Legacy mode nothing is tracked here, so there is nothing to remove.
            if (Mode != TtsMode.Generator || _phraseGenerator == null) return;

            // TryRemove makes cleanup take the set once. Keys tracked afterwards for the same
            // entity start a new bag and need another cleanup call.
            if (_entityCacheKeys.TryRemove(entityId, out var keys))
            {
                var distinctKeys = keys.Distinct().ToList();
                foreach (var key in distinctKeys)
                {
                    _phraseGenerator.RemoveByCacheKey(key);
                }
                _log?.Info($"[TtsRoutingService] CleanupEntityCache: entityId={entityId}, removed {distinctKeys.Count} entries");
            }
            else
            {
                _log?.Info($"[TtsRoutingService] CleanupEntityCache: entityId={entityId}, no tracked entries found");
            }
        }

        /// <summary>
        /// Records a {order_number} variant value (internal number and the voiced value)
        /// seen while generating or resolving for this order.
        /// </summary>
        private void TrackOrderNumberVariants(int orderNumber, Dictionary<string, string> variableValues)
        {
            // Non-positive numbers are not tracked, so announcements passing 0 record no variants.
            if (orderNumber <= 0)
                return;

            // Once more than MaxTrackedOrderNumbers orders are held, the whole store is dropped,
            // not just the oldest entry. After that, CleanupOrderCache for an earlier order only
            // gets the plain invariant number form, plus any variants recorded after the clear.
            if (_orderNumberVariants.Count > MaxTrackedOrderNumbers)
                _orderNumberVariants.Clear();

            var variants = _orderNumberVariants.GetOrAdd(
                orderNumber, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));

            // Culture-independent: integer literals are part of the cache-key format
            var internalNumber = orderNumber.ToString(CultureInfo.InvariantCulture);
            // The internal number is always recorded, independent of what was voiced.
            variants.TryAdd(internalNumber, 0);

            // A voiced value that is merely a shortened suffix of the internal number is not
            // tracked separately; any other voiced value is.
            if (variableValues != null
                && variableValues.TryGetValue("order_number", out var voiced)
                && !string.IsNullOrWhiteSpace(voiced) && !IsShortenedInternalNumber(voiced.Trim(), internalNumber))
            {
                variants.TryAdd(voiced.Trim(), 0);
            }
        }

        /// <summary>
        /// True when <paramref name="voiced"/> is a proper suffix of
        /// <paramref name="internalNumber"/>.
        /// </summary>
        private static bool IsShortenedInternalNumber(string voiced, string internalNumber)
        {
            // Example: with internal "1234", a voiced "34" or "234" counts as shortened and is not
            // tracked. A voiced "1234" fails the length test but is already present, so TryAdd
            // ignores it. Any other form, such as one with a prefix, is tracked.
            return voiced.Length < internalNumber.Length && internalNumber.EndsWith(voiced, StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes ALL cache entries for a specific order number, regardless of entity.
        /// Covers every tracked variant of the order number.
        /// </summary>
        public void CleanupOrderCache(int orderNumber)
        {
            _log?.Info($"[TtsRoutingService] CleanupOrderCache: orderNumber={orderNumber}, mode={Mode}");
            if (Mode == TtsMode.Generator && _phraseGenerator != null)
            {
                // The plain invariant number is always included, even when no variants were
                // tracked or the store was cleared.
                var variantForms = new List<string> { orderNumber.ToString(CultureInfo.InvariantCulture) };
                if (_orderNumberVariants.TryRemove(orderNumber, out var variants))
                {
                    variantForms.AddRange(variants.Keys);
                }
                _log?.Info($"[TtsRoutingService] CleanupOrderCache: orderNumber={orderNumber}, variants='{string.Join("', '", variantForms)}'");
                _phraseGenerator.CleanupOrderCacheByOrderNumbers(variantForms);
            }
        }

        /// <summary>
        /// Legacy mode: retrieves audio from the bytes cache (_ordersSounds) filled by SoundManager.GenerateSounds().
        /// If no cache entry exists — direct TTS API call as fallback.
        /// </summary>
        private async Task<byte[]> GetViaLegacyAsync(Guid entityId, string text, OrderNumberSpeech orderNumber)
        {
            // Try cache from SoundManager.GenerateSounds()
            if (_soundManager._ordersSounds.TryGetValue(entityId, out var ordersSounds) &&
                ordersSounds.TryGetValue(text, out var cachedBytes) &&
                cachedBytes != null)
            {
                _log?.Info($"[TtsRoutingService] Legacy: cache found for '{text}'");
                return cachedBytes;
            }

            // Cache not found — fallback: direct TTS API call with the order number prefix spelled out.
            _log?.Info($"[TtsRoutingService] Legacy: cache not found, direct TTS request for '{text}'");
            // On a cache miss, the order-number prefix is spelled into the text before the
            // request.
            return await DirectTtsRequestAsync(OrderNumberPrefixSpeller.SpellPrefixInText(text, orderNumber)).ConfigureAwait(false);
        }

        /// <summary>
        /// Generator mode: checks the PhraseCache; if missing, synthesizes via PhraseGenerator.
        /// </summary>
        private async Task<byte[]> GenerateViaGeneratorAsync(Guid entityId, int orderNumber, Guid? voiceId, string text, Dictionary<string, string> variableValues = null)
        {
            var sw = Stopwatch.StartNew();
            _log?.Info($"[TtsRoutingService] Generator: start generation by PhraseGenerator for entityId={entityId}, text='{TruncateText(text, 100)}', variableValues.Count={variableValues?.Count ?? 0}");

            // Track the {order_number} variants touched by this generation for cleanup.
            TrackOrderNumberVariants(orderNumber, variableValues);

            // Variant tracking above runs before this check, so variants are recorded even when no
            // generator exists.
            if (_phraseGenerator == null)
            {
                _log?.Error($"[TtsRoutingService] Generator: PhraseGenerator not initialized — can't generate '{TruncateText(text, 100)}' (entityId={entityId})");
                sw.Stop();
                return null;
            }

            try
            {
                _log?.Info($"[TtsRoutingService] Generator: voiceId={voiceId}, text='{TruncateText(text, 200)}'");

                // Resolve text BEFORE cache lookup so the key matches what pre-generation stored.
                // GetSpeechAsync receives raw masks like "С {order_number}".
                var cacheText = PhraseTokenizer.ResolveText(text, variableValues);

                // Checking cache — if this exact phrase was already synthesized (e.g. by pre-generation),
                // take it from there without a repeated WAV generation
                if (CanUsePhraseCache(cacheText))
                {
                    // Reached only with fully resolved text, which is the same key pre-generation
                    // saved under.
                    var cachedWav = await _phraseGenerator.TryGetCachedSoundAsync(cacheText, voiceId).ConfigureAwait(false);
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

                // No cache hit — synthesize, and save under the resolved text.
                var (wavBytes, _, newChunkKeys) = await _phraseGenerator.GenerateEventPhraseAsync(text, voiceId, variableValues).ConfigureAwait(false);

                sw.Stop();

                // Anything shorter than the 44-byte standard WAV header holds no audio and is
                // treated as a failed generation.
                if (wavBytes == null || wavBytes.Length < 44)
                {
                    _log?.Error($"[TtsRoutingService] Generator: PhraseGenerator returned empty result (in {sw.ElapsedMilliseconds}ms) for entityId={entityId}, text='{TruncateText(text, 100)}'");
                    return null;
                }

                // Save by the RESOLVED text — the same key the cache lookup above uses.
                await _phraseGenerator.SaveCachedSoundAsync(cacheText, voiceId, wavBytes,
                    IsStaticPhrase(cacheText)).ConfigureAwait(false);

                // Track entity-specific entries so the entity cleanup can remove exactly the
                // entries this generation created. Static phrases and static chunks are never
                // tracked, since they are shared by every other order.
                if (entityId != Guid.Empty && voiceId != null && ShouldTrackEntityCacheKey(text, variableValues))
                {
                    string fullKey = _phraseGenerator.ComputeCacheKey(cacheText, voiceId.Value);
                    TrackEntityCacheKey(entityId, fullKey);

                    // Also track entity-specific CHUNK keys so cleanup removes newly generated
                    // chunk files rather than leaving orphaned cache files.
                    if (newChunkKeys != null)
                    {
                        foreach (var chunkKey in newChunkKeys)
                        {
                            // Unlike pre-generation, only chunks containing an entity-specific
                            // value are tracked, so shared chunks survive this entity's cleanup.
                            if (IsEntitySpecificChunk(chunkKey, variableValues))
                            {
                                string chunkCacheKey = _phraseGenerator.ComputeCacheKey(chunkKey, voiceId.Value);
                                TrackEntityCacheKey(entityId, chunkCacheKey);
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
                _log?.Error($"[TtsRoutingService] Generator: error during generation: {ex.Message} (in {sw.ElapsedMilliseconds}ms) for entityId={entityId}, text='{TruncateText(text, 100)}'");
                return null;
            }
        }

        /// <summary>
        /// Direct TTS API call via VoiceoverClient.
        /// </summary>
        private async Task<byte[]> DirectTtsRequestAsync(string text)
        {
            var sw = Stopwatch.StartNew();
            _log?.Info($"[TtsRoutingService] Direct TTS: sending request text='{TruncateText(text, 100)}', voice={_appSettings.Voice}, server={_appSettings.VoiceServer}");

            try
            {
                // A new client is created per request. Errors are logged and returned as null, so
                // the caller gets null for both failure and no audio.
                var client = new VoiceoverClient(_log);
                var request = new TtsRequest
                {
                    speaker = _appSettings.Voice,
                    text = text
                };

                var result = await client.GetSpeak(_appSettings.VoiceServer, _appSettings.ApiKey, request).ConfigureAwait(false);
                sw.Stop();
                _log?.Info($"[TtsRoutingService] Direct TTS: received {result?.Length ?? 0} bytes in {sw.ElapsedMilliseconds}ms");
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
        /// Null or empty input is returned as is. Longer text keeps its first maxLength characters
        /// plus "...".
        /// </summary>
        private static string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Checks if an entity's order has been deleted.
        /// Does NOT throw exceptions — any exception raised when querying an order
        /// by ID is suppressed.
        /// </summary>
        private static bool IsOrderDeletedOrGone(Guid entityId, EntityType entityType)
        {
            try
            {
                switch (entityType)
                {
                    // Balanser entities are looked up as orders by entityId.
                    case EntityType.Order:
                    case EntityType.BalanserOrder:
                        var order = PluginContext.Operations.TryGetOrderById(entityId);
                        return order == null || order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted;

                    case EntityType.KitchenOrder:
                        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(entityId);
                        if (kitchenOrder == null)
                            return true; // Removed from monitor — treat as deleted
                        // A kitchen order without a parent cannot be judged, so pre-generation
                        // continues.
                        if (kitchenOrder.BaseOrderId == Guid.Empty)
                            return false; // No parent order — can't determine
                        var parentOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                        return parentOrder == null || parentOrder.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted;

                    // Delivery and reserve entities are never reported as deleted here, so their
                    // pre-generation runs all masks.
                    default:
                        return false;
                }
            }
            catch
            {
                // A failed lookup counts as not deleted, so generation continues.
                return false;
            }
        }

        /// <summary>
        /// Checks whether the entity is still "active" — i.e. the corresponding order
        /// is still visible on the monitor/kitchen screen.
        /// Uses a LIGHTWEIGHT check by entity type.
        /// When the entity type is unknown, returns true (fail-safe: allow pre-generation).
        /// </summary>
        private static bool IsEntityActive(Guid entityId, EntityType entityType, object entity)
        {
            // Unlike IsOrderDeletedOrGone, this also checks kitchen, delivery and reserve status.
            // A finished, shipped or closed entity counts as inactive.
            if (entity == null) return false;

            try
            {
                switch (entityType)
                {
                    case EntityType.Order:
                    case EntityType.BalanserOrder:
                        // Check that the base order still exists and is not deleted
                        var order = PluginContext.Operations.TryGetOrderById(entityId);
                        if (order == null) return false;
                        return order.Status != Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted;

                    case EntityType.KitchenOrder:
                        // Check that the kitchen order still exists and is not finished
                        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(entityId);
                        if (kitchenOrder == null) return false;
                        return kitchenOrder.ProcessingStatus != Brarovo.Front.Api.Data.Kitchen.KitchenOrderProcessingStatus.Finished;

                    case EntityType.DeliveryOrder:
                        // Check that the delivery order still exists and has not shipped
                        var deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(entityId);
                        if (deliveryOrder == null) return false;
                        return deliveryOrder.DeliveryStatus != Brarovo.Front.Api.Data.Brd.DeliveryStatus.SHIPPED;

                    case EntityType.ReserveOrder:
                        // Check that the reserve still exists and is not closed
                        var reserve = PluginContext.Operations.TryGetReserveById(entityId);
                        if (reserve == null) return false;
                        return reserve.Status != Brarovo.Front.Api.Data.Brd.ReserveStatus.Closed;

                    default:
                        // Unknown entity type — assume active
                        return true;
                }
            }
            catch
            {
                // If we can't determine, assume active (avoid premature exclusion)
                return true;
            }
        }
    }
}
