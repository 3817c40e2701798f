/*
 * Wraps display settings together with a schema version number and the UTC time they were
 * received.
 */
using System;
using MelraVik.Common.Models;

namespace MelraVik.Play.Models
{
    public class ArrivalsKnownDisplay
    {
        public int SchemaVersion { get; set; }
        public DateTime ReceivedAtUtc { get; set; }
        public ArrivalsDisplaySettings Display { get; set; }
    }
}
