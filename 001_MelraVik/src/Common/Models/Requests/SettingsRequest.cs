/*
 * Carries a terminal's settings request: its id, name, master terminal type, output devices and
 * revision. The member names are lower-case as they stand.
 */
using System;

namespace MelraVik.Common.Models.Requests
{
    public class SettingsRequest
    {
        public Guid terminalId { get; set; } 
        public string terminalName { get; set; }
        public string masterTerminalType { get; set; } 
        public Device[] outputDevices { get; set; }
        public int revision { get; set; } 
    }

    public class Device
    {
        public string realId { get; set; }
        public string name { get; set; }
        /// <summary>
        /// This starts as an empty array, unlike outputDevices, which stays null until set.
        /// </summary>
        public Property[] properties { get; set; } = Array.Empty<Property>();
    }

    public class Property
    {
        public string additionalProp { get; set; }
    }
}
