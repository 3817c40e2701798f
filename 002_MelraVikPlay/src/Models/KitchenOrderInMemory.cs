/*
 * Internal snapshot of a kitchen order: result sum, customer ids, processing status, order type,
 * items, and payments held as an untyped object that only this assembly can set.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;

namespace MelraVik.Play.Models
{
    internal class KitchenOrderInMemory
    {
        public decimal ResultSum { get; set; }
        public IReadOnlyList<Guid> CustomerIds { get; set; }
        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
        public IOrderType OrderType { get; set; }
        public List<KitchenOrderItem> OrderItems { get; set; }
        public object Payments { get; internal set; }
    }
}
