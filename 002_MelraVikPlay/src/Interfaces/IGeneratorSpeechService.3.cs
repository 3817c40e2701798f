/*
 * Contract to start a speech-generation server asynchronously and stop it synchronously.
 */
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface IGeneratorSpeechService
    {
        Task StartServer();
        void StopServer();
    }
}
