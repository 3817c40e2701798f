/*
 * Chooses between an entity's external number and the given internal order number, then formats
 * the chosen number by a configured source rule. A rule adds a short-name prefix and pads the
 * digits to a fixed total width. FormatWithDetails does the work: GetInternalNumberReason picks
 * the number, FindSource picks the rule, and FormatBySource and FormatBySourceForSpeech build the
 * display and spoken text. Each step also adds plain-language text explaining the choice. When no
 * rule applies, the raw number is returned with a fallback reason. The Format overloads only
 * unwrap the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MelraVik.Common.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Immutable outcome of one formatting call. Exactly one of AppliedRule and FallbackReason is
    /// set by FormatWithDetails, and SpeechText falls back to Text when no separate speech text is
    /// given.
    /// </summary>
    public sealed class ArrivalsOrderNumberFormatResult
    {
        public ArrivalsOrderNumberFormatResult(
            string text,
            bool usesExternalNumber,
            string appliedRule,
            string fallbackReason,
            string orderSourceName = null,
            string externalNumber = null,
            string speechText = null,
            string speechPrefix = null)
        {
            Text = text;
            SpeechText = speechText ?? text;
            SpeechPrefix = speechPrefix;
            UsesExternalNumber = usesExternalNumber;
            AppliedRule = appliedRule;
            FallbackReason = fallbackReason;
            OrderSourceName = orderSourceName;
            ExternalNumber = externalNumber;
        }

        public string OrderSourceName { get; }
        public string ExternalNumber { get; }
        public string Text { get; }
        public string SpeechText { get; }
        public string SpeechPrefix { get; }
        public bool UsesExternalNumber { get; }
        public string AppliedRule { get; }
        public string FallbackReason { get; }
        public bool IsFallback => FallbackReason != null;
    }

    public static class ArrivalsOrderNumberFormatter
    {
        /// <summary>
        /// An external-number source entry with this Id enables external numbers for every order
        /// source.
        /// </summary>
        private const long AllSourcesId = -3;
        /// <summary>
        /// Placed between the spoken prefix and the padded number.
        /// </summary>
        private const string SpeechPrefixSeparator = " ";

        public static string Format(
            object entity,
            int orderNumber,
            bool hideExternalNumbers,
            IReadOnlyList<ArrivalsOrderNumberSource> sources,
            IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources = null)
        {
            return FormatWithDetails(
                entity,
                orderNumber,
                hideExternalNumbers,
                sources,
                externalNumberSources).Text;
        }

        /// <summary>
        /// Same as the other overload, but also returns the fallback reason, which is null when a
        /// source rule was applied.
        /// </summary>
        public static string Format(
            object entity,
            int orderNumber,
            bool hideExternalNumbers,
            IReadOnlyList<ArrivalsOrderNumberSource> sources,
            IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources,
            out string fallbackReason)
        {
            ArrivalsOrderNumberFormatResult result = FormatWithDetails(
                entity,
                orderNumber,
                hideExternalNumbers,
                sources,
                externalNumberSources);
            fallbackReason = result.FallbackReason;
            return result.Text;
        }

        /// <summary>
        /// Reads OriginName and ExternalNumber from the entity by reflection.
        /// </summary>
        public static ArrivalsOrderNumberFormatResult FormatWithDetails(
            object entity,
            int orderNumber,
            bool hideExternalNumbers,
            IReadOnlyList<ArrivalsOrderNumberSource> sources,
            IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources = null)
        {
            string internalNumber = orderNumber.ToString();
            string sourceName = GetString(entity, "OriginName");
            string externalNumber = GetString(entity, "ExternalNumber");
            string internalNumberReason = GetInternalNumberReason(
                hideExternalNumbers,
                sourceName,
                externalNumber,
                sources,
                externalNumberSources);
            // The external number is used exactly when GetInternalNumberReason found no reason
            // against it.
            bool usesExternal = internalNumberReason == null;
            string raw = usesExternal ? externalNumber : internalNumber;
            string normalizedSourceName = string.IsNullOrWhiteSpace(sourceName) ? "<none>" : sourceName;
            string numberDecision = usesExternal
                ? "the external number is used because " + DescribeExternalNumberAllowed(sourceName, externalNumberSources)
                : "the internal number is used because " + internalNumberReason;

            // An order without a source never gets a rule, even when an active default rule
            // exists.
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return Unformatted(
                    raw,
                    usesExternal,
                    sourceName,
                    externalNumber,
                    numberDecision + "; the order has no OriginName, so no source rule is applied (the default rule is used only for orders with a source)");
            }

            // An exact active named rule is tried first, then the first active default rule.
            ArrivalsOrderNumberSource source = FindSource(sourceName, sources);
            if (source == null)
            {
                return Unformatted(
                    raw,
                    usesExternal,
                    sourceName,
                    externalNumber,
                    numberDecision + "; no active order number source rule matches order source '" + sourceName + "' and no active default rule is configured");
            }

            string ruleChoice = source.IsDefault
                ? "the default rule is used because there is no active rule named '" + sourceName + "'"
                : "the rule is matched by order source name '" + sourceName + "'";
            string speechText;
            string speechPrefix;
            // Speech text is built from the same raw number and rule as the display text, so the
            // two stay consistent.
            speechText = FormatBySourceForSpeech(raw, source, out speechPrefix);
            return new ArrivalsOrderNumberFormatResult(
                FormatBySource(raw, source),
                usesExternal,
                numberDecision + "; " + ruleChoice + ": " + DescribeRule(source) +
                    " (order source '" + normalizedSourceName + "')",
                null,
                sourceName,
                externalNumber,
                speechText,
                speechPrefix);
        }

        /// <summary>
        /// The checks run in this order and the first hit wins: hidden setting, empty source,
        /// case-only name mismatch, source not selected, empty external number. A null result means
        /// the external number is used.
        /// </summary>
        private static string GetInternalNumberReason(
            bool hideExternalNumbers,
            string sourceName,
            string externalNumber,
            IReadOnlyList<ArrivalsOrderNumberSource> sources,
            IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources)
        {
            if (hideExternalNumbers)
                return "external numbers are hidden by the Arrivals settings (hideExternalNumbers=true)";

            if (string.IsNullOrEmpty(sourceName))
                return "the order has no source (OriginName is empty), so the external number is not used";

            // For example, order source "shop" with a rule named "Shop" forces the internal
            // number. FindSource compares names exactly, so the named rule would not match either,
            // and only a default rule could apply.
            if (IsWrongCaseSource(sourceName, sources))
                return "the order source '" + sourceName + "' differs from the configured source name only by case";

            if (!ExternalNumberAllowed(sourceName, externalNumberSources))
            {
                // An empty list means nothing is selected, whereas a null list allows every
                // source.
                if (externalNumberSources == null || externalNumberSources.Count == 0)
                    return "no order source is selected for the external number in the screen settings (externalOrderNumberSources=[])";

                string normalizedName = string.IsNullOrWhiteSpace(sourceName) ? "<none>" : "'" + sourceName + "'";
                return "the order source " + normalizedName + " is not selected for the external number in the screen settings (externalOrderNumberSources=" + DescribeExternalNumberSources(externalNumberSources) + ")";
            }

            if (string.IsNullOrEmpty(externalNumber))
                return "ExternalNumber of the order is empty";

            return null;
        }

        /// <summary>
        /// Explains the allowed case and mirrors the branches of ExternalNumberAllowed that return
        /// true. It is called only after the external number has been chosen.
        /// </summary>
        private static string DescribeExternalNumberAllowed(
            string sourceName,
            IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources)
        {
            if (externalNumberSources == null)
                return "the external number setting is not received from Arrivals (externalOrderNumberSources=null, old behaviour)";

            if (externalNumberSources.Any(s => s != null && s.Id == AllSourcesId))
                return "'All sources' is selected for the external number in the screen settings";

            return "the order source '" + sourceName + "' is selected for the external number in the screen settings (externalOrderNumberSources=" + DescribeExternalNumberSources(externalNumberSources) + ")";
        }

        /// <summary>
        /// For example, entries for All sources and source A give "[All sources, 'A']". Null
        /// entries are skipped.
        /// </summary>
        public static string DescribeExternalNumberSources(IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources)
        {
            if (externalNumberSources == null)
                return "null";

            IEnumerable<string> names = externalNumberSources
                .Where(s => s != null)
                .Select(s => s.Id == AllSourcesId
                    ? "All sources"
                    : "'" + s.Name + "'");
            return "[" + string.Join(", ", names) + "]";
        }

        /// <summary>
        /// For example, a rule named Shop with short name "S", length 5 and lead "0" gives "['Shop'
        /// (shortName='S', length=5, lead='0')]". Default and inactive rules are marked as such.
        /// </summary>
        public static string DescribeOrderNumberSources(IReadOnlyList<ArrivalsOrderNumberSource> sources)
        {
            if (sources == null)
                return "null";

            IEnumerable<string> descriptions = sources.Where(s => s != null)
                .Select(s => "'" + s.Name + "'" +
                    (s.IsDefault ? " default" : string.Empty) +
                    (s.IsActive ? string.Empty : " inactive") +
                    " " + string.Format(
                        "(shortName='{0}', length={1}, lead='{2}')",
                        s.DisplayShortName,
                        s.DisplayOrderNumberLength,
                        s.LeadOrderNumberSymbol));

            return "[" + string.Join(", ", descriptions) + "]";
        }

        /// <summary>
        /// Names are compared case-sensitively, inactive rules are ignored, and the first match in
        /// list order wins.
        /// </summary>
        private static ArrivalsOrderNumberSource FindSource(
            string sourceName,
            IReadOnlyList<ArrivalsOrderNumberSource> sources)
        {
            if (sources == null)
                return null;

            ArrivalsOrderNumberSource exactMatch = sources.FirstOrDefault(s =>
                s != null && !s.IsDefault && s.IsActive &&
                string.Equals(s.Name, sourceName, StringComparison.Ordinal));

            return exactMatch ?? sources.FirstOrDefault(s => s != null && s.IsDefault && s.IsActive);
        }

        private static ArrivalsOrderNumberFormatResult Unformatted(string text, bool usesExternalNumber, string orderSourceName, string externalNumber, string fallbackReason)
        {
            return new ArrivalsOrderNumberFormatResult(
                text,
                usesExternalNumber,
                appliedRule: null,
                fallbackReason: fallbackReason,
                orderSourceName: orderSourceName,
                externalNumber: externalNumber);
        }

        private static string DescribeRule(ArrivalsOrderNumberSource source)
        {
            return "source rule '" + source.Name + "' (displayShortName='" + source.DisplayShortName + "', " +
                string.Format(
                    "displayOrderNumberLength={0}, ",
                    source.DisplayOrderNumberLength) +
                "leadOrderNumberSymbol='" + source.LeadOrderNumberSymbol + "', " +
                string.Format(
                    "isDefault={0})",
                    source.IsDefault);
        }

        /// <summary>
        /// Returns true when some rule name equals the source ignoring case but differs in exact
        /// spelling. An exact match does not end the scan, and rules of every kind are checked,
        /// including inactive and default ones.
        /// </summary>
        private static bool IsWrongCaseSource(string sourceName, IReadOnlyList<ArrivalsOrderNumberSource> sources)
        {
            if (string.IsNullOrEmpty(sourceName) || sources == null)
                return false;

            foreach (ArrivalsOrderNumberSource source in sources)
            {
                if (source == null || string.IsNullOrEmpty(source.Name) || source.Name == sourceName)
                    continue;

                if (string.Equals(source.Name, sourceName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null list allows everything and an empty list allows nothing. An All sources entry
        /// allows every source. Otherwise, trimmed names are compared case-sensitively, and a blank
        /// source never matches.
        /// </summary>
        private static bool ExternalNumberAllowed(
            string sourceName,
            IReadOnlyList<ArrivalsExternalNumberSource> externalNumberSources)
        {
            if (externalNumberSources == null)
                return true;

            if (externalNumberSources.Count == 0)
                return false;

            if (externalNumberSources.Any(s => s != null && s.Id == AllSourcesId))
                return true;

            string normalizedSourceName = (sourceName ?? string.Empty).Trim();
            if (normalizedSourceName.Length == 0)
                return false;

            return externalNumberSources.Any(s =>
                s != null &&
                string.Equals((s.Name ?? string.Empty).Trim(), normalizedSourceName, StringComparison.Ordinal));
        }

        /// <summary>
        /// For example, short name "S", DisplayOrderNumberLength 5, lead "0" and raw "42" give 4
        /// digit places, so "42" becomes "0042" and the result is "S0042".
        /// </summary>
        public static string FormatBySource(string raw, ArrivalsOrderNumberSource source)
        {
            raw = raw ?? string.Empty;
            if (source == null)
                return raw;

            return (source.DisplayShortName ?? string.Empty) + PadBySource(raw, source);
        }

        /// <summary>
        /// Splits the prefix from the number with a space, so the example above is spoken as "S
        /// 0042". If the trimmed short name has no letter or digit, or the padded number is blank,
        /// the full display text is returned and prefix stays null.
        /// </summary>
        public static string FormatBySourceForSpeech(
            string raw,
            ArrivalsOrderNumberSource source,
            out string prefix)
        {
            prefix = null;
            string fullText = FormatBySource(raw, source);
            if (source == null)
                return fullText;

            string shortName = (source.DisplayShortName ?? string.Empty).Trim();
            // TrimStart removes leading blanks, which appear when the lead symbol is a space.
            string paddedNumber = PadBySource(raw ?? string.Empty, source).TrimStart();

            if (!shortName.Any(char.IsLetterOrDigit) || paddedNumber.Length == 0)
                return fullText;

            prefix = shortName;
            return shortName + SpeechPrefixSeparator + paddedNumber;
        }

        /// <summary>
        /// The width counts the untrimmed short name, so the digits get DisplayOrderNumberLength
        /// minus its length. When that is zero or less, the raw number is returned unpadded and
        /// untruncated.
        /// </summary>
        private static string PadBySource(string raw, ArrivalsOrderNumberSource source)
        {
            int digitsLength = source.DisplayOrderNumberLength -
                               (source.DisplayShortName ?? string.Empty).Length;
            if (digitsLength <= 0)
                return raw;

            return Pad(raw, digitsLength, source.LeadOrderNumberSymbol ?? string.Empty);
        }

        /// <summary>
        /// Keeps only the last length characters, so "12345" with length 4 becomes "2345". A
        /// shorter value gets the symbol added once for each missing character, and an empty symbol
        /// adds nothing.
        /// </summary>
        private static string Pad(string value, int length, string symbol)
        {
            string tail = value.Length > length ? value.Substring(value.Length - length) : value;
            if (tail.Length < length)
                tail = string.Concat(System.Linq.Enumerable.Repeat(symbol, length - tail.Length)) + tail;
            return tail;
        }

        /// <summary>
        /// Returns null for a null entity, a missing property, a null value, or a getter that
        /// throws.
        /// </summary>
        private static string GetString(object entity, string propertyName)
        {
            if (entity == null)
                return null;

            try
            {
                PropertyInfo property = entity.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                return property?.GetValue(entity)?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
