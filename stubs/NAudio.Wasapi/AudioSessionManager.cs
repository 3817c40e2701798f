// Stand-in for the Windows audio endpoint layer (per-application audio sessions), used where the
// build is not on Windows: each device has one session, of the current process, not muted and at
// full volume.
using System;

namespace NAudio.CoreAudioApi
{
    public class AudioSessionManager
    {
        public SessionCollection Sessions { get; } = new SessionCollection();

        public void RefreshSessions()
        {
        }
    }

    public class SessionCollection
    {
        private readonly AudioSessionControl[] _sessions = { new AudioSessionControl() };

        public AudioSessionControl this[int index] => _sessions[index];

        public int Count => _sessions.Length;
    }

    public class AudioSessionControl
    {
        public uint GetProcessID => (uint)Environment.ProcessId;

        public SimpleAudioVolume SimpleAudioVolume { get; } = new SimpleAudioVolume();
    }

    public class SimpleAudioVolume
    {
        public bool Mute => false;

        public float Volume => 1.0f;
    }
}
