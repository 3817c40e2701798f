using MelraVik.Common.Enums;

namespace MelraVik.Common.Models.Configs
{
    /// <summary>
    /// One playback device of a sound config. RefDisplayHash ("terminalId:displayCode") binds a
    /// local device to an Arrivals display; it is null when the device has no binding.
    /// </summary>
    public class SoundDevice
    {
        public string DeviceName { get; set; }
        public string DeviceId { get; set; }
        public DeviceType DeviceType { get; set; }
        public string RefDisplayHash { get; set; }
    }
}
