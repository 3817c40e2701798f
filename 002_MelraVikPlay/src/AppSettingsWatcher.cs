/*
 * Watches one settings file and hands each successfully reread AppSettings to a callback.
 * File-system events only restart a one-shot timer, so a burst of events collapses into a single
 * Reload once the file has been quiet for the delay. Reload reads through the static Read, which
 * returns null and logs on any problem, and exceptions from the callback are logged, not thrown. A
 * dispose state shared with the callbacks stops reloads once Dispose starts.
 */
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;

namespace MelraVik.Play
{
    // Watches the settings file and re-applies the settings when the file changes.
    // All file watcher callbacks run on thread pool threads.
    public sealed class AppSettingsWatcher : IDisposable
    {
        // A single save may raise several file-system events, so the reload is delayed
        // and restarted on every event.
        const int ReloadDelayMilliseconds = 300;

        private readonly string filePath;

        private readonly Action<AppSettings> onChanged;

        private readonly IPluginLogger _logger;

        private readonly FileSystemWatcher watcher;

        private readonly Timer reloadTimer;

        /// <summary>
        /// 0 means live, 1 disposing, 2 disposed; any non-zero value makes the callbacks return
        /// early.
        /// </summary>
        private int disposeState;

        public AppSettingsWatcher(string appSettingsDirectory, string fileName, Action<AppSettings> onChanged, IPluginLogger logger)
        {
            if (appSettingsDirectory == null)
            {
                throw new ArgumentNullException(nameof(appSettingsDirectory));
            }

            this.onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
            // The logger may be null; every use below checks for that.
            _logger = logger;

            filePath = Path.Combine(appSettingsDirectory, fileName);

            // Created with Infinite due time, so it never fires until an event schedules it with
            // Change.
            reloadTimer = new Timer(_ => Reload(), null, Timeout.Infinite, Timeout.Infinite);

            try
            {
                watcher = new FileSystemWatcher(appSettingsDirectory, fileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };

                watcher.Changed += OnFileEvent;
                watcher.Created += OnFileEvent;
                watcher.Renamed += OnFileEvent;

                // Events start only after all handlers are attached, so no early event is missed
                // by a handler.
                watcher.EnableRaisingEvents = true;
            }
            catch
            {
                // If the watcher fails to start, both objects are disposed before rethrowing,
                // since the caller gets no instance to dispose.
                watcher?.Dispose();
                reloadTimer.Dispose();

                throw;
            }
        }

        private bool IsDisposed => Volatile.Read(ref disposeState) != 0;

        public void Dispose()
        {
            // Only the first caller moves the state from 0 to 1; later or concurrent calls return
            // at once.
            if (Interlocked.CompareExchange(ref disposeState, 1, 0) != 0)
            {
                return;
            }

            try
            {
                try
                {
                    // Events are turned off before disposal so no new OnFileEvent is raised while
                    // the timer is being torn down.
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.Error("[AppSettingsWatcher] Error on dispose AppSettings.json watcher", ex);
                }

                try
                {
                    reloadTimer.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.Error("[AppSettingsWatcher] Error on dispose AppSettings.json reload timer", ex);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("[AppSettingsWatcher] Error on dispose", ex);
            }
            finally
            {
                // Runs even if disposal threw, so the state always ends at 2.
                Interlocked.Exchange(ref disposeState, 2);
            }
        }

        public static AppSettings Read(string path, IPluginLogger logger)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the file be read while another process still
                // holds it open for writing, which happens when the change event fires mid-save.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    var appSettingsRoot = JsonConvert.DeserializeObject<AppSettingsRoot>(reader.ReadToEnd());
                    // A file with JSON but no AppSettings section yields null here, the same
                    // result as a read failure.
                    var appSettings = appSettingsRoot?.AppSettings;

                    if (appSettings == null && logger != null)
                    {
                        logger.Warn($"[AppSettingsWatcher] {path} has no AppSettings section, settings are not reloaded");
                    }

                    return appSettings;
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Error($"[AppSettingsWatcher] Failed to read {path}, settings are not reloaded", ex);
                }

                return null;
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                // Restarts the one-shot countdown. For events at 0, 100 and 200 ms, each Change
                // pushes the due time out, so Reload runs once at about 500 ms.
                reloadTimer.Change(ReloadDelayMilliseconds, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // The timer was disposed while an event callback was in flight.
            }
        }

        private void Reload()
        {
            if (IsDisposed)
            {
                return;
            }

            var appSettings = Read(filePath, _logger);

            // A null read keeps the currently applied settings; the callback is not called with
            // null.
            if (appSettings == null)
            {
                return;
            }

            try
            {
                // Runs on a timer thread, so the callback must be safe to call off the caller's
                // thread.
                onChanged.Invoke(appSettings);
            }
            catch (Exception ex)
            {
                _logger?.Error("[AppSettingsWatcher] Failed to apply reloaded settings", ex);
            }
        }
    }
}
