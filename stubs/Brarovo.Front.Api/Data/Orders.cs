// Stand-in for the host's API (Brarovo.Front.Api.Data.Orders): the POS front program is not here.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        New,
        Printed
    }

    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        IOrderType OrderType { get; }

        IReadOnlyList<IOrderItem> Items { get; }

        /// <summary>
        /// True when a prepayment was made on the order.
        /// </summary>
        bool WasPrepaid { get; }

        /// <summary>
        /// When the bill was printed; null while it was not.
        /// </summary>
        DateTime? BillTime { get; }
    }

    public interface IOrderItem
    {
        OrderItemStatus Status { get; }

        /// <summary>
        /// When the item was printed to the kitchen; null while it was not.
        /// </summary>
        DateTime? PrintTime { get; }
    }

    /// <summary>
    /// A delivery (by courier or pick-up) order. It is an order as well: the order lookups of the
    /// operation service find it by the same id.
    /// </summary>
    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }

        string ExternalNumber { get; }

        /// <summary>
        /// Name of the source the order came from (a site, an aggregator).
        /// </summary>
        string OriginName { get; }

        IClient Client { get; }

        /// <summary>
        /// Client name as typed in the delivery order.
        /// </summary>
        string ClientName { get; }

        string Phone { get; }

        IUser Courier { get; }

        /// <summary>
        /// For the copy made by a storno, the id of the order it replaces; null otherwise.
        /// </summary>
        Guid? StornedOrderId { get; }

        DateTime? CookingFinishTime { get; }
    }

    /// <summary>
    /// An order. A host program fills it and hands it to FrontHost.Orders.
    /// </summary>
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public OrderStatus Status { get; set; }

        public IOrderType OrderType { get; set; }

        public IReadOnlyList<IOrderItem> Items { get; set; } = new List<IOrderItem>();

        public bool WasPrepaid { get; set; }

        public DateTime? BillTime { get; set; }

        public string ExternalNumber { get; set; }

        public string OriginName { get; set; }

        /// <summary>
        /// Ids of the order's guests, resolved through IOperationService.TryGetClientById.
        /// </summary>
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new List<Guid>();

        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();
    }

    public class OrderLine : IOrderItem
    {
        public OrderItemStatus Status { get; set; }

        public DateTime? PrintTime { get; set; }
    }

    /// <summary>
    /// A delivery order. A host program fills it and hands it to FrontHost.DeliveryOrders.
    /// </summary>
    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }

        public IClient Client { get; set; }

        public string ClientName { get; set; }

        public string Phone { get; set; }

        public IUser Courier { get; set; }

        public Guid? StornedOrderId { get; set; }

        public DateTime? CookingFinishTime { get; set; }
    }
}
