/*
 * Thread-safe lookup from a kitchen order GUID to a base order GUID, backed by a
 * ConcurrentDictionary so concurrent callers need no locking.
 */
using System;
using System.Collections.Concurrent;

namespace MelraVik.Play.Models
{
    /// <summary>
    /// Map kitchenOrderId -> baseOrderId.
    /// </summary>
    public class KitchenOrderBaseOrderMap
    {
        private readonly ConcurrentDictionary<Guid, Guid> _map = new ConcurrentDictionary<Guid, Guid>();

        public int Count => _map.Count;

        public bool Set(Guid kitchenOrderId, Guid baseOrderId)
        {
            // Empty GUIDs on either side are refused with false and nothing is stored; calling Set
            // again for the same kitchen order overwrites the earlier base order.
            if (kitchenOrderId == Guid.Empty || baseOrderId == Guid.Empty) return false;
            _map[kitchenOrderId] = baseOrderId;
            return true;
        }

        /// <summary>
        /// Looks up and removes in one atomic step, so when two callers race for the same key only
        /// one gets the value.
        /// </summary>
        public bool TryTake(Guid kitchenOrderId, out Guid baseOrderId)
        {
            return _map.TryRemove(kitchenOrderId, out baseOrderId);
        }

        public bool Remove(Guid kitchenOrderId)
        {
            return _map.TryRemove(kitchenOrderId, out _);
        }
    }
}
