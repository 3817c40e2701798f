/*
 * Keeps a local folder of downloaded resources in step with a list of URIs and serves the files
 * back by id. CacheResources maps each URI to a file name through ResourceNameHelper, then calls
 * AddResource for each one. AddResource confirms the path stays inside the data folder, skips the
 * download when AreFilesIdentical finds that the local copy matches the remote bytes, and
 * otherwise writes the response to disk. DeleteOldResources then removes every top-level file not
 * in the list except pluginConfig.json. GetArrivalsResourceById applies the same name mapping and
 * folder check to open a stored file.
 */
using MelraVik.Play.Infrastructure.Logger;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Services.Contracts;

namespace MelraVik.Play.Services
{
    public class ResourcesService : IResourcesService
    {
        private readonly PluginLogger log;
        /// <summary>
        /// Root for every stored file; Directory.GetFiles on it throws if the folder does not
        /// exist.
        /// </summary>
        private readonly string dataFolder;

        public ResourcesService(string dataFolder, PluginLogger log)
        {
            this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public async Task CacheResources(string[] resourceUris)
        {
            // A null list returns without touching any file, but an empty array reaches
            // DeleteOldResources and removes every file except pluginConfig.json.
            if (resourceUris == null)
                return;

            var total = resourceUris.Length;
            var errorCount = 0;
            var index = 0;

            log.Info($"Start loading {total} resources.");
            
            // ToArray resolves every name up front, so a malformed URI makes the Uri constructor
            // throw here, before any download and outside the per-resource try, and the call ends
            // with no cleanup.
            var resourcesToProcess = resourceUris.Select(uri => new
            {
                ResourceUri = uri,
                FileName = ResourceNameHelper.ResolveUriToFileName(uri, dataFolder)
            }).ToArray();

            foreach (var resource in resourcesToProcess)
            {
                var uri = resource.ResourceUri;
                var fileName = resource.FileName;
                
                // index is incremented only here; the completion line and the error line reuse it,
                // so both report the same position.
                log.Info($"[UpdateSettings] process resource {++index} / {total}: {uri}");
                try
                {
                    log.Info($"Resource uri {uri} resolved to file: {fileName}");
                    await AddResource(uri, fileName);
                    log.Info($"[UpdateSettings] process resource {index} / {total} completed.");
                }
                catch (Exception)
                {
                    // A failed resource is counted and the loop continues; AddResource has already
                    // logged the cause.
                    log.Error($"[UpdateSettings] process resource {index} / {total} completed with error. See previous log message for details.");
                    errorCount++;
                }
            }

            // Cleanup runs even when some downloads failed, because the keep list comes from
            // resolved names rather than successful downloads, so an older file for a failed URI
            // is kept.
            DeleteOldResources(resourcesToProcess
                .Select(s => s.FileName)
                .ToArray());

            // Raised only after cleanup, with failures over total; for example, 2 failures out of
            // 10 give "2 / 10".
            if (errorCount > 0)
                throw new Exception(string.Format("There were errors during resources download: {0} / {1}. See previous log messages for details.",
                    errorCount, total));
        }

        /// <summary>
        /// The work is synchronous and the Task is already completed. The result is null when the
        /// name leaves the data folder or no file exists; otherwise the caller owns and must
        /// dispose the returned stream.
        /// </summary>
        public Task<FileStream> GetArrivalsResourceById(GetResourceByIdRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            try
            {
                log.Info("GetResourceById: " + request.ResourceId);
                // The raw id is flattened without URI parsing or URL decoding, so it must already
                // match the stored form, such as "a_b c.png", or be a path whose last 50
                // characters flatten to that name.
                var fileName = ResourceNameHelper.FormatResourceName(request.ResourceId);
                var filePath = Path.Combine(dataFolder, fileName);

                log.Info($"GetResourceById. Resource id {request.ResourceId} resolved to file: {fileName}");
                // Names that still resolve elsewhere after flattening, such as a rooted name that
                // makes Path.Combine ignore dataFolder, produce null here instead of an exception.
                if (!IsInsideDataFolder(filePath))
                {
                    log.Info("GetResourceById. " + filePath + " is outside of the data folder");
                    return Task.FromResult<FileStream>(null);
                }

                if (!File.Exists(filePath))
                {
                    log.Info("GetResourceById. " + filePath + " is not exists");
                    return Task.FromResult<FileStream>(null);
                }

                // FileShare.Read lets other readers open the same file at the same time while
                // writers are blocked.
                return Task.FromResult<FileStream>(new FileStream(filePath,  FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            catch (Exception e)
            {
                log.Error("GetResourceById error: " + e.Message + ".", e);
                throw;
            }
        }

        private async Task AddResource(string uri, string fileName)
        {
            // The check runs before any network or disk work, and a rejection is counted as an
            // error by CacheResources.
            if (!IsInsideDataFolder(fileName))
            {
                log.Error("Resource uri " + uri + " resolves to a file outside of the data folder: " + fileName);
                throw new InvalidOperationException("Resource uri " + uri + " resolves to a file outside of the data folder.");
            }

            // Check if file exists
            bool fileExists = File.Exists(fileName);
            log.Info($"[UpdateSettings] file {fileName} exists: {fileExists}");

            if (fileExists)
            {
                // Check if files are identical
                log.Info("[UpdateSettings] checking if resource " + uri + " needs to be updated...");

                // The comparison downloads the whole remote body; when the two differ, the
                // resource is requested a second time below to write it.
                if (await AreFilesIdentical(uri, fileName))
                {
                    log.Info("[UpdateSettings] resource " + uri + " is identical to existing file. Skip download.");
                    return; // Skip download if files are identical
                }

                log.Info("[UpdateSettings] resource " + uri + " differs from existing file. Updating...");
            }
            else
            {
                // Only logs the folder contents for diagnosis; it does not change the flow.
                var existingFiles = Directory.GetFiles(dataFolder);
                log.Info($"[UpdateSettings] file {fileName} dosent exists. Files in folder:\r\n                            {Environment.NewLine}\r\n                            {string.Join(Environment.NewLine, existingFiles)}");
            }

            WebResponse response;
            Stream responseStream;
            
            try
            {
                // HttpWebRequest throws WebException for error status codes, so those are logged
                // here and rethrown to the counting loop.
                response = await WebRequest.CreateHttp(uri).GetResponseAsync();
                if (response == null)
                    throw new InvalidOperationException("Response for uri " + uri + " is null!");

                responseStream = response.GetResponseStream();
                if (responseStream == null)
                    throw new InvalidOperationException("ResponseStream for uri " + uri + " is null!");
            }
            catch (Exception e)
            {
                log.Error("Unable to get resource by uri " + uri + ": " + e.Message, e);
                throw;
            }
            
            try
            {
                // FileMode.Create truncates any existing file, so a failed copy leaves partial
                // content, which the catch then deletes.
                using (response)
                using (responseStream)
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    await responseStream.CopyToAsync(fs);
            }
            catch (Exception e)
            {
                log.Error("Unable to write the file " + fileName + ": " + e.Message, e);
                log.Error("Trying to delete file...");
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    log.Error("Unable to delete file " + fileName + ": " + ex.Message, ex);
                    log.Error("Please, delete file " + fileName + " manually.");
                    // When the delete also fails, the delete exception is what propagates, not the
                    // original write error.
                    throw;
                }
                
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the remote body and the local file have the same length and the
        /// same bytes. Any failure, including a network error or an unreadable file, returns false,
        /// so the caller downloads. The whole remote body is held in memory.
        /// </summary>
        private async Task<bool> AreFilesIdentical(string uri, string existingFilePath)
        {
            try
            {
                // Get remote file stream
                using (WebResponse response = await WebRequest.CreateHttp(uri).GetResponseAsync())
                using (Stream responseStream = response.GetResponseStream())
                using (MemoryStream remoteMemoryStream = new MemoryStream())
                using (FileStream existingFileStream =
                       new FileStream(existingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Copy remote stream to memory stream for comparison
                    await responseStream.CopyToAsync(remoteMemoryStream);
                    remoteMemoryStream.Position = 0; // Reset position for comparison

                    // Compare file lengths first (quick check)
                    if (remoteMemoryStream.Length != existingFileStream.Length)
                        return false;

                    // Compare byte by byte
                    byte[] remoteBuffer = new byte[4096];
                    byte[] localBuffer = new byte[4096];
                    int bytesRead;

                    do
                    {
                        // Each pass reads up to 4096 bytes from each side; a pass where the two
                        // counts differ counts as a difference, and the loop ends true only after
                        // both sides return 0.
                        bytesRead = await remoteMemoryStream.ReadAsync(remoteBuffer, 0, remoteBuffer.Length);
                        int localBytesRead =
                            await existingFileStream.ReadAsync(localBuffer, 0, localBuffer.Length);

                        if (bytesRead != localBytesRead)
                            return false;

                        for (int i = 0; i < bytesRead; i++)
                        {
                            if (remoteBuffer[i] != localBuffer[i])
                                return false;
                        }
                    } while (bytesRead > 0);

                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error comparing files for uri " + uri + ": " + ex.Message, ex);
                return false; // On error, proceed with download
            }
        }

        /// <summary>
        /// Looks only at top-level files; subdirectories are left alone. Except compares the
        /// strings ordinally and case-sensitively, so kept names match only because both lists are
        /// built as dataFolder plus a file name. A failed delete is logged and the remaining files
        /// are still processed.
        /// </summary>
        private void DeleteOldResources(string[] actualFiles)
        {
            log.Info("Deleting old resource files...");

            var existingFiles = Directory.GetFiles(dataFolder);
            var pluginConfigFile = Path.Combine(dataFolder, "pluginConfig.json");
            var keepFiles = actualFiles.Union(new[] { pluginConfigFile });

            foreach (var existingFile in existingFiles.Except(keepFiles))
                try
                {
                    log.Info("Deleting old resource " + existingFile + "...");
                    File.Delete(existingFile);
                    log.Info("Deleting old resource " + existingFile + " completed.");
                }
                catch (Exception ex)
                {
                    log.Error("Cannot delete old resource: " + existingFile, ex);
                }

            log.Info("Deleting old resource files completed.");
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator, so with "C:\data"
        /// the path "C:\data\x" passes while "C:\data2\x" fails. The comparison ignores case, and
        /// the folder itself does not count as inside it.
        /// </summary>
        private bool IsInsideDataFolder(string filePath)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(dataFolder) ? "." : dataFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(filePath) ? "." : filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public string GetRandomCounter()
        {
            var random = new Random();
            // A new Random is created on each call, and Next's upper bound is exclusive, so the
            // text is a number from 100 to 100000.
            return random.Next(100, 100001).ToString();
        }
    }
}
