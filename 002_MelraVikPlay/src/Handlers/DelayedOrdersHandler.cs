/*
 * Announces delivery orders that are past their allowed time. DelayedOrdersHandle scans a copy of
 * the delivery snapshots, keeps only those without an OrderCookingFinishTime, loads each order
 * that is over the limit and plays the TimeOutStateOrder sound for it through the base handler.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;

namespace MelraVik.Play.Handlers
{
    public class DelayedOrdersHandler : BaseHandler
    {
        private readonly IPluginLogger _log;
        public DelayedOrdersHandler(
            AppSettings settings,
            SoundManager soundManager,
            ITtsRoutingService ttsRouter,
            IPluginLogger log,
            IPlaybackIssueNotifier playbackIssueNotifier = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier)
        {
            _log = log;
        }

        public void DelayedOrdersHandle(
            ConcurrentDictionary<Guid, DeliverySnapshot> orderDeliverySnapshots,
            int timeout,
            DeliveryOrderConfig deliveryOrderConfig)
        {
            // ToArray copies the concurrent dictionary first, so entries added or removed during
            // the scan do not affect this pass.
            foreach (var pair in orderDeliverySnapshots.ToArray().Where(x => !x.Value.OrderCookingFinishTime.HasValue))
            {
                // Late means that now is more than timeout minutes past CookingCompletedTime: with
                // a 12:00 completion and a timeout of 15, at 12:16 the sum is −16 + 15 = −1
                // minute, so the order is late, while at 12:10 it is +5 minutes.
                bool timeIsOut = pair.Value.CookingCompletedTime - DateTime.Now + TimeSpan.FromMinutes(timeout) < TimeSpan.Zero;
                _log.Info($"Time for orderId: {pair.Key} expired: {timeIsOut}");

                if (timeIsOut)
                {
                    Guid orderId = pair.Key;
                    IOrder order = PluginContext.Operations.GetOrderById(orderId);

                    _log.Info("Order is late " + orderId);

                    ProcessNotificationSound(deliveryOrderConfig.TimeOutStateOrder, order.Number, orderId, pair.Value, order);
                }
            }
        }
    }
}
