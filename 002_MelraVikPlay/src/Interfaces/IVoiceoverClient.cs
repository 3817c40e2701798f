/*
 * Contract for posting a TTS request with URL and API key, returning audio bytes.
 */
using MelraVik.Play.Models;
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface IVoiceoverClient
    {      
        Task<byte[]> GetSpeak(string url, string apiKey, TtsRequest ttsRequest);      
    }
}
