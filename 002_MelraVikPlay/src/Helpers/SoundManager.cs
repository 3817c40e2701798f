/*
 * Turns configured phrases into spoken WAV audio for orders and keeps the results in memory. Init
 * or CreateAsync first synthesizes base words through the phrase extractor and fills the numeral
 * dictionaries that the number builder reads. GenerateSounds then works on one order at a time: it
 * builds the spoken order number into _orderNumbers, then assembles each phrase from cached word
 * sounds, freshly synthesized pieces and that number, and stores the results per entity in
 * _ordersSounds. In no-merge mode SetNoMergeMode must run before InitNumberPreGeneratorAsync,
 * after which order numbers come whole from the pre-generator instead of being built from
 * numerals, and the nested SoundMaker joins WAV pieces by trimming silence and fading at each
 * join.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Helpers
{
    public class SoundManager : ISoundManager
    {
        #region Dictionaries
        /// <summary>
        /// Spoken numerals 1 to 9, keyed by value. The same dictionary instances are handed to the
        /// number builder, so they must be filled before it builds anything.
        /// </summary>
        private Dictionary<int, byte[]> _dictionaryUnits = new Dictionary<int, byte[]>();
        /// <summary>
        /// Teens 11 to 19, copied out of _dictionaryTwoDigits.
        /// </summary>
        private Dictionary<int, byte[]> _dictionaryDecParts = new Dictionary<int, byte[]>();
        /// <summary>
        /// Whole tens 10 to 90, copied out of _dictionaryTwoDigits.
        /// </summary>
        private Dictionary<int, byte[]> _dictionaryDec = new Dictionary<int, byte[]>();
        /// <summary>
        /// Hundreds 100 to 900 in steps of 100.
        /// </summary>
        private Dictionary<int, byte[]> _dictionaryHundParts = new Dictionary<int, byte[]>();
        /// <summary>
        /// Every numeral from 10 to 99 that had a known value and an audible synthesis result.
        /// </summary>
        private Dictionary<int, byte[]> _dictionaryTwoDigits = new Dictionary<int, byte[]>();
        /// <summary>
        /// Assembled audio of each order number, keyed by the number. GenerateOrderNumber writes it
        /// and phrase assembly reads it; a failed rebuild on the split path removes any older
        /// entry.
        /// </summary>
        private ConcurrentDictionary<int, byte[]> _orderNumbers = new ConcurrentDictionary<int, byte[]>();
        /// <summary>
        /// Finished phrase audio per entity id, keyed by phrase text; an entity's inner dictionary
        /// is created on its first PrepareSoundPhrases call.
        /// </summary>
        internal ConcurrentDictionary<Guid, ConcurrentDictionary<string, byte[]>> _ordersSounds = new ConcurrentDictionary<Guid, ConcurrentDictionary<string, byte[]>>();
        /// <summary>
        /// UTC time each entity's phrases were last prepared; CleanupExpiredOrders measures age
        /// against it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> _orderTimestamps = new ConcurrentDictionary<Guid, DateTime>();
        #endregion

        /// <summary>
        /// Built after the numeral dictionaries are filled, or lazily by BuildSoundByNumber if Init
        /// never ran.
        /// </summary>
        private INumberSoundBuilder _numberSoundBuilder;
        /// <summary>
        /// Created only in no-merge mode by InitNumberPreGeneratorAsync; stays null otherwise.
        /// </summary>
        private NumberPreGenerator _numberPreGenerator;
        /// <summary>
        /// Set by SetNoMergeMode; chooses between pre-generated whole numbers and numbers built
        /// from numerals.
        /// </summary>
        private bool _noMergeNumberGeneration;

        // Dependencies
        private ISpeechGenerator _speechEngine;
        private PhraseExtractor _phraseExtractor;
        private ITextFormatter _textFormatter;
        private Func<PluginConfig> _configProvider;
        private IPluginLogger _log;
        private const int DefaultMaxParallel = 5;

        // Constructor for full DI
        public SoundManager(
            ISpeechGenerator speechEngine,
            PhraseExtractor phraseExtractor,
            Func<PluginConfig> configProvider,
            ITextFormatter textFormatter = null,
            IPluginLogger log = null)
        {
            InitFields(speechEngine, phraseExtractor, configProvider, textFormatter, log);
        }

        // Constructor that builds its dependencies from raw settings.
        public SoundManager(
            IVoiceoverClient voiceoverClient,
            IAudioPlayer audioPlayer,
            Func<PluginConfig> configProvider,
            string voiceServer,
            string voice,
            string apiKey,
            string customCacheDir = null,
            IPluginLogger log = null)
        {
            // The extractor is given the same speech engine, so base words and dynamically
            // synthesized pieces come from one engine.
            var speechEngine = new LegacySpeechEngine(voiceoverClient, voiceServer, apiKey, voice, customCacheDir, log);
            var variablesHelper = new VariablesHelper(log: log);
            var phraseExtractor = new PhraseExtractor(variablesHelper, speechEngine, log: log);
            InitFields(speechEngine, phraseExtractor, configProvider, null, log);
        }

        private void InitFields(
            ISpeechGenerator speechEngine,
            PhraseExtractor phraseExtractor,
            Func<PluginConfig> configProvider,
            ITextFormatter textFormatter,
            IPluginLogger log)
        {
            // The speech engine and phrase extractor are required. A null provider makes
            // EnableSoundGeneration use the default config, a null formatter selects the
            // split-by-number path in BuildChunksAsync, and a null log is replaced by an
            // Info-level logger.
            _speechEngine = speechEngine ?? throw new ArgumentNullException(nameof(speechEngine));
            _phraseExtractor = phraseExtractor ?? throw new ArgumentNullException(nameof(phraseExtractor));
            _configProvider = configProvider;
            _textFormatter = textFormatter;
            _log = log ?? new Infrastructure.Logger.PluginLogger(LogLevel.Info);
        }

        public void SetNoMergeMode(AppSettings appSettings)
        {
            if (appSettings == null)
            {
                throw new ArgumentNullException(nameof(appSettings));
            }

            // Must run before InitNumberPreGeneratorAsync, which does nothing unless this flag is
            // true.
            _noMergeNumberGeneration = appSettings.NoMergeNumberGeneration;
            if (_noMergeNumberGeneration)
            {
                LogInfo("[SoundManager] No-merge number generation flag enabled");
            }
        }

        public async Task InitNumberPreGeneratorAsync(
            int minActiveOrderNumber,
            Func<string, Task<byte[]>> generateSingleFunc,
            Func<List<string>, Task<Dictionary<string, byte[]>>> generateBatchFunc = null)
        {
            // Outside no-merge mode no pre-generator exists, so GenerateOrderNumber builds numbers
            // from numerals.
            if (!_noMergeNumberGeneration)
            {
                return;
            }

            // The field is assigned before InitializeAsync is awaited, so it is non-null even if
            // initialization then throws; that exception reaches the caller.
            _numberPreGenerator = new NumberPreGenerator(generateSingleFunc, generateBatchFunc, _log);
            await _numberPreGenerator.InitializeAsync(minActiveOrderNumber).ConfigureAwait(false);
        }

        /// <summary>
        /// Initialize sound manager with default configuration loaded from file system
        /// </summary>
        public async Task CreateAsync()
        {
            try
            {
                // Errors from config loading or initialization are logged and swallowed, so
                // callers never see a failed start. With speech disabled the dictionaries stay
                // empty.
                if (EnableSoundGeneration(out PluginConfig settings))
                {
                    await Init(settings).ConfigureAwait(false);
                }
                else
                {
                    LogInfo("[SoundManager] Sound generation disabled in configuration; initialization skipped.");
                }
            }
            catch (Exception ex)
            {
                LogError($"[SoundManager] Initialization error: {ex}");
            }
        }

        /// <summary>
        /// Initialize sound manager with specific configuration
        /// </summary>
        /// <param name="settings">Plugin configuration</param>
        public async Task Init(PluginConfig settings)
        {
            try
            {
                LogInfo("[SoundManager] Started generating base words");
                
                // Order matters: base words first, then the numeral dictionaries, then the builder
                // that reads them. An exception is logged, not rethrown, and leaves the later
                // steps undone.
                await GenerateSounds(settings).ConfigureAwait(false);
                await PopulateDictionariesFromCacheAsync().ConfigureAwait(false);
                _numberSoundBuilder = CreateNumberSoundBuilder();

                LogInfo("[SoundManager] Finished generating base words");
            }
            catch (Exception ex)
            {
                LogError($"[SoundManager] Error while generating base words {ex}");
            }
        }

        public async Task Init()
        {
            // The provider's config is preferred; a missing provider or a null result falls back
            // to the default file config. An exception thrown by the provider is not caught here.
            var settings = _configProvider?.Invoke() ?? PluginConfigManager.LoadOrCreateDefault();
            await Init(settings).ConfigureAwait(false);
        }

        /// <summary>
        /// Synthesizes each base numeral and files it by value range. Numerals with no known value
        /// or no audible result are skipped, leaving the builder without them. Example: 15 goes to
        /// _dictionaryTwoDigits and later _dictionaryDecParts; 40 goes to _dictionaryTwoDigits and
        /// _dictionaryDec; 300 goes to _dictionaryHundParts. A value such as 250 fits no range and
        /// is dropped.
        /// </summary>
        private async Task PopulateDictionariesFromCacheAsync()
        {
            // Fill the unit, two-digit and hundred dictionaries from the base numeral sounds.
            foreach (var numeral in NumeralPreGenerator.BaseNumerals)
            {
                if (!NumeralPreGenerator.NumeralToInt.TryGetValue(numeral, out var num))
                {
                    continue;
                }
                var sound = await _speechEngine.CreateSoundAsync(numeral).ConfigureAwait(false);
                if (!HasAudio(sound))
                {
                    continue;
                }

                if (num >= 1 && num <= 9)
                {
                    _dictionaryUnits[num] = sound;
                }
                else if (num >= 10 && num <= 99)
                {
                    _dictionaryTwoDigits[num] = sound;
                }
                else if (num >= 100 && num <= 900 && num % 100 == 0)
                {
                    _dictionaryHundParts[num] = sound;
                }
            }

            // Teens and whole tens are taken from the two-digit dictionary.
            foreach (var kv in _dictionaryTwoDigits)
            {
                if (kv.Key >= 11 && kv.Key <= 19)
                {
                    _dictionaryDecParts[kv.Key] = kv.Value;
                }
                if (kv.Key >= 10 && kv.Key <= 90 && kv.Key % 10 == 0)
                {
                    _dictionaryDec[kv.Key] = kv.Value;
                }
            }
        }

        private INumberSoundBuilder CreateNumberSoundBuilder()
        {
            // Joins numeral pieces with the same 20 ms fade, 50 ms kept silence and 0.01 threshold
            // that phrase assembly uses.
            return new NumberSoundBuilder(
                _dictionaryUnits,
                _dictionaryDecParts,
                _dictionaryDec,
                _dictionaryHundParts,
                _dictionaryTwoDigits,
                chunks => SoundMaker.Combine(20, 50, 0.01, chunks),
                LogInfo);
        }

        private void LogInfo(string message)
        {
            _log.Info(message);
        }

        private void LogError(string message)
        {
            _log.Error(message);
        }

        public async Task GenerateSounds(
            int? parts = null,
            Guid? entityId = null,
            int? orderNumber = null,
            object entity = null,
            EntityType? entityType = null)
        {
            if (!EnableSoundGeneration(out PluginConfig settings))
            {
                return;
            }

            _log.Info($"Starting sound generation for order {entityId}, number: {orderNumber}, type: {(entityType?.ToString() ?? "all")}");

            // Duplicates are removed so each phrase is synthesized at most once per call.
            var phrases = _phraseExtractor.GetPhrases(settings, entity, entityType)
                .Distinct()
                .ToList();

            // Without an order number only base words for the selected phrases are generated, and
            // nothing is stored per order.
            if (!orderNumber.HasValue)
            {
                await _phraseExtractor.ParseAndGenerateBaseWords(phrases).ConfigureAwait(false);
                return;
            }

            // The number is built first because BuildChunksAsync reads it from _orderNumbers;
            // without an entity id only the number is cached.
            GenerateOrderNumber(orderNumber, parts);

            if (entityId.HasValue)
            {
                await PrepareSoundPhrases(phrases, entityId.Value, orderNumber.Value).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Generate base words for configured message templates
        /// </summary>
        private async Task GenerateSounds(PluginConfig settings)
        {
            var phrases = _phraseExtractor.GetPhrases(settings).Distinct().ToList();
            await _phraseExtractor.ParseAndGenerateBaseWords(phrases).ConfigureAwait(false);
        }

        private async Task PrepareSoundPhrases(List<string> phrases, Guid entityId, int orderNumber)
        {
            // The timestamp is refreshed on every call, so an entity prepared again stays clear of
            // CleanupExpiredOrders for another full maxAge.
            var existingSounds = _ordersSounds.GetOrAdd(entityId, _ => new ConcurrentDictionary<string, byte[]>());
            _orderTimestamps[entityId] = DateTime.UtcNow;

            // All phrases are built concurrently. A phrase whose audio could not be assembled is
            // not stored and is tried again on the next call.
            await Task.WhenAll(phrases.Select(async phrase =>
            {
                var sound = await GeneratePhraseSoundAsync(existingSounds, phrase, orderNumber).ConfigureAwait(false);
                if (sound != null)
                {
                    existingSounds[phrase] = sound;
                }
            })).ConfigureAwait(false);
        }

        private async Task<byte[]> GeneratePhraseSoundAsync(
            ConcurrentDictionary<string, byte[]> existingSounds,
            string phrase,
            int orderNumber)
        {
            // A phrase already built for this entity is reused without any synthesis.
            if (existingSounds.TryGetValue(phrase, out var existing))
            {
                return existing;
            }

            var chunks = await BuildChunksAsync(phrase, orderNumber).ConfigureAwait(false);

            // Combine drops pieces without a valid header and returns null if none remain.
            return chunks != null && chunks.Count > 0 ? SoundMaker.Combine(20, 50, 0.01, chunks.ToArray()) : null;
        }

        private static bool HasAudio(byte[] sound)
        {
            return SoundMaker.HasAudioFormat(sound);
        }

        private void LogPhraseWithoutAudio(int orderNumber, string part)
        {
            // Text parts are logged by their length rather than their content.
            var subject = part == orderNumber.ToString() ? "the order number" : $"a text part ({part.Length} chars)";
            _log.Warn($"[SoundManager] Phrase for order {orderNumber} is not assembled: no audio for {subject}");
        }

        /// <summary>
        /// Without a formatter the phrase is split around the order number text. Example: for order
        /// 42, "Order 42 is ready" splits into "Order " and " is ready", which become the chunks
        /// "order" and "is ready", and the number audio is then inserted at index 1. Any missing
        /// piece makes the whole result null rather than partial.
        /// </summary>
        private async Task<List<byte[]>> BuildChunksAsync(string phrase, int orderNumber)
        {
            if (_textFormatter != null)
            {
                return await BuildChunksFromClausesAsync(phrase, orderNumber).ConfigureAwait(false);
            }

            var chunks = new List<byte[]>();
            // StringSplitOptions.None keeps empty pieces, such as those left when the phrase
            // starts or ends with the number; the filter then removes them.
            var parts = phrase.Split(new[] { orderNumber.ToString() }, StringSplitOptions.None)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            foreach (var part in parts)
            {
                var cleanWord = part.Trim().ToLower();
                if (string.IsNullOrWhiteSpace(cleanWord))
                {
                    continue;
                }

                // Cached base-word audio is used first, so only a miss costs a synthesis call.
                if (_phraseExtractor.BaseWordsSounds.TryGetValue(cleanWord, out var cached))
                {
                    chunks.Add(cached);
                }
                else
                {
                    LogInfo($"[SoundManager] Word '{cleanWord}' not found in cache, generating");
                    var dynamicSound = await _speechEngine.CreateSoundAsync(cleanWord).ConfigureAwait(false);
                    if (!HasAudio(dynamicSound))
                    {
                        LogPhraseWithoutAudio(orderNumber, cleanWord);
                        return null;
                    }
                    chunks.Add(dynamicSound);
                }
            }

            var orderNumberText = orderNumber.ToString();
            // If the number appears in the phrase but its audio is absent, the phrase is abandoned
            // below rather than spoken without the number.
            if (phrase.Contains(orderNumberText) && _orderNumbers.TryGetValue(orderNumber, out var builtNumber) && HasAudio(builtNumber))
            {
                // The number audio goes after the first text piece, so "Order" + number + "is
                // ready", or first when the phrase starts with the number.
                if (phrase.TrimStart().StartsWith(orderNumberText, StringComparison.Ordinal))
                {
                    chunks.Insert(0, builtNumber);
                }
                else if (chunks.Count >= 1)
                {
                    // With a single text piece this appends the number after it; for example,
                    // "Order 42" gives the word, then the number.
                    chunks.Insert(1, builtNumber);
                }
                else
                {
                    chunks.Add(builtNumber);
                }
            }
            else if (phrase.Contains(orderNumberText))
            {
                LogPhraseWithoutAudio(orderNumber, orderNumberText);
                return null;
            }

            return chunks;
        }

        /// <summary>
        /// Uses the formatter's clauses instead of splitting on the number. Each clause is matched
        /// against base words, then against the order number's digits, and is otherwise
        /// synthesized. A clause pause becomes silence after that clause, except after the last
        /// one, so no trailing gap is added.
        /// </summary>
        private async Task<List<byte[]>> BuildChunksFromClausesAsync(string phrase, int orderNumber)
        {
            var chunks = new List<byte[]>();
            // Guid.Empty is passed as the id for every phrase.
            var clauses = await _textFormatter.GetClausesFromText(phrase, Guid.Empty).ConfigureAwait(false);

            for (int i = 0; i < clauses.Count; i++)
            {
                var clause = clauses[i];

                if (!string.IsNullOrWhiteSpace(clause.Text))
                {
                    var cleanText = clause.Text.Trim().ToLower();

                    if (_phraseExtractor.BaseWordsSounds.TryGetValue(cleanText, out var cached))
                    {
                        chunks.Add(cached);
                    }
                    else
                    {
                        // The order number is recognized only as a whole clause equal to its
                        // digits, for example clause "42" for order 42.
                        if (_orderNumbers.TryGetValue(orderNumber, out var alreadyBuilt) && HasAudio(alreadyBuilt) && cleanText == orderNumber.ToString())
                        {
                            chunks.Add(alreadyBuilt);
                        }
                        else
                        {
                            LogInfo($"[SoundManager] Clause '{cleanText}' not found in cache, generating dynamically");
                            var dynamicSound = await _speechEngine.CreateSoundAsync(cleanText).ConfigureAwait(false);
                            if (!HasAudio(dynamicSound))
                            {
                                LogPhraseWithoutAudio(orderNumber, cleanText);
                                return null;
                            }
                            chunks.Add(dynamicSound);
                        }
                    }

                    // A blank clause adds neither text nor its pause. The silence is made at 24000
                    // Hz, and Combine writes every chunk's data under the first chunk's header.
                    if (clause.Pause > 0 && i < clauses.Count - 1)
                    {
                        var silenceChunk = AudioHelper.CreateSilenceWav(clause.Pause, 24000);
                        chunks.Add(silenceChunk);
                    }
                }
            }

            return chunks;
        }

        /// <summary>
        /// Takes one of two paths: in no-merge mode the whole number comes from the pre-generator
        /// and parts is ignored; otherwise the number is split into parts and built from numerals.
        /// </summary>
        public void GenerateOrderNumber(int? orderNumber, int? parts)
        {
            if (_noMergeNumberGeneration && _numberPreGenerator != null && orderNumber.HasValue)
            {
                // Blocks the calling thread until the pre-generated audio is ready. If that audio
                // is missing, any older entry stays in place and the numeral path is not tried.
                var prebaked = _numberPreGenerator
                    .GetNumberAudioAsync(orderNumber.Value)
                    .GetAwaiter()
                    .GetResult();

                if (HasAudio(prebaked))
                {
                    _orderNumbers[orderNumber.Value] = prebaked;
                }

                return;
            }

            // The split path needs both values; if either is missing the cache is left unchanged.
            if (!orderNumber.HasValue || !parts.HasValue)
            {
                return;
            }

            // NumberSplitter decides how many fragments there are and their sizes; each fragment
            // is then spoken as its own number.
            var numbers = NumberSplitter.Split(orderNumber.Value, parts.Value);
            var numberSound = BuildSoundByNumber(numbers);
            if (!HasAudio(numberSound))
            {
                // Removing the entry ensures a previously built number cannot outlive a failed
                // rebuild, so phrases needing it are abandoned.
                _orderNumbers.TryRemove(orderNumber.Value, out _);
                _log.Warn($"[SoundManager] Order number {orderNumber.Value} audio is not built: no audio for its numerals");
                return;
            }

            _orderNumbers[orderNumber.Value] = numberSound;
        }

        private bool EnableSoundGeneration(out PluginConfig settings)
        {
            // The default config is loaded first even when a provider exists, and is loaded again
            // if the provider throws.
            settings = PluginConfigManager.LoadOrCreateDefault();
            if (_configProvider != null)
            {
                try
                {
                    settings = _configProvider();
                }
                catch
                {
                    settings = PluginConfigManager.LoadOrCreateDefault();
                }
            }

            return settings.IsSpeechEnabled;
        }

        private byte[] BuildSoundByNumber(List<string> numbers)
        {
            // Built lazily when a number is requested before Init; it then wraps whatever the
            // dictionaries hold, possibly nothing.
            if (_numberSoundBuilder == null)
            {
                _numberSoundBuilder = CreateNumberSoundBuilder();
            }

            var chunks = new List<byte[]>();
            foreach (var item in numbers)
            {
                // Fragments that are not integers are skipped, so the spoken number loses that
                // part.
                if (!int.TryParse(item, out var number))
                {
                    LogInfo($"[SoundManager] Invalid numeric fragment: {item}");
                    continue;
                }

                chunks.Add(_numberSoundBuilder.Build(number));
            }

            // Returns null when no fragment produced audio, which GenerateOrderNumber treats as
            // failure.
            return SoundMaker.Combine(20, 50, 0.01, chunks.ToArray());
        }

        /// <summary>
        /// Passes straight through to the speech engine; this class stores nothing from the call.
        /// </summary>
        public async Task<byte[]> CreateSound(string text, string speakerName = null)
        {
            return await _speechEngine.CreateSoundAsync(text, speakerName).ConfigureAwait(false);
        }

        public void RemoveOrder(Guid orderId)
        {
            // Only the phrase audio is dropped; the timestamp remains until CleanupExpiredOrders
            // removes it after maxAge.
            if (_ordersSounds.TryRemove(orderId, out var sounds))
            {
                var count = sounds?.Count ?? 0;
                // The log shows the count and at most five phrase keys; for example, 8 phrases
                // give five keys plus "... and 3 more".
                var previewKeys = sounds?.Keys != null ? string.Join(", ", sounds.Keys.Take(5)) : "";
                var more = sounds?.Keys?.Count > 5 ? $" ... and {sounds.Keys.Count - 5} more" : "";

                LogInfo($"[SoundManager] Removed sounds for order {orderId}: phrases=({count}) [{previewKeys}{more}]");
            }
        }

        public void RemoveOrderNumber(int orderNumber)
        {
            if (_orderNumbers.TryRemove(orderNumber, out _))
            {
                LogInfo($"[SoundManager] Removed order number {orderNumber} from number sounds cache");
            }

            // The pre-generator is told to drop the number whether or not this cache held it.
            if (_noMergeNumberGeneration && _numberPreGenerator != null)
            {
                _numberPreGenerator.RemoveNumber(orderNumber);
                LogInfo($"[SoundManager] Removed order number {orderNumber} from NumberPreGenerator");
            }
        }

        public void CleanupExpiredOrders(TimeSpan maxAge)
        {
            var now = DateTime.UtcNow;
            // An order expires once more than maxAge has passed since its last
            // PrepareSoundPhrases. Its phrases and timestamp are both removed, but its order
            // number audio stays in _orderNumbers.
            var expiredOrderIds = _orderTimestamps
                .Where(kvp => now - kvp.Value > maxAge)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var orderId in expiredOrderIds)
            {
                _ordersSounds.TryRemove(orderId, out _);
                _orderTimestamps.TryRemove(orderId, out _);
            }

            if (expiredOrderIds.Count > 0)
            {
                LogInfo($"[SoundManager] Cleaned up {expiredOrderIds.Count} expired orders from cache");
            }
        }

        // Helper class for sound manipulation
        public class SoundMaker
        {
            /// <summary>
            /// Length of the canonical PCM WAV header; every offset below assumes that layout, with
            /// sample data starting at byte 44.
            /// </summary>
            private const int WavHeaderSize = 44;

            /// <summary>
            /// Concatenates the sample data of valid WAV pieces under the first piece's header.
            /// Joins are smoothed: each piece after the first loses leading silence and fades in,
            /// and each piece before the last loses trailing silence and fades out, while the outer
            /// edges stay untouched. With the callers' values at 24000 Hz, fades last 480 frames
            /// and 1200 frames of silence are kept at each join.
            /// </summary>
            public static byte[] Combine(double fadeMs, double keepMs, double silenceThreshold, params byte[][] arrays)
            {
                var candidates = arrays?.Where(HasAudioFormat).ToArray();
                if (candidates == null || candidates.Length == 0)
                {
                    return null;
                }
                arrays = candidates;

                byte[] resultArray = new byte[WavHeaderSize];
                // Format, rate and channel fields come from the first valid piece; the headers of
                // later pieces are discarded.
                Buffer.BlockCopy(arrays[0], 0, resultArray, 0, WavHeaderSize);

                // Byte 24 of the header holds the sample rate.
                var sampleRate = BitConverter.ToInt32(resultArray, 24);

                var bytesPerSample = GetBytesPerSample(resultArray);

                var combinedData = new List<byte>(arrays.Sum(a => a.Length - WavHeaderSize));

                for (var i = 0; i < arrays.Length; i++)
                {
                    var dataLength = arrays[i].Length - WavHeaderSize;
                    var chunk = new byte[dataLength];
                    Buffer.BlockCopy(arrays[i], WavHeaderSize, chunk, 0, dataLength);

                    if (i > 0)
                    {
                        chunk = RemoveLeadingSilence(chunk, bytesPerSample, silenceThreshold, sampleRate, keepMs);
                        ApplyFadeIn(chunk, bytesPerSample, fadeMs / 1000, sampleRate);
                    }

                    if (i < arrays.Length - 1)
                    {
                        chunk = RemoveTrailingSilence(chunk, bytesPerSample, silenceThreshold, sampleRate, keepMs);
                        ApplyFadeOut(chunk, bytesPerSample, fadeMs / 1000, sampleRate);
                    }

                    combinedData.AddRange(chunk);
                }

                var totalSize = combinedData.Count;
                // The RIFF size at byte 4 is 36 plus the data length, and the data size at byte 40
                // is the data length; for example, 9600 data bytes give 9636 and 9600.
                Array.Copy(BitConverter.GetBytes(36 + totalSize), 0, resultArray, 4, 4);
                Array.Copy(BitConverter.GetBytes(totalSize), 0, resultArray, 40, 4);

                var resultArrayData = new byte[WavHeaderSize + totalSize];
                Buffer.BlockCopy(resultArray, 0, resultArrayData, 0, WavHeaderSize);
                Buffer.BlockCopy(combinedData.ToArray(), 0, resultArrayData, WavHeaderSize, totalSize);

                return resultArrayData;
            }

            internal static bool HasAudioFormat(byte[] wav)
            {
                // Requires at least a full header and a non-zero frame size; the RIFF markers are
                // not checked.
                return wav != null && wav.Length >= WavHeaderSize && GetBytesPerSample(wav) > 0;
            }

            private static int GetBytesPerSample(byte[] header)
            {
                // Bits per sample sit at byte 34 and channels at byte 22; 16-bit stereo gives 2 *
                // 2 = 4 bytes per frame.
                var bitsPerSample = BitConverter.ToInt16(header, 34);
                var channels = BitConverter.ToInt16(header, 22);
                return (bitsPerSample / 8) * channels;
            }

            private static byte[] RemoveLeadingSilence(byte[] data, int bytesPerSample, double threshold, int sampleRate, double keepMs)
            {
                var silenceSamples = 0;
                // Scans at most one second of frames from the start.
                var maxSilenceSamples = Math.Min(sampleRate, data.Length / bytesPerSample);

                for (var i = 0; i < maxSilenceSamples; i++)
                {
                    var offset = i * bytesPerSample;
                    if (offset + bytesPerSample > data.Length || !IsSilent(data, offset, bytesPerSample, threshold))
                    {
                        break;
                    }
                    silenceSamples++;
                }

                var keepSamples = (int)(keepMs / 1000 * sampleRate);
                // Only silence beyond the kept span is cut. Example: 3000 silent 16-bit mono
                // frames at 24000 Hz with keepMs 50 keep 1200 frames and remove (3000 - 1200) * 2
                // = 3600 bytes, while 1000 silent frames remove nothing.
                var bytesToRemove = Math.Max(0, (silenceSamples - keepSamples) * bytesPerSample);

                if (bytesToRemove >= data.Length)
                {
                    return new byte[0];
                }

                var result = new byte[data.Length - bytesToRemove];
                Array.Copy(data, bytesToRemove, result, 0, result.Length);
                return result;
            }

            private static byte[] RemoveTrailingSilence(byte[] data, int bytesPerSample, double threshold, int sampleRate, double keepMs)
            {
                var silenceSamples = 0;
                var maxSilenceSamples = Math.Min(sampleRate, data.Length / bytesPerSample);

                for (var i = 0; i < maxSilenceSamples; i++)
                {
                    // Walks backward frame by frame from the last whole frame, up to one second.
                    var sampleIndex = (data.Length / bytesPerSample) - 1 - i;
                    if (sampleIndex < 0)
                    {
                        break;
                    }

                    var offset = sampleIndex * bytesPerSample;
                    if (offset < 0 || !IsSilent(data, offset, bytesPerSample, threshold))
                    {
                        break;
                    }
                    silenceSamples++;
                }

                var keepSamples = (int)(keepMs / 1000 * sampleRate);
                var bytesToRemove = Math.Max(0, (silenceSamples - keepSamples) * bytesPerSample);

                if (bytesToRemove >= data.Length)
                {
                    return new byte[0];
                }

                var result = new byte[data.Length - bytesToRemove];
                // Keeps the front of the data and drops bytesToRemove bytes from the end.
                Array.Copy(data, 0, result, 0, result.Length);
                return result;
            }

            private static bool IsSilent(byte[] data, int startIndex, int bytesPerSample, double threshold)
            {
                // Two bytes per frame are read as one 16-bit sample; four are read as two 16-bit
                // channels that must both be quiet. Any other frame size is never silent, so
                // nothing is trimmed. With threshold 0.01 a sample counts as silent when its
                // magnitude is below 327.68, that is at most 327.
                if (bytesPerSample == 2)
                {
                    var amplitude = BitConverter.ToInt16(data, startIndex) / 32768.0f;
                    return Math.Abs(amplitude) < threshold;
                }
                else if (bytesPerSample == 4)
                {
                    if (startIndex + 4 > data.Length)
                    {
                        return false;
                    }
                    var left = BitConverter.ToInt16(data, startIndex) / 32768.0f;
                    var right = BitConverter.ToInt16(data, startIndex + 2) / 32768.0f;
                    return Math.Abs(left) < threshold && Math.Abs(right) < threshold;
                }
                return false;
            }

            private static void ApplyFadeIn(byte[] data, int bytesPerSample, double fadeDurationSec, int sampleRate)
            {
                // Scales the first 16-bit value of each frame by i / fadeLength, rising from 0
                // toward 1; 20 ms at 24000 Hz is 480 frames, so frame 240 is halved.
                var fadeLength = (int)(fadeDurationSec * sampleRate);
                for (var i = 0; i < fadeLength && i * bytesPerSample + 2 <= data.Length; i++)
                {
                    var fadeValue = (double)i / fadeLength;
                    var sampleOffset = i * bytesPerSample;
                    var originalValue = BitConverter.ToInt16(data, sampleOffset);
                    var fadedValue = (short)(originalValue * fadeValue);
                    Array.Copy(BitConverter.GetBytes(fadedValue), 0, data, sampleOffset, 2);
                }
            }

            private static void ApplyFadeOut(byte[] data, int bytesPerSample, double fadeDurationSec, int sampleRate)
            {
                // Mirrors the fade-in counted from the last frame, so the final frame is scaled to
                // 0 and the frame fadeLength from the end is nearly unchanged.
                var fadeLength = (int)(fadeDurationSec * sampleRate);
                var dataSampleCount = data.Length / bytesPerSample;

                for (var i = 0; i < fadeLength && (dataSampleCount - i - 1) * bytesPerSample >= 0; i++)
                {
                    var fadeValue = (double)i / fadeLength;
                    var sampleOffset = (dataSampleCount - i - 1) * bytesPerSample;
                    var originalValue = BitConverter.ToInt16(data, sampleOffset);
                    var fadedValue = (short)(originalValue * fadeValue);
                    Array.Copy(BitConverter.GetBytes(fadedValue), 0, data, sampleOffset, 2);
                }
            }
        }
    }
}
