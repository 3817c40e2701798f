/*
 * Collects the speech phrases of the enabled announcement sections of a V1 plugin config and cuts
 * them into fixed text pieces. It then generates the sound for each piece ahead of time.
 * GetPhrases reflects over each enabled section for sound settings with speak mode on and
 * substitutes order or reserve variables. ParseAndGenerateBaseWords adds each trimmed, lower-cased
 * fixed piece to BaseWords and then creates sounds concurrently for every word not yet in
 * BaseWordsSounds. Words whose sound fails or is not valid audio stay missing, so a later call
 * tries them again.
 */
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Play.Models;
using SoundMaker = MelraVik.Play.Helpers.SoundManager.SoundMaker;

namespace MelraVik.Play.Helpers
{
    public class PhraseExtractor
    {
        /// <summary>
        /// Seeded with the number words; ParseAndGenerateBaseWords appends new pieces and replaces
        /// the list with a distinct copy, so a reference taken earlier does not see later words.
        /// </summary>
        public List<string> BaseWords { get; private set; } = new List<string> { "№", "номер", "номером", "заказа", "заказ" };

        /// <summary>
        /// Written from concurrent generation tasks, so every access in this class goes through a
        /// lock on the dictionary itself.
        /// </summary>
        public Dictionary<string, byte[]> BaseWordsSounds { get; } = new Dictionary<string, byte[]>();

        private readonly VariablesHelper _variableHelper;
        private readonly ISpeechGenerator _speechGenerator;
        private readonly ITextFormatter _textFormatter;
        private readonly IPluginLogger _log;

        public PhraseExtractor(VariablesHelper variableHelper, ISpeechGenerator speechGenerator, ITextFormatter textFormatter = null, IPluginLogger log = null)
        {
            // Without a helper, a default one is built with null dependencies, so variable
            // substitution still runs; the speech generator has no such default.
            _variableHelper = variableHelper ?? new VariablesHelper(null, null, null, log);
            _speechGenerator = speechGenerator;
            _textFormatter = textFormatter;
            _log = log;
        }

        public List<string> GetPhrases(PluginConfig currentConfig, object entity = null, EntityType? entityType = null)
        {
            List<string> phrases = new List<string>();

            // Only V1 configs yield phrases; any other version returns an empty list.
            if (currentConfig.Versions is V1 v1)
            {
                // A null entityType collects every enabled section; otherwise each section serves
                // only its listed entity types, and the kitchen section is shared by Kitchen,
                // Front and Runner. The handlers pass Order (as Front), KitchenOrder (as Runner),
                // DeliveryOrder (as Delivery) and Reserve (as Table).
                bool isCookingConfigEnabled = v1.KitchenOrderConfig.IsEnable && (!entityType.HasValue || entityType == EntityType.Kitchen || entityType == EntityType.Front || entityType == EntityType.Runner || entityType == EntityType.Order || entityType == EntityType.KitchenOrder);
                bool isOrderConfigEnabled = v1.BalanserConfig.IsEnable && (!entityType.HasValue || entityType == EntityType.Runner || entityType == EntityType.KitchenOrder);
                bool isDeliveryConfigEnabled = v1.DeliveryOrderConfig.IsEnable && (!entityType.HasValue || entityType == EntityType.Delivery || entityType == EntityType.DeliveryOrder);
                bool isReserveConfigEnabled = v1.ReserveOrderConfig.IsEnable && (!entityType.HasValue || entityType == EntityType.Table || entityType == EntityType.Reserve);

                if (isCookingConfigEnabled)
                    phrases.AddRange(ExtractPhrasesFromConfig(v1.KitchenOrderConfig, text => _variableHelper.ReplaceOrderVariables(text, entity)));
                if (isOrderConfigEnabled)
                    phrases.AddRange(ExtractPhrasesFromConfig(v1.BalanserConfig, text => _variableHelper.ReplaceOrderVariables(text, entity)));
                // Delivery texts are taken as written, with no variable substitution, so their
                // placeholders stay in place and are cut out later.
                if (isDeliveryConfigEnabled)
                    phrases.AddRange(ExtractPhrasesFromConfig(v1.DeliveryOrderConfig, text => text));
                if (isReserveConfigEnabled)
                    phrases.AddRange(ExtractPhrasesFromConfig(v1.ReserveOrderConfig, text => _variableHelper.ReplaceReserveVariables(text, entity)));
            }

            return phrases;
        }

        public async Task ParseAndGenerateBaseWords(List<string> phrases)
        {
            HashSet<string> baseTexts = new HashSet<string>();

            foreach (string phrase in phrases)
            {
                if (_textFormatter != null)
                {
                    // When a formatter is present it alone does the split, and the brace-based
                    // split below is skipped; only plain text and number-reading nodes count as
                    // fixed words.
                    foreach (ClauseNode node in _textFormatter.SplitIntoClausesNodes(phrase))
                    {
                        if (!string.IsNullOrWhiteSpace(node.Text))
                        {
                            if (node.Type == ClauseNodeType.Text || node.Type == ClauseNodeType.ReadNumbers || node.Type == ClauseNodeType.SpellTheNumbers)
                            {
                                baseTexts.Add(node.Text.Trim().ToLower());
                            }
                        }
                    }
                    continue;
                }

                // Matches innermost brace placeholders; the text between them is kept, for example
                // "Order {number} is ready" gives "order" and "is ready".
                Regex regex = new Regex(@"\{[^{}]+\}");
                int lastIndex = 0;
                MatchCollection matches = regex.Matches(phrase);
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    string beforeMatch = phrase.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrWhiteSpace(beforeMatch))
                        baseTexts.Add(beforeMatch.Trim().ToLower());

                    // Moving past each match keeps the placeholders themselves out of the pieces.
                    lastIndex = match.Index + match.Length;
                }

                // Catches the text after the last placeholder, or the whole phrase when it has
                // none.
                if (lastIndex < phrase.Length)
                {
                    string afterMatch = phrase.Substring(lastIndex);
                    if (!string.IsNullOrWhiteSpace(afterMatch))
                        baseTexts.Add(afterMatch.Trim().ToLower());
                }
            }

            foreach (string text in baseTexts)
            {
                // Contains is case-sensitive, but the pieces are already lower-cased; the Distinct
                // below removes any duplicate left in the list.
                if (!BaseWords.Contains(text) && !string.IsNullOrWhiteSpace(text))
                    BaseWords.Add(text);
            }

            BaseWords = BaseWords.Distinct().ToList();
            await GenerateBaseWordsAsync().ConfigureAwait(false);
        }

        private async Task GenerateBaseWordsAsync()
        {
            // The filter runs lazily while WhenAll enumerates, so it sees the dictionary as it is
            // at that moment; all missing words are requested in parallel.
            await Task.WhenAll(BaseWords
                .Where(word =>
                {
                    lock (BaseWordsSounds)
                    {
                        return !BaseWordsSounds.ContainsKey(word);
                    }
                })
                .Select(async word =>
                {
                    try
                    {
                        var sound = await _speechGenerator.CreateSoundAsync(word).ConfigureAwait(false);
                        // A sound that is not in a recognised audio format is dropped without a
                        // log, so the word is requested again on the next call.
                        if (SoundMaker.HasAudioFormat(sound))
                        {
                            lock (BaseWordsSounds)
                            {
                                BaseWordsSounds[word] = sound;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // The error keeps only the word's length; the word itself appears only at
                        // debug level.
                        _log?.Error($"[PhraseExtractor] Error creating mask word, length={word.Length}", exception);
                        _log?.Debug($"[PhraseExtractor] Error creating '{word}'");
                    }
                })).ConfigureAwait(false);
        }

        private List<string> ExtractPhrasesFromConfig(object config, Func<string, string> replaceFunc)
        {
            // Only sound settings with speak mode on and non-blank text give a phrase; the
            // replacement runs on the raw text.
            return ExtractFromConfigFields<SoundConfig>(
                config,
                sc => sc.EnableSpeakMode && !string.IsNullOrWhiteSpace(sc.SpeechText),
                sc => replaceFunc(sc.SpeechText));
        }

        private static List<string> ExtractFromConfigFields<T>(object config, Func<T, bool> predicate, Func<T, string> selector) where T : class
        {
            var result = new List<string>();
            // Scans every instance field, public or not, of the runtime type; a field that holds a
            // T or a subtype, and is non-null, is tested with the predicate.
            foreach (FieldInfo field in config.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(T).IsAssignableFrom(field.FieldType))
                {
                    T value = field.GetValue(config) as T;
                    if (value != null && predicate(value))
                        result.Add(selector(value));
                }
            }
            return result;
        }
    }
}
