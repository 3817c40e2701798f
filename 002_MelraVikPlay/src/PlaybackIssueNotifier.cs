using MelraVik.Play.Interfaces;
using System;
using System.Collections.Generic;

namespace MelraVik.Play
{
    // Shows one cashier warning per problem instead of one per voice announcement.
    // Warnings are deduplicated by message per device key.
    //
    // A message is shown again once it has been suppressed for the repeat interval, so the
    // cashier is still reminded while the announcements keep failing.
    public class PlaybackIssueNotifier : IPlaybackIssueNotifier
    {
        public static readonly TimeSpan DefaultRepeatInterval = TimeSpan.FromMinutes(30);

        private readonly Action<string> _showWarning;
        private readonly IPluginLogger _logger;
        private readonly TimeSpan _repeatInterval;
        private readonly Func<DateTime> _utcNow;
        private readonly object _sync = new object();
        private readonly Dictionary<string, ShownWarning> _shown = new Dictionary<string, ShownWarning>(StringComparer.Ordinal);

        public PlaybackIssueNotifier(Action<string> showWarning, IPluginLogger logger, TimeSpan? repeatInterval = null, Func<DateTime> utcNow = null)
        {
            _showWarning = showWarning ?? throw new ArgumentNullException(nameof(showWarning));
            _logger = logger;
            _repeatInterval = repeatInterval ?? DefaultRepeatInterval;
            // Injectable clock so the repeat interval can be tested without waiting.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Empty or whitespace messages are ignored. A null device key is treated as empty.
        /// </summary>
        public void Report(string deviceKey, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var key = deviceKey ?? string.Empty;
            // The warning is marked shown before it is displayed. If displaying it throws, it
            // stays suppressed until the interval passes.
            if (!TryMarkShown(key, message))
            {
                return;
            }

            try
            {
                _showWarning(message);
                _logger?.Info($"[PlaybackIssueNotifier] Playback warning shown to cashier for device '{key}'");
            }
            catch (Exception ex)
            {
                _logger?.Warn($"[PlaybackIssueNotifier] Failed to show playback warning for device '{key}': {ex}");
            }
        }

        /// <summary>
        /// Forgets the key's warning, so the next report for that device is shown at once.
        /// </summary>
        public void Resolve(string deviceKey)
        {
            lock (_sync)
            {
                _shown.Remove(deviceKey ?? string.Empty);
            }
        }

        // Shown once per key+message, except after repeatInterval of continuous suppression,
        // when the same message is shown again and the suppression window starts over.
        private bool TryMarkShown(string key, string message)
        {
            var now = _utcNow();
            lock (_sync)
            {
                if (_shown.TryGetValue(key, out var current)
                    && current.Message == message
                    && now - current.ShownAtUtc < _repeatInterval)
                {
                    return false;
                }

                _shown[key] = new ShownWarning(message, now);
                return true;
            }
        }

        private sealed class ShownWarning
        {
            public ShownWarning(string message, DateTime shownAtUtc)
            {
                Message = message;
                ShownAtUtc = shownAtUtc;
            }

            public string Message { get; }

            public DateTime ShownAtUtc { get; }
        }
    }
}
