// Stand-in for the host's API (Brarovo.Front.Api.Data.Kitchen): the POS front program is not here.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Data.Kitchen
{
    /// <summary>
    /// Stage of a whole kitchen order. All is the stage of a new order whose items all wait.
    /// </summary>
    public enum KitchenOrderProcessingStatus
    {
        All,
        Starting,
        Propagated,
        Delivered,
        Removed,
        Deleted
    }

    public enum KitchenOrderItemProcessingStatus
    {
        Waiting,
        Cooking1,
        Cooking2,
        Paused,
        ReadyWaiting,
        Ready,
        Done
    }

    /// <summary>
    /// The kitchen side of an order: its items as the cooks see them.
    /// </summary>
    public interface IKitchenOrder
    {
        Guid Id { get; }

        int Number { get; }

        /// <summary>
        /// Id of the order this kitchen order was made from; Guid.Empty when that order belongs to
        /// another terminals group.
        /// </summary>
        Guid BaseOrderId { get; }

        KitchenOrderProcessingStatus ProcessingStatus { get; }

        IOrderType OrderType { get; }

        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }

    public interface IKitchenOrderItem
    {
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }

        DateTime? Processing1BeginTime { get; }

        DateTime? ProcessingCompleteTime { get; }

        /// <summary>
        /// Cooking time set for the dish; null when none is set.
        /// </summary>
        TimeSpan? CookingTime { get; }
    }

    /// <summary>
    /// A kitchen order. A host program fills it and hands it to FrontHost.KitchenOrders.
    /// </summary>
    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public Guid BaseOrderId { get; set; }

        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }

        public IOrderType OrderType { get; set; }

        public IReadOnlyList<IKitchenOrderItem> Items { get; set; } = new List<IKitchenOrderItem>();

        public string ExternalNumber { get; set; }

        public string OriginName { get; set; }

        /// <summary>
        /// Name written on the order tab, if any.
        /// </summary>
        public string TabName { get; set; }
    }

    public class KitchenOrderLine : IKitchenOrderItem
    {
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }

        public DateTime? Processing1BeginTime { get; set; }

        public DateTime? ProcessingCompleteTime { get; set; }

        public TimeSpan? CookingTime { get; set; }
    }
}
