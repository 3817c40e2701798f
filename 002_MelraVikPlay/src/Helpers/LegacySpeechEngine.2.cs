using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Helpers;
using MelraVik.Play.Clients;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Lightweight speech engine used in the Play plugin.
    /// - caches MP3 files by SHA256(speaker + ":" + text)
    /// - uses VoiceoverClient to request TTS from VOICE_SERVER
    /// - protects writes with file lock to prevent concurrent duplicate requests
    /// </summary>
    public class LegacySpeechEngine : ISpeechGenerator, IDisposable
    {
        private readonly IVoiceoverClient _voiceoverClient;
        private readonly string _voiceServer;
        private readonly Func<string> _voiceServerProvider;
        private readonly string _apiKey;
        private readonly string _voice;
        private readonly string _cacheDir;
        private readonly IPluginLogger _log;

        // lock per cache-file to avoid concurrent requests for same line
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public LegacySpeechEngine(IVoiceoverClient voiceoverClient, string voiceServer, string apiKey, string voice, string customCacheDir = null, IPluginLogger log = null, Func<string> voiceServerProvider = null)
        {
            _voiceoverClient = voiceoverClient ?? new VoiceoverClient(log);
            _voiceServer = voiceServer;
            _voiceServerProvider = voiceServerProvider;

            _apiKey = apiKey;
            _voice = voice;
            _log = log ?? new PluginLogger(LogLevel.Info);

            _cacheDir = !string.IsNullOrEmpty(customCacheDir)
                ? customCacheDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", "Data", "TTS");

            try
            {
                Directory.CreateDirectory(_cacheDir);
            }
            catch (Exception ex)
            {
                // The constructor never fails on this. The directory is created again before each
                // cache write.
                _log?.Error("Failed to create cache directory " + _cacheDir + ": " + ex.Message);
                // continue anyway, file writes may fail later
            }
        }

        /// <summary>
        /// If cached file exists -> return bytes.
        /// Otherwise request from _voiceServer and save to cache.
        /// </summary>
        public async Task<byte[]> CreateSoundAsync(string text, string speakerName = null)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            // Only a null speaker falls back to the default voice. An empty string is used as
            // given and gets its own cache entry.
            var speaker = speakerName ?? _voice;
            var cachePath = GetCacheFilePath(text, speaker);

            // quick cache-hit
            if (File.Exists(cachePath))
            {
                return await ReadAllBytesAsync(cachePath).ConfigureAwait(false);
            }

            // acquire per-file lock so concurrent tasks don't both fetch & write
            var key = Path.GetFileName(cachePath);
            // The lock key is the hash file name, so only calls for the same speaker and text wait
            // on each other. Semaphores stay in the dictionary until Dispose, one per distinct
            // phrase requested.
            var fileLock = _fileLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            // Waiters queue here while the first caller downloads. When they get in, the re-check
            // below finds the saved file and reads it instead of calling the server again.
            await fileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // double check inside the lock
                if (File.Exists(cachePath))
                    return await ReadAllBytesAsync(cachePath).ConfigureAwait(false);

                // prepare TtsRequest for the voice server
                var request = new TtsRequest
                {
                    text = text,
                    speaker = speaker,
                    voice = speaker
                };

                // call the VOICE_SERVER via VoiceoverClient
                var voiceServerForRequest = _voiceServerProvider?.Invoke();
                // The provider is asked on every download, so a changed server address applies
                // without rebuilding the engine. A null or blank value falls back to the fixed
                // address.
                if (string.IsNullOrWhiteSpace(voiceServerForRequest))
                    voiceServerForRequest = _voiceServer;

                // A null or empty result is returned to the caller but not cached, so the next
                // call for this phrase asks the server again.
                var bytes = await _voiceoverClient.GetSpeak(voiceServerForRequest, _apiKey, request).ConfigureAwait(false);

                // If we got bytes, save to cache (atomic-ish write)
                if (bytes != null && bytes.Length > 0)
                {
                    await SafeWriteAllBytesAsync(cachePath, bytes).ConfigureAwait(false);
                }

                return bytes;
            }
            finally
            {
                fileLock.Release();
            }
        }

        private string GetCacheFilePath(string text, string speaker)
        {
            // Use SHA256(speaker + ":" + text) as filename and .mp3 extension
            var key = speaker + ":" + text;
            // The speaker is part of the hashed key, so the same text in two voices gives two
            // files.
            var hash = HashHelper.ComputeSha256(key);
            var fileName = hash + ".mp3";
            return Path.Combine(_cacheDir, fileName);
        }

        // Atomic write: write to temp then move
        private static async Task SafeWriteAllBytesAsync(string path, byte[] bytes)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // use temp file in same directory
            var temp = Path.Combine(dir ?? Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                {
                    await fs.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }

                // If target exists, overwrite it (File.Move on .NET Framework doesn't have overwrite param)
                if (File.Exists(path))
                {
                    // File.Move throws if the target exists, so it is deleted first.
                    File.Delete(path);
                }

                File.Move(temp, path);
            }
            finally
            {
                // ensure temp removed if still present
                try
                {
                    // After a successful move the temp file is gone, so this only cleans up after
                    // a failure. Errors here are swallowed so they don't replace the original
                    // exception.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch { }
            }
        }

        private static async Task<byte[]> ReadAllBytesAsync(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
            {
                var bytes = new byte[fs.Length];
                await fs.ReadAsync(bytes, 0, (int)fs.Length).ConfigureAwait(false);
                return bytes;
            }
        }

        public void Dispose()
        {
            foreach (var kv in _fileLocks)
            {
                kv.Value.Dispose();
            }
            _fileLocks.Clear();
        }
    }
}
