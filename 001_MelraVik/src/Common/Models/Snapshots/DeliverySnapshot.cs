/*
 * Records a delivery's change status, cooking times, payments and courier at one moment.
 * CookingCompletedTime is DateTime.MinValue when unset, while OrderCookingFinishTime can be null.
 */
using System;
using System.Collections.Generic;
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Snapshots.Items;
using Brarovo.Front.Api.Data.Security;

namespace MelraVik.Common.Models.Snapshots
{
    public class DeliverySnapshot : Snapshot
    {
        public DeliveryChangesStatus Status { get; set; }
        public DateTime CookingCompletedTime { get; set; }
        public DateTime? OrderCookingFinishTime { get; set; }
        public List<Payment> Payments { get; set; }
        public IUser Courier { get; set; }
    }
}
