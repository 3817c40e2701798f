/*
 * Immutable result of formatting an order number: the displayed text, an optional separate spoken
 * text and prefix, and how the number was chosen, including the applied rule and a fallback
 * reason. A non-null FallbackReason is what marks the result as a fallback.
 */
namespace MelraVik.Play.Helpers
{
    public sealed class ArrivalsOrderNumberFormatResult
    {
        public ArrivalsOrderNumberFormatResult(
            string text,
            bool usesExternalNumber,
            string appliedRule,
            string fallbackReason,
            string orderSourceName = null,
            string externalNumber = null,
            string speechText = null,            // озвучиваемый номер; null — равен text
            string speechPrefix = null)          // префикс для озвучивания; null — не задан
        {
            Text = text;
            // A null speechText makes SpeechText equal Text, so SpeechText is null only when text
            // is null.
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

        /// <summary>
        /// Текст номера для озвучивания. Если не задан, равен Text.
        /// </summary>
        public string SpeechText { get; }

        /// <summary>
        /// Префикс номера для озвучивания; null, если не задан.
        /// </summary>
        public string SpeechPrefix { get; }
        public bool UsesExternalNumber { get; }
        public string AppliedRule { get; }
        public string FallbackReason { get; }
        /// <summary>
        /// An empty reason still counts as a fallback; only null means there was none.
        /// </summary>
        public bool IsFallback => FallbackReason != null;
    }
}
