// Stand-in for the Windows audio endpoint layer (Core Audio devices), used where the build is not
// on Windows. Output devices are named by MELRAVIK_AUDIO_DEVICES (';' list; one device "Default"
// when unset, none when set empty); the first one is the default endpoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render = 0,
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1,
    }

    public enum Role
    {
        Multimedia = 1,
    }

    public enum AudioClientShareMode
    {
        Shared = 0,
    }

    public class MMDevice
    {
        internal MMDevice(string name, bool muted)
        {
            FriendlyName = name;
            ID = "{0.0.0.00000000}.{" + new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))) + "}";
            AudioEndpointVolume = new AudioEndpointVolume(muted);
            AudioSessionManager = new AudioSessionManager();
        }

        public string ID { get; }

        public string FriendlyName { get; }

        public string DeviceFriendlyName => FriendlyName;

        public AudioEndpointVolume AudioEndpointVolume { get; }

        public AudioSessionManager AudioSessionManager { get; }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
            => new MMDeviceCollection(ReadDevices());

        // As on Windows, no endpoint fails with HRESULT 0x80070490 (element not found).
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
            => ReadDevices().FirstOrDefault()
               ?? throw new COMException("Element not found.", unchecked((int)0x80070490));

        private static List<MMDevice> ReadDevices()
        {
            var names = Environment.GetEnvironmentVariable("MELRAVIK_AUDIO_DEVICES") is { } list
                ? SplitList(list)
                : new[] { "Default" };
            var muted = SplitList(Environment.GetEnvironmentVariable("MELRAVIK_AUDIO_MUTED") ?? string.Empty);
            return names.Select(name => new MMDevice(name, muted.Contains(name))).ToList();
        }

        private static string[] SplitList(string list)
            => list.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
