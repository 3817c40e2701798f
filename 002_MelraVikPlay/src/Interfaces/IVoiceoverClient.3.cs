/*
 * Contract that fetches spoken audio bytes for text from a URL, using a voice and API key.
 */
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface IVoiceoverClient
    {
        Task<byte[]> GetSpeak(string url, string voice, string apiKey, string text);
    }

}
