/*
 * Stores synthesized WAV recordings as files named from the phrase text and voice, and keeps an
 * in-memory index of each file's size, creation time and expiry. The constructor builds that index
 * from files already in the folder. GetAsync and SetAsync then read and write files under a
 * semaphore per key, with SetAsync writing a temporary file that then replaces the target. After
 * each save attempt, expired entries are purged and, while the indexed total exceeds the size
 * limit, dynamic entries are dropped before static ones, oldest first. The Remove methods drop
 * entries by key, voice or order number text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
	/// <summary>
	/// Менеджер кэша для синтезированных TTS фраз.
	/// Сохраняет полные WAV файлы в app data папку iikoFront.
	///
	/// Cache structure:
	/// %APPDATA%/iiko/CashServer/Data/TTS/{text}_v-{voiceId}.wav
	/// (полный WAV output от TTS провайдера с RIFF/WAVE header)
	///
	/// Thread-safe: Uses per-key locking to prevent concurrent file writes for the same key.
	/// </summary>
	public class TtsCacheManager : IDisposable
	{
		private readonly string _cacheDirectory;
		private readonly int _staticPhraseTtlHours;
		private readonly int _dynamicPhraseTtlHours;
		private readonly long _maxCacheSizeBytes;
		private readonly IPluginLogger _log;
		/// <summary>
		/// Maps each cache key to its metadata. Size and expiry decisions use these recorded values
		/// rather than rescanning the folder, so files changed by other means are seen only where a
		/// method checks the disk directly.
		/// </summary>
		private readonly ConcurrentDictionary<string, CachedPhraseInfo> _cacheIndex = new ConcurrentDictionary<string, CachedPhraseInfo>();
		/// <summary>
		/// Holds one semaphore per cache key, created on first use by GetAsync or SetAsync and
		/// dropped when the key leaves the index.
		/// </summary>
		private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

		/// <summary>
		/// Initializes the TTS cache manager.
		/// </summary>
		/// <param name="cacheDirectory">Path to cache directory (default: %APPDATA%/iiko/CashServer/Data/TTS)</param>
		/// <param name="staticPhraseTtlHours">TTL for static phrases in hours (default: 24, minimum 1)</param>
		/// <param name="dynamicPhraseTtlHours">TTL for dynamic phrases in hours (default: 1, minimum 1)</param>
		/// <param name="maxCacheSizeMb">Maximum cache size in MB (default: 500)</param>
		/// <param name="log">Optional plugin logger</param>
		public TtsCacheManager(string cacheDirectory = null, int staticPhraseTtlHours = 24, int dynamicPhraseTtlHours = 1, int maxCacheSizeMb = 500, IPluginLogger log = null)
		{
			// Zero or negative TTLs fall back to the defaults instead of producing entries that
			// expire immediately.
			_staticPhraseTtlHours = staticPhraseTtlHours > 0 ? staticPhraseTtlHours : 24;
			_dynamicPhraseTtlHours = dynamicPhraseTtlHours > 0 ? dynamicPhraseTtlHours : 1;
			// The limit is never below 50 MB, and the long multipliers keep the product out of int
			// range: 500 gives 524,288,000 bytes, and 10 is raised to 50, giving 52,428,800.
			_maxCacheSizeBytes = Math.Max(maxCacheSizeMb, 50) * 1024L * 1024L;
			_log = log;

			if (!string.IsNullOrWhiteSpace(cacheDirectory))
			{
				_cacheDirectory = cacheDirectory;
			}
			else
			{
				var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				_cacheDirectory = Path.Combine(appDataPath, "iiko", "CashServer", "Data", "TTS");
			}

			// Ensure directory exists
			try
			{
				// A failure here is only logged. The manager keeps running, and LoadIndexFromDisk
				// returns early if the folder is absent, leaving the index empty.
				Directory.CreateDirectory(_cacheDirectory);
				_log?.Info($"[TtsCacheManager] Cache directory: {_cacheDirectory}");
			}
			catch (Exception ex)
			{
				_log?.Error($"[TtsCacheManager] Failed to create cache directory ({ex.GetType().Name})");
				_log?.Debug($"[TtsCacheManager] Failed to create cache directory: {ex}");
			}

			// Load index from disk
			LoadIndexFromDisk();
		}

		/// <summary>Releases per-key locks. Should be called by owner on disposal.</summary>
		public void Dispose()
		{
			// Any call still waiting on or releasing a disposed semaphore gets
			// ObjectDisposedException, which GetAsync and SetAsync catch and treat as a miss or a
			// skipped save. Calls made after Clear get fresh semaphores from GetOrAdd.
			foreach (var kvp in _fileLocks)
			{
				try { kvp.Value.Dispose(); } catch (ObjectDisposedException) { }
			}
			_fileLocks.Clear();
		}

		/// <summary>
		/// Computes cache key from normalized text and voice ID.
		/// Format: normalized_text_v-{voiceGuid}.
		/// Note: Does NOT include extension - ExistsByKey/GetCacheFilePath add ".wav" automatically.
		/// </summary>
		/// <param name="text">Phrase text</param>
		/// <param name="voiceId">Voice identifier (null for default voice)</param>
		/// <returns>Cache key (without extension)</returns>
		public string ComputeCacheKey(string text, Guid? voiceId)
		{
			// Whitespace-only text is rejected as well as null, so Exists, GetAsync, SetAsync and
			// Remove all throw ArgumentNullException for it.
			if (string.IsNullOrWhiteSpace(text))
			{
				throw new ArgumentNullException(nameof(text));
			}

			// Characters are replaced before NFC normalization and lowercasing, so texts differing
			// only in case share one key. For example, "Order 12" with a voice becomes "order
			// 12_v-" followed by the hyphenated GUID.
			var sanitized = SanitizeFileName(text);
			var normalized = sanitized.Normalize(NormalizationForm.FormC).ToLowerInvariant();
			// A null voice gives an empty suffix, so the key ends in "_v-". Such files still pass
			// the name check in LoadIndexFromDisk.
			var voice = voiceId?.ToString("D");

			return $"{normalized}_v-{voice}";
		}

		/// <summary>
		/// Replaces invalid file name characters with underscore.
		/// </summary>
		private static string SanitizeFileName(string name)
		{
			var invalidChars = Path.GetInvalidFileNameChars();
			var sb = new StringBuilder(name.Length);
			foreach (var c in name)
			{
				// Path separators are among the invalid characters, so a slash in the text becomes
				// an underscore rather than a subfolder.
				sb.Append(invalidChars.Contains(c) ? '_' : c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Gets full path to cache file for the given key.
		/// </summary>
		public string GetCacheFilePath(string cacheKey)
		{
			return Path.Combine(_cacheDirectory, $"{cacheKey}.wav");
		}

		/// <summary>
		/// Checks if a cached phrase exists and is not expired.
		/// </summary>
		public bool Exists(string text, Guid voiceId)
		{
			var cacheKey = ComputeCacheKey(text, voiceId);
			return ExistsByKey(cacheKey);
		}

		/// <summary>
		/// Checks if a cached file exists by cache key and is not expired.
		/// </summary>
		public bool ExistsByKey(string cacheKey)
		{
			// An indexed entry that has expired or lost its file is dropped from the index here,
			// but its file, if any, stays on disk.
			if (_cacheIndex.TryGetValue(cacheKey, out var info))
			{
				if (DateTime.UtcNow <= info.ExpiresAt && File.Exists(info.WavFilePath))
				{
					return true;
				}
				RemoveFromIndex(cacheKey);
				return false;
			}
			// Without an index entry there is no expiry to check, so any matching file counts as
			// present.
			return File.Exists(GetCacheFilePath(cacheKey));
		}

		/// <summary>
		/// Gets cached audio as WAV bytes if the phrase exists and is not expired.
		/// Thread-safe: uses per-key locking to prevent reading a file being written.
		/// </summary>
		/// <returns>Complete WAV bytes (with header) or null if not found/expired</returns>
		public async Task<byte[]> GetAsync(string text, Guid? voiceId)
		{
			var cacheKey = ComputeCacheKey(text, voiceId);
			var filePath = GetCacheFilePath(cacheKey);
			// GetAsync and SetAsync share this semaphore for a key, so a read waits while the same
			// key's file is being replaced.
			var fileLock = _fileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

			try
			{
				await fileLock.WaitAsync().ConfigureAwait(false);
			}
			catch (ObjectDisposedException)
			{
				return null; // Cache has been disposed
			}
			try
			{
				// Check index
				if (_cacheIndex.TryGetValue(cacheKey, out var info))
				{
					// Check TTL
					if (DateTime.UtcNow > info.ExpiresAt)
					{
						_log?.Info($"[TtsCacheManager] TTL expired, removing ({Describe(info)})");
						_log?.Debug($"[TtsCacheManager] TTL expired for {cacheKey}");
						// The expired file is deleted while the lock is held and before the entry
						// and its lock leave the index, so no save for this key can interleave.
						TryDeleteFile(filePath);
						RemoveFromIndex(cacheKey);
						return null;
					}

					// Check file exists
					if (!File.Exists(filePath))
					{
						_log?.Warn($"[TtsCacheManager] File missing, removing from index ({Describe(info)})");
						_log?.Debug($"[TtsCacheManager] Missing file {filePath}");
						RemoveFromIndex(cacheKey);
						return null;
					}

					// Read file into memory - Windows handles file sharing
					var bytes = File.ReadAllBytes(filePath);
					return bytes;
				}

				// Check if file exists on disk but not in index
				if (File.Exists(filePath))
				{
					_log?.Info($"[TtsCacheManager] File exists on disk but not in index, indexing (textLength={text.Length}, voiceId={voiceId})");
					_log?.Debug($"[TtsCacheManager] Indexing file {filePath}");
					var fi = new FileInfo(filePath);
					// A file found outside the index is registered as dynamic with CreatedAt set
					// to now, so its expiry counts from this read, not from when the file was
					// written.
					AddToIndex(cacheKey, text, voiceId, filePath, fi.Length, isStatic: false);
					return File.ReadAllBytes(filePath);
				}

				return null;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// Only I/O and access errors become a null result. Other exceptions reach the
				// caller after the lock is released.
				_log?.Warn($"[TtsCacheManager] Failed to read cache file ({ex.GetType().Name})");
				_log?.Debug($"[TtsCacheManager] Failed to read file {filePath}: {ex}");
				return null;
			}
			finally
			{
				try { fileLock.Release(); } catch (ObjectDisposedException) { }
			}
		}

		/// <summary>
		/// Saves audio bytes (complete WAV output) to cache.
		/// Thread-safe: uses atomic write (temp file + rename) to prevent concurrent file access.
		/// </summary>
		/// <param name="text">Original text</param>
		/// <param name="voiceId">Voice identifier</param>
		/// <param name="wavBytes">Complete WAV bytes (with header) from TTS provider</param>
		/// <param name="isStatic">Whether this is a static phrase (longer TTL)</param>
		public async Task SetAsync(string text, Guid? voiceId, byte[] wavBytes, bool isStatic)
		{
			// Null or empty audio returns at once, without taking a lock, touching the index or
			// running cleanup.
			if (wavBytes == null || wavBytes.Length == 0) return;

			var cacheKey = ComputeCacheKey(text, voiceId);
			var filePath = GetCacheFilePath(cacheKey);
			var fileLock = _fileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));

			try
			{
				await fileLock.WaitAsync().ConfigureAwait(false);
			}
			catch (ObjectDisposedException)
			{
				return; // Cache has been disposed
			}
			try
			{
				// Write to temp file first, then atomically rename
				var tempPath = filePath + ".tmp";
				// FileMode.Create truncates any leftover .tmp for this key, and the write
				// completes before the target file is touched.
				await WriteAllBytesAsync(tempPath, wavBytes).ConfigureAwait(false);

				// Atomic replace: delete old (if exists), rename temp
				if (File.Exists(filePath))
				{
					// File.Move on .NET Framework throws if the destination exists, so the old
					// recording is deleted first.
					File.Delete(filePath);
				}
				File.Move(tempPath, filePath);

				// Re-saving a phrase replaces its entry with a new CreatedAt and expiry,
				// restarting its TTL. For example, a static phrase saved now expires after the
				// static hours, 24 by default.
				AddToIndex(cacheKey, text, voiceId, filePath, wavBytes.Length, isStatic);

				_log?.Info($"[TtsCacheManager] Saved WAV (textLength={text.Length}, voiceId={voiceId}, {wavBytes.Length} bytes, isStatic={isStatic})");
				_log?.Debug($"[TtsCacheManager] Saved WAV: {cacheKey}");
			}
			catch (Exception ex)
			{
				// If the write or move fails, the index is left unchanged. A leftover .tmp is
				// deleted by LoadIndexFromDisk at the next construction.
				_log?.Error($"[TtsCacheManager] Error saving WAV (textLength={text.Length}, voiceId={voiceId}) ({ex.GetType().Name})");
				_log?.Debug($"[TtsCacheManager] Error saving WAV (textLength={text.Length}, voiceId={voiceId}): {ex}");
				// Do not re-throw — cache write failure must not propagate to TTS caller
			}
			finally
			{
				try { fileLock.Release(); } catch (ObjectDisposedException) { }
			}

			// Cleanup runs outside the per-key lock to avoid self-deadlock
			CleanupExpired();
			EnforceMaxSize();
		}

		/// <summary>
		/// Removes oldest files until total cache size is within <see cref="_maxCacheSizeBytes"/>.
		/// </summary>
		public void EnforceMaxSize()
		{
			try
			{
				// Totals come from sizes recorded in the index; files on disk with no entry are
				// not counted.
				var totalSize = _cacheIndex.Values.Sum(i => i.FileSizeBytes);
				if (totalSize <= _maxCacheSizeBytes) return;

				_log?.Warn($"[TtsCacheManager] Cache size {totalSize / 1024 / 1024} MB exceeds limit of {_maxCacheSizeBytes / 1024 / 1024} MB");

				// Sort by: static entries last (they have longer TTL, delete dynamic first), then by creation date
				foreach (var info in _cacheIndex.Values.OrderBy(i => i.IsStatic ? 1 : 0).ThenBy(i => i.CreatedAt).ToList())
				{
					// For example, with a 50 MB limit and 53 MB indexed, removing one 2 MB dynamic
					// entry leaves 51 MB. A second removal brings it to 49 MB, and the loop stops.
					// Static entries are reached only after every dynamic entry has gone.
					if (totalSize <= _maxCacheSizeBytes) break;

					// The loop walks a ToList snapshot, so an entry removed concurrently may still
					// be visited. An entry removed or replaced since is skipped and the total recounted.
					if (!TryRemoveUnderLock(info))
					{
						totalSize = _cacheIndex.Values.Sum(i => i.FileSizeBytes);
						continue;
					}
					totalSize -= info.FileSizeBytes;
					_log?.Info($"[TtsCacheManager] Removed file by size limit ({Describe(info)})");
					_log?.Debug($"[TtsCacheManager] Removed file {info.CacheKey}");
				}
			}
			catch (Exception ex)
			{
				_log?.Error($"[TtsCacheManager] Error during cache cleanup ({ex.GetType().Name})");
				_log?.Debug($"[TtsCacheManager] Error during cache cleanup: {ex}");
			}
		}

		/// <summary>
		/// Removes expired entries from cache.
		/// </summary>
		public void CleanupExpired()
		{
			var now = DateTime.UtcNow;
			// Expired keys are gathered before any removal. Each is looked up again below because
			// another thread may already have removed it.
			var expiredKeys = _cacheIndex.Values
				.Where(i => now > i.ExpiresAt)
				.Select(i => i.CacheKey)
				.ToList();

			foreach (var key in expiredKeys)
			{
				if (_cacheIndex.TryGetValue(key, out var info) && now > info.ExpiresAt && TryRemoveUnderLock(info))
				{
					_log?.Info($"[TtsCacheManager] Removed expired file ({Describe(info)})");
					_log?.Debug($"[TtsCacheManager] Removed expired file: {key}");
				}
			}
		}

		/// <summary>
		/// Removes a specific cached phrase and its audio file.
		/// </summary>
		public void Remove(string text, Guid? voiceId)
		{
			var cacheKey = ComputeCacheKey(text, voiceId);
			RemoveByKey(cacheKey);
		}

		/// <summary>
		/// Removes a specific cached phrase by cache key.
		/// </summary>
		public void RemoveByKey(string cacheKey)
		{
			// Only indexed entries are removed; a file on disk with no index entry is left alone.
			if (_cacheIndex.TryGetValue(cacheKey, out var info))
			{
				TryDeleteFile(info.WavFilePath);
				RemoveFromIndex(cacheKey);
				_log?.Info($"[TtsCacheManager] Removed by key ({Describe(info)})");
				_log?.Debug($"[TtsCacheManager] Removed by key: {cacheKey}");
			}
		}

		/// <summary>
		/// Removes all cached phrases for the given voice ID.
		/// </summary>
		public void RemoveByVoiceId(Guid voiceId)
		{
			// Entries rebuilt by LoadIndexFromDisk have no VoiceId set, so only phrases indexed by
			// SetAsync or GetAsync since construction can match.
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
		/// Removes all cached phrases that reference the given order number (as text variant).
		/// </summary>
		public void RemoveByOrderNumber(int orderNumber)
		{
			// The invariant culture keeps the number in plain digits, so 42 becomes "42".
			RemoveByOrderNumbers(new[] { orderNumber.ToString(CultureInfo.InvariantCulture) });
		}

		/// <summary>
		/// Removes all cached phrases referencing any of the provided order number variants.
		/// </summary>
		public void RemoveByOrderNumbers(IEnumerable<string> numberVariants)
		{
			// Null input counts as no variants. Blank values are dropped, and duplicates are
			// removed after trimming, so " 7" and "7" give one variant.
			var variants = (numberVariants ?? Enumerable.Empty<string>())
				.Where(v => !string.IsNullOrWhiteSpace(v))
				.Select(v => v.Trim())
				.Distinct(StringComparer.Ordinal)
				.ToList();

			if (variants.Count == 0) return;

			// Texts that are only an integer, such as "15", are kept, so standalone number
			// recordings survive. Any other text is removed when OrderNumberMatcher.Contains
			// reports a variant in it. For entries loaded from disk, the text is the sanitized
			// lowercase part of the file name.
			var keysToRemove = _cacheIndex.Values
				.Where(i => i.Text != null
					&& !int.TryParse(i.Text.Trim(), out _)
					&& variants.Any(variant => OrderNumberMatcher.Contains(i.Text, variant)))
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
		/// Gets total size of all cached files.
		/// </summary>
		public long GetTotalSizeBytes()
		{
			return _cacheIndex.Values.Sum(i => i.FileSizeBytes);
		}

		/// <summary>
		/// Gets count of cached entries.
		/// </summary>
		public int GetEntryCount()
		{
			return _cacheIndex.Count;
		}

		#region Private Methods

		private void AddToIndex(string cacheKey, string text, Guid? voiceId, string filePath, long fileSize, bool isStatic)
		{
			// Expiry is the current time plus the static or dynamic TTL. For example, a dynamic
			// phrase saved at 10:00 UTC with a 1-hour TTL expires at 11:00. Assigning by key
			// overwrites any earlier entry.
			var ttlHours = isStatic ? _staticPhraseTtlHours : _dynamicPhraseTtlHours;
			var now = DateTime.UtcNow;

			_cacheIndex[cacheKey] = new CachedPhraseInfo
			{
				CacheKey = cacheKey,
				Text = text,
				VoiceId = voiceId,
				WavFilePath = filePath,
				CreatedAt = now,
				ExpiresAt = now.AddHours(ttlHours),
				IsStatic = isStatic,
				FileSizeBytes = fileSize
			};
		}

		private void RemoveFromIndex(string cacheKey)
		{
			// The semaphore is dropped along with the entry. A caller already holding it still
			// releases it, and later calls for the key get a new one from GetOrAdd.
			_cacheIndex.TryRemove(cacheKey, out _);
			// Clean up per-key lock to prevent unbounded growth.
			_fileLocks.TryRemove(cacheKey, out _);
		}

		/// <summary>
		/// Under the key's lock, deletes the file and entry if the index still holds this entry.
		/// </summary>
		private bool TryRemoveUnderLock(CachedPhraseInfo info)
		{
			SemaphoreSlim fileLock;
			try
			{
				fileLock = _fileLocks.GetOrAdd(info.CacheKey, _ => new SemaphoreSlim(1, 1));
				fileLock.Wait();
			}
			catch (ObjectDisposedException)
			{
				return false;
			}
			try
			{
				if (!_cacheIndex.TryGetValue(info.CacheKey, out var current) || !ReferenceEquals(current, info)) return false;
				TryDeleteFile(info.WavFilePath);
				RemoveFromIndex(info.CacheKey);
				return true;
			}
			finally
			{
				try { fileLock.Release(); } catch (ObjectDisposedException) { }
			}
		}

		private static string Describe(CachedPhraseInfo info)
		{
			// Logs carry only the text length, never the phrase itself.
			return $"textLength={info.Text?.Length ?? 0}, voiceId={info.VoiceId}, {info.FileSizeBytes} bytes, isStatic={info.IsStatic}";
		}

		/// <summary>
		/// Errors are logged and swallowed, so callers go on to drop the index entry even if the
		/// file remains.
		/// </summary>
		private void TryDeleteFile(string filePath)
		{
			try
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
			}
			catch (Exception ex)
			{
				_log?.Warn($"[TtsCacheManager] Failed to delete cache file ({ex.GetType().Name})");
				_log?.Debug($"[TtsCacheManager] Failed to delete file {filePath}: {ex.Message}");
			}
		}

		private static async Task WriteAllBytesAsync(string path, byte[] bytes)
		{
			// FileShare.None blocks other opens of the temp file during the write, and the final
			// argument requests asynchronous I/O.
			using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
			{
				await fs.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
				await fs.FlushAsync().ConfigureAwait(false);
			}
		}

		private void LoadIndexFromDisk()
		{
			try
			{
				if (!Directory.Exists(_cacheDirectory)) return;

				// Clean up orphaned .tmp files from interrupted writes
				try
				{
					// A .tmp left by a failed or interrupted save is deleted before indexing.
					// Failures here are ignored so that loading continues.
					var tmpFiles = Directory.GetFiles(_cacheDirectory, "*.tmp");
					foreach (var tmp in tmpFiles)
					{
						try { File.Delete(tmp); } catch { }
					}
					if (tmpFiles.Length > 0)
					{
						_log?.Info($"[TtsCacheManager] Cleaned up {tmpFiles.Length} orphaned .tmp file(s)");
					}
				}
				catch { }

				var wavFiles = Directory.GetFiles(_cacheDirectory, "*.wav");
				var deletedOldFormat = 0;

				foreach (var filePath in wavFiles)
				{
					try
					{
						var fileName = Path.GetFileNameWithoutExtension(filePath);

						// Delete old format files (SHA256 hashed, without voice ID suffix)
						// Old format: SHA256.wav (64 hex chars)
						// New format: text_v-{voiceId}.wav
						if (!fileName.Contains("_v-"))
						{
							_log?.Info($"[TtsCacheManager] Removing old format file (SHA256): {fileName}");
							File.Delete(filePath);
							deletedOldFormat++;
							continue;
						}

						var fileInfo = new FileInfo(filePath);

						// Extract text from filename (format: text_v-{voiceId}.wav)
						var voiceSuffixIndex = fileName.LastIndexOf("_v-", StringComparison.OrdinalIgnoreCase);
						// The text is everything before the last "_v-". If the name starts with
						// "_v-", the index is 0 and the whole name is used as text.
						var textPart = voiceSuffixIndex > 0 ? fileName.Substring(0, voiceSuffixIndex) : fileName;

						// Whether a file was static is not stored on disk, so the longer TTL
						// applies. With the defaults of 24 and 1 hours, a file expires 24 hours
						// after creation, possibly already in the past. IsStatic false makes these
						// entries the first candidates for size trimming.
						var maxTtlHours = Math.Max(_staticPhraseTtlHours, _dynamicPhraseTtlHours);
						// The key is the file name exactly as found on disk, without the
						// extension.
						_cacheIndex[fileName] = new CachedPhraseInfo
						{
							CacheKey = fileName,
							Text = textPart,
							WavFilePath = filePath,
							CreatedAt = fileInfo.CreationTimeUtc,
							ExpiresAt = fileInfo.CreationTimeUtc.AddHours(maxTtlHours),
							IsStatic = false,
							FileSizeBytes = fileInfo.Length
						};
					}
					catch
					{
						// Skip files that can't be processed
					}
				}

				// The count covers every entry indexed, including any added by other threads
				// during loading.
				_log?.Info($"[TtsCacheManager] Loaded {_cacheIndex.Count} entries from cache" + (deletedOldFormat > 0 ? $", deleted {deletedOldFormat} old format files (SHA256)" : ""));
			}
			catch (Exception ex)
			{
				_log?.Error($"[TtsCacheManager] Error loading index ({ex.GetType().Name})");
				_log?.Debug($"[TtsCacheManager] Error loading index: {ex}");
			}
		}

		#endregion
	}
}
