/*
 * Records a kitchen order's processing status and its separate state status at one moment.
 */
using Brarovo.Front.Api.Data.Kitchen;

namespace MelraVik.Common.Models.Snapshots
{
    public class KitchenOrderSnapshot : Snapshot
    {
        public KitchenOrderProcessingStatus Status { get; set; }
        public KitchenOrderStatus StateStatus { get; set; }
    }
}
