/*
 * Caches resources by URI, opens an arrivals resource as a file stream, and returns a random
 * counter.
 */
using System.IO;
using System.Threading.Tasks;
using MelraVik.Play.Services.Contracts;

namespace MelraVik.Play.Interfaces
{
    public interface IResourcesService
    {
        Task CacheResources(string[] resourceUris);
        Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request);
        string GetRandomCounter();
    }
}
