/*
 * Produces speech audio bytes for a text and speaker, serving them from a disk cache when present
 * and otherwise requesting them from the speech server through IVoiceoverClient and saving the
 * reply. Cache files are named by the SHA-256 of "speaker:text", so the same text with another
 * speaker gets its own file. A per-file SemaphoreSlim lets concurrent calls for one phrase make a
 * single server request, with the cache checked again once the lock is held. Dispose disposes
 * those semaphores, so CreateSoundAsync must not be running or called afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Play.Clients;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Замена прежнего <c>SpeechEngine</c>.
    /// Возвращает mp3-байты для последующего декодирования плеером.
    /// Сохраняет кэш, чтобы повторные вызовы выдавали уже сохранённые mp3.
    /// </summary>
    public class LegacySpeechEngine : ISpeechGenerator, IDisposable
    {
        private readonly IVoiceoverClient _voiceoverClient;
        /// <summary>Адрес сервера озвучки по умолчанию; используется, если провайдер адреса не вернул значение.</summary>
        private readonly string _voiceServer;
        /// <summary>
        /// It is read on every cache miss, so a changed server address takes effect without
        /// recreating the engine.
        /// </summary>
        private readonly Func<string> _voiceServerProvider;
        private readonly string _apiKey;
        private readonly string _voice;
        private readonly string _cacheDir;
        private readonly IPluginLogger _log;
        /// <summary>
        /// One semaphore per cache file name, removed only by Dispose, so the dictionary grows with
        /// the number of distinct phrases requested.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        public LegacySpeechEngine(IVoiceoverClient voiceoverClient, string voiceServer, string apiKey, string voice, string customCacheDir = null, IPluginLogger log = null, Func<string> voiceServerProvider = null)
        {
            // Without a client, a default VoiceoverClient is created with the given logger.
            _voiceoverClient = voiceoverClient ?? new VoiceoverClient(log);
            _voiceServer = voiceServer;
            _voiceServerProvider = voiceServerProvider;
            _apiKey = apiKey;
            _voice = voice;
            _log = log ?? new PluginLogger(LogLevel.Info);
            // По умолчанию — папка кэша TTS в AppData, если кастомная папка не указана.
            _cacheDir = !string.IsNullOrEmpty(customCacheDir) ?
                        customCacheDir :
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "iiko", "CashServer", "Data", "TTS");
            // Failing to create the folder is only logged; later requests then miss the cache, and
            // SafeWriteAllBytesAsync tries to create the folder again.
            try
            {
                if (!Directory.Exists(_cacheDir))
                    Directory.CreateDirectory(_cacheDir);
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to create cache directory " + _cacheDir + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Возвращает mp3-байты для указанного текста и имени спикера. 
        /// </summary>
        /// <param name="text">Текст для озвучки.</param>
        /// <param name="speakerName">Имя спикера.</param>
        /// <returns>Байтовый массив с mp3 данными или null.</returns>
        public async Task<byte[]> CreateSoundAsync(string text, string speakerName = null)
        {
            // Blank text returns null without touching the cache or the server.
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Название спикера.
            var speaker = speakerName ?? _voice;
            // Полный путь к файлу кэша по sha256(speaker + ":" + text) и папке кэша.
            var cachePath = GetCacheFilePath(text, speaker);

            // Fast path without locking: an existing cache file is read directly.
            if (File.Exists(cachePath))
                return await ReadAllBytesAsync(cachePath).ConfigureAwait(false);

            var key = Path.GetFileName(cachePath);
            // Callers asking for the same phrase share one semaphore, so only one of them
            // downloads it.
            var fileLock = _fileLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

            await fileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-check after waiting: a caller queued behind the downloader finds the new file
                // and reads it instead of calling the server again.
                if (File.Exists(cachePath))
                    return await ReadAllBytesAsync(cachePath).ConfigureAwait(false);

                // The speaker name is sent in both the speaker and the voice fields.
                var payload = new TtsRequest
                {
                    text = text,
                    speaker = speaker,
                    voice = speaker
                };

                // The provider's address wins; a null or blank value falls back to the address
                // given to the constructor.
                var voiceServer = _voiceServerProvider?.Invoke();
                if (string.IsNullOrWhiteSpace(voiceServer))
                    voiceServer = _voiceServer;
                var speech = await _voiceoverClient.GetSpeak(voiceServer, _apiKey, payload).ConfigureAwait(false);

                // Null or empty replies are returned as-is and not cached, so the next call for
                // this phrase asks the server again.
                if (speech == null || speech.Length == 0)
                    return speech;

                // The file is written while the lock is still held, so waiting callers see it on
                // their re-check.
                await SafeWriteAllBytesAsync(cachePath, speech).ConfigureAwait(false);
                return speech;
            }
            finally
            {
                // Released in finally so a failed server call or write does not block later
                // callers for this phrase.
                fileLock.Release();
            }
        }

        private string GetCacheFilePath(string text, string speaker)
        {
            var hash = HashHelper.ComputeSha256(speaker + ":" + text);
            return Path.Combine(_cacheDir, hash + ".mp3");
        }

        /// <summary>
        /// Сохраняет массив байтов в файл, создавая директорию при необходимости и обеспечивая атомарность записи через временный файл.
        /// </summary>
        /// <param name="path">Полный путь к целевому файлу.</param>
        /// <param name="bytes">Байты для записи в файл.</param>
        private static async Task SafeWriteAllBytesAsync(string path, byte[] bytes)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The temp file goes in the target folder, so the later File.Move stays on the same
            // volume.
            var temp = Path.Combine(dir ?? Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    await fs.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }

                // In .NET Framework, File.Move throws if the target exists, so any existing file
                // is deleted first.
                if (File.Exists(path))
                    File.Delete(path);

                File.Move(temp, path);
            }
            finally
            {
                try
                {
                    // After a successful move the temp path no longer exists; this only cleans up
                    // after a failed write or move, and any error here is ignored.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch { /* игнорируем */ }
            }
        }

        /// <summary>
        /// Читает полностью содержимое файла по указанному пути в массив байтов асинхронно.
        /// </summary>
        /// <param name="path">Путь к файлу.</param>
        private static async Task<byte[]> ReadAllBytesAsync(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            {
                var bytes = new byte[fs.Length];
                await fs.ReadAsync(bytes, 0, (int)fs.Length).ConfigureAwait(false);
                return bytes;
            }
        }

        public void Dispose()
        {
            // Disposes every per-file semaphore; any later CreateSoundAsync that gets one from the
            // cleared dictionary creates a new one.
            foreach (var sem in _fileLocks.Values)
            {
                sem.Dispose();
            }

            _fileLocks.Clear();
        }
    }
}
