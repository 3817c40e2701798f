/*
 * Converts every audio device returned by DeviceHelper into a Device DTO carrying its ID and
 * friendly name. Each DTO gets a single property string marking whether it is the default device.
 * Interpolating a bool yields "isDefault:True" or "isDefault:False". When no default device is
 * found, every device is marked False. Otherwise only the device whose ID matches the default
 * device's ID is marked True.
 */
using MelraVik.Common.Models.Requests;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using NAudio.CoreAudioApi;
using System.Linq;

namespace Brarovo.Front.Api.MelraVik.Infrastructure
{
    public class AudioPlayerService : IAudioPlayerInterface
    {
        public Device[] GetAudioDevicesWithDefault()
        {
            var devices = DeviceHelper.GetAudioDevices();
            var defaultDevice = DeviceHelper.GetDefaultAudioDevice();
            if (defaultDevice is null)
                return devices.Select(device => new Device
                {
                    realId = device.ID,
                    name = device.FriendlyName,
                    properties = new Property[]
                    {
                        new Property { additionalProp = $"isDefault:{false}" }
                    }
                }).ToArray();

            return devices.Select(device => new Device
            {
                realId = device.ID,
                name = device.FriendlyName,
                properties = new Property[]
                {
                    new Property { additionalProp = $"isDefault:{device.ID == defaultDevice.ID}" }
                }
            }).ToArray();
        }
    }
}
