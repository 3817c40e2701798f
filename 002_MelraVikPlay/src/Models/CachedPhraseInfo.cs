/*
 * Describes one cached audio item: its key, source text, optional voice GUID, WAV file path,
 * creation and expiry times, a static flag and its size in bytes.
 */
using System;

namespace MelraVik.Play.Models
{
    public class CachedPhraseInfo
    {
        public string CacheKey { get; set; }
        public string Text { get; set; }
        public Guid? VoiceId { get; set; }
        public string WavFilePath { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsStatic { get; set; }
        public long FileSizeBytes { get; set; }
    }
}
