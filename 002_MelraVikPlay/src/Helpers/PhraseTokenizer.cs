/*
 * Turns a generation mask, which is text with {name} placeholders, into an ordered list of chunks
 * for speech playback. Tokenize splits the mask at placeholders and makes each one a single chunk,
 * classified as numeric or dynamic. The text between placeholders goes to the injected text
 * formatter, and its clauses become lowercased static-word chunks that carry the formatter's
 * pause. When an order number with a prefix is supplied, the prefix is spelled out as separate
 * letter chunks with short pauses wherever the order number occurs. CollectStaticPhrases runs the
 * same tokenization over many masks to gather the distinct static phrases along with the base
 * numeral texts, while SubstituteVariables and ResolveText fill placeholders with values to
 * produce plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Tokenizes generationMask into segments using TextFormatter for text parts.
    /// Priority: var type check > text content check
    /// </summary>
    public class PhraseTokenizer
    {
        private readonly IPluginLogger         _log;
        private readonly ITextFormatter        _textFormatter;

        public const int PrefixLetterPauseMs = 50;
        public const int OrderNumberPrefixPauseMs = 50;

        /// <summary>
        /// Both dependencies are optional. Without a logger nothing is logged. Without a formatter,
        /// text parts yield no chunks, so Tokenize returns only the placeholder chunks.
        /// </summary>
        public PhraseTokenizer(IPluginLogger log = null, ITextFormatter textFormatter = null)
        {
            _log = log;
            _textFormatter = textFormatter;
        }

        /// <summary>
        /// Produces 1–99 followed by the hundreds 100–900, which is 108 values in ascending order,
        /// because the first two loops join up without a gap.
        /// </summary>
        private static int[] BuildBaseNumerals()
        {
            var arr = new List<int>();
            for (int i = 1; i <= 9; i++) arr.Add(i);
            for (int i = 10; i <= 99; i++) arr.Add(i);
            for (int i = 100; i <= 900; i += 100) arr.Add(i);
            return arr.ToArray();
        }

        // ── Tokenization ─────────────────────────────────────────────────────

        /// <summary>
        /// Splits generationMask into segments:
        /// - Text parts: split by ITextFormatter.GetClausesFromText() (for abbreviations, numbers)
        /// - Variables: wrapped as single chunks {varName}
        /// 
        /// Each clause is trimmed, variables are standalone chunks.
        /// </summary>
        public List<TokenizedChunk> Tokenize(string generationMask,
                                             Dictionary<string, string> variables = null,
                                             OrderNumberSpeech orderNumber = null)
        {
            // Null, empty or whitespace-only masks return an empty list without calling the
            // formatter.
            if (string.IsNullOrWhiteSpace(generationMask))
            {
                return new List<TokenizedChunk>();
            }

            var result = new List<TokenizedChunk>();
            // Matches arrive left to right, and lastIndex marks the end of the previous
            // placeholder, so every character of the mask lands either in a text slice or in a
            // placeholder. For example, "Order {orderNumber} ready" gives the text "Order ", then
            // the variable, then the text " ready".
            var matches = VariablePattern.Matches(generationMask);
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                // Everything before this variable is a text part - tokenize it with GetClausesFromText
                if (match.Index > lastIndex)
                {
                    string textPart = generationMask.Substring(lastIndex, match.Index - lastIndex);
                    var textTokens = TokenizeTextPart(textPart, orderNumber);
                    result.AddRange(textTokens);
                }

                // Add the variable itself
                string varToken    = match.Value;
                // The pattern guarantees at least one character between the braces, so
                // "{tableNumber}" yields "tableNumber". Inner spaces are not trimmed, so the
                // dictionary lookup uses the name exactly as written.
                string varName     = varToken.Substring(1, varToken.Length - 2);
                var chunk = new TokenizedChunk
                {
                    Text         = varToken,
                    Type         = ClassifyVariable(varName, variables),
                    VariableName = varName
                };

                // Populate SdkDataPath from variables dictionary if available
                if (variables != null && variables.TryGetValue(varName, out var sdkPath))
                {
                    // SdkDataPath stays unset when the dictionary is null or has no entry for this
                    // name.
                    chunk.SdkDataPath = sdkPath;
                }

                result.Add(chunk);
                lastIndex = match.Index + match.Length;
            }

            // Remaining text after the last variable
            if (lastIndex < generationMask.Length)
            {
                string remainingText = generationMask.Substring(lastIndex);
                var remainingTokens = TokenizeTextPart(remainingText, orderNumber);
                result.AddRange(remainingTokens);
            }

            _log?.Debug($"[PhraseTokenizer] tokenized {result.Count} chunks from generationMask");
            return result;
        }

        /// <summary>
        /// Tokenizes text part using ITextFormatter.GetClausesFromText().
        /// Returns one TokenizedChunk per clause from the formatter.
        /// </summary>
        private List<TokenizedChunk> TokenizeTextPart(string text, OrderNumberSpeech orderNumber)
        {
            // With no order number, no prefix, or no spelled letters, or when the text is blank,
            // the text goes straight to the plain formatter overload.
            var prefixLetters = orderNumber != null && orderNumber.HasPrefix
                ? OrderNumberPrefixSpeller.SpellLetters(orderNumber.Prefix)
                : new List<string>();

            if (prefixLetters.Count == 0 || string.IsNullOrWhiteSpace(text))
            {
                return TokenizeTextPart(text);
            }

            string orderNumberText = orderNumber.Text.Trim();
            var result = new List<TokenizedChunk>();
            int lastIndex = 0;
            // The search uses the trimmed order-number text, and the loop continues only while a
            // non-negative index comes back.
            int index = OrderNumberPrefixSpeller.IndexOfOrderNumber(text, orderNumberText, 0);

            while (index >= 0)
            {
                result.AddRange(TokenizeTextPart(text.Substring(lastIndex, index - lastIndex)));
                AddPrefixLetterChunks(result, prefixLetters);
                _log?.Debug($"[PhraseTokenizer] order number prefix '{orderNumber.Prefix}' is spelled by {prefixLetters.Count} letter chunk(s)");

                // Only the prefix's length is skipped from the match start, so the rest of the
                // matched order-number text stays in the next slice and is tokenized by the
                // formatter. The next search starts after the whole order-number text, so the same
                // occurrence is not found again.
                lastIndex = index + orderNumber.Prefix.Length;
                index = OrderNumberPrefixSpeller.IndexOfOrderNumber(text, orderNumberText, index + orderNumberText.Length);
            }

            // Adds the tail after the last occurrence. When no occurrence was found, this is the
            // whole text.
            result.AddRange(TokenizeTextPart(text.Substring(lastIndex)));
            return result;
        }

        private static void AddPrefixLetterChunks(List<TokenizedChunk> result, List<string> letters)
        {
            // Raises the pause of the chunk before the letters to at least
            // OrderNumberPrefixPauseMs without shortening a longer one. A pause of 300 stays 300,
            // and a pause of 0 becomes 50. Nothing is adjusted when the letters start the list.
            if (result.Count > 0)
            {
                var previous = result[result.Count - 1];
                previous.PauseAfterMs = Math.Max(previous.PauseAfterMs, OrderNumberPrefixPauseMs);
            }

            // Letters get PrefixLetterPauseMs between them and OrderNumberPrefixPauseMs after the
            // last one, and each has TrimSilence set. With both constants at 50, two letters get
            // 50 and 50.
            for (int i = 0; i < letters.Count; i++)
            {
                result.Add(new TokenizedChunk
                {
                    Text = letters[i],
                    Type = ChunkType.StaticWord,
                    PauseAfterMs = i == letters.Count - 1 ? OrderNumberPrefixPauseMs : PrefixLetterPauseMs,
                    TrimSilence = true
                });
            }
        }

        private List<TokenizedChunk> TokenizeTextPart(string text)
        {
            var result = new List<TokenizedChunk>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            // A missing formatter logs a warning on every text part and yields no chunks for it.
            if (_textFormatter == null)
            {
                _log?.Warn("[PhraseTokenizer] TextFormatter not available, text tokenization skipped");
                return result;
            }

            // Get clauses from formatter - returns List<Clause> with Text and Pause (in ms)
            var clauses = _textFormatter.GetClausesFromText(text, Guid.Empty).GetAwaiter().GetResult();
            
            // The formatter's asynchronous result was awaited synchronously via
            // GetAwaiter().GetResult(), with Guid.Empty as the second argument. This blocks the
            // caller and rethrows the formatter's exception unwrapped.
            foreach (var clause in clauses)
            {
                // Each clause is trimmed, lowercased, and stripped of punctuation that directly
                // follows a digit. "Table 120?!" becomes "table 120", but "Done." keeps its
                // period.
                string chunkText = clause.Text.Trim();
                if (string.IsNullOrWhiteSpace(chunkText))
                {
                    continue;
                }

                // Lowercase for cache key matching
                chunkText = chunkText.ToLowerInvariant();
                // Strip trailing numeric punctuation (e.g. "120." → "120") — never strip letters
                chunkText = TrailingNumericPunctuation.Replace(chunkText, string.Empty);
                if (string.IsNullOrWhiteSpace(chunkText))
                {
                    continue;
                }

                // PauseAfterMs comes from clause.Pause — set by formatter for sentence/comma breaks
                result.Add(new TokenizedChunk
                {
                    Text        = chunkText,
                    Type        = ChunkType.StaticWord,
                    PauseAfterMs = clause.Pause
                });
                
                // Only clauses with a positive pause are logged.
                if (clause.Pause > 0 && _log != null)
                {
                    _log.Debug($"[PhraseTokenizer] clause '{TruncateTextForLog(chunkText, 60)}' pause={clause.Pause}ms");
                }
            }

            return result;
        }

        // ── Normalisation ────────────────────────────────────────────────────
        public string NormalizeText(string text)
        {
            // Null or whitespace input returns an empty string. Other input is trimmed and
            // lowercased with invariant culture.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return text.Trim().ToLowerInvariant();
        }

        // ── Variable classification ──────────────────────────────────────────

        public ChunkType ClassifyVariable(string variableName, Dictionary<string, string> variables = null)
        {
            // A dictionary entry decides first and classifies by its path alone. For example,
            // "orderNumber" mapped to a path outside the numeric set is DynamicVariable. The name
            // list is consulted only when there is no entry.
            if (variables != null && variables.TryGetValue(variableName, out var sdkPath))
            {
                if (IsNumericSdkPath(sdkPath))
                {
                    return ChunkType.NumericVariable;
                }

                return ChunkType.DynamicVariable;
            }

            if (IsNumericVariableName(variableName))
            {
                return ChunkType.NumericVariable;
            }

            return ChunkType.DynamicVariable;
        }

        private static bool IsNumericSdkPath(string sdkPath)
        {
            if (string.IsNullOrEmpty(sdkPath))
            {
                return false;
            }

            // The path is trimmed and matched case-insensitively against this set, which is
            // rebuilt on each call.
            var numericPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Order.Number",
                "ITableObject.Number",
                "Number",
                "Tables.First().Number"
            };

            return numericPaths.Contains(sdkPath.Trim());
        }

        private static bool IsNumericVariableName(string variableName)
        {
            if (string.IsNullOrEmpty(variableName))
            {
                return false;
            }

            // The name is trimmed and matched case-insensitively, so "OrderNumber" counts as
            // numeric. The set is rebuilt on each call.
            var numericVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "orderNumber",
                "tableNumber",
                "orderTableNumber",
                "guestsCount",
                "orderGuestsCount",
                "reserveGuestsCount"
            };

            return numericVariables.Contains(variableName.Trim());
        }

        // ── Base numerals (pre-generation) ────────────────────────────────────
        public static readonly int[] BaseNumerals = BuildBaseNumerals();
        /// <summary>
        /// The text list comes from NumeralPreGenerator and is not built from the BaseNumerals
        /// array above.
        /// </summary>
        public static readonly string[] BaseNumeralsText = NumeralPreGenerator.BaseNumerals;

        /// <summary>
        /// Returns a fresh list, so callers can change it without touching the shared static array.
        /// </summary>
        public List<string> GetBaseNumeralsText()
        {
            return BaseNumeralsText.ToList();
        }

        // ── Collect static phrases ────────────────────────────────────────────
        public (List<string> staticPhrases, List<string> numerals) CollectStaticPhrases(
            List<string> generationMasks,
            Dictionary<string, Dictionary<string, string>> variablesByMask = null)
        {
            // The case-insensitive set removes duplicates across all masks, keeping the first
            // spelling it sees.
            var staticPhrases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // generationMasks must not be null, since reading Count on it throws.
            for (int i = 0; i < generationMasks.Count; i++)
            {
                var mask = generationMasks[i];
                Dictionary<string, string> varDict = null;
                // Variable dictionaries are keyed by the full mask string. Masks without an entry
                // have their placeholders classified by name alone.
                if (variablesByMask != null && variablesByMask.TryGetValue(mask, out var dict))
                {
                    varDict = dict;
                }

                // No order number is passed, so prefix letters are never produced here. Variable
                // chunks fall through the switch without being collected.
                var chunks = Tokenize(mask, varDict);
                foreach (var chunk in chunks)
                {
                    switch (chunk.Type)
                    {
                        case ChunkType.StaticWord:
                            if (!string.IsNullOrWhiteSpace(chunk.Text))
                            {
                                staticPhrases.Add(chunk.Text);
                            }
                            break;
                        case ChunkType.NumericVariable:
                            break;
                        case ChunkType.DynamicVariable:
                            break;
                    }
                }
            }

            // The numerals are lowercased and do not depend on the masks.
            var numerals = BaseNumeralsText.Select(n => n.ToLowerInvariant()).ToList();
            return (staticPhrases.ToList(), numerals);
        }

        /// <summary>
        /// Placeholders with no supplied value stay in the output, unlike with ResolveText.
        /// </summary>
        public string SubstituteVariables(string generationMask, Dictionary<string, string> variableValues)
        {
            return Substitute(generationMask, variableValues);
        }

        /// <summary>
        /// Unresolved placeholders are removed after substitution. With n = 12, "Order {n} for
        /// {guest}" becomes "Order 12 for".
        /// </summary>
        public static string ResolveText(string generationMask, IDictionary<string, string> variableValues)
        {
            return RemoveUnresolvedPlaceholders(Substitute(generationMask, variableValues));
        }

        public static string RemoveUnresolvedPlaceholders(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Each leftover placeholder becomes a space, and the next step collapses runs of two
            // or more whitespace characters and trims the ends.
            string result = VariablePattern.Replace(text, " ");
            result = WhitespacePattern.Replace(result, " ").Trim();
            return result;
        }

        private static string Substitute(string generationMask, IDictionary<string, string> variableValues)
        {
            // The mask is returned unchanged, including null, when there is nothing to substitute.
            if (string.IsNullOrWhiteSpace(generationMask) || variableValues == null || variableValues.Count == 0)
            {
                return generationMask;
            }

            string result = generationMask;
            foreach (var pair in variableValues)
            {
                // Every occurrence of "{key}" is replaced with case-sensitive, exact matching. A
                // null value removes the placeholder.
                string token = "{" + pair.Key + "}";
                result = result.Replace(token, pair.Value ?? string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Matches braces around at least one character that contains no braces. "{}" is not a
        /// placeholder, and in "{{a}}" only "{a}" matches.
        /// </summary>
        private static readonly Regex VariablePattern = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);
        private static readonly Regex WhitespacePattern = new Regex(@"\s{2,}", RegexOptions.Compiled);

        // Strips trailing punctuation after a digit — e.g. "120." → "120"
        private static readonly Regex TrailingNumericPunctuation = new Regex(
            @"(?<=\d)[.,!?;:…]+$", RegexOptions.Compiled);

        /// <summary>
        /// Text longer than the limit keeps its first maxLength characters plus "...". A
        /// 75-character clause logged with a limit of 60 becomes 63 characters.
        /// </summary>
        private static string TruncateTextForLog(string text, int maxLength)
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
    }
}
