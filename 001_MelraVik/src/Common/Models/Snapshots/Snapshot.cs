/*
 * Base for snapshots, whose update time is set to the current UTC time when the object is
 * constructed.
 */
using System;

namespace MelraVik.Common.Models.Snapshots
{
    public class Snapshot
    {
        public DateTime UpdateDateTimeUct { get; set; } = DateTime.UtcNow;
    }
}
