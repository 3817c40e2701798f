/*
 * Lists audio output endpoints through NAudio's Core Audio wrapper and reports why playback would
 * be inaudible. GetEndpointSilenceReason checks the device's master mute and volume, while
 * GetProcessSessionSilenceReason checks only this process's audio sessions on that device. Both
 * map to the same reason strings through GetSilenceReason, and null means no reason for silence
 * was found. Each call creates a new MMDeviceEnumerator.
 */
using System.Linq;
using NAudio.CoreAudioApi;
using Brarovo.Front.Api;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Помощник для работы с аудиоустройствами.
    /// </summary>
    public static class DeviceHelper
    {
        /// <summary>
        /// Порог громкости, ниже которого устройство считается беззвучным.
        /// </summary>
        public const float SilentVolumeThreshold = 0.01f;

        /// <summary>
        /// Создает перечислитель аудиоустройств.
        /// </summary>
        /// <returns>Перечислитель аудиоустройств.</returns>
        private static MMDeviceEnumerator CreateDeviceEnumerator()
    => new MMDeviceEnumerator();

        /// <summary>
        /// Получение списка всех активных аудиоустройств.
        /// </summary>
        /// <returns>Массив активных аудиоустройств.</returns>
        public static MMDevice[] GetAudioDevices()
            => CreateDeviceEnumerator()
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .ToArray();

        /// <summary>
        /// Возвращает причину тишины (mute или громкость ниже порога) или null, если звук слышен.
        /// </summary>
        public static string GetSilenceReason(bool isMuted, float volumeScalar)
        {
            if (isMuted)
                return "muted";

            // Mute takes precedence over volume; below 1% the reason shows the rounded percent,
            // e.g. 0.004 gives "volume is 0%".
            if (volumeScalar < SilentVolumeThreshold)
                return $"volume is {volumeScalar * 100:0}%";

            return null;
        }

        /// <summary>
        /// Причина тишины на уровне устройства: mute или низкая общая громкость endpoint-а.
        /// </summary>
        public static string GetEndpointSilenceReason(MMDevice device)
        {
            if (device == null)
                return null;

            var volume = device.AudioEndpointVolume;
            return GetSilenceReason(volume.Mute, volume.MasterVolumeLevelScalar);
        }
        /// <summary>
        /// Отдельно учитывает Windows Core Audio mute/volume аудиосессий текущего процесса на устройстве.
        /// Если сессий процесса нет, возвращается null.
        /// </summary>
        public static string GetProcessSessionSilenceReason(MMDevice device)
        {
            if (device == null)
                return null;

            // Sessions are matched by the current process id, so other applications' muted
            // sessions on the same device are ignored.
            var processId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            var sessionManager = device.AudioSessionManager;
            // Refreshing first makes sessions opened since the last query visible.
            sessionManager.RefreshSessions();
            var sessions = sessionManager.Sessions;

            // The first session of this process that is muted or quiet decides the result; an
            // audible session does not outweigh a silent one.
            for (int i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                if (session.GetProcessID != processId)
                    continue;
                var volume = session.SimpleAudioVolume;
                var reason = GetSilenceReason(volume.Mute, volume.Volume);
                if (reason != null)
                    return reason;
            }

            return null;
        }
        /// <summary>
        /// Получение аудиоустройства по умолчанию.
        /// </summary>
        /// <returns>Аудиоустройство по умолчанию или null, если оно не найдено.</returns>
        public static MMDevice GetDefaultAudioDevice()
        {
            // Only the HRESULT in the filter becomes a logged warning and a null result; other COM
            // errors still reach the caller.
            try
            {
                return CreateDeviceEnumerator()
                    .GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch (System.Runtime.InteropServices.COMException ex)
                when (ex.HResult == unchecked((int)0x80070490))
            {
                PluginContext.Log.Warn("No default audio endpoint found. This may occur when no audio devices are connected or enabled.");
                return null;
            }
        }
    }
}
