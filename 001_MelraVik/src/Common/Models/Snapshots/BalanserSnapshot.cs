/*
 * Records a balancer status together with the base class's UTC update time.
 */
using MelraVik.Common.Enums;

namespace MelraVik.Common.Models.Snapshots
{
    public class BalanserSnapshot : Snapshot
    {
        public BalanserStatus Status { get; set; }
    }
}
