/*
 * Lists the active playback endpoints through NAudio's Core Audio API and fetches the default
 * multimedia playback endpoint. The default lookup turns the not-found COM error into a logged
 * warning and a null result, so callers must handle null; any other COM error is rethrown.
 */
using NAudio.CoreAudioApi;
using System.Linq;
using Brarovo.Front.Api;

namespace MelraVik.Play.Helpers
{
    public static class DeviceHelper
    {
        private static MMDeviceEnumerator CreateDeviceEnumerator()
        {
            return new MMDeviceEnumerator();
        }

        public static MMDevice[] GetAudioDevices()
        {
            var deviceEnumerator = CreateDeviceEnumerator();
            // Only active render endpoints are returned, so disabled, unplugged and capture
            // devices are left out; an empty array means there are none.
            return deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToArray();
        }

        public static MMDevice GetDefaultAudioDevice()
        {
            try
            {
                var deviceEnumerator = CreateDeviceEnumerator();
                return deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Handle specific COM exceptions (e.g., no device available)
                if (ex.HResult == unchecked((int)0x80070490)) // ERROR_NOT_FOUND - no devices found
                {
                    PluginContext.Log.Warn("No default audio endpoint found. This may occur when no audio devices are connected or enabled.");
                    return null;
                }
                throw; // Re-throw for other COM issues
            }
        }
    }
}
