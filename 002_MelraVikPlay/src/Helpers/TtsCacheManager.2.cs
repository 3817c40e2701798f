using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Cache manager for TTS and playback WAV files.
    /// Stores WAV files on disk (%AppData%\iiko\CashServer\Data\TTS), indexes them in memory,
    /// supports TTL and LRU eviction by size.
    /// </summary>
    public class TtsCacheManager : IDisposable
    {
        private readonly string _cacheDirectory;
        private readonly int _staticPhraseTtlHours;
        private readonly int _dynamicPhraseTtlHours;
        private readonly long _maxCacheSizeBytes;
        private readonly IPluginLogger _log;

        private readonly ConcurrentDictionary<string, CachedPhraseInfo> _cacheIndex =
            new ConcurrentDictionary<string, CachedPhraseInfo>();

        private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        public TtsCacheManager(
            string cacheDirectory = null,
            int staticPhraseTtlHours = 24,
            int dynamicPhraseTtlHours = 1,
            int maxCacheSizeMb = 500,
            IPluginLogger log = null)
        {
            // Zero or negative TTLs fall back to the defaults of 24 hours (static) and 1 hour
            // (dynamic).
            _staticPhraseTtlHours = staticPhraseTtlHours > 0 ? staticPhraseTtlHours : 24;
            _dynamicPhraseTtlHours = dynamicPhraseTtlHours > 0 ? dynamicPhraseTtlHours : 1;
            // Values below 50 MB are raised to 50 MB, so maxCacheSizeMb = 10 gives 52,428,800
            // bytes and the default 500 gives 524,288,000 bytes.
            _maxCacheSizeBytes = Math.Max(maxCacheSizeMb, 50) * 1024L * 1024L;
            _log = log;

            // Resolve cache directory
            if (!string.IsNullOrWhiteSpace(cacheDirectory))
            {
                _cacheDirectory = cacheDirectory;
            }
            else
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                _cacheDirectory = Path.Combine(appData, "iiko", "CashServer", "Data", "TTS");
            }

            try
            {
                // If creation fails, the instance is still built. LoadIndexFromDisk then returns
                // early when the directory is missing.
                Directory.CreateDirectory(_cacheDirectory);
                _log?.Info("[TtsCacheManager] Cache directory: " + _cacheDirectory);
            }
            catch (Exception ex)
            {
                _log?.Error("[TtsCacheManager] Failed to create cache directory: " + ex.Message);
            }

            LoadIndexFromDisk();
        }

        // ==================== Dispose ====================

        public void Dispose()
        {
            // Disposing the semaphores makes pending and later waits on them throw
            // ObjectDisposedException, which GetAsync and SetAsync treat as a miss.
            foreach (var fileLock in _fileLocks.Values)
            {
                try { fileLock.Dispose(); } catch (ObjectDisposedException) { }
            }
            _fileLocks.Clear();
        }

        // ==================== Key computation ====================

        /// <summary>
        /// Computes the cache key: "{sanitized, normalized, lower-cased text}_v-{voiceId}".
        /// </summary>
        public string ComputeCacheKey(string text, Guid? voiceId)
        {
            // Whitespace-only text is rejected here as well, so every key has a non-blank text
            // part.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentNullException(nameof(text));

            // Texts that differ only in case or in characters invalid for file names map to the
            // same key and file. For example, "Order 12?" becomes "order 12_" followed by "_v-"
            // and the GUID. With a null voiceId the key ends in a bare "_v-".
            return SanitizeFileName(text).Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant() + "_v-" + (voiceId?.ToString("D"));
        }

        /// <summary>
        /// Converts the key to a file name safe for the file system.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (var ch in name)
            {
                sb.Append(invalid.Contains(ch) ? '_' : ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the full path for the file by cache key.
        /// </summary>
        public string GetCacheFilePath(string cacheKey)
        {
            return Path.Combine(_cacheDirectory, cacheKey + ".wav");
        }


        // ==================== Public methods ====================

        /// <summary>
        /// Checks whether a non-expired cached WAV file exists for the given pair.
        /// </summary>
        public bool Exists(string text, Guid voiceId)
        {
            string cacheKey = ComputeCacheKey(text, voiceId);
            return ExistsByKey(cacheKey);
        }

        /// <summary>
        /// Checks whether a non-expired cached WAV file exists by key.
        /// </summary>
        public bool ExistsByKey(string cacheKey)
        {
            if (_cacheIndex.TryGetValue(cacheKey, out var info))
            {
                if (DateTime.UtcNow <= info.ExpiresAt &&
                    File.Exists(info.WavFilePath))
                {
                    return true;
                }

                // Expired or file missing — remove from index
                RemoveFromIndex(cacheKey);
                return false;
            }

            // Index miss: check the disk
            return File.Exists(GetCacheFilePath(cacheKey));
        }

        /// <summary>
        /// Returns cached WAV bytes for the given text+voiceId, or null if nothing is cached.
        /// Synchronizes access via SemaphoreSlim keyed by cache key.
        /// </summary>
        public async Task<byte[]> GetAsync(string text, Guid? voiceId)
        {
            string cacheKey = ComputeCacheKey(text, voiceId);
            string filePath = GetCacheFilePath(cacheKey);
            // Each cache key gets its own semaphore, so reads and writes of the same file are
            // serialized while different keys proceed in parallel.
            var fileLock = _fileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

            try
            {
                await fileLock.WaitAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // After Dispose the semaphore throws on wait, and the call is treated as a cache
                // miss.
                return null;
            }

            try
            {
                if (_cacheIndex.TryGetValue(cacheKey, out var info))
                {
                    // Check TTL
                    if (DateTime.UtcNow > info.ExpiresAt)
                    {
                        _log?.Info($"[TtsCacheManager] TTL expired for {cacheKey}, removing");
                        // The key's semaphore stays in _fileLocks. The release in
                        // finally still works on the local reference held by this call.
                        RemoveFromIndex(cacheKey);
                        TryDeleteFile(filePath);
                        return null;
                    }

                    // Check file existence
                    if (!File.Exists(filePath))
                    {
                        _log?.Warn($"[TtsCacheManager] File {filePath} missing, removing from index");
                        RemoveFromIndex(cacheKey);
                        return null;
                    }

                    return File.ReadAllBytes(filePath);
                }

                // Index miss: check the disk
                if (File.Exists(filePath))
                {
                    _log?.Info($"[TtsCacheManager] File {filePath} exists on disk but not in index — indexing");
                    var fileInfo = new FileInfo(filePath);
                    // A file found only on disk is indexed as dynamic, with CreatedAt and the TTL
                    // counted from now.
                    AddToIndex(cacheKey, text, voiceId, filePath, fileInfo.Length, false);
                    return File.ReadAllBytes(filePath);
                }

                return null;
            }
            finally
            {
                // The release may hit an already disposed semaphore when Dispose ran during the
                // read.
                try { fileLock.Release(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Saves WAV bytes to the cache for the given text+voiceId.
        /// </summary>
        public async Task SetAsync(string text, Guid? voiceId, byte[] wavBytes, bool isStatic)
        {
            // Null or empty audio is ignored, and neither cleanup nor eviction runs.
            if (wavBytes == null || wavBytes.Length == 0)
                return;

            string cacheKey = ComputeCacheKey(text, voiceId);
            string filePath = GetCacheFilePath(cacheKey);
            var fileLock = _fileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

            try
            {
                await fileLock.WaitAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            try
            {
                // Record in index only after successful file write
                string tempPath = filePath + ".tmp";
                await WriteAllBytesAsync(tempPath, wavBytes).ConfigureAwait(false);
                // File.Move on .NET Framework cannot overwrite, so an existing target is deleted
                // first.
                if (File.Exists(filePath))
                    File.Delete(filePath);
                File.Move(tempPath, filePath);

                AddToIndex(cacheKey, text, voiceId, filePath, wavBytes.Length, isStatic);
                _log?.Info($"[TtsCacheManager] Saved WAV: {cacheKey} ({wavBytes.Length} bytes, isStatic={isStatic})");
            }
            catch (Exception ex)
            {
                _log?.Error($"[TtsCacheManager] Error saving {cacheKey}: {ex.Message}");
            }
            finally
            {
                try { fileLock.Release(); } catch (ObjectDisposedException) { }
            }

            // Cleanup and eviction run after the key's lock is released, and they run even when
            // the save failed.
            CleanupExpired();
            EnforceMaxSize();
        }

        /// <summary>
        /// LRU eviction: deletes dynamic files first, then static ones, oldest first,
        /// until total size fits within the limit.
        /// </summary>
        public void EnforceMaxSize()
        {
            try
            {
                // Sizes come from the index, not from the directory, so files on disk that are not
                // indexed do not count.
                long totalSize = _cacheIndex.Values.Sum(i => i.FileSizeBytes);
                if (totalSize <= _maxCacheSizeBytes)
                    return;

                _log?.Warn($"[TtsCacheManager] Cache size {totalSize / 1024 / 1024} MB exceeds limit of {_maxCacheSizeBytes / 1024 / 1024} MB");

                // Dynamic entries go before static ones, and within each group the oldest
                // CreatedAt goes first.
                var candidates = _cacheIndex.Values
                    .OrderBy(i => i.IsStatic ? 1 : 0)   // dynamic first
                    .ThenBy(i => i.CreatedAt)            // then by age
                    .ToList();

                foreach (var candidate in candidates)
                {
                    if (totalSize <= _maxCacheSizeBytes)
                        break;

                    TryDeleteFile(candidate.WavFilePath);
                    RemoveFromIndex(candidate.CacheKey);
                    // The size is reduced even when deleting the file failed, since the entry has
                    // already left the index.
                    totalSize -= candidate.FileSizeBytes;
                    _log?.Info($"[TtsCacheManager] Removed file {candidate.CacheKey} ({candidate.FileSizeBytes} bytes)");
                }
            }
            catch (Exception ex)
            {
                _log?.Error("[TtsCacheManager] Error during cache cleanup: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes from the index and disk all expired files.
        /// </summary>
        public void CleanupExpired()
        {
            var now = DateTime.UtcNow;
            // Keys are snapshotted first, then looked up again, because an entry may be removed
            // concurrently between the two steps.
            var expired = _cacheIndex.Values
                .Where(i => now > i.ExpiresAt)
                .Select(i => i.CacheKey)
                .ToList();

            foreach (var key in expired)
            {
                if (_cacheIndex.TryGetValue(key, out var info) && DateTime.UtcNow > info.ExpiresAt)
                {
                    TryDeleteFile(info.WavFilePath);
                    RemoveFromIndex(key);
                    _log?.Info($"[TtsCacheManager] Removed expired file: {key}");
                }
            }
        }

        /// <summary>
        /// Removes the cache entry for the given text and voiceId from index and disk.
        /// </summary>
        public void Remove(string text, Guid voiceId)
        {
            string cacheKey = ComputeCacheKey(text, voiceId);
            RemoveByKey(cacheKey);
        }

        /// <summary>
        /// Removes the entry by cache key from index and disk.
        /// </summary>
        public void RemoveByKey(string cacheKey)
        {
            if (_cacheIndex.TryGetValue(cacheKey, out var info))
            {
                TryDeleteFile(info.WavFilePath);
                RemoveFromIndex(cacheKey);
                _log?.Info($"[TtsCacheManager] Removed by key: {cacheKey}");
            }
        }

        /// <summary>
        /// Removes all cache entries for the given voiceId from index and disk.
        /// </summary>
        public void RemoveByVoiceId(Guid voiceId)
        {
            var keysToRemove = _cacheIndex.Values
                .Where(i => i.VoiceId == voiceId)
                .Select(i => i.CacheKey)
                .ToList();

            foreach (var key in keysToRemove)
            {
                RemoveByKey(key);
            }

            _log?.Info($"[TtsCacheManager] Removed {keysToRemove.Count} entries for voiceId={voiceId}");
        }

        /// <summary>
        /// Removes cache entries whose text contains the given order number.
        /// Numeric-only cache entries are skipped.
        /// </summary>
        public void RemoveByOrderNumber(int orderNumber)
        {
            // Invariant formatting yields plain digits such as "1234", with no culture-specific
            // separators.
            RemoveByOrderNumbers(new[] { orderNumber.ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Removes cache entries whose text contains any provided order-number variant.
        /// Numeric-only cache entries are intentionally skipped so generic filenames
        /// such as "01" are not removed by coincidence.
        /// </summary>
        public void RemoveByOrderNumbers(System.Collections.Generic.IEnumerable<string> numberVariants)
        {
            // Variants are trimmed, blanks are dropped and duplicates are removed by ordinal
            // comparison. If nothing remains, nothing is removed.
            var variants = (numberVariants ?? Enumerable.Empty<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (variants.Count == 0)
                return;

            // All-numeric texts such as "01" or "42" are skipped. For reloaded entries, Text is
            // the sanitized, lower-cased key part, not the original phrase.
            var keysToRemove = _cacheIndex.Values
                .Where(i => i.Text != null &&
                            !int.TryParse(i.Text.Trim(), out _) &&
                            variants.Any(v => OrderNumberMatcher.Contains(i.Text, v)))
                .Select(i => i.CacheKey)
                .ToList();

            foreach (var key in keysToRemove)
            {
                RemoveByKey(key);
            }

            if (keysToRemove.Count > 0)
            {
                _log?.Info($"[TtsCacheManager] Removed {keysToRemove.Count} entries for order number variants '{string.Join("', '", variants)}'");
            }
        }

        /// <summary>
        /// Returns the total size of the cache in bytes (from index).
        /// </summary>
        public long GetTotalSizeBytes()
        {
            return _cacheIndex.Values.Sum(i => i.FileSizeBytes);
        }

        /// <summary>
        /// Returns the number of entries in the index.
        /// </summary>
        public int GetEntryCount()
        {
            return _cacheIndex.Count;
        }

        // ==================== Private helpers ====================

        private void AddToIndex(
            string cacheKey,
            string text,
            Guid? voiceId,
            string filePath,
            long fileSize,
            bool isStatic)
        {
            // The TTL is counted from the moment of indexing. A static entry added at 10:00 UTC
            // with 24 hours expires at 10:00 UTC the next day.
            int hours = isStatic ? _staticPhraseTtlHours : _dynamicPhraseTtlHours;
            var now = DateTime.UtcNow;

            _cacheIndex[cacheKey] = new CachedPhraseInfo
            {
                CacheKey      = cacheKey,
                Text          = text,
                VoiceId       = voiceId,
                WavFilePath   = filePath,
                CreatedAt     = now,
                ExpiresAt     = now.AddHours(hours),
                IsStatic      = isStatic,
                FileSizeBytes = fileSize
            };
        }

        private void RemoveFromIndex(string cacheKey)
        {
            _cacheIndex.TryRemove(cacheKey, out _);
            // The key's semaphore is kept, so later calls for the same key share the same one.
        }

        private void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception ex)
            {
                _log?.Warn($"[TtsCacheManager] Failed to delete file {filePath}: {ex.Message}");
            }
        }

        private static async Task WriteAllBytesAsync(string path, byte[] bytes)
        {
            // FileMode.Create truncates any .tmp file left behind by an earlier failed write.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await fs.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // The data is flushed before the stream closes, so the move only happens after the
                // bytes have been handed to the OS.
                await fs.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Scans the directory, loads WAV files into the index.
        /// Files without cache key marker (created by old naming format) are deleted.
        /// </summary>
        private void LoadIndexFromDisk()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                    return;

                // Clean up leftover .tmp files from interrupted SetAsync operations
                try
                {
                    var tmpFiles = Directory.GetFiles(_cacheDirectory, "*.tmp");
                    foreach (var tmp in tmpFiles)
                    {
                        // A .tmp file that cannot be deleted is skipped, and loading continues.
                        try { File.Delete(tmp); } catch { }
                    }
                    if (tmpFiles.Length > 0)
                        _log?.Info($"[TtsCacheManager] Cleaned up {tmpFiles.Length} orphaned .tmp file(s)");
                }
                catch { }

                var files = Directory.GetFiles(_cacheDirectory, "*.wav");
                int deletedOldFormat = 0;

                foreach (var file in files)
                {
                    try
                    {
                        string basename = Path.GetFileNameWithoutExtension(file);

                        // Files without cache key marker are old naming format (SHA256) — delete
                        if (!basename.Contains("_v-"))
                        {
                            _log?.Info($"[TtsCacheManager] Removing old format file (SHA256): {basename}");
                            File.Delete(file);
                            deletedOldFormat++;
                            continue;
                        }

                        // Naming format {text}_v-{voiceId} — lightweight index entry
                        var fi = new FileInfo(file);
                        // LastIndexOf is used because the phrase text may itself contain "_v-". A
                        // marker at position 0 leaves the whole basename as the text.
                        int markerIdx = basename.LastIndexOf("_v-", StringComparison.OrdinalIgnoreCase);
                        string textPart = markerIdx > 0 ? basename.Substring(0, markerIdx) : basename;

                        // The static/dynamic flag is not kept on disk, so reloaded files get the
                        // longer TTL counted from file creation time. With TTLs of 24 and 1 hours,
                        // that is 24 hours.
                        int maxTtlHours = Math.Max(_staticPhraseTtlHours, _dynamicPhraseTtlHours);
                        // Reloaded entries have no VoiceId and are marked dynamic. RemoveByVoiceId
                        // never matches them, and size eviction takes them before static entries.
                        _cacheIndex[basename] = new CachedPhraseInfo
                        {
                            CacheKey      = basename,
                            Text          = textPart,
                            WavFilePath   = file,
                            CreatedAt     = fi.CreationTimeUtc,
                            ExpiresAt     = fi.CreationTimeUtc.AddHours(maxTtlHours),
                            IsStatic      = false,
                            FileSizeBytes = fi.Length
                        };
                    }
                    catch { }
                }

                _log?.Info($"[TtsCacheManager] Loaded {_cacheIndex.Count} entries from cache" +
                    (deletedOldFormat > 0 ? $", deleted {deletedOldFormat} old format files (SHA256)" : ""));
            }
            catch (Exception ex)
            {
                _log?.Error("[TtsCacheManager] Error loading index: " + ex.Message);
            }
        }
    }
}
