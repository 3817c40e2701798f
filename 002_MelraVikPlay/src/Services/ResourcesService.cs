/*
 * Keeps a local folder of downloaded resource files in step with a list of URIs and hands those
 * files back as read-only streams. CacheResources resolves each URI to a file name through
 * ResourceNameHelper. AddResource then leaves the local file alone when AreFilesIdentical finds
 * the remote bytes equal to it, and otherwise overwrites it from the web. After all URIs are
 * handled, DeleteOldResources removes .mp3 files that are not in the current list, and only then
 * does a single exception report how many resources failed.
 */
using MelraVik.Play.Services.Contracts;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MelraVik.Play.Services
{
    public class ResourcesService : IResourcesService
    {
        private readonly IPluginLogger log;
        /// <summary>
        /// Folder that holds every resource file; GetArrivalsResourceById resolves ids against it
        /// and DeleteOldResources scans it.
        /// </summary>
        private readonly string dataFolder;

        public ResourcesService(string dataFolder, IPluginLogger log)
        {
            this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            this.log = log ?? throw new ArgumentNullException(nameof(log));

            // EnsureDataFolder only logs its failures, so the service is still constructed when
            // the folder cannot be created.
            EnsureDataFolder();
        }

        private void EnsureDataFolder()
        {
            try
            {
                if (Directory.Exists(dataFolder)) return;

                Directory.CreateDirectory(dataFolder);
                log.Info($"[UpdateSettings] created resources folder: {dataFolder}");
            }
            catch (Exception ex)
            {
                log.Error($"[UpdateSettings] unable to create resources folder {dataFolder}: {ex.Message}", ex);
            }
        }

        public async Task CacheResources(string[] resourceUris)
        {
            // Null returns at once with no cleanup, while an empty array goes on and, through
            // DeleteOldResources, removes every .mp3 in the folder that is not shaped like a
            // legacy cache name.
            if (resourceUris == null)
                return;

            // Перед записью ресурсов убеждаемся, что папка существует.
            EnsureDataFolder();

            var total = resourceUris.Length;
            var errorCount = 0;
            var index = 0;

            log.Info($"Start loading {total} resources.");

            // All names are resolved before the loop because the full list is needed again for the
            // cleanup after it.
            var resources = resourceUris
                .Select(uri => new
                {
                    ResourceUri = uri,
                    FileName = ResourceNameHelper.ResolveUriToFileName(uri, dataFolder)
                })
                .ToArray();

            foreach (var resource in resources)
            {
                var uri = resource.ResourceUri;
                var fileName = resource.FileName;

                // The index is increased before logging, so counting starts at 1.
                log.Info($"[UpdateSettings] process resource {++index} / {total}: {uri}");

                try
                {
                    log.Info($"Resource uri {uri} resolved to file: {fileName}");
                    await AddResource(uri, fileName);
                    log.Info($"[UpdateSettings] process resource {index} / {total} completed.");
                }
                catch (Exception)
                {
                    log.Error($"[UpdateSettings] process resource {index} / {total} completed with error. See previous log message for details.");
                    // AddResource has already logged the cause, so a failing resource is only
                    // counted and the loop moves on to the next one.
                    errorCount++;
                }
            }

            // Cleanup runs even when some downloads failed, and every resolved name, failed ones
            // included, is kept, so an older copy of a resource that could not be fetched
            // survives.
            DeleteOldResources(resources.Select(s => s.FileName).ToArray());

            if (errorCount > 0)
            {
                // Raised only after cleanup; for example, two failures out of ten resources report
                // 2 / 10.
                throw new Exception($"There were errors during resources download: {errorCount} / {total}. See previous log messages for details.");
            }
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task: null when the file is
        /// missing, otherwise an open stream that the caller must dispose. FileShare.Read lets
        /// other readers in, but while the stream is open the FileShare.None write in AddResource
        /// to the same file fails.
        /// </summary>
        public Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            try
            {
                log.Info($"GetResourceById: {request.ResourceId}");
                // The id is turned into a file name by FormatResourceName and looked up directly
                // under dataFolder.
                var fileName = ResourceNameHelper.FormatResourceName(request.ResourceId);
                var fullPath = Path.Combine(dataFolder, fileName);
                log.Info($"GetResourceById. Resource id {request.ResourceId} resolved to file: {fileName}");

                if (!File.Exists(fullPath))
                {
                    log.Info($"GetResourceById. {fullPath} is not exists");
                    return Task.FromResult<FileStream>(null);
                }

                var streamForRead = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                return Task.FromResult(streamForRead);
            }
            catch (Exception e)
            {
                log.Error($"GetResourceById error: {e.Message}.", e);
                throw;
            }
        }

        private async Task AddResource(string uri, string fileName)
        {
            // fileName is used as given for the existence check, the comparison and the write, so
            // it must already be a usable path.
            var exists = File.Exists(fileName);
            log.Info($"[UpdateSettings] file {fileName} exists: {exists}");

            if (exists)
            {
                log.Info($"[UpdateSettings] checking if resource {uri} needs to be updated...");

                // Сравниваем с существующим файлом
                var filesIdentical = await AreFilesIdentical(uri, fileName);
                // An identical file is kept and the URI is not fetched again; in any other case
                // the URI is requested a second time below.
                if (filesIdentical)
                {
                    log.Info($"[UpdateSettings] resource {uri} is identical to existing file. Skip download.");
                    return;
                }

                log.Info($"[UpdateSettings] resource {uri} differs from existing file. Updating...");
            }
            else
            {
                // The folder listing is logged only to help diagnose a missing file.
                var files = Directory.GetFiles(dataFolder);
                log.Info($@"[UpdateSettings] file {fileName} dosent exists. Files in folder:
                            {Environment.NewLine}
                            {string.Join(Environment.NewLine, files)}");
            }

            WebResponse response;
            Stream responseStream;
            // Fetching and writing have separate handlers so the log shows which stage failed; a
            // failed fetch leaves any existing file untouched.
            try
            {
                response = await WebRequest.CreateHttp(uri).GetResponseAsync();
                if (response == null)
                    throw new InvalidOperationException($"Response for uri {uri} is null!");
                responseStream = response.GetResponseStream();
                if (responseStream == null)
                    throw new InvalidOperationException($"ResponseStream for uri {uri} is null!");
            }
            catch (Exception ex)
            {
                log.Error($"Unable to get resource by uri {uri}: {ex.Message}", ex);
                throw;
            }

            try
            {
                // Each using disposes its object even when the copy throws.
                using (response)
                using (responseStream)
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await responseStream.CopyToAsync(fs);
                }
            }
            catch (Exception ex)
            {
                log.Error($"Unable to write the file {fileName}: {ex.Message}", ex);
                log.Error($"Trying to delete file...");

                try
                {
                    // FileMode.Create has already truncated the old content, so the partial file
                    // is deleted to keep GetArrivalsResourceById from serving it.
                    File.Delete(fileName);
                }
                catch (Exception exDelete)
                {
                    log.Error($"Unable to delete file {fileName}: {exDelete.Message}", exDelete);
                    log.Error($"Please, delete file {fileName} manually.");
                    // When the delete also fails, the delete exception replaces the write error.
                    throw;
                }

                throw;
            }
        }

        /// <summary>
        /// Reads the whole remote body into memory and compares its length first, then its bytes,
        /// with the local file.
        /// </summary>
        private async Task<bool> AreFilesIdentical(string uri, string existingFilePath)
        {
            try
            {
                using (var response = await WebRequest.CreateHttp(uri).GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (var remoteMemoryStream = new MemoryStream())
                using (var existingFileStream = new FileStream(existingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Считываем удаленный файл в память
                    await responseStream.CopyToAsync(remoteMemoryStream);
                    // Rewinds after the copy so the comparison starts at the first byte.
                    remoteMemoryStream.Position = 0;

                    // Сравниваем размеры
                    if (remoteMemoryStream.Length != existingFileStream.Length)
                        return false;

                    // Сравниваем побайтово (это быстро для небольших файлов)
                    var buffer1 = new byte[4096];
                    var buffer2 = new byte[4096];

                    // Example: two 10,000-byte copies are read as 4096, 4096, 1808 and then 0
                    // bytes, and the 0-byte read ends the loop with true; unequal read counts
                    // count as a difference.
                    int bytesRead1, bytesRead2;
                    do
                    {
                        bytesRead1 = await remoteMemoryStream.ReadAsync(buffer1, 0, buffer1.Length);
                        bytesRead2 = await existingFileStream.ReadAsync(buffer2, 0, buffer2.Length);

                        if (bytesRead1 != bytesRead2)
                            return false;

                        for (int i = 0; i < bytesRead1; i++)
                        {
                            if (buffer1[i] != buffer2[i])
                                return false;
                        }
                    } while (bytesRead1 > 0);

                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error comparing files for uri {uri}: {ex.Message}", ex);
                // В случае ошибки сравнения, считаем что файлы разные (скачаем заново)
                return false;
            }
        }

        /// <summary>
        /// Only .mp3 files directly inside dataFolder are candidates. A file is kept when its path
        /// exactly matches, as an ordinal string, an entry of actualFiles or the config path, or
        /// when its name has the legacy cache shape.
        /// </summary>
        private void DeleteOldResources(string[] actualFiles)
        {
            if (!Directory.Exists(dataFolder))
            {
                log.Info($"[UpdateSettings] resources folder {dataFolder} does not exist. Nothing to delete.");
                return;
            }

            log.Info("Deleting old resource files...");

            // Исключаем конфигурационные файлы
            var configFile = Path.Combine(dataFolder, "pluginConfig.json");

            var exceptFiles = actualFiles.Union(new[] { configFile });

            var allFiles = Directory.GetFiles(dataFolder, "*.mp3")
                .Where(file => !exceptFiles.Contains(file))
                .Where(file => !IsLegacyTtsCacheFile(file));

            foreach (var file in allFiles)
            {
                try
                {
                    log.Info($"Deleting old resource {file}...");
                    File.Delete(file);
                    log.Info($"Deleting old resource {file} completed.");
                }
                catch (Exception ex)
                {
                    // Не прерываем процесс из-за ошибки удаления одного файла
                    log.Error($"Cannot delete old resource: {file}", ex);
                }
            }

            log.Info("Deleting old resource files completed.");
        }

        /// <summary>
        /// Matches names of exactly 64 characters drawn from 0-9 and lowercase a-f, so uppercase
        /// hex does not match; DeleteOldResources never removes such files.
        /// </summary>
        private static bool IsLegacyTtsCacheFile(string filePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            return fileName != null &&
                   fileName.Length == 64 &&
                   fileName.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        public string GetRandomCounter()
        {
            var random = new Random();
            // Random.Next excludes its upper bound, so the +1 makes the range 100 to 100000
            // inclusive.
            var randomNumber = random.Next(100, 100000 + 1);

            return randomNumber.ToString();
        }
    }
}
