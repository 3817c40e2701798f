/*
 * Compares two kitchen order snapshots bucket by bucket, in a fixed order from idle through
 * processing stages to served and processed. It returns the change for the first bucket whose item
 * count grew, or null when none grew. Only counts are compared, so swapping one item for another
 * at the same count goes unnoticed. For example, if idle goes from 2 to 3 and served from 1 to 2,
 * only NewOrder is returned.
 */
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using Brarovo.Front.Api;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MelraVik
{
    public static class KitchenOrderStateGrowthChecker
    {
        public static KitchenOrderChanges? GetIncreasedState(KitchenOrderItemsState oldState, KitchenOrderItemsState newState)
        {
            if (CompareCount(oldState.IdleKitchenOrders, newState.IdleKitchenOrders))
                return KitchenOrderChanges.NewOrder;

            if (CompareCount(oldState.Processing1KitchenOrders, newState.Processing1KitchenOrders))
                return KitchenOrderChanges.NewProcessing1;

            if (CompareCount(oldState.Processing2KitchenOrders, newState.Processing2KitchenOrders))
                return KitchenOrderChanges.NewProcessing2;

            if (CompareCount(oldState.Processing3KitchenOrders, newState.Processing3KitchenOrders))
                return KitchenOrderChanges.NewProcessing3;

            if (CompareCount(oldState.Processing4KitchenOrders, newState.Processing4KitchenOrders))
                return KitchenOrderChanges.NewProcessing4;

            if (CompareCount(oldState.ServedKitchenOrders, newState.ServedKitchenOrders))
                return KitchenOrderChanges.NewServed;

            if (CompareCount(oldState.ProcessedKitchenOrders, newState.ProcessedKitchenOrders))
                return KitchenOrderChanges.NewProcessed;

            return null;
        }

        /// <summary>
        /// A null list counts as zero items. For example, old null and new with 1 item gives 0 &lt;
        /// 1, which is true. Each call logs the result, so one check can log up to seven lines.
        /// </summary>
        private static bool CompareCount(List<OrderItem> oldList, List<OrderItem> newList)
        {
            var oldCount = oldList?.Count ?? 0;
            var newCount = newList?.Count ?? 0;
            PluginContext.Log.Info($"что-то поменялось? {newCount > oldCount}");
            return newCount > oldCount;
        }
    }
}
