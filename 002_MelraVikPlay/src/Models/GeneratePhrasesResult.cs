/*
 * Audio data as byte arrays keyed by string, plus a flag that marks an empty result.
 */
using System.Collections.Generic;

namespace MelraVik.Play.Models
{
    public class GeneratePhrasesResult
    {
        public Dictionary<string, byte[]> AudioFiles { get; set; }
        public bool IsEmpty {  get; set; }
    }
}
