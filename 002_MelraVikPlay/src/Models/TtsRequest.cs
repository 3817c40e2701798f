/*
 * Holds the body of one text-to-speech request. Newtonsoft.Json writes each property under the
 * snake_case name in its JsonProperty attribute. Initializers supply the voice, speaker, language,
 * filter, normalization and format defaults, so a caller usually sets only text.
 */
using Newtonsoft.Json;

namespace MelraVik.Play.Models
{
    /// <summary>
    /// Запрос к TTS API
    /// </summary>
    public class TtsRequest
    {
        [JsonProperty("text")]
        public string text { get; set; }
        
        [JsonProperty("voice")]
        public string voice { get; set; } = "ru-RU-SvetlanaNeural";
        
        /// <summary>
        /// rate and volume have no initializer, so they stay null unless set; with default
        /// serializer settings they are still sent, as JSON null.
        /// </summary>
        [JsonProperty("rate")]
        public string rate { get; set; }
        
        [JsonProperty("volume")]
        public string volume { get; set; }
        
        [JsonProperty("pitch")]
        public string pitch { get; set; } = "medium";
        
        [JsonProperty("speaker")]
        public string speaker { get; set; } = "baya";
        
        [JsonProperty("lang")]
        public string lang { get; set; } = "ru";
        
        [JsonProperty("add_pause")]
        public bool add_pause { get; set; } = true;
        
        [JsonProperty("apply_enhancement")]
        public bool apply_enhancement { get; set; } = true;
        
        /// <summary>
        /// The four filter limits are nullable, so a caller can send null instead of the default
        /// number.
        /// </summary>
        [JsonProperty("low_pass_cutoff")]
        public int? low_pass_cutoff { get; set; } = 8000;
        
        [JsonProperty("high_pass_cutoff")]
        public int? high_pass_cutoff { get; set; } = 80;
        
        [JsonProperty("band_pass_low")]
        public int? band_pass_low { get; set; } = 300;
        
        [JsonProperty("band_pass_high")]
        public int? band_pass_high { get; set; } = 3000;
        
        [JsonProperty("mix_ratio")]
        public double mix_ratio { get; set; } = 0.3;
        
        [JsonProperty("noise_gate_threshold")]
        public double noise_gate_threshold { get; set; } = 0.01;
        
        [JsonProperty("normalize_audio")]
        public bool normalize_audio { get; set; } = true;
        
        [JsonProperty("target_amplitude")]
        public double? target_amplitude { get; set; } = 0.95;
        
        /// <summary>
        /// This is false by default, so noise_gate_threshold is sent while the gate stays off until
        /// this is set.
        /// </summary>
        [JsonProperty("apply_noise_gate")]
        public bool apply_noise_gate { get; set; }
        
        /// <summary>
        /// This is null by default and is sent as null unless a value is set.
        /// </summary>
        [JsonProperty("sample_rate_override")]
        public int? sample_rate_override { get; set; }
        
        [JsonProperty("format")]
        public string format { get; set; } = "wav";
        
        [JsonProperty("preserve_ssml")]
        public bool preserve_ssml { get; set; } = true;
    }
}
