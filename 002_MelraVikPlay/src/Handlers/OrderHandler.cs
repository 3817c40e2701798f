/*
 * Consumes changed order IDs from a shared blocking queue on a background task. For each ID it
 * waits a configured delay, then re-reads the order to record deletions and closings in shared
 * dictionaries, and voices a closing notice once per order. Orders that exist at startup are
 * seeded first, so orders already closed are not announced again. Once a closed or deleted order
 * has no kitchen order left, its number, cached sounds and tracked ID are cleared. The queue and
 * both dictionaries are passed in, so any other code holding them shares this state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MelraVik.Common;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Helpers;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace MelraVik.Play.Handlers
{
   public class OrderHandler : BaseHandler
   {
     /// <summary>
     /// Queue of changed order IDs; the loop in HandleOrderChanges blocks on it until an item
     /// arrives or the token is cancelled.
     /// </summary>
     private readonly BlockingCollection<Guid> _orderChanges;
     /// <summary>
     /// Deleted orders keyed by ID; TryAdd lets only the first sighting register, and the stored
     /// false value is not read here.
     /// </summary>
     private readonly ConcurrentDictionary<Guid, bool> _deletedOrders;
     /// <summary>
     /// Closed orders with the UTC time they were first seen; the key's presence suppresses a
     /// second OrderClosed announcement, and the time is what RemoveExpiredClosedOrders compares
     /// against the retention.
     /// </summary>
     private readonly ConcurrentDictionary<Guid, DateTime> _closedOrders;
     /// <summary>
     /// Milliseconds to wait after a change before re-reading the order, since it is passed to
     /// Task.Delay as an int.
     /// </summary>
     private readonly int _delay;

     public OrderHandler(
         BlockingCollection<Guid> orderChanges,
         ConcurrentDictionary<Guid, bool> deletedOrders,
         ConcurrentDictionary<Guid, DateTime> closedOrders,
         AppSettings settings,
         SoundManager soundManager,
         ITtsRoutingService ttsRouter,
         IPluginLogger log,
         IPlaybackIssueNotifier playbackIssueNotifier = null,
         Infrastructure.WebKdsService webKdsService = null)
         : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier, webKdsService)
     {
       _orderChanges = orderChanges;
       _deletedOrders = deletedOrders;
       _closedOrders = closedOrders;
       _delay = settings.Delay;
     }

     /// <summary>
     /// Registers orders that already exist at startup: closed orders go to the closed cache,
     /// open ones to the tracked order list.
     /// </summary>
     public void SeedExistingOrders()
     {
       try
       {
         var allOrders = PluginContext.Operations.GetOrders(false, false);
         if (allOrders == null) return;
         // Every order closed at startup is stamped with this same UTC time, so all of them start
         // their retention period together.
         var now = DateTime.UtcNow;
         foreach (var order in allOrders)
         {
           // Deleted orders are neither cached as closed nor tracked as open.
           if (order == null || order.Status == OrderStatus.Deleted) continue;
           if (order.Status == OrderStatus.Closed)
             _closedOrders.TryAdd(order.Id, now);
           else
             _orderIds.Add(order.Id);
         }
       }
       catch (Exception ex)
       {
         // The error is logged and swallowed so startup continues; orders handled before the
         // exception stay seeded.
         Log.Error("[OrderHandler] SeedExistingOrders error: " + ex.Message);
       }
     }

     /// <summary>
     /// Срок хранения записей в кэше _closedOrders: дубликаты Closed-событий ловятся TryAdd,
     /// а устаревшие записи удаляет RemoveExpiredClosedOrders.
     /// </summary>
     public static readonly TimeSpan ClosedOrdersRetention = TimeSpan.FromHours(24);

     /// <summary>
     /// Removes entries whose age exceeds retention; removing while enumerating a
     /// ConcurrentDictionary does not throw. Example: with 24 hours retention, an entry stamped 25
     /// hours before nowUtc is removed, while one stamped exactly 24 hours before stays because the
     /// comparison is strict.
     /// </summary>
     public static void RemoveExpiredClosedOrders(
         ConcurrentDictionary<Guid, DateTime> closedOrders, DateTime nowUtc, TimeSpan retention)
     {
       foreach (var entry in closedOrders)
       {
         if (nowUtc - entry.Value > retention)
           closedOrders.TryRemove(entry.Key, out _);
       }
     }

     /// <summary>
     /// Starts the consumer loop as a fire-and-forget task and returns at once. The loop ends when
     /// the token is cancelled, which makes GetConsumingEnumerable throw OperationCanceledException
     /// caught below, or when the queue is marked complete and empty.
     /// </summary>
     public void HandleOrderChanges(CancellationTokenSource cancellationTokenSource)
     {
       var token = cancellationTokenSource.Token;

       _ = System.Threading.Tasks.Task.Run(async () =>
       {
         try
         {
           foreach (var orderId in _orderChanges.GetConsumingEnumerable(token))
           {
             // Delivery orders are skipped entirely; if the delivery check itself fails, the order
             // is treated as not a delivery.
             if (IsDeliveryOrder(orderId)) continue;

             try
             {
               // Sounds are prepared before the delay, and only when the current configuration's
               // Versions is a V1; the out result is discarded.
               var v1 = PluginConfigManager.Current?.Versions as V1;
               if (v1 != null)
               {
                 TryPrepareSounds(v1.KitchenOrderConfig, "OrderHandler", orderId, EntityType.Order, out _);
               }

               // The order's status is read only after this wait; cancellation during the wait
               // surfaces as OperationCanceledException and stops the loop.
               await System.Threading.Tasks.Task.Delay(_delay, token);

               var order = PluginContext.Operations.TryGetOrderById(orderId);

               // A null order, one not found, skips every branch below, including cleanup.
               if (order != null && order.Status == OrderStatus.Deleted)
               {
                 Log.Info($"Deleted order {orderId} ");
                 if (_deletedOrders.TryAdd(orderId, false))
                   Log.Info($"Not yet notified that order {orderId} is deleted ");
               }
               if (order != null && order.Status == OrderStatus.Closed)
               {
                 Log.Info($"Closed order {orderId} ");
                 // TryAdd succeeds only for the first closing of an ID, so repeated Closed events
                 // or orders seeded at startup produce no second announcement.
                 if (_closedOrders.TryAdd(orderId, DateTime.UtcNow))
                 {
                   Log.Info($"Not yet notified that order {orderId} is closed — sending OrderClosed notification");
                   if (PluginConfigManager.Current?.Versions is V1 v1Config)
                   {
                     // The announcement is awaited, so the next queued order waits until it
                     // finishes. A section switched off announces nothing, as TryPrepareSounds logs.
                     if (v1Config.KitchenOrderConfig?.IsEnable == true && v1Config.KitchenOrderConfig.OrderClosed != null)
                       await ProcessNotificationSoundAsync(v1Config.KitchenOrderConfig.OrderClosed, order.Number, orderId, order).ConfigureAwait(false);
                   }
                 }
               }


               if (order != null && (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted))
               {

                 // Cleanup is skipped while any kitchen order still has this order as its base; a
                 // later change for the same ID can retry it.
                 var allKitchenOrders = PluginContext.Operations.GetKitchenOrders(false);

                if (!allKitchenOrders.Any(x => x.BaseOrderId == orderId))
                {
                  CleanupOrderNumber(order.Number);
                  CleanupOrderSounds(orderId, order.Number, EntityType.OrderType);
                  RemoveOrderId(orderId, EntityType.OrderType);
                }
               }
             }
             catch (OperationCanceledException) when (token.IsCancellationRequested)
             {
               // Cancellation is rethrown to the outer catch to end the loop; any other error is
               // logged and the loop moves on to the next ID.
               throw;
             }
             catch (Exception ex)
             {
               Log.Error($"[OrderHandler] Error for order {orderId}", ex);
             }
           }
         }
         catch (OperationCanceledException)
         {
           // Expected on shutdown — just exit the loop
         }
       }, token);
     }

     /// <summary>
     /// Looks the order up again and defers to DeliveryOrderRules; any exception during lookup or
     /// check is logged and counts as not a delivery.
     /// </summary>
     private bool IsDeliveryOrder(Guid orderId)
     {
       try
       {
         var order = PluginContext.Operations.TryGetOrderById(orderId);
         return DeliveryOrderRules.IsDeliveryOrder(order);
       }
       catch (Exception ex)
       {
         Log.Error($"[OrderHandler] Order {orderId}: failed to check delivery order type", ex);
         return false;
       }
     }
   }  
}
