/*
 * Contract that returns the available audio devices as a Device array.
 */
using MelraVik.Common.Models.Requests;

namespace MelraVik.Play.Interfaces
{
    public interface IAudioPlayerInterface
    {
        Device[] GetAudioDevicesWithDefault();
    }
}
