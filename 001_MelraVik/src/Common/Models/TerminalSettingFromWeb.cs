using System;
using System.Collections.Generic;

namespace MelraVik.Common.Models
{
    /// <summary>
    /// The lists are not initialised, so they are null when the payload omits them.
    /// </summary>
    public class TerminalSettingFromWeb
    {
        public Guid TerminalId { get; set; }
        public string DefaultOutputDeviceHash { get; set; }
        public List<OutputDevice> OutputDevices { get; set; } 
        public List<EventHandler> EventHandlers { get; set; } 
        public List<EventDescription> Events { get; set; } 
        public List<RefDisplay> RefDisplays { get; set; }
    }

    /// <summary>
    /// Binds an output device of an event handler to one display, DisplayHash being
    /// "terminalId:displayCode".
    /// </summary>
    public class RefDisplay
    {
        public string EventHandlerId { get; set; }
        public string OutputDeviceHash { get; set; }
        public string DisplayHash { get; set; }
    }

    public class OutputDevice
    {
        public string Hash { get; set; }
        public string Type { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Arrivals devices only: the module, its login and the displays it drives.
        /// </summary>
        public int ArrivalsModuleId { get; set; }
        public string ArrivalsLogin { get; set; }
        public List<DisplayInfo> Displays { get; set; }
    }

    /// <summary>
    /// One display of an Arrivals output device and the event handlers that it voices.
    /// </summary>
    public class DisplayInfo
    {
        public string DisplayCode { get; set; }
        public string DisplayId { get; set; }
        public string DisplayName { get; set; }
        public List<Guid> HandlerIds { get; set; }
        public string AudioOutput { get; set; }
    }

    /// <summary>
    /// Inside this namespace, this type hides System.EventHandler. Code that imports both System
    /// and this namespace must qualify the name.
    /// </summary>
    public class EventHandler
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string VoiceType { get; set; }
        public string FileUrl { get; set; }
        public Guid? VoiceId { get; set; }
        public string TTS { get; set; }
        public string OutputDeviceHash { get; set; }
        public List<string> OutputDeviceHashes { get; set; }
        public List<Guid> EventIds { get; set; }
        public object Properties { get; set; }
    }
    
    public class EventDescription
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public object Properties { get; set; }
    }
}
