// Stand-in for the host's API (Brarovo.Front.Api.Data.Brd): the POS front program is not here.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.Data.Brd
{
    public enum ReserveStatus
    {
        New,
        Started,
        Closed,
        Canceled
    }

    public enum ReserveCancelReason
    {
        ClientNotAppeared,
        ClientRefused,
        Other
    }

    /// <summary>
    /// Stage of a delivery order.
    /// </summary>
    public enum DeliveryStatus
    {
        None,
        Unconfirmed,
        New,
        Confirmed,
        Cooking,
        Cooked,
        Prepared,
        Packed,
        Waiting,
        WaitingForCourier,
        OnWay,
        Delivered,
        Closed,
        Cancelled,
        Deleted
    }

    /// <summary>
    /// A guest known to the restaurant.
    /// </summary>
    public interface IClient
    {
        Guid Id { get; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Surname { get; set; }

        public string CardNumber { get; set; }

        public IReadOnlyList<ClientPhone> Phones { get; set; } = new List<ClientPhone>();
    }

    public class ClientPhone
    {
        public string Value { get; set; }

        /// <summary>
        /// The guest's main phone.
        /// </summary>
        public bool IsMain { get; set; }
    }

    /// <summary>
    /// A table reserve or a banquet.
    /// </summary>
    public interface IReserve
    {
        Guid Id { get; }

        bool IsBanquet { get; }

        ReserveStatus Status { get; }

        /// <summary>
        /// Why the reserve was closed without guests; null otherwise.
        /// </summary>
        ReserveCancelReason? CancelReason { get; }

        int GuestsCount { get; }

        DateTime EstimatedStartTime { get; }

        TimeSpan Duration { get; }

        /// <summary>
        /// When the guests came; null until they do.
        /// </summary>
        DateTime? GuestsComingTime { get; }

        string Comment { get; }

        string ActivityType { get; }

        bool ShouldRemind { get; }

        IClient Client { get; }

        /// <summary>
        /// The order bound to the reserve; null while there is none.
        /// </summary>
        IOrder Order { get; }

        IReadOnlyList<ITable> Tables { get; }
    }

    /// <summary>
    /// A reserve or banquet. A host program fills it and hands it to FrontHost.Reserves.
    /// </summary>
    public class Reserve : IReserve
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public bool IsBanquet { get; set; }

        public ReserveStatus Status { get; set; }

        public ReserveCancelReason? CancelReason { get; set; }

        public int GuestsCount { get; set; }

        public DateTime EstimatedStartTime { get; set; }

        public TimeSpan Duration { get; set; }

        public DateTime? GuestsComingTime { get; set; }

        public string Comment { get; set; }

        public string ActivityType { get; set; }

        public bool ShouldRemind { get; set; }

        public IClient Client { get; set; }

        public IOrder Order { get; set; }

        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();
    }
}
