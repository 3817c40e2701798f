/*
 * One phrase to generate: its text data, an optional voice GUID and a priority that stays 1 when
 * the JSON leaves it out.
 */
using System;
using Newtonsoft.Json;

namespace MelraVik.Play.Models
{
    public class PhraseItem
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("voiceId")]
        public Guid? VoiceId { get; set; }

        [JsonProperty("priority")]
        public int Priority { get; set; } = 1;
    }
}
