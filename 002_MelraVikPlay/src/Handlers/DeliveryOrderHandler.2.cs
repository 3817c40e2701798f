/*
 * Reads delivery-order change events from a shared blocking queue on a background task, waits a
 * configured delay, re-reads each order and works out which status transition happened by
 * comparing a freshly derived status with the snapshot stored for that order in a shared
 * concurrent dictionary. Each transition is mapped to a sound config from the current V1 plugin
 * config and played through inherited playback under a per-order semaphore. Cancelled, delivered
 * and closed orders then have their number, sounds and id cleaned up. The loop runs until the
 * supplied token is cancelled or the queue stops yielding items.
 */
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Helpers;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelraVik.Play.Handlers
{
    /// <summary>
    /// Sound preparation, playback and per-order cleanup come from inherited members; this class
    /// only decides which transition to announce and when to clean up.
    /// </summary>
    public class DeliveryOrderHandler : BaseHandler
    {
        /// <summary>
        /// Filled elsewhere and consumed only by the loop in HandleDeliveryOrderChanges.
        /// </summary>
        private readonly BlockingCollection<EntityAction> _deliveryOrderChanges;
        /// <summary>
        /// Milliseconds passed to Task.Delay before each order is re-read; read once here, so later
        /// settings changes do not affect a running handler.
        /// </summary>
        private readonly int _delay;
        /// <summary>
        /// Last announced status per order id, shared with the code that passes it in; an order
        /// with no entry is treated as new.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DeliverySnapshot> _orderDeliverySnapshots;
        /// <summary>
        /// Orders already announced as cancelled; values are only ever set to true and entries are
        /// not removed in this class.
        /// </summary>
        private readonly Dictionary<Guid, bool> _deletedOrders = new Dictionary<Guid, bool>();
        /// <summary>
        /// One semaphore of count 1 per order id, so at most one playback per order runs at a time;
        /// created on demand and removed after each playback.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _orderLocks = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        public DeliveryOrderHandler(
            ConcurrentDictionary<Guid, DeliverySnapshot> orderDeliverySnapshots,
            BlockingCollection<EntityAction> deliveryOrderChanges,
            AppSettings settings,
            SoundManager soundManager,
            ITtsRoutingService ttsRouter,
            IPluginLogger log,
            IPlaybackIssueNotifier playbackIssueNotifier = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier)
        {
            _delay = settings.Delay;
            _orderDeliverySnapshots = orderDeliverySnapshots;
            _deliveryOrderChanges = deliveryOrderChanges;
        }

        /// <summary>
        /// Starts the consumer on a thread-pool task and returns at once; cancellation from the
        /// token ends the loop quietly through the outer catch.
        /// </summary>
        public void HandleDeliveryOrderChanges(CancellationTokenSource deliveryCts)
        {
            var token = deliveryCts.Token;
            Task.Run(async () =>
            {
                try
                {
                foreach (var entityAction in _deliveryOrderChanges.GetConsumingEnumerable(token))
                {
                    // Stops promptly after an item is taken if cancellation arrived meanwhile.
                    token.ThrowIfCancellationRequested();
                    // Only a V1 config carries DeliveryOrderConfig; with any other version the
                    // event is dropped, not re-queued.
                    if (!(PluginConfigManager.Current.Versions is V1 v1))
                        continue;

                    var deliveryOrderConfig = v1.DeliveryOrderConfig;

                    bool soundsReady;
                    // When preparation returns false the whole event is skipped and the order is
                    // not read.
                    if (TryPrepareSounds(
                            deliveryOrderConfig,
                            nameof(DeliveryOrderHandler),
                            entityAction.Id,
                            EntityType.Delivery,
                            out soundsReady))
                    {
                    try
                    {
                        // Cancellation during this wait throws and is rethrown below, stopping the
                        // loop rather than being logged.
                        await Task.Delay(_delay, token);
                        var deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(entityAction.Id);

                        // A cancelled delivery status is handled here before DetectChanges, so the
                        // stored snapshot is not updated on this path.
                        if (deliveryOrder.DeliveryStatus == Brarovo.Front.Api.Data.Brd.DeliveryStatus.Cancelled)
                        {
                            // A missing key leaves isCancelled false, so the first cancelled event
                            // for an order plays DeliveryStatusCancelled and later ones play
                            // nothing.
                            _deletedOrders.TryGetValue(deliveryOrder.Id, out var isCancelled);
                            if (!isCancelled)
                            {
                                Log.Info($"[DeliveryOrderHandler] Order {deliveryOrder.Id} cancelled, sending notification");
                                await ProcessNotificationSoundAsync(
                                    deliveryOrderConfig.DeliveryStatusCancelled,
                                    deliveryOrder.Number,
                                    deliveryOrder.Id,
                                    deliveryOrder);

                                _deletedOrders[deliveryOrder.Id] = true;
                            }
                            // Cleanup runs on every cancelled event, including repeats that play
                            // no sound.
                            CleanupOrderNumber(deliveryOrder.Number);
                            CleanupOrderSounds(deliveryOrder.Id, deliveryOrder.Number, EntityType.Delivery);
                            RemoveOrderId(deliveryOrder.Id, EntityType.Delivery);
                            continue;
                        }

                        DeliveryChangesStatus deliveryStatus = DeliveryChangesStatus.Unknown;
                        DetectChanges(deliveryOrder, out deliveryStatus);

                        // Unknown means the derived status matches the stored snapshot, so there
                        // is nothing to announce.
                        if (deliveryStatus == DeliveryChangesStatus.Unknown)
                        {
                            continue;
                        }

                        var soundConfig = GetSoundConfigByStatus(deliveryStatus, deliveryOrderConfig);
                        if (soundConfig == null)
                        {
                            continue;
                        }
                        // Skipped only when both the sound and speak mode are switched off; either
                        // one alone is enough to play.
                        if (!soundConfig.IsEnable && !soundConfig.EnableSpeakMode)
                        {
                            continue;
                        }

                        Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} status={deliveryStatus}");
                        // Keyed by the event id, which is the same id the order was read with.
                        var orderLock = _orderLocks.GetOrAdd(entityAction.Id, _ => new SemaphoreSlim(1, 1));
                        await orderLock.WaitAsync(token);
                        try
                        {
                            await ProcessNotificationSoundAsync(
                                soundConfig,
                                deliveryOrder.Number,
                                deliveryOrder.Id,
                                deliveryOrder);
                        }
                        finally
                        {
                            orderLock.Release();
                        }
                        // Removed after release, so the next event for this order gets a fresh
                        // semaphore.
                        _orderLocks.TryRemove(entityAction.Id, out _);

                        // Финальные статусы — чистим состояние заказа
                        if (deliveryStatus == DeliveryChangesStatus.Cancelled)
                        {
                            // Marking the order lets the early cancelled branch skip a second
                            // notification if a later event reports the delivery status as
                            // cancelled.
                            _deletedOrders[deliveryOrder.Id] = true;
                        }
                        // Terminal states clear the order's number, sounds and id; other states
                        // keep them for later transitions.
                        if (deliveryStatus == DeliveryChangesStatus.Delivered ||
                            deliveryStatus == DeliveryChangesStatus.Closed ||
                            deliveryStatus == DeliveryChangesStatus.Cancelled)
                        {
                            CleanupOrderNumber(deliveryOrder.Number);
                            CleanupOrderSounds(deliveryOrder.Id, deliveryOrder.Number, EntityType.Delivery);
                            RemoveOrderId(deliveryOrder.Id, EntityType.Delivery);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must reach the outer catch to end the loop; any other
                        // exception is logged and the loop moves on to the next event.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }
                    }
                }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        /// <summary>
        /// Several transitions share one config: CookingStarted uses CookingStateOrder,
        /// PrintedPrepared uses PreparedStateOrder and PrintedPacked uses PackedStateOrder.
        /// Statuses with no case, such as PickupNew from GetDeliveryStatus, fall to default, are
        /// logged and return null, and the caller skips them.
        /// </summary>
        private SoundConfig GetSoundConfigByStatus(DeliveryChangesStatus status, DeliveryOrderConfig deliveryOrderConfig)
        {
            switch (status)
            {
                case DeliveryChangesStatus.Unknown:
                    return null;
                case DeliveryChangesStatus.New:
                    return deliveryOrderConfig.NewDeliverOrder;
                case DeliveryChangesStatus.Confirmed:
                    return deliveryOrderConfig.ConfirmedStateOrder;
                case DeliveryChangesStatus.Cooking:
                    return deliveryOrderConfig.CookingStateOrder;
                case DeliveryChangesStatus.Prepared:
                    return deliveryOrderConfig.PreparedStateOrder;
                case DeliveryChangesStatus.Packed:
                    return deliveryOrderConfig.PackedStateOrder;
                case DeliveryChangesStatus.OnWay:
                    return deliveryOrderConfig.DeliveryStatusOnWay;
                case DeliveryChangesStatus.Delivered:
                    return deliveryOrderConfig.DeliveryStatusDelivered;
                case DeliveryChangesStatus.Closed:
                    return deliveryOrderConfig.DeliveryStatusClosed;
                case DeliveryChangesStatus.Cancelled:
                    return deliveryOrderConfig.DeliveryStatusCancelled;
                case DeliveryChangesStatus.Waiting:
                    return deliveryOrderConfig.DeliveryStatusWaiting;
                case DeliveryChangesStatus.Bill:
                    return deliveryOrderConfig.OrderServiceChequePrinted;
                case DeliveryChangesStatus.Unconfirmed:
                    return deliveryOrderConfig.DeliveryStatusUnconfirmed;
                case DeliveryChangesStatus.CourierAssigned:
                    return deliveryOrderConfig.DeliveryCourierAssigned;
                case DeliveryChangesStatus.CookingStarted:
                    return deliveryOrderConfig.CookingStateOrder;
                case DeliveryChangesStatus.PrintedPrepared:
                    return deliveryOrderConfig.PreparedStateOrder;
                case DeliveryChangesStatus.PrintedPacked:
                    return deliveryOrderConfig.PackedStateOrder;
                default:
                    Log.Info($"[DeliveryOrderHandler]GetSoundConfigByStatus did not find configuration for status: {status}");
                    return null;
            }
        }

        private void DetectChanges(IDeliveryOrder deliveryOrder, out DeliveryChangesStatus deliveryChangesStatus)
        {
            // Pickup is recognised only by an exact match of the order type name against this
            // fixed string.
            bool IsPickup = deliveryOrder.OrderType.Name == "Доставка самовывоз";
            deliveryChangesStatus = DeliveryChangesStatus.Unknown;

            var kitchenOrder = PluginContext.Operations.GetKitchenOrders(false).FirstOrDefault(x => x.BaseOrderId == deliveryOrder.Id);
            var order = PluginContext.Operations.GetOrderById(deliveryOrder.Id);
            // Start time is the earliest Processing1BeginTime among kitchen items; failing that,
            // the PrintTime of the last item after sorting booked items last, so a booked item
            // wins if one exists; failing that, BillTime.
            var startTime = kitchenOrder?.Items?.OrderBy(x => x.Processing1BeginTime).FirstOrDefault(x => x.Processing1BeginTime.HasValue)?.Processing1BeginTime
                ?? deliveryOrder.Items?.OrderBy(x => x.Status == Brarovo.Front.Api.Data.Orders.OrderItemStatus.Booked).LastOrDefault()?.PrintTime
                ?? deliveryOrder.BillTime;

            // True only when a kitchen order exists and every item has a completion time; then
            // endTime is the latest of those times.
            var isCooked = kitchenOrder?.Items?.All(x => x.ProcessingCompleteTime != null) == true;
            var endTime = isCooked
                ? kitchenOrder?.Items?.OrderBy(x => x.ProcessingCompleteTime)?.LastOrDefault(x => x.ProcessingCompleteTime != null)?.ProcessingCompleteTime
                : null;

            // Takes the largest non-null CookingTime among the kitchen items.
            var minCookingTime = kitchenOrder?.Items?.OrderBy(x => x.CookingTime).LastOrDefault(x => x.CookingTime != null)?.CookingTime;

            var cookingFinishTime = endTime ?? deliveryOrder.CookingFinishTime;
            // Falls back to the current time when either the start time or the cooking time is
            // missing.
            DateTime CookingCompletedTime = DateTime.Now;

            if (startTime != null && minCookingTime != null)
            {
                // Example: start at 12:00 with a longest cooking time of 15 minutes gives 12:15.
                CookingCompletedTime = startTime.Value + minCookingTime.Value;
            }

            // A first sighting is always reported as New whatever the order's real status, and the
            // snapshot is stored so the next event compares against it.
            if (!_orderDeliverySnapshots.TryGetValue(deliveryOrder.Id, out var prevSnapshot))
            {
                deliveryChangesStatus = DeliveryChangesStatus.New;
                StoreSnapshot(deliveryOrder.Id, deliveryChangesStatus, CookingCompletedTime, cookingFinishTime, deliveryOrder.Courier);
                return;
            }

            deliveryChangesStatus = GetDeliveryStatus(deliveryOrder, order.Status, prevSnapshot.Status, IsPickup);

            // IUser values are compared by reference with !=, so gaining, losing or changing a
            // courier all override the derived status with CourierAssigned.
            if (prevSnapshot.Courier != deliveryOrder.Courier)
            {
                deliveryChangesStatus = DeliveryChangesStatus.CourierAssigned;
            }

            // Example: stored Cooking and derived Cooking gives Unknown and leaves the snapshot
            // untouched; likewise a second courier change just after a CourierAssigned snapshot
            // yields Unknown and keeps the old courier stored.
            if (deliveryChangesStatus == prevSnapshot?.Status)
            {
                deliveryChangesStatus = DeliveryChangesStatus.Unknown;
                return;
            }

            // Storing the courier here is what the next call compares against to detect a courier
            // change.
            StoreSnapshot(deliveryOrder.Id, deliveryChangesStatus, CookingCompletedTime, cookingFinishTime, deliveryOrder.Courier);
            if (prevSnapshot != null)
            {
                Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} status: {prevSnapshot.Status} -> {deliveryChangesStatus}");
            }
        }

        /// <summary>
        /// Checks cancellation first, so a deleted base order is Cancelled whatever its delivery
        /// status.
        /// </summary>
        private DeliveryChangesStatus GetDeliveryStatus(
            IDeliveryOrder order,
            Brarovo.Front.Api.Data.Orders.OrderStatus baseOrderStatus,
            DeliveryChangesStatus prevStatus,
            bool isPickup)
        {
            if (baseOrderStatus == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted ||
                order.DeliveryStatus == Brarovo.Front.Api.Data.Brd.DeliveryStatus.Cancelled)
            {
                return DeliveryChangesStatus.Cancelled;
            }
            switch (order.DeliveryStatus)
            {
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.New:
                    if (isPickup)
                    {
                        // PickupNew has no sound config, so a pickup order reaching New after its
                        // first sighting plays nothing.
                        return DeliveryChangesStatus.PickupNew;
                    }
                    return DeliveryChangesStatus.New;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Confirmed:
                    return DeliveryChangesStatus.Confirmed;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Cooking:
                    return DeliveryChangesStatus.Cooking;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Prepared:
                    return DeliveryChangesStatus.Prepared;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Packed:
                    return DeliveryChangesStatus.Packed;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Waiting:
                    return DeliveryChangesStatus.Waiting;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.OnWay:
                    {
                        if (isPickup)
                        {
                            Log.Info($"[GetDeliveryStatus] Order ID: {order.Id}, OnWay delivery status for pickup, returning {prevStatus}");
                            // Returning the previous status makes DetectChanges see no change and
                            // report Unknown unless the courier also changed.
                            return prevStatus;
                        }
                        Log.Info($"[GetDeliveryStatus] Order ID: {order.Id}, Delivery status OnWay");
                        return DeliveryChangesStatus.OnWay;
                    }
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Delivered:
                    {
                        if (isPickup)
                        {
                            Log.Info($"[GetDeliveryStatus] Order ID: {order.Id}, Delivered status for pickup, returning {prevStatus}");
                            return prevStatus;
                        }
                        return DeliveryChangesStatus.Delivered;
                    }
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Closed:
                    return DeliveryChangesStatus.Closed;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Cancelled:
                    return DeliveryChangesStatus.Cancelled;

                default:
                    // Any delivery status without its own case is treated as Confirmed.
                    return DeliveryChangesStatus.Confirmed;
            }
        }

        /// <summary>
        /// Replaces the whole entry; the ConcurrentDictionary indexer adds a missing key or
        /// overwrites an existing one.
        /// </summary>
        private void StoreSnapshot(Guid orderId, DeliveryChangesStatus deliveryStatus, DateTime cookingCompletedTime, DateTime? orderCookingFinishTime, IUser courier)
        {
            Log.Info($"StoreSnapshot");
            _orderDeliverySnapshots[orderId] = new DeliverySnapshot
            {
                Status = deliveryStatus,
                CookingCompletedTime = cookingCompletedTime,
                OrderCookingFinishTime = orderCookingFinishTime,
                Courier = courier
            };
        }
    }
}
