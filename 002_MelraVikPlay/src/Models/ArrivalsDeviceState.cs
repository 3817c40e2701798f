/*
 * Plain settable record for one device entry: a module number, a login, display code, id and name,
 * a list of handler GUIDs and an audio output string.
 */
using System;
using System.Collections.Generic;

namespace MelraVik.Play.Models
{
    public class ArrivalsDeviceState
    {
        public int ModuleId { get; set; }
        public string Login { get; set; }
        public string DisplayCode { get; set; }
        public string DisplayId { get; set; }
        public string DisplayName { get; set; }
        public List<Guid> HandlerIds { get; set; }
        public string AudioOutput { get; set; }
    }
}
