/*
 * Describes how one notification is voiced: a list of sound files, an optional speech text, the
 * playback device, and optional voice and handler ids. Sound holds one file path with its own
 * enable flag.
 */
using System;
using System.Collections.Generic;
using MelraVik.Common.Enums;
using MelraVik.Common.Attributes;

namespace MelraVik.Common.Models.Configs
{
    public class SoundConfig
    {
        public string Name {get; set;}
        /// <summary>
        /// The list starts with one Sound made by the parameterless constructor, whose Path stays
        /// null because the setter never runs.
        /// </summary>
        public List<Sound> Sounds {get; set;} = new() {new Sound()};
        public string SpeechText { get; set; }
        public bool IsEnable {get; set;}
        public string DeviceName { get; set; } = "";
        public string DeviceId { get; set; }
        public DeviceType DeviceType { get; set; }
        public Guid? VoiceId { get; set; }
        public Guid? HandlerId { get; set; }
        /// <summary>
        /// Every selected playback device; null or empty means only the single device above.
        /// </summary>
        public List<SoundDevice> Devices { get; set; }
        public bool EnableSpeakMode { get; set; }
    }

    public class Sound
    {
        public Sound() { }
        public Sound(string path, bool isEnable)
        {
            Path = path;
            IsEnable = isEnable;
        }

        private string _path;

        public string Path
        {
            get => _path;
            // A null assigned here, including one passed through the two-argument constructor,
            // becomes new.mp3.
            set => _path = value ?? "new.mp3";
        }

        public bool IsEnable { get; set; }
    }
}
