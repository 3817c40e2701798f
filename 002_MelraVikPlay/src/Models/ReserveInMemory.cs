/*
 * In-memory snapshot of a reservation or banquet: guest count, timing (duration, estimated start,
 * guest arrival, bill time), client, order, tables, status, cancel reason, prepayment and reminder
 * flags, and whether the start-time announcement was made. Only Id, IsBanquet and GuestCount can
 * be set from outside this assembly; every other property has an internal setter.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;

namespace MelraVik.Play.Models
{
    public class ReserveInMemory
    {
        public Guid Id { get; set; }

        public bool IsBanquet { get; set; }

        public int GuestCount { get; set; }

        public string Comment { get; internal set; }

        public TimeSpan Duration { get; internal set; }

        public DateTime? GuestsComingTime { get; internal set; }

        public IClient Client { get; internal set; }

        public string ActivityType { get; internal set; }

        public bool ShouldRemind { get; internal set; }

        public ReserveCancelReason? CancelReason { get; internal set; }

        public IOrder Order { get; internal set; }

        public IEnumerable<Guid> Tables { get; internal set; }

        public DateTime EstimatedStartTime { get; internal set; }

        public ReserveStatus Status { get; internal set; }

        public bool WasPrepaid { get; internal set; }

        public DateTime? BillTime { get; internal set; }

        public bool StartTimeReachedAnnounced { get; internal set; }
    }
}
