using System;
using System.Collections.Generic;
using System.Threading;

namespace MelraVik.Play
{
    // Playback serialization per physical output device, so several WasapiOut instances
    // do not open the same endpoint at once. One instance per device id; locks of
    // different devices stay independent of each other.
    public static class PlaybackDeviceLock
    {
        // Fallback key for the case when no endpoint id is reported.
        public const string UnknownDeviceKey = "default";

        /// <summary>
        /// Entries are created on demand and never removed before process exit, so each device
        /// keeps one semaphore for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, SemaphoreSlim> Locks =
            new Dictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

        static PlaybackDeviceLock()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => ReleaseAll();
        }

        /// <summary>
        /// Null and empty ids share the "default" lock, so devices with no id are serialized
        /// together.
        /// </summary>
        public static string ResolveKey(string deviceId) => string.IsNullOrEmpty(deviceId) ? UnknownDeviceKey : deviceId;

        public static SemaphoreSlim Get(string deviceId)
        {
            var key = ResolveKey(deviceId);
            // Guards the dictionary so two callers for a new id get the same semaphore.
            lock (Locks)
            {
                if (!Locks.TryGetValue(key, out var semaphore))
                {
                    semaphore = new SemaphoreSlim(1, 1);
                    Locks[key] = semaphore;
                }
                return semaphore;
            }
        }

        // Disposes and forgets every lock.
        private static void ReleaseAll()
        {
            lock (Locks)
            {
                foreach (var semaphore in Locks.Values)
                {
                    try { semaphore.Dispose(); } catch (ObjectDisposedException) { }
                }
                Locks.Clear();
            }
        }
    }
}
