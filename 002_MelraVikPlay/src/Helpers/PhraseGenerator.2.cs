/*
 * Turns text into WAV audio for a voice by reading per-chunk recordings from a cache, asking the
 * generator service for missing chunks in batches, and splicing the pieces together with trims and
 * pauses. GenerateEventPhraseAsync substitutes variables and tokenizes the result. It then
 * collects cache misses, sends them through GenerateAndCacheBatchAsync, and trims, groups and
 * concatenates the chunks. PreGenerateStaticPhrasesAsync and GeneratePlainTextsBatchAsync use the
 * same batch path with Low and Normal priority. That path passes through two in-flight
 * dictionaries keyed by voice and text, so concurrent callers asking for the same phrase wait on
 * one request. GenerateBatchesAsync caches every returned file and, after a timeout on a
 * Low-priority run, retries in batches of ten. Most remaining public methods pass straight through
 * to the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using MelraVik.Play.Models;
using MelraVik.Play.Interfaces;
using MelraVik.Common.Models;

namespace MelraVik.Play.Helpers
{
	/// <summary>
	/// Класс для генерации wav фраз
	/// </summary>
	public class PhraseGenerator
    {
        /// <summary>
        /// Максимальное количество фраз в одном batch-запросе
        /// </summary>
        public int MaxBatchSize { get; set; } = 50;

        /// <summary>
        /// Total time in milliseconds (120000, two minutes) allowed for the split-retry loop. It is
        /// checked only before each small batch starts, so a batch started just under the limit can
        /// run past it.
        /// </summary>
        private const int SplitRetryBudgetMs = 120000;
        /// <summary>
        /// The split-retry loop stops once this many small batches in a row have thrown. Any
        /// successful request resets the counter to zero.
        /// </summary>
        private const int MaxConsecutiveSplitFailures = 2;

        /// <summary>
        /// The four dependencies below are required by the constructor. The logger is optional, and
        /// every log call goes through ?. or a null check, so passing null simply turns logging
        /// off.
        /// </summary>
        private readonly PhraseTokenizer _tokenizer;
        private readonly TtsCacheManager _cache;
        private readonly IMelraVikGeneratorService _generatorService;
        private readonly AppSettings _appSettings;
        private readonly IPluginLogger _log;

        /// <summary>
        /// Inner deduplication layer used by GenerateAndCacheBatchCoreAsync, keyed by
        /// BuildInFlightKey. Each completion source ends with the WAV bytes or with null, never
        /// with an exception. Keys use ordinal comparison, so texts that differ only in case are
        /// separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _inFlight =
            new ConcurrentDictionary<string, TaskCompletionSource<byte[]>>(StringComparer.Ordinal);

        /// <summary>
        /// Outer deduplication layer used by GenerateAndCacheBatchAsync, keyed by GetInFlightKey. A
        /// task stored here belongs to whichever caller added it first. Later callers for the same
        /// voice and text await that task instead of sending their own request.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<byte[]>> _inFlightChunkGenerations =
            new ConcurrentDictionary<string, Task<byte[]>>(StringComparer.Ordinal);

        /// <summary>
        /// Конструктор
        /// </summary>
        public PhraseGenerator(
            PhraseTokenizer tokenizer,
            TtsCacheManager cache,
            IMelraVikGeneratorService generatorService,
            AppSettings appSettings,
            IPluginLogger log = null)
        {
            // Each required dependency throws ArgumentNullException when null. The logger is
            // stored as given.
            _tokenizer = tokenizer ?? throw new ArgumentNullException(nameof(tokenizer));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _generatorService = generatorService ?? throw new ArgumentNullException(nameof(generatorService));
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _log = log;
        }

        /// <summary>
        /// Предварительная генерация статических фраз при старте плагина
        /// </summary>
        public async Task PreGenerateStaticPhrasesAsync(List<string> generationMasks,
            Guid voiceId,
            Dictionary<string, Dictionary<string, string>> variablesByMask = null)
        {
            // The stopwatch only feeds the timing figures in the log messages.
            var sw = Stopwatch.StartNew();
            
            // A null mask list is treated as empty, so the tokenizer still runs and the method
            // ends with nothing missing.
            if (generationMasks == null)
                generationMasks = new List<string>();
            
            _log?.Info($"[PhraseGenerator] Pre-generation: starting for {generationMasks.Count} masks, voiceId={voiceId}");
            
            if (_log != null)
            {
                // Every mask is logged at debug level, cut to 150 characters by TruncateText.
                foreach (var mask in generationMasks)
                    _log.Debug($"[PhraseGenerator] Pre-generation: mask '{TruncateText(mask, 150)}'");
            }

            // Собираем все статические фразы из масок (тексты, переменные словарей и числа)
            var (collected, numeralTexts) = _tokenizer.CollectStaticPhrases(generationMasks, variablesByMask);
            // The set ignores case, so "Ready" and "ready" collapse into whichever came first.
            // Numeral texts are added after the static texts and are deduplicated against them the
            // same way.
            var collectedSet = new HashSet<string>(collected, StringComparer.OrdinalIgnoreCase);
            foreach (var n in numeralTexts)
                collectedSet.Add(n);
            _log?.Info($"[PhraseGenerator] Pre-generation: collected {collectedSet.Count} unique phrases (static: {collected.Count}, numerals: {numeralTexts.Count})");
            
            if (collectedSet.Count > 0 && _log != null)
            {
                // Only the first ten phrases, in set enumeration order, are listed; the rest are
                // summarised as a count.
                var firstPhrases = string.Join(", ", collectedSet.Take(10).Select(p => $"'{p}'"));
                _log.Debug($"[PhraseGenerator] Pre-generation: first phrases: {firstPhrases}{(collectedSet.Count > 10 ? $" ... and {collectedSet.Count - 10} more" : "")}");
            }

            // Находим какие отсутствуют в кэше
            var missingPhrases = new List<string>();
            // Only phrases with no cache entry for this voice are requested from the service.
            foreach (var phrase in collectedSet)
                if (!_cache.Exists(phrase, voiceId))
                    missingPhrases.Add(phrase);

            // Example: 12 collected phrases with 9 missing gives 3 already cached.
            int cachedCount = collectedSet.Count - missingPhrases.Count;
            _log?.Info($"[PhraseGenerator] Pre-generation: {cachedCount} phrases already in cache, {missingPhrases.Count} missing");

            // Nothing to generate, so the method logs the elapsed time and returns without calling
            // the service.
            if (missingPhrases.Count == 0)
            {
                sw.Stop();
                _log?.Info($"[PhraseGenerator] Pre-generation: all static phrases already in cache ({sw.ElapsedMilliseconds}ms)");
                return;
            }

            _log?.Info($"[PhraseGenerator] Pre-generation: requesting generation of {missingPhrases.Count} missing phrases (priority=Low)");

            // Low priority is the only priority for which GenerateBatchesAsync falls back to
            // smaller batches after a timeout. The returned dictionary is discarded because the
            // batch path has already written every received file to the cache.
            await GenerateAndCacheBatchAsync(missingPhrases, voiceId, (int)PhraseGenerationPriority.Low)
                .ConfigureAwait(false);

            sw.Stop();
            _log?.Info($"[PhraseGenerator] Static phrase pre-generation completed in {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Генерация сложной фразы (POCR, оплата) через подстановку переменных
        /// </summary>
        public async Task<(byte[] wavBytes, string resolvedText, List<string> generatedChunks)> GenerateEventPhraseAsync(
            string generationMask,
            Guid? voiceId,
            Dictionary<string, string> variableValues = null,
            Dictionary<string, string> variables = null,
            object entity = null)
        {
            // Every failure path returns (null, null, empty list). On success the third item lists
            // the chunk texts that were cache misses, including dynamic-variable parts, whether or
            // not the service returned them.
            var sw = Stopwatch.StartNew();
            
            // A blank mask is rejected before any substitution or tokenization.
            if (string.IsNullOrWhiteSpace(generationMask))
            {
                _log?.Warn("[PhraseGenerator] generationMask is empty");
                return (null, null, new List<string>());
            }

            _log?.Info($"[PhraseGenerator] Event phrase generation: mask='{TruncateText(generationMask, 200)}', voiceId={voiceId}, variableValues.Count={variableValues?.Count ?? 0}");
            
            if (variableValues != null && variableValues.Count > 0 && _log != null)
            {
                foreach (var kv in variableValues)
                    _log.Debug($"[PhraseGenerator] Variable: {kv.Key} = '{TruncateText(kv.Value, 100)}'");
            }

            // Подставляем значения переменных (только $xxx)
            var resolvedText = PhraseTokenizer.ResolveText(generationMask, variableValues);
            // The logged text is the mask after $-variable substitution, cut to 200 characters.
            _log?.Info($"[PhraseGenerator] After substitution: '{TruncateText(resolvedText, 200)}'");

            // Токенизируем результат
            var chunks = _tokenizer.Tokenize(resolvedText, variables, OrderNumberSpeech.FromVariables(variableValues));
            // Later steps depend on each chunk's Type, Text, PauseAfterMs, TrimSilence and
            // VariableName, all produced by the tokenizer.
            _log?.Debug($"[PhraseGenerator] Tokenization: {chunks.Count} chunks");
            
            if (chunks.Count > 0 && _log != null)
            {
                // Only the first 20 chunks are logged; the remainder is reported as a count.
                foreach (var chunk in chunks.Take(20))
                    _log.Debug($"[PhraseGenerator]   chunk: type={chunk.Type}, text='{TruncateText(chunk.Text, 80)}', pauseAfter={chunk.PauseAfterMs}ms{(chunk.Type == ChunkType.DynamicVariable ? ", var=" + chunk.VariableName : "")}");
                if (chunks.Count > 20)
                    _log.Debug($"[PhraseGenerator]   ... and {chunks.Count - 20} more chunks");
            }

            // An empty token list means nothing can be voiced, so the method fails the same way as
            // for a blank mask.
            if (chunks.Count == 0)
            {
                _log?.Warn("[PhraseGenerator] No chunks after tokenization");
                return (null, null, new List<string>());
            }

            // Проверяем какие чанки есть в кэше, какие нужно сгенерировать
            var wavChunks = new byte[chunks.Count][];
            // Maps each missing text to every position that needs it. For example, a text at
            // positions 1 and 4 is requested once and copied to both slots. Dynamic-variable texts
            // are added with an empty list because their audio is read back from the cache later,
            // not placed by position.
            var missingChunks = new Dictionary<string, List<int>>();
            // Maps a dynamic chunk's index to the text parts of its resolved value. These slots
            // are filled after generation by reading each part from the cache.
            var dynamicSlots = new Dictionary<int, List<string>>();

            // Counts static-chunk hits plus each cached dynamic part, so it can be larger than the
            // number of chunks.
            int cacheHitCount = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                
                // Динамические переменные озвучиваются по значению из variableValues
                if (chunk.Type == ChunkType.DynamicVariable)
                {
                    string resolvedDynamicText;
                    // The variable must be present in variableValues and non-blank. Otherwise the
                    // slot stays null, and CollectChunksWithoutAudio lets it pass, so the phrase
                    // is voiced without that part.
                    if (variableValues != null && variableValues.TryGetValue(chunk.VariableName, out resolvedDynamicText) && !string.IsNullOrWhiteSpace(resolvedDynamicText))
                    {
                        // Значение токенизируется как обычный текст,
                        // текстовые части озвучиваются отдельно и затем склеиваются.
                        _log?.Debug($"[PhraseGenerator] Dynamic variable '{chunk.VariableName}' = '{TruncateText(resolvedDynamicText, 100)}'");
                        // The value is tokenized with the two-argument overload. Only non-blank
                        // Text sub-chunks are kept, so sub-chunk pauses and other chunk types
                        // inside a dynamic value are dropped.
                        var dynChunks = _tokenizer.Tokenize(resolvedDynamicText, variables);
                        _log?.Debug($"[PhraseGenerator]   resolved to {dynChunks.Count} sub-chunks");
                        var dynTexts = new List<string>();
                        foreach (var sub in dynChunks)
                        {
                            if (sub.Type == ChunkType.Text && !string.IsNullOrWhiteSpace(sub.Text))
                                dynTexts.Add(sub.Text);
                        }
                        
                        if (dynTexts.Count > 0)
                        {
                            // A slot is recorded only when at least one text part exists. A value
                            // that tokenizes to nothing is treated like a missing variable.
                            dynamicSlots[i] = dynTexts;
                            foreach (var dynText in dynTexts)
                            {
                                // A hit is only counted here; the bytes are fetched again from the
                                // cache when the slot is assembled after generation.
                                var cachedDyn = await _cache.GetAsync(dynText, voiceId).ConfigureAwait(false);
                                if (cachedDyn != null)
                                {
                                    cacheHitCount++;
                                }
                                else if (!missingChunks.ContainsKey(dynText))
                                {
                                    // Added with no positions, so the batch result is not copied
                                    // into wavChunks for this text. It only has to reach the
                                    // cache.
                                    missingChunks[dynText] = new List<int>();
                                }
                            }
                        }
                    }
                    else
                    {
                        _log?.Debug($"[PhraseGenerator] Dynamic variable '{chunk.VariableName}': value not found, skipping");
                    }
                    // The dynamic slot is left null in wavChunks until the substitution loop
                    // below.
                    continue;
                }

                var text = chunk.Text;
                
                // On a hit the helper stores the cached bytes at index i. On a miss it records i
                // under the text. A blank text, or one over 1000 characters, is neither read nor
                // recorded, so its slot stays null and the missing-audio check rejects the whole
                // phrase.
                if (await TryGetCachedOrCollectMissingByIndex(text, voiceId, wavChunks, i, missingChunks))
                {
                    cacheHitCount++;
                }
            }

            _log?.Debug($"[PhraseGenerator] Cache check: hit={cacheHitCount}, miss={missingChunks.Count}, total chunks={chunks.Count}");

            // Генерируем только отсутствующие чанки.
            if (missingChunks.Count > 0)
            {
                // High priority is used here, so a timeout in GenerateBatchesAsync ends without
                // the smaller-batch retry.
                var missingTexts = missingChunks.Keys.ToList();
                _log?.Info($"[PhraseGenerator] Missing {missingTexts.Count} chunks: {string.Join(", ", missingTexts.Take(10).Select(s => $"'{TruncateText(s, 50)}'"))}{(missingTexts.Count > 10 ? $" ... and {missingTexts.Count - 10} more" : "")}");
                _log?.Debug($"[PhraseGenerator] Requesting batch generation (priority=High)");

                var swBatch = Stopwatch.StartNew();
                var generated = await GenerateAndCacheBatchAsync(missingTexts, voiceId, (int)PhraseGenerationPriority.High)
                    .ConfigureAwait(false);
                swBatch.Stop();

                int matchedCount = 0;
                // Generated bytes are copied to every recorded position of a text. A text the
                // service did not return leaves its positions null, which later fails the phrase.
                // matchedCount counts distinct texts, not positions.
                foreach (var kv in missingChunks)
                {
                    var text = kv.Key;
                    var positions = kv.Value;
                    
                    byte[] wav;
                    if (generated.TryGetValue(text, out wav))
                    {
                        foreach (var pos in positions)
                            wavChunks[pos] = wav;
                        matchedCount++;
                    }
                }
                _log?.Info($"[PhraseGenerator] Batch generation: received {matchedCount}/{missingTexts.Count} chunks in {swBatch.ElapsedMilliseconds}ms");
            }
            else
            {
                _log?.Debug("[PhraseGenerator] All chunks found in cache, generation not needed");
            }

            // Подставляем динамические переменные
            foreach (var dynamicSlot in dynamicSlots)
            {
                // Each part is read again from the cache, where GenerateBatchesAsync saved it
                // under the text taken from the zip entry name. A part not found is silently left
                // out, as long as at least one part of the slot was found.
                var subWavs = new List<byte[]>();
                foreach (var dynText in dynamicSlot.Value)
                {
                    var cachedDyn = await _cache.GetAsync(dynText, voiceId).ConfigureAwait(false);
                    if (cachedDyn != null)
                        subWavs.Add(cachedDyn);
                }
                
                if (subWavs.Count > 0)
                {
                    // A single part is used as is; several parts are joined with ConcatenateWavs,
                    // which applies no edge trimming. If no part was found the slot stays null and
                    // the next check reports it.
                    wavChunks[dynamicSlot.Key] = subWavs.Count == 1 ? subWavs[0] : AudioHelper.ConcatenateWavs(subWavs.ToArray());
                }
            }

            // Критическая проверка: если вместо чанка осталось null — фраза была бы неполной.
            // В лог пишем конкретные чанки без звука, фразу не озвучиваем.
            var chunksWithoutAudio = CollectChunksWithoutAudio(chunks, wavChunks, dynamicSlots);
            if (chunksWithoutAudio.Count > 0)
            {
                _log?.Error($"[PhraseGenerator] Phrase is not voiced: {chunksWithoutAudio.Count} of {chunks.Count} chunk(s) have no audio ({string.Join(", ", chunksWithoutAudio.Take(10).Select(s => $"'{TruncateText(s, 50)}'"))}). Incomplete text is not played");
                return (null, null, new List<string>());
            }

            // Обрезаем тишину из каждого чанка ПЕРЕД конкатенацией
            // Это устраняет проблему неравномерных пауз между чанками,
            // сохраняя при этом контролируемые паузы через явные разделители (CreateSilenceWav)
            // Обрезаются только чанки с признаком TrimSilence
            for (int i = 0; i < chunks.Count; i++)
            {
                // Only chunks flagged TrimSilence by the tokenizer are trimmed. A flagged dynamic
                // slot is trimmed as a whole after its parts have been joined.
                if (chunks[i].TrimSilence && wavChunks[i] != null)
                {
                    wavChunks[i] = AudioHelper.TrimSilence(wavChunks[i]);
                }
            }

            // Склеиваем все части с учётом пауз
            // Определяем, все ли WAV-чанки сегмента — числа из цифр (0-9).
            // Для таких сегментов при склейке обрезается больше краёв.
            var mergeParts = new List<byte[]>();
            // Consecutive chunks with audio build up into one segment until a chunk with an
            // explicit pause or the last chunk closes it. The digits flag stays true only if every
            // chunk added to the segment has digits-only text.
            var currentMergeChunks = new List<byte[]>();
            bool currentMergeAllDigits = true;
            for (int i = 0; i < wavChunks.Length; i++)
            {
                if (wavChunks[i] != null)
                {
                    currentMergeChunks.Add(wavChunks[i]);
                    // For a dynamic slot the test uses the chunk's own Text, not the substituted
                    // value. The i < chunks.Count guard always holds because wavChunks was sized
                    // from chunks.
                    if (!(i < chunks.Count && IsDigitsOnly(chunks[i].Text)))
                        currentMergeAllDigits = false;
                }

                // A pause is emitted only after a chunk that has audio, so the pause of a skipped
                // dynamic variable is dropped.
                var hasExplicitPause = i < chunks.Count && chunks[i].PauseAfterMs > 0 && wavChunks[i] != null;
                var isLastChunk = i == wavChunks.Length - 1;
                if (hasExplicitPause || isLastChunk)
                {
                    if (currentMergeChunks.Count > 0)
                    {
                        // Example: "Order" (no pause), "42" (500 ms) and "ready" give segment
                        // [Order, 42] trimmed by 20 ms because it is not all digits, then 500 ms
                        // of silence, then [ready] unchanged. A single-chunk segment is never
                        // passed through ConcatenateWavsWithTrim.
                        var trimMs = currentMergeAllDigits ? 50 : 20;
                        var mergedSegment = currentMergeChunks.Count == 1
                            ? currentMergeChunks[0]
                            : AudioHelper.ConcatenateWavsWithTrim(currentMergeChunks.ToArray(), trimMs);
                        mergeParts.Add(mergedSegment);
                        currentMergeChunks.Clear();
                        currentMergeAllDigits = true;
                    }
                    if (hasExplicitPause)
                    {
                        // The silence is built from the chunk's own PauseAfterMs, using the same
                        // 24000 argument as the closing pause below.
                        var silence = AudioHelper.CreateSilenceWav(chunks[i].PauseAfterMs, 24000);
                        mergeParts.Add(silence);
                    }
                }
            }
            
            // Если после последнего чанка нет явной паузы, добавляем короткую паузу в конце,
            // чтобы последнее слово не обрывалось.
            if (mergeParts.Count > 0)
            {
                // Only the last chunk's pause is checked. If that chunk has a pause but no audio,
                // as with a skipped dynamic variable, neither its pause nor the 300 ms closing
                // pause is added.
                var lastPausedChunk = chunks.Count > 0 ? chunks[chunks.Count - 1].PauseAfterMs : 0;
                if (lastPausedChunk <= 0)
                {
                    var finalPause = AudioHelper.CreateSilenceWav(300, 24000);
                    mergeParts.Add(finalPause);
                }
            }

            // This can only happen when no chunk produced audio. For example, every chunk was a
            // dynamic variable without a value.
            if (mergeParts.Count == 0)
            {
                _log?.Warn("[PhraseGenerator] No WAV data for merging");
                return (null, null, new List<string>());
            }
            
            _log?.Debug($"[PhraseGenerator] Merging {mergeParts.Count} WAV chunks (with pauses, no trailing silence)...");
            // Diagnostics read the first four bytes as ASCII and the 32-bit value at offset 40.
            // actualDataSize assumes a 44-byte header. The index counts chunks and pauses in the
            // same order they went into mergeParts, apart from the closing pause.
            if (_log != null)
            {
                int chunkLogIdx = 0;
                for (int i = 0; i < wavChunks.Length; i++)
                {
                    if (wavChunks[i] != null)
                    {
                        var wb = wavChunks[i];
                        var fourcc = wb.Length >= 4 ? Encoding.ASCII.GetString(wb, 0, 4) : "?";
                        var annDataSize = wb.Length >= 44 ? BitConverter.ToInt32(wb, 40) : 0;
                        _log.Debug($"[PhraseGenerator]   merge chunk #{chunkLogIdx}: text='{TruncateText(chunks[i].Text, 60)}', {wb.Length} bytes, header={fourcc}, headerDataSize={annDataSize}, actualDataSize={wb.Length - 44}, pauseAfter={chunks[i].PauseAfterMs}ms");
                        chunkLogIdx++;
                    }
                    if (i < chunks.Count && chunks[i].PauseAfterMs > 0 && wavChunks[i] != null)
                    {
                        _log.Debug($"[PhraseGenerator]   merge pause #{chunkLogIdx}: {chunks[i].PauseAfterMs}ms silence after '{TruncateText(chunks[i].Text, 60)}'");
                        chunkLogIdx++;
                    }
                }
            }
            
            var swMerge = Stopwatch.StartNew();
            // Segments and silences are joined without further trimming; all edge trimming
            // happened inside the segments.
            var merged = AudioHelper.ConcatenateWavs(mergeParts.ToArray());
            swMerge.Stop();

            // A result shorter than 44 bytes cannot hold the header the diagnostics above assume,
            // so it is treated as a failure.
            if (merged == null || merged.Length < 44)
            {
                _log?.Warn("[PhraseGenerator] Merge result is empty");
                return (null, null, new List<string>());
            }

            sw.Stop();
            _log?.Debug($"[PhraseGenerator] Phrase generated: {merged.Length} bytes, {mergeParts.Count} chunks, total time={sw.ElapsedMilliseconds}ms (merge={swMerge.ElapsedMilliseconds}ms)");
            // Returns the merged WAV, the text after substitution, and the texts that were cache
            // misses for this call.
            return (merged, resolvedText, missingChunks.Keys.ToList());
        }

        /// <summary>
        /// Возвращает список чанков, которым не соответствует WAV: 
        /// положений wavChunks[i] == null, кроме динамических переменных без найденного значения.
        /// Такой чанк означает выпадение части текста из итоговой фразы.
        /// </summary>
        private static List<string> CollectChunksWithoutAudio(
            List<TokenizedChunk> chunks,
            byte[][] wavChunks,
            Dictionary<int, List<string>> dynamicSlots)
        {
            // Reports the chunk's Text for each gap, in chunk order.
            var result = new List<string>();
            for (int i = 0; i < chunks.Count; i++)
            {
                if (wavChunks[i] != null) continue;
                // A dynamic variable missing from dynamicSlots had no usable value and is skipped
                // on purpose. A dynamic slot that is present but still null had parts with no
                // audio, and it is reported.
                if (chunks[i].Type == ChunkType.DynamicVariable && !dynamicSlots.ContainsKey(i)) continue;
                result.Add(chunks[i].Text);
            }
            return result;
        }

        /// <summary>
        /// Читает чанк из кэша по позиции или добавляет его в список отсутствующих
        /// </summary>
        private async Task<bool> TryGetCachedOrCollectMissingByIndex(
            string text,
            Guid? voiceId,
            byte[][] wavChunks,
            int pos,
            Dictionary<string, List<int>> missingChunks)
        {
            // A blank text returns false without touching the cache or missingChunks, so the slot
            // stays null.
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // A text over 1000 characters also returns false without a cache read or an entry in
            // missingChunks, so its slot stays null and fails the phrase.
            if (text.Length > 1000)
            {
                _log?.Warn($"[PhraseGenerator] Chunk too long ({text.Length} chars), splitting");
                return false;
            }

            // On a hit the bytes go straight into the caller's array at pos, and the caller counts
            // a hit.
            var cached = await _cache.GetAsync(text, voiceId).ConfigureAwait(false);
            if (cached != null)
            {
                wavChunks[pos] = cached;
                return true;
            }

            // The position list is created the first time a text is seen and appended to
            // afterwards. For example, the same text at positions 1 and 4 ends up as [1, 4].
            List<int> positions;
            if (!missingChunks.TryGetValue(text, out positions))
            {
                positions = new List<int>();
                missingChunks[text] = positions;
            }
            positions.Add(pos);
            return false;
        }

        /// <summary>
        /// Генерирует и кэширует батч фраз
        /// </summary>
        private async Task<Dictionary<string, byte[]>> GenerateAndCacheBatchAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority)
        {
            // Holds only phrases that ended with non-null bytes, whether this call generated them
            // or another caller did.
            var result = new Dictionary<string, byte[]>();
            if (phrases == null || phrases.Count == 0) return result;

            // Blank phrases are dropped and duplicates removed with ordinal comparison, so "A" and
            // "a" are both requested.
            var normalizedPhrases = phrases
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var waiters = new Dictionary<string, Task<byte[]>>(StringComparer.Ordinal);
            var owned = new List<string>();
            var ownedCompletions = new Dictionary<string, TaskCompletionSource<byte[]>>(StringComparer.Ordinal);

            foreach (var phrase in normalizedPhrases)
            {
                var inFlightKey = GetInFlightKey(phrase, voiceId);
                // RunContinuationsAsynchronously stops awaiting callers from resuming inside
                // TrySetResult while this caller is still looping in its finally block.
                var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                // GetOrAdd is atomic. If the stored task is our own this caller owns the phrase
                // and must complete it. Otherwise it awaits the other caller's task, and the
                // completion created here is never used.
                var existing = _inFlightChunkGenerations.GetOrAdd(inFlightKey, completion.Task);
                if (ReferenceEquals(existing, completion.Task))
                {
                    owned.Add(phrase);
                    ownedCompletions[phrase] = completion;
                    waiters[phrase] = completion.Task;
                }
                else
                {
                    waiters[phrase] = existing;
                    _log?.Info($"[PhraseGenerator] Generation already in flight, waiting for existing request: '{TruncateText(phrase, 80)}'");
                }
            }

            if (owned.Count > 0)
            {
                Dictionary<string, byte[]> generated = null;
                try
                {
                    // Only owned phrases reach the service; phrases owned by other callers are
                    // awaited below.
                    generated = await GenerateAndCacheBatchCoreAsync(owned, voiceId, priority).ConfigureAwait(false);
                }
                finally
                {
                    // Runs even if the core call throws. Every owned task is completed, with null
                    // on failure, so waiting callers never hang. The key is removed first, so a
                    // caller arriving after completion starts a fresh request rather than reusing
                    // this result.
                    foreach (var phrase in owned)
                    {
                        byte[] bytes = null;
                        if (generated != null)
                            generated.TryGetValue(phrase, out bytes);

                        Task<byte[]> removed;
                        _inFlightChunkGenerations.TryRemove(GetInFlightKey(phrase, voiceId), out removed);
                        ownedCompletions[phrase].TrySetResult(bytes);
                    }
                }
            }

            foreach (var waiter in waiters)
            {
                // Awaits both owned and joined tasks. Null results from failures or unmatched
                // files are left out of the dictionary.
                var bytes = await waiter.Value.ConfigureAwait(false);
                if (bytes != null)
                    result[waiter.Key] = bytes;
            }

            return result;
        }

        /// <summary>
        /// Key is the hyphenated "D" form of the voice GUID, or "-" when there is none, then "|"
        /// and the phrase; for example "-|hello".
        /// </summary>
        private static string GetInFlightKey(string phrase, Guid? voiceId)
        {
            return (voiceId?.ToString("D") ?? "-") + "|" + phrase;
        }

        /// <summary>
        /// Repeats the ownership pattern of GenerateAndCacheBatchAsync on _inFlight with its own
        /// key format. The generated bytes are written into result by GenerateBatchesAsync.
        /// </summary>
        private async Task<Dictionary<string, byte[]>> GenerateAndCacheBatchCoreAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority)
        {
            var result = new Dictionary<string, byte[]>();
            // An empty list returns an empty dictionary without logging or touching _inFlight.
            if (phrases.Count == 0) return result;

            var swTotal = Stopwatch.StartNew();

            // Дедупликация и in-flight
            var owned = new Dictionary<string, TaskCompletionSource<byte[]>>(StringComparer.Ordinal);
            var joined = new Dictionary<string, Task<byte[]>>(StringComparer.Ordinal);
            // Each distinct phrase either becomes owned with a new completion source or joins one
            // already stored under the same key.
            foreach (var p in phrases.Distinct(StringComparer.Ordinal))
            {
                var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                var existing = _inFlight.GetOrAdd(BuildInFlightKey(p, voiceId), tcs);

                if (ReferenceEquals(existing, tcs))
                {
                    owned[p] = tcs;
                }
                else
                {
                    joined[p] = existing.Task;
                }
            }

            if (joined.Count > 0)
            {
                var sample = string.Join(", ", joined.Keys.Take(10).Select(s => $"'{TruncateText(s, 50)}'"));
                _log?.Info($"[PhraseGenerator] Joined in-flight generation for {joined.Count} phrase(s): {sample}");
            }

            try
            {
                if (owned.Count > 0)
                {
                    // Only owned phrases are sent. GenerateBatchesAsync fills result in place, so
                    // partial results survive even if later batches fail.
                    await GenerateBatchesAsync(owned.Keys.ToList(), voiceId, priority, result).ConfigureAwait(false);
                }

                // Joined tasks are awaited after the owned generation, and only non-null bytes are
                // copied into result.
                foreach (var kvp in joined)
                {
                    var bytes = await kvp.Value.ConfigureAwait(false);
                    if (bytes != null)
                        result[kvp.Key] = bytes;
                }
            }
            finally
            {
                // Every owned completion is set, with bytes or null, before its key is removed. A
                // caller that gets in between joins an already-finished task and gets its value at
                // once.
                foreach (var kvp in owned)
                {
                    if (result.TryGetValue(kvp.Key, out var bytes))
                        kvp.Value.TrySetResult(bytes);
                    else
                        kvp.Value.TrySetResult(null);

                    TaskCompletionSource<byte[]> removed;
                    _inFlight.TryRemove(BuildInFlightKey(kvp.Key, voiceId), out removed);
                }
            }

            swTotal.Stop();
            // The received count can differ from the requested count. The split-retry path adds
            // entries keyed by the text taken from zip entry names, which need not match the
            // requested phrases.
            _log?.Info($"[PhraseGenerator] Batch generation completed: received {result.Count}/{phrases.Count} phrases in {swTotal.ElapsedMilliseconds}ms");
            return result;
        }

        private async Task GenerateBatchesAsync(
            List<string> phrases,
            Guid? voiceId,
            int priority,
            Dictionary<string, byte[]> result)
        {
            // Batches are sent one after another. Any exception leaves the loop and goes to the
            // catch block, keeping the results of batches that already finished.
            _log?.Info($"[PhraseGenerator] Batch generation: {phrases.Count} phrases, voiceId={voiceId}, priority={priority}, MaxBatchSize={MaxBatchSize}");
            try
            {
                // Example: 120 phrases with MaxBatchSize 50 become batches of 50, 50 and 20.
                var batches = SplitIntoBatches(phrases, MaxBatchSize);
                _log?.Info($"[PhraseGenerator] Batch: {phrases.Count} phrases split into {batches.Count} batches (max {MaxBatchSize} each)");

                for (int bIdx = 0; bIdx < batches.Count; bIdx++)
                {
                    var batch = batches[bIdx];
                    var swBatch = Stopwatch.StartNew();
                    _log?.Info($"[PhraseGenerator] Batch #{bIdx + 1}/{batches.Count}: {batch.Count} phrases");
                    // Individual phrases are logged only for batches of 20 or fewer.
                    if (_log != null && batch.Count <= 20)
                    {
                        foreach (var bp in batch)
                            _log.Info($"[PhraseGenerator] Batch #{bIdx + 1}: phrase '{TruncateText(bp, 100)}'");
                    }

                    // Each batch gets a new RequestId, and every item carries the same voice and
                    // priority.
                    var req = new GeneratePhrasesRequest
                    {
                        RequestId = Guid.NewGuid(),
                        Phrases = batch.Select(p => new PhraseItem 
                        { 
                            Data = p, 
                            VoiceId = voiceId, 
                            Priority = priority
                        }).ToList()
                    };

                    _log?.Info($"[PhraseGenerator] Batch #{bIdx + 1}: sending request (requestId={req.RequestId})");
                    // If this call throws, the retry below splits the whole phrases list again,
                    // including batches that had already succeeded.
                    var response = await _generatorService.GeneratePhrasesAsync(req).ConfigureAwait(false);
                    swBatch.Stop();

                    // An empty response adds nothing to the cache or to result, so its phrases
                    // stay missing for the caller. The log message treats it as 204 No Content.
                    if (response.IsEmpty)
                    {
                        _log?.Info($"[PhraseGenerator] Batch #{bIdx + 1}: 204 No Content (phrases already exist in microservice) in {swBatch.ElapsedMilliseconds}ms");
                        continue;
                    }

                    _log?.Info($"[PhraseGenerator] Batch #{bIdx + 1}: received {response.AudioFiles.Count} WAV files in {swBatch.ElapsedMilliseconds}ms");

                    // В кэш сохраняем под текстом фразы, извлечённым из имени zip-entry
                    int cacheSaved = 0;
                    foreach (var kv in response.AudioFiles)
                    {
                        var entryName = kv.Key;
                        var wavBytes = kv.Value;
                        // The cache key text comes from the entry name with its "_v-…" or ".wav"
                        // suffix removed, falling back to the raw name.
                        var phrase = ExtractTextFromZipEntryName(entryName) ?? entryName;
                        // The last argument marks the entry as static only when priority is 0.
                        await _cache.SetAsync(phrase, voiceId, wavBytes, priority == 0).ConfigureAwait(false);
                        cacheSaved++;
                    }
                    _log?.Info($"[PhraseGenerator] Batch #{bIdx + 1}: saved {cacheSaved} files to cache");

                    int matchedCount = 0;
                    foreach (var p in batch)
                    {
                        byte[] wav;
                        // Matching tries three entry names in order: "<phrase>_v-<voiceId>.wav",
                        // "<phrase>.wav", then "<phrase>". A null voiceId interpolates as empty,
                        // giving "<phrase>_v-.wav".
                        var expectedKey = $"{p}_v-{voiceId}.wav";
                        if (response.AudioFiles.TryGetValue(expectedKey, out wav) ||
                            response.AudioFiles.TryGetValue(p + ".wav", out wav) ||
                            response.AudioFiles.TryGetValue(p, out wav))
                        {
                            result[p] = wav;
                            matchedCount++;
                        }
                        else
                        {
                            _log?.Warn($"[PhraseGenerator] Batch #{bIdx + 1}: could not match WAV for phrase '{TruncateText(p, 80)}'");
                        }
                    }
                    _log?.Info($"[PhraseGenerator] Batch #{bIdx + 1}: matched {matchedCount}/{batch.Count} phrases");
                }
            }
            catch (Exception ex)
            {
                _log?.Error($"[PhraseGenerator] Batch generation error: {ex.Message}");
                
                // A timeout is recognised only from the outer exception's message containing
                // "timeout" or "таймаут", ignoring case. Inner exceptions are not inspected.
                bool isTimeout = ex.Message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("таймаут", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isTimeout)
                {
                    _log?.Warn("[PhraseGenerator] Non-timeout error, retry in smaller batches is not used");
                    return;
                }

                // Для фраз с приоритетом выше низкого — НЕ делим на маленькие пачки,
                // чтобы не увеличивать задержку повторными запросами.
                if (priority != (int)PhraseGenerationPriority.Low)
                {
                    _log?.Warn($"[PhraseGenerator] priority={priority}: retry in smaller batches skipped to keep latency low");
                    return;
                }

                _log?.Info("[PhraseGenerator] Timeout, trying to split into smaller batches (10 each)");
                
                // Если сервис не отвечает, пробуем разбить ещё мельче.
				// Повторы ограничены общим бюджетом времени и числом неудач подряд
                var smallerBatches = SplitIntoBatches(phrases, 10);
                _log?.Info($"[PhraseGenerator] Retry: {phrases.Count} phrases split into {smallerBatches.Count} batches of 10, budget {SplitRetryBudgetMs}ms");

                var swSplit = Stopwatch.StartNew();
                int idx = 0;
                int consecutiveFailures = 0;
                while (idx < smallerBatches.Count)
                {
                    // The budget and failure limit are both checked before each small batch, not
                    // during it.
                    if (swSplit.ElapsedMilliseconds > SplitRetryBudgetMs)
                    {
                        _log?.Warn($"[PhraseGenerator] Split retry budget exhausted after {swSplit.ElapsedMilliseconds}ms, stopping at batch #{idx + 1}/{smallerBatches.Count}");
                        break;
                    }
                    // Two failures in a row end the loop even if budget remains; later batches are
                    // not attempted.
                    if (consecutiveFailures >= MaxConsecutiveSplitFailures)
                    {
                        _log?.Warn($"[PhraseGenerator] {consecutiveFailures} split batch failures in a row, retry stopped");
                        break;
                    }

                    var smallBatch = smallerBatches[idx];
                    try
                    {
                        var swSmall = Stopwatch.StartNew();
                        _log?.Info($"[PhraseGenerator] Small batch #{idx + 1}/{smallerBatches.Count}: {smallBatch.Count} phrases");
                        
                        var req = new GeneratePhrasesRequest
                        {
                            RequestId = Guid.NewGuid(),
                            Phrases = smallBatch.Select(p => new PhraseItem 
                            { 
                                Data = p, 
                                VoiceId = voiceId,
                                Priority = priority
                            }).ToList()
                        };
                        
                        var response = await _generatorService.GeneratePhrasesAsync(req).ConfigureAwait(false);
                        swSmall.Stop();
                        // Any completed request resets the failure counter, including an empty
                        // response.
                        consecutiveFailures = 0;
                        
                        if (!response.IsEmpty)
                        {
                            _log?.Info($"[PhraseGenerator] Small batch #{idx + 1}: received {response.AudioFiles.Count} WAV in {swSmall.ElapsedMilliseconds}ms");
                            foreach (var kvp in response.AudioFiles)
                            {
                                var phrase = ExtractTextFromZipEntryName(kvp.Key) ?? kvp.Key;
                                await _cache.SetAsync(phrase, voiceId, kvp.Value, priority == 0).ConfigureAwait(false);
                                // Unlike the main path, result is keyed by the text taken from the
                                // entry name and is not matched against the requested phrases.
                                result[phrase] = kvp.Value;
                            }
                        }
                        else
                        {
                            _log?.Info($"[PhraseGenerator] Small batch #{idx + 1}: 204 No Content in {swSmall.ElapsedMilliseconds}ms");
                        }
                    }
                    catch (Exception exInner)
                    {
                        // A failed small batch is counted and skipped; the loop moves on without
                        // retrying it.
                        consecutiveFailures++;
                        _log?.Error($"[PhraseGenerator] Small batch #{idx + 1} error: {exInner.Message}");
                    }
                    // The index advances after success and after failure alike.
                    idx++;
                }
            }
        }

        /// <summary>
        /// Формирует ключ in-flight-дедупликации: учитывает и voiceId, и текст, чтобы не склеивать разные голоса
        /// </summary>
        private static string BuildInFlightKey(string text, Guid? voiceId)
        {
            // Uses the 32-digit "N" GUID form, or "null" when there is no voice. Two voices
            // therefore never share a key for the same text.
            return (voiceId?.ToString("N") ?? "null") + "|" + text;
        }

        /// <summary>
        /// Разбивает список на батчи
        /// </summary>
        private static List<List<string>> SplitIntoBatches(List<string> items, int batchSize)
        {
            // Each batch is built with Skip and Take. For example, 7 items with size 3 give [3, 3,
            // 1]. An empty list gives no batches.
            var result = new List<List<string>>();
            for (int i = 0; i < items.Count; i += batchSize)
                result.Add(items.Skip(i).Take(batchSize).ToList());
            return result;
        }

        /// <summary>
        /// Извлекает текст фразы из имени entry в ZIP
        /// </summary>
        private static string ExtractTextFromZipEntryName(string entryName)
        {
            if (string.IsNullOrWhiteSpace(entryName))
                return null;

            // The last "_v-" is used and must not be at position 0. For example, "Hello_v-x.wav"
            // becomes "Hello", while a name that starts with "_v-" is not cut here.
            var idx = entryName.LastIndexOf("_v-", StringComparison.OrdinalIgnoreCase);
            if (idx > 0)
                return entryName.Substring(0, idx);
            // Without a voice suffix only a ".wav" ending, of any case, is removed; any other name
            // is returned unchanged.
            if (entryName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                return entryName.Substring(0, entryName.Length - 4);
            return entryName;
        }

        /// <summary>
        /// Усекает текст до указанной длины с добавлением "..."
        /// </summary>
        private static string TruncateText(string text, int maxLength)
        {
            // Null or empty is returned as is. For example, "abcdef" with maxLength 3 gives
            // "abc...".
            if (string.IsNullOrEmpty(text))
                return text;
            if (text.Length > maxLength)
                return text.Substring(0, maxLength) + "...";
            return text;
        }

        /// <summary>
        /// Проверяет, состоит ли текст только из цифр (0-9).
        /// Используется для определения, все ли чанки в merge — числа.
        /// </summary>
        private static bool IsDigitsOnly(string text)
        {
            // Empty text is not treated as digits. Only ASCII 0–9 count, unlike the char.IsDigit
            // check in CleanupOrderSpecificChunks, which also accepts other Unicode digits.
            if (string.IsNullOrEmpty(text))
                return false;
            foreach (var c in text)
            {
                if (c < '0' || '9' < c)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Получает уже полностью обработанный и склеенный WAV-файл для точного текста из кэша.
        /// Если в кэше пусто, возвращает null.
        /// </summary>
        public async Task<byte[]> TryGetCachedSoundAsync(string text, Guid? voiceId)
        {
            // Reads the cache for the exact text and never generates; a blank text returns null
            // without a lookup.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var cached = await _cache.GetAsync(text, voiceId).ConfigureAwait(false);
            if (cached != null)
            {
                _log?.Info($"[PhraseGenerator] Full WAV found in cache for '{TruncateText(text, 100)}', voiceId={voiceId}, size={cached.Length} bytes");
            }
            return cached;
        }

        /// <summary>
        /// Возвращает WAV для списка простых фраз: берёт из кэша, отсутствующие генерирует.
        /// </summary>
        public async Task<Dictionary<string, byte[]>> GeneratePlainTextsBatchAsync(List<string> texts, Guid? voiceId)
        {
            // Null or empty input returns an empty dictionary. Blank texts are skipped and never
            // appear in the result.
            var result = new Dictionary<string, byte[]>();
            if (texts == null || texts.Count == 0) return result;

            _log?.Info($"[PhraseGenerator] Plain-text batch: {texts.Count} texts, voiceId={voiceId}");
            var missing = new List<string>();
            foreach (var text in texts)
            {
                if (string.IsNullOrWhiteSpace(text)) continue;
                // A duplicate text is looked up again. If it is missing it is listed twice, and
                // GenerateAndCacheBatchAsync removes the duplicate.
                var cached = await _cache.GetAsync(text, voiceId).ConfigureAwait(false);
                if (cached != null)
                    result[text] = cached;
                else
                    missing.Add(text);
            }

            if (missing.Count == 0)
            {
                _log?.Info($"[PhraseGenerator] Plain-text batch: all {result.Count} texts found in cache");
                return result;
            }

            _log?.Info($"[PhraseGenerator] Plain-text batch: {result.Count} cached, {missing.Count} to generate");
            // Normal priority means a timeout is not followed by the smaller-batch retry.
            var generated = await GenerateAndCacheBatchAsync(missing, voiceId, (int)PhraseGenerationPriority.Normal)
                .ConfigureAwait(false);
            // Generated entries are merged in. Texts the service did not return are simply absent,
            // so the final count can be below the input count.
            foreach (var kv in generated)
                result[kv.Key] = kv.Value;

            var totalCount = result.Count;
            _log?.Info($"[PhraseGenerator] Plain-text batch completed: {totalCount}/{texts.Count} texts");
            return result;
        }

        /// <summary>
        /// Сохраняет в кеш полную WAV-запись
        /// </summary>
        public async Task SaveCachedSoundAsync(string text, Guid? voiceId, byte[] wavBytes, bool isStatic)
        {
            // A blank text, null bytes or an empty array is ignored without logging.
            if (string.IsNullOrWhiteSpace(text) || wavBytes == null || wavBytes.Length == 0) return;
            await _cache.SetAsync(text, voiceId, wavBytes, isStatic).ConfigureAwait(false);
            _log?.Debug($"[PhraseGenerator] Full WAV saved to cache: '{TruncateText(text, 100)}', voiceId={voiceId}, size={wavBytes.Length} bytes, isStatic={isStatic}");
        }

        /// <summary>
        /// Удаляет точную WAV-запись
        /// </summary>
        public void RemoveCachedSound(string text, Guid? voiceId)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // voiceId must have a value; Nullable.Value throws InvalidOperationException when it
            // is null.
            _cache.Remove(text, voiceId.Value);
            _log?.Debug($"[PhraseGenerator] Full WAV removed from cache after playback: '{TruncateText(text, 100)}', voiceId={voiceId}");
        }

        /// <summary>
        /// Удаляет из кэша текстовые чанки, содержащие номер текущего заказа.
        /// Общие фразы, используемые многими заказами, не затрагиваются.
        /// </summary>
        public void CleanupOrderSpecificChunks(string resolvedText, Guid? voiceId, string orderNumberStr)
        {
            // Both the resolved text and the order number are required; otherwise nothing is
            // removed.
            if (string.IsNullOrWhiteSpace(resolvedText) || string.IsNullOrWhiteSpace(orderNumberStr))
                return;

            // Используем Tokenize без переменных, чтобы получить те же чанки, которые были в кэше (raw текст)
            var chunks = _tokenizer.Tokenize(resolvedText, null);
            // Counts only removed chunks; chunks kept because they are all digits are not counted.
            int removedCount = 0;

            foreach (var chunk in chunks)
            {
                // Only Text chunks in which OrderNumberMatcher finds the order number are
                // considered.
                if (chunk.Type == ChunkType.Text && OrderNumberMatcher.Contains(chunk.Text, orderNumberStr))
                {
                    // Чанки, состоящие только из цифр, переиспользуются другими фразами,
                    // поэтому остаются в кэше.
                    if (chunk.Text.All(char.IsDigit))
                    {
                        _log?.Info($"[PhraseGenerator] Keeping reusable number chunk: '{chunk.Text}', voiceId={voiceId}");
                        continue;
                    }
                    // Like RemoveCachedSound, this needs voiceId to have a value.
                    _cache.Remove(chunk.Text, voiceId.Value);
                    removedCount++;
                    _log?.Info($"[PhraseGenerator] Removed unique order chunk: '{chunk.Text}', voiceId={voiceId}");
                }
            }

            if (removedCount > 0)
                _log?.Info($"[PhraseGenerator] Cleaned up {removedCount} unique chunks for order #{orderNumberStr}");
        }

        /// <summary>
        /// Удаляет из кэша все чанки с указанным номером заказа
        /// </summary>
        public void CleanupOrderCacheByOrderNumber(int orderNumber)
        {
            // Invariant culture keeps the number as plain digits; for example, 1234 becomes "1234"
            // with no group separators.
            CleanupOrderCacheByOrderNumbers(new[] { orderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Удаляет из кэша все чанки, содержащие номер заказа в одном из переданных написаний
        /// </summary>
        public void CleanupOrderCacheByOrderNumbers(IEnumerable<string> numberVariants)
        {
            // Removal of matching entries is done entirely by the cache manager.
            _cache.RemoveByOrderNumbers(numberVariants);
        }

        /// <summary>
        /// Вычисляет ключ кэша для указанного текста и голоса
        /// </summary>
        public string ComputeCacheKey(string text, Guid voiceId)
        {
            // Returns the cache manager's key, which a caller can later pass to RemoveByCacheKey.
            return _cache.ComputeCacheKey(text, voiceId);
        }

        /// <summary>
        /// Удаляет запись из кэша по ключу
        /// </summary>
        public void RemoveByCacheKey(string cacheKey)
        {
            // Removes the single cache entry stored under the given key.
            _cache.RemoveByKey(cacheKey);
        }

        /// <summary>
        /// Очищает кэш для конкретного голоса
        /// </summary>
        /// <param name="voiceId">ID голоса</param>
        public void ClearCacheForVoice(Guid voiceId)
        {
            // Removes every entry for this voice, then logs the voice id.
            _cache.RemoveByVoiceId(voiceId);
            _log?.Info($"[PhraseGenerator] Cache cleared for voiceId={voiceId}");
        }

        /// <summary>
        /// Очистка просроченных записей кэша
        /// </summary>
        public void CleanupExpiredCache()
        {
            // The cache manager decides which entries have expired; this method only triggers the
            // cleanup and logs it.
            _cache.CleanupExpired();
            _log?.Info("[PhraseGenerator] Expired cache entries cleaned up");
        }
    }
}
