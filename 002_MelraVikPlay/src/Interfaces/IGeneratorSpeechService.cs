/*
 * Contract for starting a speech generation server asynchronously and stopping it.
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
