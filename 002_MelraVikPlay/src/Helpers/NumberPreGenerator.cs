/*
 * Keeps generated audio per order number and generates numbers ahead in a window that only grows.
 * InitializeAsync fills the range from the lowest active number to 100 above it.
 * GetNumberAudioAsync serves from the cache or generates on demand, then extends the window when
 * the number is close to its end, waiting for that generation before it returns. Audio lives in a
 * concurrent dictionary, while _windowEnd is read and written under _lock. Window filling uses the
 * batch delegate when one was given, and otherwise single calls, at most five at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Play;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Helpers
{
    public class NumberPreGenerator
    {
        private int _windowEnd;

        private readonly Func<string, Task<byte[]>> _generateSingleFunc;
        private readonly Func<List<string>, Task<Dictionary<string, byte[]>>> _generateBatchFunc;
        private readonly IPluginLogger _log;

        /// <summary>
        /// Keyed by order number. RemoveNumber can delete entries without moving the window, so a
        /// removed number is later regenerated on demand.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte[]> _cache = new ConcurrentDictionary<int, byte[]>();
        private readonly object _lock = new object();

        private const int WindowBuffer = 100;
        /// <summary>
        /// Expansion triggers once a requested number is within this distance of the window end.
        /// </summary>
        private const int ExpandThreshold = 10;

        public NumberPreGenerator(
            Func<string, Task<byte[]>> generateSingleFunc,
            Func<List<string>, Task<Dictionary<string, byte[]>>> generateBatchFunc = null,
            IPluginLogger log = null)
        {
            _generateSingleFunc = generateSingleFunc ?? throw new ArgumentNullException(nameof(generateSingleFunc));
            _generateBatchFunc = generateBatchFunc;
            _log = log;
        }

        public async Task InitializeAsync(int minActiveOrderNumber)
        {
            if (minActiveOrderNumber < 0) minActiveOrderNumber = 0;

            int start = minActiveOrderNumber;
            int end = start + WindowBuffer;

            _log?.Info($"[NumberPreGenerator] Init: window [{start}..{end}], buffer={WindowBuffer}");

            await EnsureWindowAsync(start, end).ConfigureAwait(false);
        }

        /// <summary>
        /// Exceptions from the single-generation delegate reach the caller here. A null result is
        /// logged, returned and not cached.
        /// </summary>
        public async Task<byte[]> GetNumberAudioAsync(int orderNumber)
        {
            if (_cache.TryGetValue(orderNumber, out var audio))
            {
                // On a hit with window end 100, order 95 satisfies 95 >= 90 and fills 101..200
                // before the audio is returned.
                await MaybeExpandWindowAsync(orderNumber).ConfigureAwait(false);
                return audio;
            }

            _log?.Info($"[NumberPreGenerator] Cache miss for order #{orderNumber}, generating on demand");

            byte[] newAudio = await _generateSingleFunc(orderNumber.ToString()).ConfigureAwait(false);
            if (newAudio != null)
            {
                _cache[orderNumber] = newAudio;
                await MaybeExpandWindowAfterMissAsync(orderNumber).ConfigureAwait(false);
            }
            else
            {
                _log?.Warn($"[NumberPreGenerator] Failed to generate audio for order #{orderNumber}");
            }

            return newAudio;
        }

        /// <summary>
        /// Returns silently when the number was not cached.
        /// </summary>
        public void RemoveNumber(int orderNumber)
        {
            if (_cache.TryRemove(orderNumber, out _))
            {
                _log?.Info($"[NumberPreGenerator] Removed order #{orderNumber} from cache");
            }
        }
        public int CachedCount => _cache.Count;
        public int WindowEnd { get { lock (_lock) return _windowEnd; } }

        /// <summary>
        /// Both bounds are inclusive, so Init(0) requests 101 numbers, 0..100.
        /// </summary>
        private async Task EnsureWindowAsync(int start, int end)
        {
            var numbersToGenerate = new List<int>();

            for (int n = start; n <= end; n++)
            {
                if (!_cache.ContainsKey(n))
                    numbersToGenerate.Add(n);
            }

            if (numbersToGenerate.Count == 0)
            {
                // Nothing is missing, so only the window end moves; Math.Max keeps it from
                // shrinking.
                lock (_lock) { _windowEnd = Math.Max(_windowEnd, end); }
                return;
            }

            _log?.Info($"[NumberPreGenerator] Generating {numbersToGenerate.Count} numbers ({numbersToGenerate.First()}..{numbersToGenerate.Last()})");

            if (_generateBatchFunc != null)
            {
                var numStrings = numbersToGenerate.Select(n => n.ToString()).ToList();
                var batchResults = await _generateBatchFunc(numStrings).ConfigureAwait(false);

                // Results are keyed by string and parsed back to int; unparsable keys and null
                // audio are skipped, and numbers absent from the result stay uncached.
                foreach (var kvp in batchResults)
                {
                    if (int.TryParse(kvp.Key, out int num) && kvp.Value != null)
                        _cache[num] = kvp.Value;
                }
            }
            else
            {
                // Caps concurrent single calls at five. Each failure is logged and does not stop
                // the others, and uncached numbers fall back to on-demand generation later.
                var semaphore = new SemaphoreSlim(5);
                await Task.WhenAll(numbersToGenerate.Select(async num =>
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        var audio = await _generateSingleFunc(num.ToString()).ConfigureAwait(false);
                        if (audio != null)
                            _cache[num] = audio;
                        else
                            _log?.Warn($"[NumberPreGenerator] Failed to generate audio for number {num}");
                    }
                    catch (Exception ex)
                    {
                        _log?.Error($"[NumberPreGenerator] Error generating number {num}: {ex.Message}");
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                })).ConfigureAwait(false);
            }

            // The end advances even if some numbers failed. An exception from the batch delegate
            // is not caught here and leaves the end unchanged.
            lock (_lock)
            {
                _windowEnd = Math.Max(_windowEnd, end);
            }

            _log?.Info($"[NumberPreGenerator] Window expanded to [{start}..{end}], cached: {_cache.Count}");
        }

        private async Task MaybeExpandWindowAsync(int orderNumber)
        {
            int currentEnd;
            lock (_lock) { currentEnd = _windowEnd; }

            // A window end of zero or less means InitializeAsync has not set one, so hits never
            // expand.
            if (currentEnd <= 0)
                return;

            if (orderNumber >= currentEnd - ExpandThreshold)
            {
                int newEnd = currentEnd + WindowBuffer;
                _log?.Info($"[NumberPreGenerator] Order #{orderNumber} approaching window end ({currentEnd}), expanding to {newEnd}");
                await EnsureWindowAsync(currentEnd + 1, newEnd).ConfigureAwait(false);
            }
        }

        private async Task MaybeExpandWindowAfterMissAsync(int orderNumber)
        {
            int currentEnd;
            lock (_lock) { currentEnd = _windowEnd; }

            // A zero end means no window yet, so the first miss starts one at that number: a miss
            // for 37 fills 37..137.
            if (currentEnd == 0)
            {
                int newEnd = orderNumber + WindowBuffer;
                _log?.Info($"[NumberPreGenerator] First number #{orderNumber}, setting window to {newEnd}");
                await EnsureWindowAsync(orderNumber, newEnd).ConfigureAwait(false);
                return;
            }

            if (orderNumber > currentEnd - ExpandThreshold)
            {
                // A number past the end widens the window beyond it: with end 100, a miss for 250
                // gives 350 and fills 101..350.
                int newEnd = Math.Max(orderNumber, currentEnd) + WindowBuffer;
                _log?.Info($"[NumberPreGenerator] Cache miss for #{orderNumber} near window end, expanding to {newEnd}");
                await EnsureWindowAsync(currentEnd + 1, newEnd).ConfigureAwait(false);
            }
        }
    }
}
