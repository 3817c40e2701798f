/*
 * Internal pair of a kitchen item processing status and its print time.
 */
using System;

namespace MelraVik.Play.Models
{
    internal class KitchenOrderItem
    {
        public Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus Status { get; set; }
        public DateTime PrintTime { get; set; }
    }
}
