/*
 * Turns phrase templates and plain texts into WAV audio for one voice, taking chunk audio from a
 * cache and requesting the rest from a generator service. GenerateEventPhraseAsync resolves
 * variables and tokenizes the text. It then collects cached chunk audio and requests missing
 * chunks at priority 2 through GenerateAndCacheBatchAsync. Next it rebuilds dynamic-variable slots
 * from the cache and merges everything with pauses; a phrase with any chunk lacking audio is not
 * returned. GenerateAndCacheBatchAsync shares in-flight requests per priority, voice and text
 * through a concurrent dictionary, sends batches of at most MaxBatchSize, stores results in the
 * cache and recovers leftovers from the cache or from generations running at other priorities.
 * Pre-generation runs at priority 0 and, after a transport timeout, retries the leftover phrases
 * in batches of 10 within a time and failure budget, while the remaining public methods forward
 * cache reads, saves and removals to the cache manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Generator of voice phrases with caching support
    /// </summary>
    public class PhraseGenerator
    {
        private readonly PhraseTokenizer _tokenizer;
        private readonly TtsCacheManager _cache;
        private readonly IMelraVikGeneratorService _generatorService;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Optional; every log call is null-conditional or guarded by a null check, so a missing
        /// logger only silences diagnostics, and per-item debug loops are skipped entirely.
        /// </summary>
        private readonly IPluginLogger? _log;

        /// <summary>
        /// Largest number of phrases per generator request in GenerateBatchesAsync; with the
        /// default 50, 120 phrases go out as requests of 50, 50 and 20. Timeout retries use their
        /// own size of 10 instead.
        /// </summary>
        public int MaxBatchSize { get; set; } = 50;

        /// <summary>
        /// Polling interval used by RecoverFromOtherPrioritiesAsync to recheck the cache while
        /// waiting on a generation started with another priority.
        /// </summary>
        private const int OtherGenerationCacheRecheckMs = 250;

        /// <summary>
        /// Continuous wall-clock budget for the whole split-retry pass after a batch timeout.
        /// </summary>
        private const int SplitRetryBudgetMs = 120_000;

        /// <summary>
        /// After this many consecutive split batches fail to generate anything,
        /// retry stops.
        /// </summary>
        private const int MaxConsecutiveSplitFailures = 2;

        /// <summary>
        /// One HTTP generation at a time per (text, voiceId, priority).
        /// Concurrent callers share the same in-flight task.
        /// Keys are built from priority, voice id and generated text.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<byte[]?>> _inFlightChunkGenerations =
            new ConcurrentDictionary<string, Task<byte[]?>>(StringComparer.Ordinal);
        /// <summary>
        /// Priorities scanned when recovering a phrase from a concurrent generation; they cover the
        /// three values this class passes: 0 for pre-generation and retries, 1 for plain texts, 2
        /// for event phrases.
        /// </summary>
        private static readonly int[] allPriorities = { 0, 1, 2 };

        /// <summary>
        /// Creates a phrase generator
        /// </summary>
        /// <param name="tokenizer">Phrase tokenizer</param>
        /// <param name="cache">Audio cache manager</param>
        /// <param name="generatorService">WEB API service for generation</param>
        /// <param name="appSettings">Application settings</param>
        /// <param name="log">Logger</param>
        public PhraseGenerator(
            PhraseTokenizer tokenizer,
            TtsCacheManager cache,
            IMelraVikGeneratorService generatorService,
            AppSettings appSettings,
            IPluginLogger? log = null)
        {
            // All dependencies except the logger are required, so later calls need no null checks
            // on them.
            _tokenizer = tokenizer ?? throw new ArgumentNullException(nameof(tokenizer));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _generatorService = generatorService ?? throw new ArgumentNullException(nameof(generatorService));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _log = log;
        }

        /// <summary>
        /// Pre-generates static phrases and dynamic number variants
        /// </summary>
        /// <param name="generationMasks">Generation masks (mask_group.generation)</param>
        /// <param name="voiceId">Voice ID</param>
        /// <param name="variablesByMask">Optional per-mask variable maps passed to the tokenizer
        /// when collecting phrases to pre-generate.</param>
        public async Task PreGenerateStaticPhrasesAsync(
            List<string> generationMasks,
            Guid voiceId,
            Dictionary<string, Dictionary<string, string>>? variablesByMask = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A null mask list is treated as empty, which collects zero phrases and ends at the
            // early return below.
            generationMasks = generationMasks ?? new List<string>();

            _log?.Info($"[PhraseGenerator] Pre-generation: starting for {generationMasks.Count} masks, voiceId={voiceId}");

            if (_log != null)
            {
                foreach (var mask in generationMasks)
                {
                    _log.Debug($"[PhraseGenerator] Pre-generation: mask '{TruncateText(mask, 150)}'");
                }
            }

            // Collect phrases to generate
            var (staticPhrases, dynamicNumbers) = _tokenizer.CollectStaticPhrases(generationMasks, variablesByMask);

            // Case-insensitive set, so phrases differing only in letter case, or a numeral equal
            // to a static phrase, are checked and requested once; the first spelling added is the
            // one kept.
            var allPhrases = new HashSet<string>(staticPhrases, StringComparer.OrdinalIgnoreCase);
            foreach (var num in dynamicNumbers)
            {
                allPhrases.Add(num);
            }

            _log?.Info($"[PhraseGenerator] Pre-generation: collected {allPhrases.Count} unique phrases (static: {staticPhrases.Count}, numerals: {dynamicNumbers.Count})");

            if (allPhrases.Count > 0 && _log != null)
            {
                var previewPhrases = string.Join(", ", allPhrases.Take(10).Select(p => $"'{p}'"));
                _log.Debug($"[PhraseGenerator] Pre-generation: first phrases: {previewPhrases}" +
                          (allPhrases.Count > 10 ? $" ... and {allPhrases.Count - 10} more" : ""));
            }

            // Check which phrases are missing in cache
            var missingPhrases = new List<string>();
            // Only existence is checked, without reading audio, since pre-generation only needs
            // the list of phrases to request.
            foreach (var phrase in allPhrases)
            {
                if (!_cache.Exists(phrase, voiceId))
                {
                    missingPhrases.Add(phrase);
                }
            }

            var existingCount = allPhrases.Count - missingPhrases.Count;
            _log?.Info($"[PhraseGenerator] Pre-generation: {existingCount} phrases already in cache, {missingPhrases.Count} missing");

            // When everything is cached, the service is never contacted.
            if (missingPhrases.Count == 0)
            {
                sw.Stop();
                _log?.Info($"[PhraseGenerator] Pre-generation: all static phrases already in cache ({sw.ElapsedMilliseconds}ms)");
                return;
            }

            // Send generation request (priority=Low — not needed immediately)
            _log?.Info($"[PhraseGenerator] Pre-generation: requesting generation of {missingPhrases.Count} missing phrases (priority=Low)");
            // Priority 0 is the low priority, and GenerateBatchesAsync saves low-priority results
            // as static cache entries. The returned dictionary is ignored because every received
            // file is already written to the cache; only phrases from timed-out requests come
            // back, through timedOutPhrases.
            var timedOutPhrases = new List<string>();
            await GenerateAndCacheBatchAsync(missingPhrases, voiceId, 0, timedOutPhrases)
                .ConfigureAwait(false);

            // On timeout, retry: split the phrases into small batches and cache each batch separately,
            // so a successfully generated part is available without one heavy request.
            if (timedOutPhrases.Count > 0)
            {
                // Only a timeout triggers the smaller retry; after other errors the phrases stay
                // uncached until a later call finds them missing again.
                await RetryInSmallBatchesAsync(timedOutPhrases, voiceId).ConfigureAwait(false);
            }

            sw.Stop();
            _log?.Info($"[PhraseGenerator] Static phrase pre-generation completed in {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Returns WAV audio for a single phrase from cache when present.
        /// </summary>
        /// <param name="text">Phrase text (not empty or whitespace)</param>
        /// <param name="voiceId">Voice ID</param>
        public async Task<byte[]?> TryGetCachedSoundAsync(string text, Guid? voiceId)
        {
            // Blank text returns null before any cache access.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // This method never generates audio; a cache miss is returned as null.
            var cached = await _cache.GetAsync(text, voiceId).ConfigureAwait(false);
            if (cached != null)
            {
                _log?.Info($"[PhraseGenerator] Full WAV found in cache, voiceId={voiceId}, size={cached.Length} bytes");
            }

            return cached;
        }

        /// <summary>
        /// Generates or loads cached audio for plain texts (badge codes, queue numbers, station names).
        /// </summary>
        /// <param name="texts">Texts to synthesize; empty strings are skipped.</param>
        /// <param name="voiceId">Voice ID, or <c>null</c> for the default voice.</param>
        /// <returns>WAV bytes by text for every text that was cached or generated.</returns>
        public async Task<Dictionary<string, byte[]>> GeneratePlainTextsBatchAsync(List<string> texts, Guid? voiceId)
        {
            var result = new Dictionary<string, byte[]>();
            // Null or empty input returns an empty dictionary rather than null, so callers can
            // always iterate the result.
            if (texts == null || texts.Count == 0)
            {
                return result;
            }

            _log?.Info($"[PhraseGenerator] Plain-text batch: {texts.Count} texts, voiceId={voiceId}");

            var missing = new List<string>();
            foreach (var text in texts)
            {
                // Blank texts are skipped and never appear in the result, so it can hold fewer
                // entries than texts; duplicate texts end up under one key because generation
                // deduplicates them.
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var cached = await _cache.GetAsync(text, voiceId).ConfigureAwait(false);
                if (cached != null)
                {
                    result[text] = cached;
                }
                else
                {
                    missing.Add(text);
                }
            }

            // When every text was cached, no request is made.
            if (missing.Count == 0)
            {
                _log?.Info($"[PhraseGenerator] Plain-text batch: all {result.Count} texts found in cache");
                return result;
            }

            _log?.Info($"[PhraseGenerator] Plain-text batch: {result.Count} cached, {missing.Count} to generate");
            // Priority 1 sits between pre-generation (0) and event phrases (2). No timeout list is
            // passed, so a timed-out request is only logged and its texts are simply absent from
            // the result.
            var generated = await GenerateAndCacheBatchAsync(missing, voiceId, 1)
                .ConfigureAwait(false);

            // Only cache misses were requested, so generated entries add keys rather than replace
            // cached ones; keys are the original texts, matched ordinally.
            foreach (var kv in generated)
            {
                result[kv.Key] = kv.Value;
            }

            _log?.Info($"[PhraseGenerator] Plain-text batch completed: {result.Count}/{texts.Count} texts");
            return result;
        }

        /// <summary>
        /// Stores a fully generated phrase WAV in cache under the original (unsplit) phrase text.
        /// Used after concatenating split chunks on demand.
        /// </summary>
        /// <param name="text">Original phrase text (mask with variables resolved). Not empty or whitespace.</param>
        /// <param name="voiceId">Voice ID</param>
        /// <param name="wavBytes">Complete WAV file bytes</param>
        /// <param name="isStatic">True if the phrase is static (no dynamic variables); false if it contains variables (for example order numbers).</param>
        public async Task SaveCachedSoundAsync(string text, Guid? voiceId, byte[] wavBytes, bool isStatic)
        {
            // Blank text or empty audio is ignored, so the cache never receives a zero-length
            // entry or a blank key.
            if (string.IsNullOrWhiteSpace(text) || wavBytes == null || wavBytes.Length == 0)
                return;

            // isStatic is passed through to the cache manager, the same flag GenerateBatchesAsync
            // sets for low-priority results.
            await _cache.SetAsync(text, voiceId, wavBytes, isStatic).ConfigureAwait(false);
            _log?.Debug($"[PhraseGenerator] Full WAV saved to cache: '{TruncateText(text, 100)}', voiceId={voiceId}, size={wavBytes.Length} bytes, isStatic={isStatic}");
        }

        /// <summary>
        /// Removes a cached phrase WAV by text and voice id. No-op when the text is empty.
        /// </summary>
        /// <param name="text">Original phrase text. Not empty or whitespace.</param>
        /// <param name="voiceId">Voice ID</param>
        public void RemoveCachedSound(string text, Guid? voiceId)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            _cache.Remove(text, voiceId);
            _log?.Debug($"[PhraseGenerator] Full WAV removed from cache after playback: '{TruncateText(text, 100)}', voiceId={voiceId}");
        }

        /// <summary>
        /// Removes cache entries for order-specific chunks after playback.
        /// This avoids accumulating unique per-order WAV files for each command.
        /// </summary>
        public void CleanupOrderSpecificChunks(string resolvedText, Guid? voiceId, string orderNumberStr)
        {
            // Both the text and the order number are required; if either is blank, nothing is
            // removed.
            if (string.IsNullOrWhiteSpace(resolvedText) || string.IsNullOrWhiteSpace(orderNumberStr))
                return;

            // The resolved text is tokenized again, without variable metadata or order-number
            // speech, to recover chunk texts that serve as cache keys.
            var nonStaticChunks = _tokenizer.Tokenize(resolvedText, null, null);
            int removedCount = 0;

            foreach (var chunk in nonStaticChunks)
            {
                // Only Static chunks are examined; every other chunk type is skipped.
                if (chunk.Type != ChunkType.Static)
                    continue;

                // Chunks that do not contain the order number, as OrderNumberMatcher decides, stay
                // cached.
                if (!OrderNumberMatcher.Contains(chunk.Text, orderNumberStr))
                    continue;

                // Standalone numeral phrases are reused across calls —
                // dropping them would force a regeneration on every replay.
                // Only unique order phrases ("Ваш заказ номер 2167.") are removed here.
                if (chunk.Text.All(char.IsDigit))
                {
                    _log?.Debug($"[PhraseGenerator] Keeping reusable number chunk: '{chunk.Text}', voiceId={voiceId}");
                    continue;
                }

                // Reached only for static chunks that contain the order number and at least one
                // character char.IsDigit rejects, such as words or punctuation around the number.
                _cache.Remove(chunk.Text, voiceId);
                removedCount++;
                _log?.Debug($"[PhraseGenerator] Removed unique order chunk: '{chunk.Text}', voiceId={voiceId}");
            }

            // The summary is logged only when something was removed.
            if (removedCount > 0)
            {
                _log?.Info($"[PhraseGenerator] Cleaned up {removedCount} unique chunks for order #{orderNumberStr}");
            }
        }

        /// <summary>
        /// Removes cached audio for an order by its number.
        /// </summary>
        /// <param name="orderNumber">Order number.</param>
        public void CleanupOrderCacheByOrderNumber(int orderNumber)
        {
            // Invariant culture fixes how the number is rendered, including the sign of a negative
            // value, regardless of the thread's current culture, before delegating to the
            // multi-variant overload.
            CleanupOrderCacheByOrderNumbers(new[] { orderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Removes cached order-number phrases by explicit rendered variants.
        /// </summary>
        /// <param name="numberVariants">Concrete rendered number variants, for example "218" and "#15K".</param>
        public void CleanupOrderCacheByOrderNumbers(IEnumerable<string> numberVariants)
        {
            // Matching variants against cached entries is left to the cache manager; this method
            // only forwards the rendered strings.
            _cache.RemoveByOrderNumbers(numberVariants);
        }

        /// <summary>
        /// Computes the voice-scoped cache key for a phrase.
        /// </summary>
        public string ComputeCacheKey(string text, Guid voiceId)
        {
            // Forwards to the cache manager so callers get the same voice-scoped key the cache
            // uses, for example to remove one entry later with RemoveByCacheKey.
            return _cache.ComputeCacheKey(text, voiceId);
        }

        /// <summary>
        /// Removes a cached phrase by its exact cache key.
        /// </summary>
        public void RemoveByCacheKey(string cacheKey)
        {
            _cache.RemoveByKey(cacheKey);
        }

        /// <summary>
        /// Removes all cached WAV files for the given voice.
        /// </summary>
        public void ClearCacheForVoice(Guid voiceId)
        {
            _cache.RemoveByVoiceId(voiceId);
            _log?.Info($"[PhraseGenerator] Cache cleared for voiceId={voiceId}");
        }

        /// <summary>
        /// Runs cache cleanup of expired entries.
        /// </summary>
        public void CleanupExpiredCache()
        {
            _cache.CleanupExpired();
            _log?.Info("[PhraseGenerator] Expired cache entries cleaned up");
        }

        /// <summary>
        /// Generates an event phrase with full processing (tokenization, caching, generation, merge)
        /// </summary>
        /// <param name="generationMask">Generation mask (template with {VariableName})</param>
        /// <param name="voiceId">Voice ID</param>
        /// <param name="variableValues">Event variable values for substitution (for example ORDER_NUMBER)</param>
        /// <param name="variables">Declared variable metadata passed to the tokenizer</param>
        /// <param name="entity">Optional event entity (not used here). May be null.</param>
        /// <returns>Merged WAV bytes, resolved text (for cleanup) and generated chunk texts, or nulls on error</returns>
        public async Task<(byte[] wavBytes, string resolvedText, List<string> missingChunks)> GenerateEventPhraseAsync(
            string generationMask,
            Guid? voiceId,
            Dictionary<string, string>? variableValues = null,
            Dictionary<string, string>? variables = null,
            object? entity = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Blank masks fail fast with the same result used by every failure path (null audio,
            // null text, empty list), so callers check wavBytes for null.
            if (string.IsNullOrWhiteSpace(generationMask))
            {
                _log?.Warn("[PhraseGenerator] generationMask is empty");
                return (null, null, new List<string>());
            }

            _log?.Info($"[PhraseGenerator] Event phrase generation: voiceId={voiceId}, variableValues.Count={variableValues?.Count ?? 0}");
            _log?.Debug($"[PhraseGenerator] Event phrase mask='{TruncateText(generationMask, 200)}'");

            if (variableValues != null && variableValues.Count > 0 && _log != null)
            {
                foreach (var kvp in variableValues)
                {
                    _log.Debug($"[PhraseGenerator] Variable: {kvp.Key} = '{TruncateText(kvp.Value, 100)}'");
                }
            }

            // Place variable values into the template
            var resolvedText = PhraseTokenizer.ResolveText(generationMask, variableValues);

            _log?.Debug($"[PhraseGenerator] After substitution: '{TruncateText(resolvedText, 200)}'");

            // Tokenize resolved text.
            var chunks = _tokenizer.Tokenize(resolvedText, variables, OrderNumberSpeech.FromVariables(variableValues));

            _log?.Debug($"[PhraseGenerator] Tokenization: {chunks.Count} chunks");

            if (chunks.Count > 0 && _log != null)
            {
                // Log each chunk for diagnostics
                foreach (var chunk in chunks.Take(20))
                {
                    _log.Debug($"[PhraseGenerator]   chunk: type={chunk.Type}, text='{TruncateText(chunk.Text, 80)}', pauseAfter={chunk.PauseAfterMs}ms" +
                              (chunk.Type == ChunkType.DynamicVariable ? $", var={chunk.VariableName}" : ""));
                }
                if (chunks.Count > 20)
                {
                    _log.Debug($"[PhraseGenerator]   ... and {chunks.Count - 20} more chunks");
                }
            }

            // A mask that tokenizes to nothing is treated as a failure rather than as an empty
            // sound.
            if (chunks.Count == 0)
            {
                _log?.Warn("[PhraseGenerator] No chunks after tokenization");
                return (null, null, new List<string>());
            }

            // Collect WAV files for each chunk
            var wavChunks = new byte[chunks.Count][];
            // Maps each missing text to the positions in wavChunks that need it, so one generated
            // WAV fills every repeat of the same phrase. Dynamic sub-chunk texts get an empty list
            // because their audio is read back from the cache later.
            var missingChunks = new Dictionary<string, List<int>>(); // text -> list of chunk indices

            // Dynamic value slots - tracking for each DynamicVariable chunk
            // key - chunk index, value - list of sub-chunks
            var dynamicSlots = new Dictionary<int, List<string>>();

            // Counts cache hits for static chunks and dynamic sub-chunks alike; it feeds only the
            // diagnostic log.
            int cacheHitCount = 0;
            for (int idx = 0; idx < chunks.Count; idx++)
            {
                var chunk = chunks[idx];
                switch (chunk.Type)
                {
                    // Every chunk type other than DynamicVariable falls into this branch and is
                    // handled as a static phrase.
                    default:
                        // Static phrase - get from cache or save to missing
                        var text = chunk.Text;

                        // Fills wavChunks[idx] on a hit, or records idx under the text in
                        // missingChunks on a miss.
                        if (await TryGetCachedOrCollectMissingByIndex(
                            text, voiceId, wavChunks, idx, missingChunks
                        ))
                            cacheHitCount++;
                        break;

                    // A dynamic variable is voiced from its own value, tokenized separately; its
                    // slot is filled after generation by concatenating the sub-chunks' cached
                    // audio.
                    case ChunkType.DynamicVariable:
                        // Dynamic variable - resolve and tokenize value
                        if (variableValues != null &&
                            variableValues.TryGetValue(chunk.VariableName!, out var value) &&
                            !string.IsNullOrWhiteSpace(value))
                        {
                            _log?.Debug($"[PhraseGenerator] Dynamic variable '{chunk.VariableName}' = '{TruncateText(value, 100)}'");

                            // Tokenize variable value
                            var valueChunks = _tokenizer.Tokenize(value, variables, null);

                            _log?.Debug($"[PhraseGenerator]   resolved to {valueChunks.Count} sub-chunks");

                            // Holds sub-chunk texts in value order; only non-blank Static
                            // sub-chunks are kept, so other sub-chunk types are dropped from the
                            // voiced value.
                            var slotChunks = new List<string>();

                            // Process each chunk of variable value
                            foreach (var subChunk in valueChunks)
                            {
                                if (subChunk.Type == ChunkType.Static && !string.IsNullOrWhiteSpace(subChunk.Text))
                                {
                                    var subText = subChunk.Text;

                                    slotChunks.Add(subText);

                                    // A hit is only counted here; the audio itself is read from
                                    // the cache again when the slot is assembled.
                                    if (await _cache.GetAsync(subText, voiceId)
                                        .ConfigureAwait(false) != null)
                                    {
                                        cacheHitCount++;
                                    }
                                    else
                                    {
                                        // The sub-chunk text is registered for generation with no
                                        // indices; the ContainsKey check keeps an existing entry,
                                        // including positions added by an identical static chunk.
                                        if (!missingChunks.ContainsKey(subText))
                                        {
                                            missingChunks[subText] = new List<int>();
                                        }
                                    }
                                }
                            }

                            // A value with no usable sub-chunks creates no slot, and
                            // CollectChunksWithoutAudio then skips the chunk instead of rejecting
                            // the phrase.
                            if (slotChunks.Count > 0)
                            {
                                dynamicSlots[idx] = slotChunks;
                            }
                        }
                        else
                        {
                            // A missing or blank value also leaves no slot, so the variable is
                            // silently omitted from the announcement.
                            _log?.Debug($"[PhraseGenerator] Dynamic variable '{chunk.VariableName}': value not found, skipping");
                        }
                        break;
                }
            }

            _log?.Debug($"[PhraseGenerator] Cache check: hit={cacheHitCount}, miss={missingChunks.Count}, total chunks={chunks.Count}");

            // Generate missing chunks
            if (missingChunks.Count > 0)
            {
                // Dictionary keys are unique, so each text is requested at most once per phrase.
                var missingTexts = missingChunks.Keys.ToList();

                _log?.Info($"[PhraseGenerator] Missing {missingTexts.Count} chunks");
                _log?.Debug($"[PhraseGenerator] Missing chunks: {string.Join(", ", missingTexts.Take(10).Select(s => $"'{TruncateText(s, 50)}'"))}" +
                          (missingTexts.Count > 10 ? $" ... and {missingTexts.Count - 10} more" : ""));

                _log?.Debug("[PhraseGenerator] Requesting batch generation (priority=High)");

                var swBatch = System.Diagnostics.Stopwatch.StartNew();
                // Priority 2 is the highest. No timeout list is passed, so a timed-out request is
                // not retried, and any chunk left without audio makes the phrase unvoiced.
                var generatedWavs = await GenerateAndCacheBatchAsync(missingTexts, voiceId, 2)
                    .ConfigureAwait(false);
                swBatch.Stop();

                // Counts texts, not positions: a phrase repeated three times counts as one.
                int assignedCount = 0;
                // Assign generated WAV files to chunks
                foreach (var kvp in missingChunks)
                {
                    var chunkText = kvp.Key;
                    var indices = kvp.Value;
                    
                    // Texts absent from generatedWavs leave their positions null; sub-chunk texts
                    // have empty index lists and assign nothing here.
                    if (generatedWavs.TryGetValue(chunkText, out var wav))
                    {
                        foreach (var idx in indices)
                        {
                            wavChunks[idx] = wav;
                        }
                        assignedCount++;
                    }
                }

                _log?.Info($"[PhraseGenerator] Batch generation: received {assignedCount}/{missingTexts.Count} chunks in {swBatch.ElapsedMilliseconds}ms");
            }
            else
            {
                _log?.Debug("[PhraseGenerator] All chunks found in cache, generation not needed");
            }

            // Handle dynamic slots - concatenate sub-chunks into a single WAV
            foreach (var slot in dynamicSlots)
            {
                var slotWavs = new List<byte[]>();

                // Sub-chunks are read back from the cache, where GenerateBatchesAsync writes every
                // received file, rather than from generatedWavs.
                foreach (var subText in slot.Value)
                {
                    var cachedWav = await _cache.GetAsync(subText, voiceId)
                        .ConfigureAwait(false);

                    // Sub-chunks still missing are dropped, so a slot can voice part of a value;
                    // only a slot with no audio at all stays null.
                    if (cachedWav != null)
                    {
                        slotWavs.Add(cachedWav);
                    }
                }

                if (slotWavs.Count > 0)
                {
                    // Concatenate sub-chunks for value slot
                    var mergedValueWav = slotWavs.Count == 1 ? slotWavs[0] : AudioHelper.ConcatenateWavs(slotWavs.ToArray());
                    // A single sub-chunk is used as is; several are joined plainly, without
                    // trimming or pauses.
                    wavChunks[slot.Key] = mergedValueWav;
                }
            }

            // Verify each chunk has audio before merging.
            // A complete phrase is either played in full or not played at all.
            var chunksWithoutAudio = CollectChunksWithoutAudio(chunks, wavChunks, dynamicSlots);

            // Any gap rejects the whole phrase, so callers get nulls rather than a partial
            // announcement.
            if (chunksWithoutAudio.Count > 0)
            {
                _log?.Error($"[PhraseGenerator] Phrase is not voiced: {chunksWithoutAudio.Count} of {chunks.Count} chunk(s) have no audio. " +
                          $"Incomplete text is not played");
                _log?.Debug($"[PhraseGenerator] Chunks without audio: {string.Join(", ", chunksWithoutAudio.Take(10).Select(s => $"'{TruncateText(s, 50)}'"))}");
                return (null, null, new List<string>());
            }

            // --- Merge WAVs with pauses ---

            // Strip silence of chunks marked for trimming before merging.
            for (int i = 0; i < chunks.Count; i++)
            {
                // Trimming runs once all audio is in place and before grouping, so the pauses
                // added below are not trimmed.
                if (chunks[i].TrimSilence && wavChunks[i] != null)
                {
                    wavChunks[i] = AudioHelper.TrimSilence(wavChunks[i]);
                }
            }

            // Group consecutive WAV chunks and insert pauses between the groups
            var mergedWavs = new List<byte[]>();
            // Chunks between pauses are merged into one group; currentGroupAllDigits tracks
            // whether every chunk in the current group is ASCII digits only.
            var currentGroup = new List<byte[]>();
            bool currentGroupAllDigits = true;

            // Example: chunks A (pause 0), B (pause 300), C (pause 0) produce the merged group AB,
            // then 300 ms of silence, then C; the tail step below adds another 300 ms because C
            // has no pause.
            for (int i = 0; i < wavChunks.Length; i++)
            {
                // 1. Collect and merge all consecutive non-null WAVs
                if (wavChunks[i] != null)
                {
                    // Null entries here can only be DynamicVariable chunks without a slot; they
                    // are skipped without breaking the current group.
                    currentGroup.Add(wavChunks[i]);
                    // A single chunk with any non-digit text, such as a word, switches the whole
                    // group to the lower trimming threshold.
                    if (!(i < chunks.Count && IsDigitsOnly(chunks[i].Text)))
                        currentGroupAllDigits = false;
                }

                // 2. If there is a pause after this chunk (or this is the last chunk),
                // finish the current group and add the pause
                bool needsPause = (i < chunks.Count && chunks[i].PauseAfterMs > 0 && wavChunks[i] != null);

                // The group is also flushed at the last index, so trailing chunks without a pause
                // are never lost.
                if (needsPause || i == wavChunks.Length - 1)
                {
                    // The group is empty only at the last index, when the chunks since the
                    // previous flush had no audio.
                    if (currentGroup.Count > 0)
                    {
                        // Pure digit groups like "5" or "15" use stricter boundary trimming.
                        int mergeMinSilenceMs = currentGroupAllDigits ? 50 : 20;
                        // A single chunk is kept untouched; several are concatenated with boundary
                        // trimming, using 50 ms as the minimum silence for pure digit groups and
                        // 20 ms otherwise.
                        var mergedWav = currentGroup.Count == 1 ? currentGroup[0] : AudioHelper.ConcatenateWavsWithTrim(currentGroup.ToArray(), mergeMinSilenceMs);
                        mergedWavs.Add(mergedWav);
                        currentGroup.Clear();
                        // Reset so the next group counts as digits-only until a non-digit chunk
                        // joins it.
                        currentGroupAllDigits = true;
                    }

                    // needsPause requires audio, so an omitted variable adds no silence either.
                    if (needsPause)
                    {
                        // The pause length comes from the chunk; the silence is created at a 24000
                        // Hz sample rate.
                        var silenceWav = AudioHelper.CreateSilenceWav(chunks[i].PauseAfterMs, 24000);
                        mergedWavs.Add(silenceWav);
                    }
                }
            }

            // Add silence at the end of the message so the announcement does not stop
            // immediately after the final chunk
            if (mergedWavs.Count > 0)
            {
                // If the last chunk ends with a pause, that silence was already added in the loop;
                // otherwise 300 ms is appended. If the last chunk has a pause but no audio,
                // neither silence is added.
                var trailingPauseMs = chunks.Count > 0 ? chunks[chunks.Count - 1].PauseAfterMs : 0;
                if (trailingPauseMs <= 0)
                {
                    var tailSilenceWav = AudioHelper.CreateSilenceWav(300, 24000);
                    mergedWavs.Add(tailSilenceWav);
                }
            }

            // Reached only when every chunk was null, which means all chunks were dynamic
            // variables without values.
            if (mergedWavs.Count == 0)
            {
                _log?.Warn("[PhraseGenerator] No WAV data for merging");
                return (null, null, new List<string>());
            }

            _log?.Debug($"[PhraseGenerator] Merging {mergedWavs.Count} WAV chunks (with pauses, no trailing silence)...");

            if (_log != null)
            {
                // Walks the same indices as the grouping loop, so each logged item and pause
                // matches what was merged. The header fields assume a canonical 44-byte WAV header
                // with the data size at offset 40.
                int chunkDiagIdx = 0;
                for (int i = 0; i < wavChunks.Length; i++)
                {
                    if (wavChunks[i] != null)
                    {
                        var wav = wavChunks[i];
                        var hdr = wav.Length >= 4 ? System.Text.Encoding.ASCII.GetString(wav, 0, 4) : "?";
                        var dataSize = wav.Length >= AudioHelper.WavHeaderSize ? BitConverter.ToInt32(wav, 40) : 0;
                        _log.Debug($"[PhraseGenerator]   merge chunk #{chunkDiagIdx}: text='{TruncateText(chunks[i].Text, 60)}', {wav.Length} bytes, header={hdr}, headerDataSize={dataSize}, actualDataSize={wav.Length - AudioHelper.WavHeaderSize}, pauseAfter={chunks[i].PauseAfterMs}ms");
                        chunkDiagIdx++;
                    }
                    
                    if (i < chunks.Count && chunks[i].PauseAfterMs > 0 && wavChunks[i] != null)
                    {
                        _log.Debug($"[PhraseGenerator]   merge pause #{chunkDiagIdx}: {chunks[i].PauseAfterMs}ms silence after '{TruncateText(chunks[i].Text, 60)}'");
                        chunkDiagIdx++;
                    }
                }
            }

            var swMerge = System.Diagnostics.Stopwatch.StartNew();
            // Final plain concatenation of groups and silences; boundary trimming was already
            // applied within groups.
            var completeWav = AudioHelper.ConcatenateWavs(mergedWavs.ToArray());
            swMerge.Stop();

            // Anything shorter than a 44-byte WAV header is treated as an empty result.
            if (completeWav == null || completeWav.Length < AudioHelper.WavHeaderSize)
            {
                _log?.Warn("[PhraseGenerator] Merge result is empty");
                return (null, null, new List<string>());
            }

            sw.Stop();
            _log?.Debug($"[PhraseGenerator] Phrase generated: {completeWav.Length} bytes, {mergedWavs.Count} chunks, total time={sw.ElapsedMilliseconds}ms (merge={swMerge.ElapsedMilliseconds}ms)");

            // missingChunks.Keys lists every text absent from the cache at lookup time, dynamic
            // sub-chunk texts included, whether it was generated here or by a concurrent request.
            return (completeWav, resolvedText, missingChunks.Keys.ToList());
        }

        /// <summary>
        /// Returns chunks that ended up without audio.
        /// </summary>
        /// <param name="chunks">Source tokenized chunks.</param>
        /// <param name="wavChunks">Resolved WAV chunks aligned by index.</param>
        /// <param name="dynamicSlots">Sub-chunk texts per DynamicVariable chunk index.</param>
        /// <returns>Texts of chunks that need audio but have no <see cref="byte"/> array.</returns>
        private static List<string> CollectChunksWithoutAudio(
            List<TokenizedChunk> chunks,
            byte[]?[] wavChunks,
            Dictionary<int, List<string>> dynamicSlots)
        {
            var missing = new List<string>();
            // Example: with three chunks where index 1 is a DynamicVariable with no slot and null
            // audio, and index 2 is static with null audio, only chunk 2's text is returned.
            for (int i = 0; i < chunks.Count; i++)
            {
                if (wavChunks[i] != null)
                    continue;

                // A DynamicVariable chunk without a slot (no value to voice) is skipped.
                if (chunks[i].Type == ChunkType.DynamicVariable && !dynamicSlots.ContainsKey(i))
                    continue;

                // A DynamicVariable chunk whose slot exists but got no audio is reported by its
                // own chunk text.
                missing.Add(chunks[i].Text);
            }

            return missing;
        }

        /// <summary>
        /// Looks a static chunk up in the cache. On a hit it stores the WAV at pos and returns
        /// true; on a miss it appends pos to the text's list in missingChunks and returns false, so
        /// repeated texts share one request.
        /// </summary>
        private async Task<bool> TryGetCachedOrCollectMissingByIndex(
            string text,
            Guid? voiceId,
            byte[]?[] wavChunks,
            int pos,
            Dictionary<string, List<int>> missingChunks
        )
        {
            // Blank text returns false without registering anything, so the position stays null
            // and CollectChunksWithoutAudio later reports it.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Text over 1000 characters is neither looked up nor queued, so its position also
            // stays null and the phrase is reported as unvoiced.
            if (text.Length > 1000)
            {
                _log?.Warn($"[PhraseGenerator] Chunk too long ({text.Length} chars), splitting");
                return false;
            }

            var cached = await _cache.GetAsync(text, voiceId).ConfigureAwait(false);
            if (cached != null)
            {
                wavChunks[pos] = cached;
                return true;
            }

            // The first miss creates the index list; later identical texts only append their
            // positions.
            if (!missingChunks.TryGetValue(text, out var missingList))
            {
                missingList = new List<int>();
                missingChunks[text] = missingList;
            }
            missingList.Add(pos);
            return false;
        }

        /// <summary>
        /// Generates and caches phrases. Splits into batches of MaxBatchSize.
        /// Concurrent calls for the same text/voice/priority share one HTTP request.
        /// </summary>
        /// <param name="phrases">List of phrases to generate</param>
        /// <param name="voiceId">Voice ID</param>
        /// <param name="priority">Priority (0=Low, 1=Medium, 2=High)</param>
        /// <param name="timedOutPhrases">
        /// Optional output list: phrases that belonged to batches which failed due to
        /// transport timeout. Other batches that succeeded are not lost — they are already
        /// returned in the result dictionary and saved to the cache.
        /// The caller uses the list to retry in smaller batches.
        /// </param>
        private async Task<Dictionary<string, byte[]>> GenerateAndCacheBatchAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority,
            List<string>? timedOutPhrases = null)
        {
            // Every path returns a dictionary, which is empty for null or empty input.
            var result = new Dictionary<string, byte[]>();

            if (phrases == null || phrases.Count == 0)
                return result;

            // Blank phrases are dropped and duplicates are collapsed with ordinal comparison,
            // matching the in-flight keys built below.
            var unique = phrases
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // The task each text will be awaited on, whether this call owns the request or joins
            // another caller's.
            var waiters = new Dictionary<string, Task<byte[]?>>(StringComparer.Ordinal);
            // Texts this call must send itself; only these reach GenerateAndCacheBatchCoreAsync.
            var owned = new List<string>();
            // Completion sources for owned texts, completed in the finally block so that joined
            // callers are released.
            var ownedCompletions = new Dictionary<string, TaskCompletionSource<byte[]?>>(StringComparer.Ordinal);

            foreach (var text in unique)
            {
                var key = BuildInFlightKey(text, voiceId, priority);
                // RunContinuationsAsynchronously keeps waiting callers from running inline inside
                // the finally loop that completes these sources.
                var completion = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
                // GetOrAdd is atomic per key: the first caller for a priority, voice and text
                // inserts its own task, and later callers receive that same task until it is
                // removed.
                var task = _inFlightChunkGenerations.GetOrAdd(key, completion.Task);

                // Reference equality shows whether this call's task won the insert, which makes
                // this call the single owner responsible for completing it.
                if (ReferenceEquals(task, completion.Task))
                {
                    owned.Add(text);
                    ownedCompletions[text] = completion;
                    waiters[text] = completion.Task;
                }
                else
                {
                    // Joined texts are not sent again; their WAV comes from the owner's
                    // completion, which is null if the owner got nothing.
                    waiters[text] = task;
                    _log?.Debug($"[PhraseGenerator] Generation already in flight, waiting for existing request: '{TruncateText(text, 80)}'");
                }
            }

            if (owned.Count > 0)
            {
                Dictionary<string, byte[]>? generated = null;
                try
                {
                    // Request errors are caught inside GenerateBatchesAsync; any exception that
                    // still escapes runs the finally block before propagating.
                    generated = await GenerateAndCacheBatchCoreAsync(owned, voiceId, priority, timedOutPhrases)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Runs even on exceptions, so every owned key is removed and every completion
                    // is set; otherwise joined callers would wait forever and the key would keep
                    // later callers attached to a dead task.
                    foreach (var text in owned)
                    {
                        byte[]? wav = null;
                        generated?.TryGetValue(text, out wav);
                        // The key is removed before the task is completed, so a caller arriving
                        // after removal starts a fresh request.
                        _inFlightChunkGenerations.TryRemove(BuildInFlightKey(text, voiceId, priority), out _);
                        // Completes with null for texts missing from the output, including when an
                        // exception left generated null.
                        ownedCompletions[text].TrySetResult(wav);
                    }
                }
            }

            // Owned texts are already complete here; joined texts may still be waiting on another
            // caller's request.
            foreach (var waiter in waiters)
            {
                var wav = await waiter.Value.ConfigureAwait(false);
                if (wav != null)
                {
                    result[waiter.Key] = wav;
                }
            }

            // A phrase still without result may be generated by a concurrent request
            // with another priority: recover it from the cache or wait for that request.
            await RecoverFromOtherPrioritiesAsync(unique, voiceId, priority, result).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Last-chance recovery for phrases that stayed without WAV: checks the cache and,
        /// when a generation of the same text with another priority is in flight, waits
        /// for it within a bounded time while rechecking the cache.
        /// Recovered phrases are added to the result; the others stay missing.
        /// </summary>
        private async Task RecoverFromOtherPrioritiesAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority,
            Dictionary<string, byte[]> result)
        {
            // Only texts without a WAV are examined; a fully satisfied batch returns before any
            // timer is created.
            var missing = phrases.Where(p => !result.ContainsKey(p)).ToList();
            if (missing.Count == 0)
                return;

            // Cancelling the source at the end stops the deadline and recheck delays, so no timers
            // stay pending after return.
            using (var cts = new System.Threading.CancellationTokenSource())
            {
                // One 8000 ms deadline is shared by all missing phrases, so waiting on other
                // generations is bounded once in total rather than per phrase.
                var deadline = Task.Delay(8000, cts.Token);  // bounded wait for generations with other priorities
                foreach (var phrase in missing)
                {
                    // The cache is checked first for every missing phrase, which also finds audio
                    // that another request stored meanwhile.
                    var wav = await _cache.GetAsync(phrase, voiceId).ConfigureAwait(false);
                    // Each other priority that has an in-flight generation for the same voice and
                    // text is waited on in turn, until the cache yields the WAV.
                    foreach (var otherPriority in allPriorities)
                    {
                        if (wav == null
                            && otherPriority != priority
                            && _inFlightChunkGenerations.TryGetValue(
                                BuildInFlightKey(phrase, voiceId, otherPriority), out var other))
                        {
                            _log?.Debug($"[PhraseGenerator] No result for chunk, waiting for generation with priority={otherPriority}: '{TruncateText(phrase, 80)}'");
                            // Waits until the cache has the WAV, the other task finishes or the
                            // shared deadline passes; each pass sleeps at most 250 ms, so a cache
                            // write is noticed soon even while the other task is still running.
                            while (wav == null && !other.IsCompleted && !deadline.IsCompleted)
                            {
                                await Task.WhenAny(other, deadline, Task.Delay(OtherGenerationCacheRecheckMs, cts.Token)).ConfigureAwait(false);
                                // The cache is read rather than the other task's value; the other
                                // request stores its results in the cache.
                                wav = await _cache.GetAsync(phrase, voiceId).ConfigureAwait(false);
                            }
                            // One more read covers a cache write that landed between the last
                            // recheck and the other task's completion.
                            wav ??= await _cache.GetAsync(phrase, voiceId).ConfigureAwait(false);
                            other = null;
                        }
                    }
                    if (wav != null)
                    {
                        result[phrase] = wav;
                        _log?.Info($"[PhraseGenerator] Chunk without result found in cache after generation with another priority, length={phrase.Length}, priority={priority}");
                    }
                }
                cts.Cancel();
            }
        }

        /// <summary>
        /// Deduplicates the owned phrases ordinally, runs GenerateBatchesAsync into a fresh result
        /// map and logs the total time; timedOutPhrases is passed through for the caller's retry.
        /// </summary>
        private async Task<Dictionary<string, byte[]>> GenerateAndCacheBatchCoreAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority,
            List<string>? timedOutPhrases)
        {
            var result = new Dictionary<string, byte[]>();

            if (phrases.Count == 0)
                return result;

            var swTotal = System.Diagnostics.Stopwatch.StartNew();

            await GenerateBatchesAsync(
                phrases.Distinct(StringComparer.Ordinal).ToList(),
                voiceId,
                priority,
                result,
                timedOutPhrases).ConfigureAwait(false);

            swTotal.Stop();
            // Compares received WAVs against the phrases passed in, so unmatched phrases and empty
            // responses show as a shortfall.
            _log?.Info($"[PhraseGenerator] Batch generation completed: received {result.Count}/{phrases.Count} phrases in {swTotal.ElapsedMilliseconds}ms");

            return result;
        }

        /// <summary>
        /// Sends phrases in batches of MaxBatchSize, saves received WAV files to cache
        /// and matches them to the requested phrases in result.
        /// </summary>
        private async Task GenerateBatchesAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority,
            Dictionary<string, byte[]> result,
            List<string>? timedOutPhrases)
        {
            _log?.Info($"[PhraseGenerator] Batch generation: {phrases.Count} phrases, voiceId={voiceId}, priority={priority}, MaxBatchSize={MaxBatchSize}");
            
            var batches = SplitIntoBatches(phrases, MaxBatchSize);
            _log?.Info($"[PhraseGenerator] Batch: {phrases.Count} phrases split into {batches.Count} batches (max {MaxBatchSize} each)");

            // Declared outside the loop so the catch block knows which batch failed; requests run
            // one after another, never in parallel.
            int batchIdx = 0;
            try
            {
                for (; batchIdx < batches.Count; batchIdx++)
                {
                    var batch = batches[batchIdx];
                    var swBatch = System.Diagnostics.Stopwatch.StartNew();

                    _log?.Info($"[PhraseGenerator] Batch #{batchIdx + 1}/{batches.Count}: {batch.Count} phrases");

                    if (_log != null && batch.Count <= 20)
                    {
                        foreach (var phrase in batch)
                        {
                            _log.Debug($"[PhraseGenerator] Batch #{batchIdx + 1}: phrase '{TruncateText(phrase, 100)}'");
                        }
                    }

                    // Each request gets a new RequestId, and every item carries the same voice and
                    // priority.
                    var request = new GeneratePhrasesRequest
                    {
                        RequestId = Guid.NewGuid(),
                        Phrases = batch.Select(p => new PhraseItem
                        {
                            Data = p,
                            VoiceId = voiceId,
                            Priority = priority
                        }).ToList()
                    };

                    _log?.Info($"[PhraseGenerator] Batch #{batchIdx + 1}: sending request (requestId={request.RequestId})");
                    // Any exception from the service ends the whole loop and skips the remaining
                    // batches; the catch below decides whether they are recorded for retry.
                    var response = await _generatorService.GeneratePhrasesAsync(request)
                        .ConfigureAwait(false);
                    swBatch.Stop();

                    // An empty response adds nothing to result; its phrases may still be found in
                    // the cache by RecoverFromOtherPrioritiesAsync.
                    if (response.IsEmpty)
                    {
                        _log?.Info($"[PhraseGenerator] Batch #{batchIdx + 1}: 204 No Content (phrases already exist in microservice) in {swBatch.ElapsedMilliseconds}ms");
                        continue;
                    }

                    _log?.Info($"[PhraseGenerator] Batch #{batchIdx + 1}: received {response.AudioFiles.Count} WAV files in {swBatch.ElapsedMilliseconds}ms");

                    // Save to cache. The phrase text is recovered from the received file name
                    // ("phrase_v-voice.wav" or "phrase.wav").
                    foreach (var kvp in response.AudioFiles)
                    {
                        var entryName = kvp.Key;
                        var wavBytes = kvp.Value;

                        // The cache text comes from the file name, falling back to the raw name if
                        // extraction yields null. Every received file is cached, even one that
                        // matches no requested phrase.
                        var textForCache = ExtractTextFromZipEntryName(entryName) ?? entryName;

                        // Phrases requested with low priority are stored as static.
                        await _cache.SetAsync(textForCache, voiceId, wavBytes, priority == 0)
                            .ConfigureAwait(false);
                    }

                    _log?.Info($"[PhraseGenerator] Batch #{batchIdx + 1}: saved {response.AudioFiles.Count} files to cache");

                    // Match the WAV file to each phrase in the batch: suffixed name,
                    // plain WAV name, then the exact requested name.
                    int foundCount = 0;
                    // Only phrases of this batch are matched; a response file matching none of
                    // them is cached but not returned.
                    foreach (var phrase in batch)
                    {
                        // Example: for phrase 'Order ready', the names tried are 'Order ready_v-'
                        // plus the voice id plus '.wav', then 'Order ready.wav', then 'Order
                        // ready'. The voice id uses default Guid formatting, and a null voice
                        // leaves '_v-.wav'.
                        if (response.AudioFiles.TryGetValue($"{phrase}_v-{voiceId}.wav", out var wav) ||
                            response.AudioFiles.TryGetValue($"{phrase}.wav", out wav) ||
                            response.AudioFiles.TryGetValue(phrase, out wav))
                        {
                            result[phrase] = wav;
                            foundCount++;
                        }
                        else
                        {
                            _log?.Warn($"[PhraseGenerator] Batch #{batchIdx + 1}: could not match WAV for phrase, length={phrase.Length}");
                            _log?.Debug($"[PhraseGenerator] Batch #{batchIdx + 1}: unmatched phrase '{TruncateText(phrase, 80)}'");
                        }
                    }

                    _log?.Info($"[PhraseGenerator] Batch #{batchIdx + 1}: matched {foundCount}/{batch.Count} phrases");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; results from earlier batches stay in result and
                // are returned normally.
                _log?.Error("[PhraseGenerator] Batch generation error", ex);

                // On timeout, remember all phrases of this request and of all requests after it:
                // the caller will retry them in small batches. The results collected so far
                // stay in result — successful requests do not need re-generation.
                if (IsTimeoutError(ex) && timedOutPhrases != null)
                {
                    // batchIdx still points at the failing batch because the loop increment did
                    // not run. Example: 120 phrases in batches of 50, 50 and 20 that time out on
                    // the second batch give batchIdx 1 and up to 70 phrases, minus any already in
                    // result.
                    timedOutPhrases.AddRange(batches.Skip(batchIdx).SelectMany(b => b).Where(p => !result.ContainsKey(p)));
                }
                else if (IsTimeoutError(ex))
                {
                    // Callers that pass no list, such as event phrases, plain texts and the
                    // retries themselves, get no retry, and their phrases stay missing.
                    _log?.Warn($"[PhraseGenerator] priority={priority}: timeout, no further retry for this request");
                }
                else
                {
                    _log?.Warn("[PhraseGenerator] Non-timeout error, retry in smaller batches is not used");
                }
            }
        }

        /// <summary>
        /// Generation deduplication key built from priority, voice id and phrase text.
        /// </summary>
        /// <param name="text">Chunk text</param>
        /// <param name="voiceId">Voice id</param>
        /// <param name="priority">Phrase priority</param>
        private static string BuildInFlightKey(string text, Guid? voiceId, int priority)
        {
            // The 'N' format writes the voice id as 32 hex digits without dashes, and a null voice
            // becomes 'null'; the leading priority keeps the same text and voice separate per
            // priority. Example: priority 2, no voice and text 'Hi' give '2|null|Hi'.
            return $"{priority}|{voiceId?.ToString("N") ?? "null"}|{text}";
        }

        /// <summary>
        /// On timeout, generates phrases by splitting into small batches (10).
        /// Splitting keeps the WEB API batch small and lets successful parts enter the cache immediately.
        /// </summary>
        /// <param name="phrases">Phrases that did not fit into the timed-out batches.</param>
        /// <param name="voiceId">Voice id.</param>
        private async Task RetryInSmallBatchesAsync(List<string> phrases, Guid voiceId)
        {
            const int smallBatchSize = 10;
            // Example: 70 timed-out phrases become seven requests of 10.
            var splitBatches = SplitIntoBatches(phrases, smallBatchSize);

            _log?.Info($"[PhraseGenerator] Timeout, retry: {phrases.Count} phrases split into {splitBatches.Count} batches of {smallBatchSize}, budget {SplitRetryBudgetMs}ms");

            // Wall-clock budget is continuous across the whole retry pass.
            var swSplit = System.Diagnostics.Stopwatch.StartNew();
            // Reset to zero after any batch that returns at least one WAV.
            int consecutiveFailures = 0;
            for (int smallIdx = 0; smallIdx < splitBatches.Count; smallIdx++)
            {
                // The budget is checked only before a batch starts, so a request already running
                // can run past 120000 ms.
                if (swSplit.ElapsedMilliseconds > SplitRetryBudgetMs)
                {
                    _log?.Warn($"[PhraseGenerator] Split retry budget exhausted after {swSplit.ElapsedMilliseconds}ms, stopping at batch #{smallIdx + 1}/{splitBatches.Count}");
                    return;
                }

                // Two consecutive batches that return nothing end the pass early and leave the
                // rest uncached.
                if (consecutiveFailures >= MaxConsecutiveSplitFailures)
                {
                    _log?.Warn($"[PhraseGenerator] {consecutiveFailures} split batch failures in a row, retry stopped");
                    return;
                }

                _log?.Info($"[PhraseGenerator] Small batch #{smallIdx + 1}/{splitBatches.Count}: {splitBatches[smallIdx].Count} phrases");

                // Priority 0 and no timeout list, so a timeout here is only logged and retries
                // never recurse; results are cached inside, and only their count is used.
                var smallResult = await GenerateAndCacheBatchAsync(
                    splitBatches[smallIdx],
                    voiceId,
                    priority: 0).ConfigureAwait(false);

                consecutiveFailures = smallResult.Count > 0 ? 0 : consecutiveFailures + 1;
            }
        }

        /// <summary>
        /// Checks if the exception is a timeout.
        /// Used to decide whether to retry in smaller batches or stop.
        /// </summary>
        /// <param name="ex">Exception from the generation call.</param>
        /// <returns>True for a timeout, false otherwise.</returns>
        public static bool IsTimeoutError(Exception ex)
        {
            // A null exception is never treated as a timeout.
            if (ex == null)
                return false;

            // Direct or base TimeoutException
            if (ex is TimeoutException || ex.GetBaseException() is TimeoutException)
                return true;

            // Fallback: timeout text in the exception message
            var message = ex.Message ?? string.Empty;
            // Falls back to case-insensitive substring checks on the outer message for three
            // timeout wordings, one of them non-English; inner exception messages are not
            // searched.
            return message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("таймаут", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Splits a list into batches of the specified size
        /// </summary>
        private static List<List<string>> SplitIntoBatches(List<string> items, int batchSize)
        {
            var batches = new List<List<string>>();
            // Keeps the input order and leaves the remainder in the last batch: 23 items with size
            // 10 give batches of 10, 10 and 3. Empty input gives no batches.
            for (int i = 0; i < items.Count; i += batchSize)
            {
                batches.Add(items.Skip(i).Take(batchSize).ToList());
            }
            return batches;
        }

        /// <summary>
        /// Strips the voice suffix or plain WAV suffix from a received file name
        /// ("phrase_v-voice.wav" or "phrase.wav").
        /// </summary>
        /// <param name="entryName">Received file name</param>
        /// <returns>Phrase text, or null if the name is empty</returns>
        private static string? ExtractTextFromZipEntryName(string? entryName)
        {
            if (string.IsNullOrWhiteSpace(entryName))
                return null;

            // LastIndexOf finds the final '_v-', so a phrase that itself contains '_v-' keeps its
            // earlier part. A match at index 0 is ignored and the name falls through to the .wav
            // check. Example: 'Order ready_v-abc.wav' gives 'Order ready'.
            var suffixStart = entryName!.LastIndexOf("_v-", StringComparison.OrdinalIgnoreCase);
            if (suffixStart > 0)
                return entryName.Substring(0, suffixStart);

            // Without a voice suffix, a trailing .wav in any letter case is cut: 'Hello.wav' gives
            // 'Hello'.
            if (entryName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                return entryName.Substring(0, entryName.Length - 4);

            // Any other name is used unchanged as the phrase text.
            return entryName;
        }

        /// <summary>
        /// Truncates text to the specified length for logging
        /// </summary>
        /// <param name="text">Source text</param>
        /// <param name="maxLength">Maximum characters to keep before ellipsis</param>
        private static string TruncateText(string? text, int maxLength)
        {
            // Null stays null and empty stays empty; string interpolation prints null as an empty
            // string.
            if (string.IsNullOrEmpty(text))
                return text ?? (string)null!;

            // The ellipsis is added after maxLength characters, so the output can be up to
            // maxLength plus three characters.
            if (text!.Length > maxLength)
                return text.Substring(0, maxLength) + "...";

            return text;
        }
        
        /// <summary>
        /// Checks if the text consists only of digits
        /// </summary>
        private static bool IsDigitsOnly(string? text)
        {
            // Empty text is not digits-only, so an empty chunk in a group makes the group count as
            // non-digit.
            if (string.IsNullOrEmpty(text))
                return false;

            foreach (char c in text)
            {
                // Only ASCII 0 to 9 count, unlike char.IsDigit in CleanupOrderSpecificChunks,
                // which also accepts other Unicode decimal digits.
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }
    }
}
