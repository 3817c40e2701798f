// Stand-in for the Windows audio endpoint layer (endpoint volume), used where the build is not on
// Windows: a device is muted when MELRAVIK_AUDIO_MUTED (';' list) names it, and at full volume.
namespace NAudio.CoreAudioApi
{
    public class AudioEndpointVolume
    {
        internal AudioEndpointVolume(bool mute) => Mute = mute;

        public bool Mute { get; }

        public float MasterVolumeLevelScalar => 1.0f;
    }
}
