/*
 * Raises the timeout notification for delivery orders that have no cooking finish time yet and
 * whose CookingCompletedTime plus the timeout in minutes has already passed. The caller passes the
 * snapshots keyed by order id. For each late order the handler looks up the order number through
 * the plugin operations and hands it, with the snapshot and the timeout state, to the base class's
 * ProcessNotificationSound.
 */
using MelraVik.Play.Helpers;
using Brarovo.Front.Api;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI.Custom;
using MelraVik.Common;
using Newtonsoft.Json;

namespace MelraVik.Play.Handlers
{
    public class DelayedOrdersHandler : BaseHandler
    {
        public DelayedOrdersHandler(AppSettings settings, SoundManager soundManager) : base(settings, soundManager)
        {
        }

        public void DelayedOrdersHandle(Dictionary<Guid, DeliverySnapshot> orderDeliverySnapshots,
            int timeout, DeliveryOrderConfig deliveryOrderConfig)
        {
            foreach (var item in orderDeliverySnapshots
                .Where(x => x.Value.OrderCookingFinishTime == null))
            {
                // The check is true once now is later than CookingCompletedTime plus the timeout.
                // For example, with CookingCompletedTime 12:00, a timeout of 15 and a current time
                // of 12:20: 12:00 − 12:20 + 15 min = −5 min, which is below zero, so the order is
                // late.
                bool hasTimeRunOut = item.Value.CookingCompletedTime -
                                     DateTime.Now + TimeSpan.FromMinutes(timeout) <
                                     TimeSpan.Zero;

                PluginContext.Log.Info(
                    $"Время для orderId: {item.Key} истекло: {hasTimeRunOut}");

                if (hasTimeRunOut)
                {
                    var orderNumber = PluginContext.Operations.GetOrderById(item.Key).Number;
                    PluginContext.Log.Info("Опаздывает заказ " + item.Key);
                    // Nothing is removed from the snapshots here, so every later call notifies
                    // again for the same order while the condition still holds.
                    ProcessNotificationSound(deliveryOrderConfig.TimeOutStateOrder, orderNumber, item.Key, item.Value);
                }
            }
        }
    }
}
