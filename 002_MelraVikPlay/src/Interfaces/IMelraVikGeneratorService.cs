using System.Threading.Tasks;
using MelraVik.Play.Models;

namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Utility service for generating TTS phrases from templates.
    /// </summary>
    public interface IMelraVikGeneratorService
    {
        /// <summary>
        /// Generate phrases using a multi-phrase template.
        /// </summary>
        /// <param name="request">Generation request</param>
        /// <returns>Result with generated phrases</returns>
        Task<GeneratePhrasesResult> GeneratePhrasesAsync(GeneratePhrasesRequest request);
    }
}
