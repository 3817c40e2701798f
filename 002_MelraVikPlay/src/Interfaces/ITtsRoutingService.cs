/*
 * Single entry that forwards speech work to the TTS mode chosen from plugin settings. It
 * pre-generates an entity's sounds, returns WAV bytes for text with optional voice, device and
 * template variable values, and evicts cached speech by phrase, order number or entity.
 */
using System;
using System.Threading.Tasks;
using MelraVik.Common.Enums;

namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Единая точка выбора TTS-механизма (на базе <see cref="Common.Enums.TtsMode"/>).
    /// </summary>
    public interface ITtsRoutingService
    {
        /// <summary>Текущий режим (на основе настроек плагина).</summary>
        TtsMode Mode { get; }

        /// <summary>
        /// Предварительная генерация звуков для сущности.
        /// </summary>
        Task PreGenerateSoundsAsync(
            int? parts,
            Guid? entityId,
            int? orderNumber,
            object entity,
            EntityType? entityType);

        /// <summary>
        /// Получить WAV-байты для текста в выбранном режиме.
        /// </summary>
        Task<byte[]> GetSpeechAsync(Guid entityId, string text, int orderNumber, Guid? voiceId, string deviceName = null, System.Collections.Generic.Dictionary<string, string> variableValues = null);

        /// <summary>Удалить из кэша конкретную фразу.</summary>
        void RemoveCachedPhrase(string text, Guid? voiceId);

        /// <summary>
        /// Evicts cache entries keyed by order number, whereas CleanupEntityCache evicts by entity
        /// ID.
        /// </summary>
        void CleanupOrderCache(int orderNumber);

        void CleanupEntityCache(Guid entityId);
    }
}
