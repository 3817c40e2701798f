/*
 * Collects speakable text from a plugin configuration and pre-renders its fixed fragments as
 * audio. GetPhrases reads the V1 version of the config, picks the enabled sections that match an
 * entity type, and reads speech text from each section's SoundConfig fields through reflection,
 * with variables substituted per section. ParseAndGenerateBaseWords then removes placeholder
 * segments from those phrases, merges the remaining fragments into BaseWords and synthesizes audio
 * for every word not yet in BaseWordsSounds. The syntheses run concurrently and write into
 * BaseWordsSounds under a lock on that dictionary.
 */
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace MelraVik.Play.Helpers
{
    public class PhraseExtractor
    {
        private readonly VariablesHelper _variableHelper;
        private readonly ISpeechGenerator _speechGenerator;
        private readonly ITextFormatter _textFormatter;
        private readonly IPluginLogger _log;

        /// <summary>
        /// ParseAndGenerateBaseWords replaces this list with a new instance, so a reference taken
        /// earlier does not see later additions.
        /// </summary>
        public List<string> BaseWords { get; private set; } = new List<string>
        {
            "№",
            "номер",
            "номером",
            "заказа",
            "заказ"
        };

        /// <summary>
        /// Holds only bytes that passed the audio-format check, so a word whose synthesis failed
        /// has no key and is tried again on the next generation run.
        /// </summary>
        public Dictionary<string, byte[]> BaseWordsSounds { get; } = new Dictionary<string, byte[]>();

        public PhraseExtractor(
            VariablesHelper variableHelper,
            ISpeechGenerator speechGenerator,
            ITextFormatter textFormatter = null,
            IPluginLogger log = null)
        {
            // Only the helper gets a fallback; speechGenerator is stored as given and is needed
            // once generation starts.
            _variableHelper = variableHelper ?? new VariablesHelper(null, null, null, log);
            _speechGenerator = speechGenerator;
            _textFormatter = textFormatter;
            _log = log;
        }

        public List<string> GetPhrases(
            PluginConfig currentConfig,
            object entity = null,
            EntityType? entityType = null)
        {
            var phrases = new List<string>();
            // Any other config version yields an empty list.
            if (!(currentConfig.Versions is V1 configs)) return phrases;

            // A null entity type enables every section, and Order enables both the kitchen-order
            // and balancer sections.
            bool ko = entityType == null || entityType == EntityType.KitchenOrder || entityType == EntityType.KitchenOrderItem || entityType == EntityType.Order;
            bool del = entityType == null || entityType == EntityType.DeliveryOrder;
            bool bal = entityType == null || entityType == EntityType.Order;
            bool res = entityType == null || entityType == EntityType.ReserveOrder;

            if (configs.KitchenOrderConfig.IsEnable && ko)
                phrases.AddRange(ExtractPhrasesFromConfig(configs.KitchenOrderConfig, text => _variableHelper.ReplaceOrderVariables(text, entity)));
            if (configs.BalanserConfig.IsEnable && bal)
                phrases.AddRange(ExtractPhrasesFromConfig(configs.BalanserConfig, text => _variableHelper.ReplaceOrderVariables(text, entity)));
            if (configs.DeliveryOrderConfig.IsEnable && del)
                phrases.AddRange(ExtractPhrasesFromConfig(configs.DeliveryOrderConfig, text => text));
            if (configs.ReserveOrderConfig.IsEnable && res)
                phrases.AddRange(ExtractPhrasesFromConfig(configs.ReserveOrderConfig, text => _variableHelper.ReplaceReserveVariables(text, entity)));

            return phrases;
        }

        public async Task ParseAndGenerateBaseWords(List<string> phrases)
        {
            var extractedPhrases = new HashSet<string>();

            foreach (var phrase in phrases)
            {
                if (_textFormatter != null)
                {
                    var nodes = _textFormatter.SplitIntoClausesNodes(phrase);
                    foreach (var node in nodes)
                    {
                        if (string.IsNullOrWhiteSpace(node.Text)) continue;
                        // Other node types are dropped, as are blank nodes.
                        if (node.Type == ClauseNodeType.Text || node.Type == ClauseNodeType.Money || node.Type == ClauseNodeType.Number)
                        {
                            extractedPhrases.Add(node.Text.Trim().ToLower());
                        }
                    }
                }
                else
                {
                    // Without a formatter, brace placeholders act as separators: "Order {Number}
                    // ready" yields "order" and "ready".
                    var regex = new System.Text.RegularExpressions.Regex(@"\{[^{}]+\}");
                    int lastIndex = 0;
                    var matches = regex.Matches(phrase);
                    
                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        string textPart = phrase.Substring(lastIndex, match.Index - lastIndex);
                        if (!string.IsNullOrWhiteSpace(textPart))
                            extractedPhrases.Add(textPart.Trim().ToLower());
                            
                        // Moves past the placeholder so that the next text part starts after its
                        // closing brace.
                        lastIndex = match.Index + match.Length;
                    }
                    
                    // Keeps the text after the last placeholder; a phrase with no placeholders is
                    // added whole through this branch.
                    if (lastIndex < phrase.Length)
                    {
                        string textPart = phrase.Substring(lastIndex);
                        if (!string.IsNullOrWhiteSpace(textPart))
                            extractedPhrases.Add(textPart.Trim().ToLower());
                    }
                }
            }

            // Union with existing base words
            foreach (var newPhrase in extractedPhrases)
            {
                // The HashSet has already removed duplicates among new fragments, so this check
                // only guards against words already in the list.
                if (!BaseWords.Contains(newPhrase) && !string.IsNullOrWhiteSpace(newPhrase))
                {
                    BaseWords.Add(newPhrase);
                }
            }

            // Builds a new list, which is why BaseWords is reassigned.
            BaseWords = BaseWords.Distinct().ToList();
            await GenerateBaseWordsAsync().ConfigureAwait(false);
        }

        private async Task GenerateBaseWordsAsync()
        {
            // The ToList snapshot fixes the set of pending words before any task starts, and each
            // word gets its own concurrent synthesis.
            var tasks = BaseWords.Where(word => !BaseWordsSounds.ContainsKey(word)).ToList()
                                .Select(async word =>
                                {
                                    try
                                    {
                                        var wordAsBytes = await _speechGenerator.CreateSoundAsync(word, null).ConfigureAwait(false);
                                        // Bytes that are not recognized as audio are discarded
                                        // without a log entry.
                                        if (SoundManager.SoundMaker.HasAudioFormat(wordAsBytes))
                                        {
                                            // Completions can run on different threads and
                                            // Dictionary is not thread-safe, so every write goes
                                            // through this lock.
                                            lock (BaseWordsSounds)
                                            {
                                                BaseWordsSounds[word] = wordAsBytes;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Catching per word keeps one failed synthesis from
                                        // faulting Task.WhenAll and stopping the other words.
                                        _log?.Error($"[PhraseExtractor] Error creating '{word}': {ex.Message}");
                                    }
                                });

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        private List<string> ExtractPhrasesFromConfig(object config, Func<string, string> replaceFunc)
        {
            return ExtractFromConfigFields<SoundConfig>(config, sc => sc.EnableSpeakMode && !string.IsNullOrWhiteSpace(sc.SpeechText), sc => replaceFunc(sc.SpeechText));
        }

        private List<string> ExtractBaseNamesFromConfig(object config)
        {
            // Collects the Name of every SoundConfig field whose name is not blank.
            return ExtractFromConfigFields<SoundConfig>(config, sc => !string.IsNullOrWhiteSpace(sc.Name), sc => sc.Name);
        }

        private static List<string> ExtractFromConfigFields<T>(object config, Func<T, bool> predicate, Func<T, string> selector) where T : class
        {
            var result = new List<string>();
            // Reads fields only, not properties; GetFields does not return private fields declared
            // on base classes, and field order is not guaranteed.
            var fields = config.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var field in fields)
            {
                // IsAssignableFrom also accepts fields whose type derives from T, and fields
                // holding null are skipped.
                if (typeof(T).IsAssignableFrom(field.FieldType))
                {
                    var soundConfig = field.GetValue(config) as T;
                    if (soundConfig != null && predicate(soundConfig))
                    {
                        result.Add(selector(soundConfig));
                    }
                }
            }
            return result;
        }
    }
}
