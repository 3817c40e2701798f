using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using Newtonsoft.Json;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Last known settings of <b>Arrivals displays</b>, persisted to disk.
    /// Every received Arrivals settings document is remembered per display <i>Code</i>, so the
    /// remembered settings can be used when no fresh settings are available yet.
    /// Fresh settings replace the remembered document automatically.
    /// </summary>
    public class ArrivalsKnownDisplays
    {
        private readonly IPluginLogger _logger;
        private readonly string filePath;
        private readonly Func<DateTime> utcNow;
        /// <summary>
        /// Codes are trimmed before use as keys and compared case-insensitively, so " a1" and "A1"
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, ArrivalsKnownDisplay> displays = new Dictionary<string, ArrivalsKnownDisplay>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();
        private bool saveFailed;

        /// <param name="logger">Logger.</param>
        /// <param name="filePath">Storage file path; <c>null</c> or empty disables persistence.</param>
        /// <param name="utcNow">UTC clock (injected for unit tests).</param>
        public ArrivalsKnownDisplays(IPluginLogger logger, string filePath, Func<DateTime> utcNow = null)
        {
            _logger = logger;
            this.filePath = filePath;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            // Loading happens in the constructor, and a bad file is only logged, so the instance
            // may start empty.
            Load();
        }

        /// <summary>
        /// Remembers all displays carried by the received settings document.
        /// </summary>
        public void Remember(ArrivalsSoundSettings settings)
        {
            if (settings?.Displays == null)
            {
                return;
            }

            // Remember and Find share the dictionary and the saveFailed flag, so both take this
            // lock.
            lock (sync)
            {
                var now = utcNow();
                var changed = saveFailed; // retry the disk save while the last one failed
                // Displays without a Code are skipped. If a document repeats a code, the later
                // display wins.
                foreach (var display in settings.Displays.Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Code)))
                {
                    changed |= RememberDisplay(display, settings.SchemaVersion, now);
                }

                // Saving only on change keeps repeated identical documents from rewriting the
                // file.
                if (changed)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Returns the remembered settings of a display, or <c>null</c> when it was never served.
        /// </summary>
        /// <param name="displayCode">Display <i>Code</i>.</param>
        /// <param name="schemaVersion">Schema version of the remembered settings.</param>
        public ArrivalsDisplaySettings Find(string displayCode, out int schemaVersion)
        {
            // The out value is 0 on every miss, so callers always get a defined value.
            schemaVersion = 0;
            if (string.IsNullOrWhiteSpace(displayCode))
            {
                return null;
            }

            lock (sync)
            {
                if (!displays.TryGetValue(displayCode.Trim(), out var entry))
                {
                    return null;
                }

                schemaVersion = entry.SchemaVersion;
                // This returns the stored instance itself, so changes a caller makes to it show up
                // in memory.
                return entry.Display;
            }
        }

        private bool RememberDisplay(ArrivalsDisplaySettings display, int schemaVersion, DateTime now)
        {
            var code = display.Code.Trim();
            // Equality is judged by comparing serialized JSON. An identical display keeps its old
            // ReceivedAtUtc, so that time marks the last content change.
            if (displays.TryGetValue(code, out var current)
                && current.SchemaVersion == schemaVersion
                && JsonConvert.SerializeObject(current.Display) == JsonConvert.SerializeObject(display))
            {
                return false;
            }

            displays[code] = new ArrivalsKnownDisplay
            {
                SchemaVersion = schemaVersion,
                ReceivedAtUtc = now,
                Display = display,
            };
            return true;
        }

        private void Load()
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                // A file holding the literal null deserializes to null and is treated as an empty
                // list.
                var stored = JsonConvert.DeserializeObject<List<ArrivalsKnownDisplay>>(File.ReadAllText(filePath))
                             ?? new List<ArrivalsKnownDisplay>();
                // Entries without a display Code are dropped. For a duplicate code, the last entry
                // in the file wins.
                foreach (var entry in stored.Where(k => !string.IsNullOrWhiteSpace(k?.Display?.Code)))
                {
                    displays[entry.Display.Code.Trim()] = entry;
                }

                var known = displays.Values.Select(d => $"{d.Display.Code} (schemaVersion={d.SchemaVersion}, received {d.ReceivedAtUtc:yyyy-MM-dd HH:mm:ss} UTC)");
                _logger?.Info($"[Arrivals] Last known settings of {displays.Count} Arrivals display(s) loaded: {string.Join(", ", known)}");
            }
            catch (Exception ex)
            {
                _logger?.Warn($"[Arrivals] Failed to load last known Arrivals display settings from '{filePath}': {ex}");
            }
        }

        private void Save()
        {
            try
            {
                // With no path, nothing is written but saveFailed is cleared, so the settings live
                // only in memory.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    ReplaceFile(JsonConvert.SerializeObject(displays.Values.ToList(), Formatting.Indented));
                }

                saveFailed = false;
            }
            catch (Exception ex)
            {
                // log once: the next Remember() retries the save
                if (!saveFailed)
                {
                    _logger?.Warn($"[Arrivals] Failed to save last known Arrivals display settings to '{filePath}': {ex}");
                }

                saveFailed = true;
                TryDelete(filePath + ".tmp");
            }
        }

        /// <summary>
        /// Crash-safe atomic replace: write a synced temp file (<c>Flush(true)</c>), then
        /// <c>File.Replace</c> — there is never a moment with neither the old nor the new file.
        /// </summary>
        private void ReplaceFile(string content)
        {
            var tempPath = filePath + ".tmp";
            WriteDurably(tempPath, content);
            // File.Replace requires an existing destination, so the first save moves the temp file
            // instead. A null backup path means no backup copy is kept.
            if (File.Exists(filePath))
            {
                File.Replace(tempPath, filePath, null);
            }
            else
            {
                File.Move(tempPath, filePath);
            }
        }

        private static void WriteDurably(string path, string content)
        {
            // FileMode.Create truncates any leftover .tmp from an earlier failed save.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(content);
                writer.Flush();
                // flush to disk before the File.Replace, so a power cut between the two steps
                // cannot leave an empty visible file instead of the previous one
                stream.Flush(true);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // transient file lock (e.g. antivirus scan) — leftover .tmp is overwritten by the next save
            }
            catch (UnauthorizedAccessException)
            {
                // transient
            }
        }
    }
}
