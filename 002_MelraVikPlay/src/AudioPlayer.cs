/*
 * Plays one order's audio on a chosen output device with NAudio and reports devices that are
 * missing or silenced. PlayAsync gets the bytes (reading filePath only if none were given),
 * resolves the device by friendly name or the system default, then holds a per-device semaphore
 * from PlaybackDeviceLock while it writes a temp file, plays it through WasapiOut and waits for
 * PlaybackStopped plus an optional pause. Cancellation is logged and rethrown, while other
 * playback errors are logged and swallowed. Volume checks send cashier messages through the
 * optional issue notifier, keyed by the configured device name.
 */
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelraVik.Play
{
    public class AudioPlayer : IDisposable
    {
        /// <summary>
        /// Used in the volume mixer message to name the application session the cashier should
        /// unmute.
        /// </summary>
        static readonly string ProcessName = Process.GetCurrentProcess().ProcessName;
        private readonly string _defaultDeviceName;
        private readonly IPluginLogger _logger;

        // Surfaces playback problems (no device, muted) to the cashier once
        // instead of for every queued sound. May be null.
        private readonly IPlaybackIssueNotifier _issueNotifier;

        public AudioPlayer(string defaultDeviceName, IPluginLogger logger, IPlaybackIssueNotifier issueNotifier = null)
        {
            _defaultDeviceName = defaultDeviceName;
            _logger = logger;
            _issueNotifier = issueNotifier;
        }

        /// <summary>
        /// The timeout is an extra pause in milliseconds after playback ends; 0 or less means none.
        /// </summary>
        public async Task PlayAsync(int orderNumber, string filePath, byte[] fileBytes, string deviceFriendlyName = null, int timeout = 0, bool useDefaultDevice = false, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Given bytes take priority over the path; a read failure is logged and the call
            // returns without throwing.
            if (fileBytes == null && !string.IsNullOrWhiteSpace(filePath))
            {
                try { fileBytes = File.ReadAllBytes(filePath); }
                catch (Exception ex) { _logger.Error($"Error reading file {filePath}: {ex.Message}"); return; }
            }
            if (fileBytes == null) { _logger.Warn($"No audio data to play for order {orderNumber}."); return; }

            var stopwatch = Stopwatch.StartNew();

            // An explicit device name overrides the default one; both may be empty, which leaves
            // only the useDefaultDevice fallback.
            string deviceKey = string.IsNullOrWhiteSpace(deviceFriendlyName) ? _defaultDeviceName : deviceFriendlyName;
            var devices = DeviceHelper.GetAudioDevices();
            var device = GetDevice(devices, deviceKey, useDefaultDevice);

            _logger.Info($"Configured device: {deviceFriendlyName} UseDefaultDevice {useDefaultDevice} Found device: {device?.DeviceFriendlyName}");
            if (device == null)
            {
                ReportDeviceNotFound(orderNumber, deviceKey, useDefaultDevice, devices);
                return;
            }

            // Serialize sounds for this physical device: two players must not open one WASAPI endpoint at once.
            var deviceLock = PlaybackDeviceLock.Get(device.ID);
            // Acquired before the try, so a cancelled wait throws without reaching the finally
            // that releases the lock.
            await deviceLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            // MediaFoundationReader reads from a file, so the audio is written to a temp file.
            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");

            _logger.Info($"Temp file: {tempFilePath}");
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                {
                    await fs.WriteAsync(fileBytes, 0, fileBytes.Length).ConfigureAwait(false);
                    await fs.FlushAsync().ConfigureAwait(false);
                }
                _logger.Info($"Temp file created: {tempFilePath}");

                using (var reader = new MediaFoundationReader(tempFilePath))
                using (var output = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, latency: 200))
                {
                    _logger.Info($"Audio duration: {reader.TotalTime.TotalSeconds:F2} sec.");
                    output.Init(reader);
                    // Runs after Init and before Play so the warning is logged for the sound about
                    // to be played.
                    CheckVolume(device, deviceKey, orderNumber);

                    // Asynchronous continuations keep the code after the await from running inline
                    // on the thread that raises PlaybackStopped.
                    var playbackTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    output.PlaybackStopped += (s, e) => playbackTcs.TrySetResult(true);

                    output.Play();
                    // Cancelling stops the output and cancels the task, so the await throws and
                    // the cancel branch below runs; disposing the registration detaches it once
                    // playback ends.
                    using (cancellationToken.Register(() => { output.Stop(); playbackTcs.TrySetCanceled(); }))
                        await playbackTcs.Task.ConfigureAwait(false);

                    stopwatch.Stop();
                    _logger.Info($"Playback completed in {stopwatch.Elapsed.TotalSeconds:F2} sec.");

                    if (timeout > 0)
                    {
                        _logger.Info($"Waiting {timeout} ms after playback...");
                        // Still inside the lock, so the next sound on the same device waits out
                        // this pause as well.
                        await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Info($"Playback for order {orderNumber} cancelled.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"{ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Cleanup errors are ignored so they cannot hide the playback result; the lock is
                // released even when playback failed.
                try { if (File.Exists(tempFilePath)) File.Delete(tempFilePath); } catch { }
                try { deviceLock.Release(); } catch (ObjectDisposedException) { }
            }
        }

        // A device can be muted or have zero volume. Playback still succeeds (we do not touch
        // the level), so the cashier hears nothing. Windows can mute either the endpoint or
        // this application's own Volume Mixer session independently.
        private void CheckVolume(MMDevice device, string deviceKey, int orderNumber)
        {
            // The endpoint check is made first; its message takes priority over the session check
            // when both report silence.
            var muted = TryGetSilenceReason(device, DeviceHelper.GetEndpointSilenceReason, "Device volume", out var silenced);
            if (silenced != null)
            {
                _logger.Warn($"Sound for order {orderNumber} is played on '{device.FriendlyName}' but will not be heard: device {silenced}. It would be audible without the volume restriction.");
            }

            var vendor = TryGetSilenceReason(device, DeviceHelper.GetProcessSessionSilenceReason, "Volume mixer", out var appSilenced);
            if (appSilenced != null)
            {
                _logger.Warn($"Sound for order {orderNumber} is played on '{device.FriendlyName}' but will not be heard: application in the Windows volume mixer {appSilenced}. It would be audible without the volume restriction.");
            }

            var key = NormalizeDeviceKey(deviceKey);
            if (silenced != null)
            {
                _issueNotifier?.Report(key, $"Voice announcement is not audible: device '{device.FriendlyName}' is muted or its volume is zero. Turn the sound on.");
            }
            else if (appSilenced != null)
            {
                _issueNotifier?.Report(key, $"Voice announcement is not audible: application '{ProcessName}' is muted in the volume mixer for device '{device.FriendlyName}'.");
            }
            else if (muted && vendor)
            {
                _issueNotifier?.Resolve(key);
            }
        }

        private bool TryGetSilenceReason(MMDevice device, Func<MMDevice, string> check, string checkName, out string reason)
        {
            try
            {
                // The check returns null when it detects no silence, otherwise a text describing
                // the reason.
                reason = check(device);
                return true;
            }
            catch (Exception ex)
            {
                reason = null;
                _logger.Warn($"[AudioPlayer] {checkName} check failed for '{device.FriendlyName}', silence cannot be detected: {ex.Message}");
                return false;
            }
        }

        // Logs the active playback devices and reports the problem for the key.
        private void ReportDeviceNotFound(int orderNumber, string deviceKey, bool useDefaultDevice, MMDevice[] devices)
        {
            var available = devices.Length == 0 ? "none" : string.Join(", ", devices.Select(d => $"'{d.FriendlyName}'"));
            string message;
            // An empty key means neither a configured nor a default name was available.
            if (string.IsNullOrWhiteSpace(deviceKey))
            {
                _logger.Error($"[AudioPlayer] Playback for order {orderNumber} skipped: no default output device found. Active devices: {available}");
                message = "Sound was not played: no active audio output device.";
            }
            else
            {
                _logger.Error($"[AudioPlayer] Playback for order {orderNumber} skipped: output device '{deviceKey}' not found among active devices (UseDefaultDevice {useDefaultDevice}). Active devices: {available}");
                message = $"Sound was not played: device '{deviceKey}' was not found. Check that it is connected and turned on.";
            }
            _issueNotifier?.Report(NormalizeDeviceKey(deviceKey), message);
        }

        /// <summary>
        /// Null and whitespace both map to "", so Report and Resolve use one key for the default
        /// device.
        /// </summary>
        private static string NormalizeDeviceKey(string deviceKey) => string.IsNullOrWhiteSpace(deviceKey) ? string.Empty : deviceKey;

        /// <summary>
        /// Exact, case-sensitive name match first. For name "Speakers" absent from the list, the
        /// result is the system default or the first device when useDefaultDevice is true,
        /// otherwise null.
        /// </summary>
        private static MMDevice GetDevice(MMDevice[] devices, string name, bool useDefaultDevice)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                var named = devices.FirstOrDefault(d => d.FriendlyName == name);
                if (named != null) return named;
            }
            if (useDefaultDevice)
                return DeviceHelper.GetDefaultAudioDevice() ?? devices.FirstOrDefault();
            return null;
        }

        /// <summary>
        /// Holds no resources, since each play creates and disposes its own reader and output.
        /// </summary>
        public void Dispose() { }
    }
}
