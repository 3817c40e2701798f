/*
 * Starts a speech generation server asynchronously and stops it synchronously.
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
