/*
 * Fetches speech audio bytes for a request from a service URL with an API key.
 */
using System.Threading.Tasks;
using MelraVik.Play.Models;

namespace MelraVik.Play.Interfaces
{
    public interface IVoiceoverClient
    {
        Task<byte[]> GetSpeak(string url, string apiKey, TtsRequest ttsRequest);
    }
}
