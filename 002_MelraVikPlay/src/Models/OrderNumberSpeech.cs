/*
 * Immutable order number with an optional prefix, moved in and out of a template variable
 * dictionary under the keys order_number and order_number_prefix. The constructor keeps a prefix
 * only when the number really starts with it. AddTo writes the pair and FromVariables rebuilds it,
 * so for a non-blank number a round trip gives an equal instance. Equality and hashing compare
 * both strings ordinally.
 */
using System;
using System.Collections.Generic;

namespace MelraVik.Play.Models
{
    /// <summary>
    /// Номер заказа для воспроизведения через переменные голосового шаблона.
    /// </summary>
    public sealed class OrderNumberSpeech : IEquatable<OrderNumberSpeech>
    {
        public const string TextVariable = "order_number";
        public const string PrefixVariable = "order_number_prefix";

        public OrderNumberSpeech(string text, string prefix = null)
        {
            Text = text ?? string.Empty;
            // Example: text "A-17" with prefix " a " gives Prefix "a", trimmed with its own case
            // kept; prefix "A-17" gives null because the number must be longer than the prefix.
            // Text itself is never trimmed.
            Prefix = IsPrefixOf(prefix, Text) ? prefix.Trim() : null;
        }

        /// <summary>Номер заказа.</summary>
        public string Text { get; }

        /// <summary>Префикс номера заказа или null.</summary>
        public string Prefix { get; }

        public bool HasPrefix => Prefix != null;

        public void AddTo(IDictionary<string, string> variableValues)
        {
            if (variableValues == null)
                return;

            variableValues[TextVariable] = Text;

            if (HasPrefix)
            {
                variableValues[PrefixVariable] = Prefix;
                return;
            }

            // Removing the key keeps a prefix written for an earlier number from being read
            // together with this one.
            variableValues.Remove(PrefixVariable);
        }

        public static OrderNumberSpeech FromVariables(IDictionary<string, string> variableValues)
        {
            if (variableValues == null ||
                !variableValues.TryGetValue(TextVariable, out var text) ||
                string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // A missing prefix key leaves prefix null, which the constructor treats as no prefix.
            variableValues.TryGetValue(PrefixVariable, out var prefix);
            return new OrderNumberSpeech(text, prefix);
        }

        public bool Equals(OrderNumberSpeech other)
        {
            return other != null &&
                   string.Equals(Text, other.Text, StringComparison.Ordinal) &&
                   string.Equals(Prefix, other.Prefix, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OrderNumberSpeech);
        }

        /// <summary>
        /// A null Prefix adds 0, which agrees with Equals, where two null prefixes count as equal.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Text ?? string.Empty) ^
                   (Prefix == null ? 0 : StringComparer.Ordinal.GetHashCode(Prefix));
        }

        public override string ToString()
        {
            return Text;
        }

        private static bool IsPrefixOf(string prefix, string text)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                return false;

            var normalizedPrefix = prefix.Trim();
            var normalizedText = text.Trim();
            // Both strings are trimmed only for this test, and the start match ignores case.
            return normalizedText.Length > normalizedPrefix.Length &&
                   normalizedText.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
