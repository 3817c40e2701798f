using System.Threading.Tasks;
using MelraVik.Play.Models;

namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Сервис генерации фраз голоса "Цифровой голос"
    /// </summary>
    public interface IMelraVikGeneratorService
    {
        /// <summary>
        /// Генерация фраз для голоса
        /// </summary>
        Task<GeneratePhrasesResult> GeneratePhrasesAsync(GeneratePhrasesRequest request);
    }
}
