/*
 * Holds a timestamped snapshot of a kitchen order's items, with one list for each processing
 * stage. OrderItem pairs an item id with its processing status. The lists have no initializers, so
 * each is null until assigned, and the timestamp comes from the Snapshot base class.
 */
using System.Collections.Generic;
using MelraVik.Common.Models.Snapshots;
using Brarovo.Front.Api.Data.Kitchen;

namespace MelraVik.Common.Models
{
    /// <summary>
    /// Кухонный заказ: для пречека и SnapshotOnce.
    /// </summary>
    public class KitchenOrderItemsState : Snapshot
    {
        /// <summary> Ожидает готовки </summary>
        public List<OrderItem> IdleKitchenOrders { get; set; }

        /// <summary>Готовится-1</summary>
        public List<OrderItem> Processing1KitchenOrders { get; set; }

        /// <summary>Готовится-2</summary>
        public List<OrderItem> Processing2KitchenOrders { get; set; }

        /// <summary>Готовится-3</summary>
        public List<OrderItem> Processing3KitchenOrders { get; set; }

        /// <summary>Готовится-4</summary>
        public List<OrderItem> Processing4KitchenOrders { get; set; }

        /// <summary>Выдача-подан гостю</summary>
        public List<OrderItem> ServedKitchenOrders { get; set; }

        /// <summary>Приготовлен полностью</summary>
        public List<OrderItem> ProcessedKitchenOrders { get; set; }
    }

    public class OrderItem
    {
        public System.Guid Id { get; set; }
        /// <summary>
        /// Each item carries its own status, so nothing in these types ties it to the list that
        /// holds it.
        /// </summary>
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
    }
}
