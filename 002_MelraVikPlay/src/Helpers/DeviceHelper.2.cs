/*
 * Wraps NAudio's Core Audio API to list active playback devices, get the default multimedia output
 * and explain why output might be inaudible. GetSilenceReason is the shared rule for both the
 * whole endpoint and this process's own audio sessions: muted comes first, then a volume under 1%,
 * and otherwise the result is null.
 */
using NAudio.CoreAudioApi;
using Brarovo.Front.Api;

namespace MelraVik.Play.Helpers
{
    public static class DeviceHelper
    {
        public const float SilentVolumeThreshold = 0.01f;

        private static MMDeviceEnumerator CreateDeviceEnumerator()
        {
            return new MMDeviceEnumerator();
        }

        public static MMDevice[] GetAudioDevices()
        {
            var deviceEnumerator = CreateDeviceEnumerator();
            MMDevice[] result = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToArray();
            return result;
        }

        public static string GetSilenceReason(bool isMuted, float volumeScalar)
        {
            if (isMuted)
            {
                return "muted";
            }

            if (volumeScalar < SilentVolumeThreshold)
            {
                // Shown as a whole percentage; e.g. 0.004 prints "volume is 0%".
                return $"volume is {volumeScalar * 100:0}%";
            }

            return null;
        }

        public static string GetEndpointSilenceReason(MMDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var endpointVolume = device.AudioEndpointVolume;
            return GetSilenceReason(
                isMuted: endpointVolume.Mute,
                volumeScalar: endpointVolume.MasterVolumeLevelScalar);
        }

        public static string GetProcessSessionSilenceReason(MMDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var currentProcessId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            var sessionManager = device.AudioSessionManager;
            // Refreshed before reading so that sessions opened since the last query are included.
            sessionManager.RefreshSessions();

            var sessions = sessionManager.Sessions;
            for (int index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                // Only sessions owned by the current process are checked, and the first one that
                // is muted or nearly silent decides the result.
                if (session.GetProcessID != currentProcessId)
                {
                    continue;
                }

                var simpleAudioVolume = session.SimpleAudioVolume;
                var reason = GetSilenceReason(
                    isMuted: simpleAudioVolume.Mute,
                    volumeScalar: simpleAudioVolume.Volume);
                if (reason != null)
                {
                    return reason;
                }
            }

            return null;
        }

        public static MMDevice GetDefaultAudioDevice()
        {
            try
            {
                var deviceEnumerator = CreateDeviceEnumerator();
                MMDevice result = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                return result;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // This HResult is handled as the missing-endpoint case, with a warning logged and
                // null returned; all other COM errors propagate.
                if (ex.HResult == unchecked((int)0x80070490))
                {
                    PluginContext.Log.Warn("No default audio endpoint found. This may occur when no audio devices are connected or enabled.");
                    return null;
                }
                throw;
            }
        }
    }
}
