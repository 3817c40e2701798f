/*
 * Async contract to cache resources by URI, open an arrivals resource as a FileStream, and return
 * a random counter string.
 */
using MelraVik.Play.Services.Contracts;
using System.IO;
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface IResourcesService
    {
        Task CacheResources(string[] resourceUris);
        Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request);
        string GetRandomCounter();
    }
}
