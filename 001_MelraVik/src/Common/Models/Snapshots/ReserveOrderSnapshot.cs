/*
 * Records a reservation status with the base class's UTC update time.
 */
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;

namespace MelraVik.Common.Models.Snapshots
{
    public class ReserveOrderSnapshot : Snapshot
    {
        public ReserveStatus Status { get; set; }
    }
}
