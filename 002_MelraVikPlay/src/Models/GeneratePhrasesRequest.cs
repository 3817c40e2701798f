/*
 * JSON request body that carries a request GUID and the phrases to generate, under the names
 * requestId and phrases.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MelraVik.Play.Models
{
    public class GeneratePhrasesRequest
    {
        [JsonProperty("requestId")]
        public Guid RequestId { get; set; }

        [JsonProperty("phrases")]
        public List<PhraseItem> Phrases { get; set; }
    }
}
