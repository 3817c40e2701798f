/*
 * Turns text into speech audio bytes, optionally with a named speaker.
 */
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface ISpeechGenerator
    {
        Task<byte[]> CreateSoundAsync(string text, string speakerName = null);
    }
}
