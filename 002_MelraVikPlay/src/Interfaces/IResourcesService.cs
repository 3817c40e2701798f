/*
 * Caches resources given by URI, opens a resource by request as a FileStream that the caller then
 * owns and disposes, and returns a counter string.
 */
using System.Threading.Tasks;
using MelraVik.Play.Services.Contracts;

namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Сервис для ресурсов TV Arrivals
    /// </summary>
    public interface IResourcesService
    {
        /// <summary>
        /// Закешировать ресурсы
        /// </summary>       
        /// <param name="resourceUris">Uri</param>
        Task CacheResources(string[] resourceUris);

        /// <summary>
        /// Получить ресурс по Id
        /// </summary>
        Task<System.IO.FileStream> GetArrivalsResourceById(GetResourceByIdRequest request);

        string GetRandomCounter();
    }
}
