/*
 * Routes speech requests by a TTS mode: it pre-generates sounds, returns speech bytes for an
 * entity's text with optional voice, device and variable values, and drops cached audio per
 * phrase, order number or entity.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelraVik.Common.Enums;

namespace MelraVik.Play.Interfaces
{
    public interface ITtsRoutingService
    {
        TtsMode Mode { get; }
        Task PreGenerateSoundsAsync(int? parts, Guid? entityId, int? orderNumber, object entity, EntityType? entityType);
        Task<byte[]> GetSpeechAsync(Guid entityId, string text, int orderNumber, Guid? voiceId, string deviceName = null, Dictionary<string, string> variableValues = null);
        void RemoveCachedPhrase(string text, Guid? voiceId);
        void CleanupOrderCache(int orderNumber);
        void CleanupEntityCache(Guid entityId);
    }
}
