/*
 * Turns delivery and pickup order updates into spoken announcements. A background loop takes
 * change events from a shared queue, waits, and re-reads the order. It then compares the order's
 * status and courier with the last snapshot stored for that order id, and voices each resulting
 * change through the base handler's sound pipeline. SeedExistingOrders should run before the loop
 * starts, so that orders already open get a snapshot and are not voiced as new. Finished or
 * cancelled orders have their cached sounds and ids cleared once they are voiced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.MelraVik;

namespace MelraVik.Play.Handlers
{
    public class DeliveryOrderHandler : BaseHandler
    {
        /// <summary>
        /// Incoming change events. They are consumed one at a time by the task started in
        /// HandleDeliveryOrderChanges.
        /// </summary>
        private readonly BlockingCollection<EntityAction> _deliveryOrderChanges;
        /// <summary>
        /// Pause in milliseconds before the order is re-read, so the order is read after the event
        /// rather than at the moment it fired.
        /// </summary>
        private readonly int _delay;
        /// <summary>
        /// Last known status, cooking times and courier per order id. The dictionary comes from the
        /// caller, so other code holding the same instance sees and shares these entries.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DeliverySnapshot> _orderDeliverySnapshots;

        /// <summary>
        /// Order ids whose cancellation has already been voiced. It is checked together with the
        /// snapshot status to drop repeated delete events.
        /// </summary>
        private readonly Dictionary<Guid, bool> _deletedOrders = new Dictionary<Guid, bool>();

        /// <summary>
        /// One single-slot semaphore per order id, so that announcements for the same order do not
        /// overlap.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _orderLocks = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// Only the delay and the two shared collections are kept here; everything else goes to the
        /// base handler.
        /// </summary>
        public DeliveryOrderHandler(
            ConcurrentDictionary<Guid, DeliverySnapshot> orderDeliverySnapshots,
            BlockingCollection<EntityAction> deliveryOrderChanges,
            AppSettings settings,
            Helpers.SoundManager soundManager,
            ITtsRoutingService ttsRouter,
            IPluginLogger log,
            IPlaybackIssueNotifier playbackIssueNotifier = null,
            Infrastructure.WebKdsService webKdsService = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier, webKdsService)
        {
            _delay = settings.Delay;
            _orderDeliverySnapshots = orderDeliverySnapshots;
            _deliveryOrderChanges = deliveryOrderChanges;
        }

        /// <summary>
        /// Records the current status of every open delivery without voicing it. Later events are
        /// then compared against a real baseline instead of being treated as new orders. Any error
        /// is logged and swallowed, so seeding can fail without stopping startup.
        /// </summary>
        public void SeedExistingOrders()
        {
            try
            {
                // Kitchen orders are fetched once and searched for each delivery, rather than
                // queried per order.
                var kitchenOrders = PluginContext.Operations.GetKitchenOrders();
                var seeded = 0;

                foreach (var order in PluginContext.Operations.GetDeliveryOrders())
                {
                    // Orders that already have a snapshot keep it, so a second seeding pass does
                    // not overwrite newer state.
                    if (order == null || _orderDeliverySnapshots.ContainsKey(order.Id))
                        continue;

                    var isPickup = DeliveryOrderRules.IsPickup(order.OrderType?.OrderServiceType);
                    // New is passed as the fallback status. A pickup order whose delivery status
                    // is skipped for pickups is therefore seeded as New.
                    var baseStatus = GetDeliveryStatus(order, order.Status, DeliveryChangesStatus.New, isPickup);
                    var kitchenOrder = kitchenOrders?.FirstOrDefault(x => x?.BaseOrderId == order.Id);
                    var (cookingFinish, parsedCookingFinish) = GetCookingTimes(order, kitchenOrder);
                    StoreSnapshot(order.Id, baseStatus, cookingFinish, parsedCookingFinish, order.Courier);
                    seeded++;
                }

                Log.Info($"[DeliveryOrderHandler] SeedExistingOrders: {seeded} delivery snapshots stored");
            }
            catch (Exception ex)
            {
                Log.Error("[DeliveryOrderHandler] SeedExistingOrders error", ex);
            }
        }

        /// <summary>
        /// Starts the consumer and returns at once. The loop ends when the token is cancelled:
        /// GetConsumingEnumerable and Task.Delay throw OperationCanceledException, which the outer
        /// catch absorbs.
        /// </summary>
        public void HandleDeliveryOrderChanges(CancellationTokenSource deliveryCts)
        {
            var token = deliveryCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    // Blocks until an event arrives. Events are handled strictly in queue order,
                    // one at a time.
                    foreach (var deliveryOrderChange in _deliveryOrderChanges.GetConsumingEnumerable(token))
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Without a V1 configuration nothing can be voiced, so the event is
                            // dropped rather than retried.
                            if (!(PluginConfigManager.Current?.Versions is Common.Models.Configs.V1 cfg))
                                continue;

                            var deliveryOrderConfig = cfg.DeliveryOrderConfig;

                            // If the sounds cannot be prepared for this order, the event is
                            // skipped before any delay or lookup.
                            if (!TryPrepareSounds(deliveryOrderConfig, "DeliveryOrderHandler", deliveryOrderChange.Id, EntityType.DeliveryOrder, out _))
                                continue;

                            await Task.Delay(_delay, token);

                            // The order is read after the delay, so the state compared is the
                            // latest one and not the one at event time.
                            var deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(deliveryOrderChange.Id);
                            if (deliveryOrder == null)
                            {
                                Log.Warn($"[DeliveryOrderHandler] Delivery order not found for ID: {deliveryOrderChange.Id}, event={deliveryOrderChange.EventType}");
                                continue;
                            }

                            // Deleted order — voice the cancellation directly
                            if (deliveryOrder.DeliveryStatus == Brarovo.Front.Api.Data.Brd.DeliveryStatus.Deleted)
                            {
                                // alreadyNotified is false when the id was never recorded, and
                                // prevStatus is null when no snapshot exists. Both are passed to
                                // the rule that decides whether this cancellation is a repeat.
                                _deletedOrders.TryGetValue(deliveryOrder.Id, out bool alreadyNotified);
                                _orderDeliverySnapshots.TryGetValue(deliveryOrder.Id, out var snapshot);
                                var prevStatus = snapshot?.Status;

                                // Уже озвученную отмену пропускаем.
                                if (DeliveryOrderRules.IsCancellationAlreadyVoiced(alreadyNotified, prevStatus))
                                {
                                    Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} ({deliveryOrder.Id}) cancellation already voiced, duplicate event skipped");
                                    continue;
                                }

                                Log.Info($"[DeliveryOrderHandler] Order {deliveryOrder.Id} cancelled, sending notification");
                                _deletedOrders[deliveryOrder.Id] = true;
                                // Storing Cancelled before playing makes a later event for this
                                // order find Cancelled as its previous status.
                                StoreSnapshot(deliveryOrder.Id, DeliveryChangesStatus.Cancelled, DateTime.Now, null, deliveryOrder.Courier);
                                await PlayChangeAsync(DeliveryChangesStatus.Cancelled, deliveryOrder, deliveryOrderConfig);
                                // A deleted order is finished, so its cached sounds and id are
                                // released right after the announcement.
                                CleanupFinishedDelivery(deliveryOrder);
                                continue;
                            }

                            // Also updates the snapshot. The first sight of an order yields New,
                            // and an unchanged order yields an empty list.
                            var changes = DetectChanges(deliveryOrder);
                            if (changes.Count == 0) continue;

                            // Storno оформляет одна операция создание копии заказ плюс помечает исходный как отмененный. Озвучиваем только копию.
                            var voicedChanges = GetVoicedChanges(deliveryOrder, changes);

                            // GetOrAdd returns the existing semaphore if one is present. Otherwise
                            // a new one is created with a single slot.
                            var orderLock = _orderLocks.GetOrAdd(deliveryOrderChange.Id, _ => new SemaphoreSlim(1, 1));
                            await orderLock.WaitAsync(token);
                            try
                            {
                                foreach (var change in voicedChanges)
                                {
                                    await PlayChangeAsync(change, deliveryOrder, deliveryOrderConfig);
                                }
                            }
                            finally
                            {
                                orderLock.Release();
                            }

                            // The semaphore is removed once the changes are played. The next event
                            // for the same id creates a fresh one.
                            _orderLocks.TryRemove(deliveryOrderChange.Id, out _);

                            // The full change list is used here, not the voiced one. An original
                            // order silenced in favour of its storno copy is still marked as
                            // cancelled and still cleaned up.
                            if (changes.Contains(DeliveryChangesStatus.Cancelled))
                            {
                                _deletedOrders[deliveryOrder.Id] = true;
                            }

                            // Terminal statuses — clean up cached sounds
                            if (DeliveryOrderRules.IsFinished(changes))
                            {
                                CleanupFinishedDelivery(deliveryOrder);
                            }
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                            // Only cancellation of this loop's own token is rethrown to end the
                            // loop. Any other exception is logged for that order and the loop
                            // moves on to the next event.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"[DeliveryOrderHandler] Error for order {deliveryOrderChange.Id}", ex);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        /// <summary>
        /// Releases cached audio for an order that has reached a final state, then drops its id
        /// through RemoveOrderId.
        /// </summary>
        private void CleanupFinishedDelivery(IDeliveryOrder deliveryOrder)
        {
            // When this check throws, it reports false, and the cache by number is then cleared as
            // well.
            if (IsNumberUsedByOtherActiveDelivery(deliveryOrder))
            {
                // Номер занят другой активной доставкой: кэш по номеру сохраняем, удаляем только звуки по нашему id.
                Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} ({deliveryOrder.Id}): number is used by another active delivery, cache by number is kept");
                CleanupOrderSounds(deliveryOrder.Id, null, EntityType.Delivery);
            }
            else
            {
                // Номер не занят, чистим кэш по номеру и по id.
                CleanupOrderNumber(deliveryOrder.Number);
                // Cleans by id and by number, unlike the branch above, which passes null for the
                // number.
                CleanupOrderSounds(deliveryOrder.Id, deliveryOrder.Number, EntityType.Delivery);
            }

            RemoveOrderId(deliveryOrder.Id, EntityType.Delivery);
        }

        /// <summary>
        /// Decides which detected changes are actually announced. Lists without Cancelled pass
        /// through unchanged.
        /// </summary>
        private List<DeliveryChangesStatus> GetVoicedChanges(IDeliveryOrder deliveryOrder, List<DeliveryChangesStatus> changes)
        {
            if (!changes.Contains(DeliveryChangesStatus.Cancelled))
                return changes;

            try
            {
                // Storno создает копию заказа, ее StornedOrderId указывает на исходный.
                var copy = PluginContext.Operations.GetDeliveryOrders()
                    .FirstOrDefault(d => d?.StornedOrderId == deliveryOrder.Id);

                // No copy points at this order, so this is a plain cancellation and it is voiced.
                if (copy == null)
                    return changes;

                Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} ({deliveryOrder.Id}) storned to copy {copy.Id}, cancellation is voiced by the copy");
                // Every change is suppressed, not just the cancellation, because the copy takes
                // over announcing this order.
                return new List<DeliveryChangesStatus>();
            }
            catch (Exception ex) 
            {
                Log.Error($"[DeliveryOrderHandler] Order #{deliveryOrder.Number}: failed to look up storno copy", ex);
                // If the lookup fails, the cancellation is voiced anyway rather than lost.
                return changes;
            }
        }

        private bool IsNumberUsedByOtherActiveDelivery(IDeliveryOrder deliveryOrder)
        {
            try
            {
                var orders = PluginContext.Operations.GetDeliveryOrders()
                    .Where(d => d != null)
                    .Select(d => (d.Id, d.Number, d.DeliveryStatus));
                // The shared rule sees only id, number and delivery status for each order, with
                // null entries filtered out.
                return DeliveryOrderRules.IsNumberUsedByOtherActiveDelivery(deliveryOrder.Id, deliveryOrder.Number, orders);
            }
            catch (Exception ex)
            {
                Log.Error($"[DeliveryOrderHandler] Order #{deliveryOrder.Number}: failed to check other deliveries with the same number", ex);
                return false;
            }
        }

        /// <summary>
        /// Plays one change for one order. A status without a sound config, or whose config has
        /// both sound and speech disabled, is silently ignored.
        /// </summary>
        private async Task PlayChangeAsync(DeliveryChangesStatus change, IDeliveryOrder deliveryOrder, DeliveryOrderConfig deliveryOrderConfig)
        {
            var soundConfig = GetSoundConfigByStatus(change, deliveryOrderConfig);
            if (soundConfig == null || (!soundConfig.IsEnable && !soundConfig.EnableSpeakMode))
                return;

            Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} status={change}");

            try
            {
                await ProcessNotificationSoundAsync(soundConfig, deliveryOrder.Number, deliveryOrder.Id, deliveryOrder);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed up to stop the loop. Other playback errors are logged so
                // that the order's remaining changes still play.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[DeliveryOrderHandler] Order #{deliveryOrder.Number}: failed to voice {change}", ex);
            }
        }

        /// <summary>
        /// Maps a detected change to its settings entry. None deliberately yields null, meaning
        /// nothing is played.
        /// </summary>
        private SoundConfig GetSoundConfigByStatus(DeliveryChangesStatus status, DeliveryOrderConfig deliveryOrderConfig)
        {
            switch (status)
            {
                case DeliveryChangesStatus.None: return null;
                case DeliveryChangesStatus.New: return deliveryOrderConfig.NewDeliverOrder;
                case DeliveryChangesStatus.Confirmed: return deliveryOrderConfig.ConfirmedStateOrder;
                case DeliveryChangesStatus.Cooking: return deliveryOrderConfig.CookingStateOrder;
                case DeliveryChangesStatus.Prepared: return deliveryOrderConfig.PreparedStateOrder;
                case DeliveryChangesStatus.Packed: return deliveryOrderConfig.PackedStateOrder;
                case DeliveryChangesStatus.DeliveryStatusOnWay: return deliveryOrderConfig.DeliveryStatusOnWay;
                case DeliveryChangesStatus.DeliveryStatusDelivered: return deliveryOrderConfig.DeliveryStatusDelivered;
                case DeliveryChangesStatus.DeliveryStatusClosed: return deliveryOrderConfig.DeliveryStatusClosed;
                case DeliveryChangesStatus.Cancelled: return deliveryOrderConfig.DeliveryStatusCancelled;
                case DeliveryChangesStatus.DeliveryStatusWaiting: return deliveryOrderConfig.DeliveryStatusWaiting;
                case DeliveryChangesStatus.Printed: return deliveryOrderConfig.OrderServiceChequePrinted;
                case DeliveryChangesStatus.Unconfirmed: return deliveryOrderConfig.DeliveryStatusUnconfirmed;
                case DeliveryChangesStatus.CourierAssigned: return deliveryOrderConfig.DeliveryCourierAssigned;

                // Pickup-specific statuses
                case DeliveryChangesStatus.PickupCooking: return deliveryOrderConfig.CookingStateOrder;
                // The pickup statuses reuse the delivery settings for the same stage, so one
                // configuration covers both order kinds.
                case DeliveryChangesStatus.PickupPrepared: return deliveryOrderConfig.PreparedStateOrder;
                case DeliveryChangesStatus.PickupPacked: return deliveryOrderConfig.PackedStateOrder;

                // Any status without a case, such as PickupNew, is logged and returns null, so it
                // stays silent.
                default:
                    Log.Info($"[DeliveryOrderHandler]GetSoundConfigByStatus did not find configuration for status: {status}");
                    return null;
            }
        }

        /// <summary>
        /// Compares the order with its stored snapshot and returns the changes to announce. The
        /// snapshot is updated along the way.
        /// </summary>
        private List<DeliveryChangesStatus> DetectChanges(IDeliveryOrder deliveryOrder)
        {
            var isPickup = DeliveryOrderRules.IsPickup(deliveryOrder.OrderType?.OrderServiceType);

            var kitchenOrders = PluginContext.Operations.GetKitchenOrders();
            var kitchenOrder = kitchenOrders?.FirstOrDefault(x => x.BaseOrderId == deliveryOrder.Id);
            var (cookingFinish, parsedCookingFinish) = GetCookingTimes(deliveryOrder, kitchenOrder);

            // No snapshot means the order has not been seen since seeding or since it was created.
            if (!_orderDeliverySnapshots.TryGetValue(deliveryOrder.Id, out var prev))
            {
                // Копия storno-заказа приходит как новая доставка. Ее текущий статус сохраняем в снапшот, но не озвучиваем.

                var storno = deliveryOrder.StornedOrderId.HasValue;

                // Returning an empty list here keeps the copy's first appearance silent. Its
                // snapshot still gets the real current status, so later changes on the copy are
                // detected.
                if (storno)
                {
                    var copyStatus = GetDeliveryStatus(deliveryOrder, deliveryOrder.Status, DeliveryChangesStatus.New, isPickup);
                    StoreSnapshot(deliveryOrder.Id, copyStatus, cookingFinish, parsedCookingFinish, deliveryOrder.Courier);
                    Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} ({deliveryOrder.Id}) is a storno copy of {deliveryOrder.StornedOrderId}, initial status {copyStatus} is not voiced");
                    return new List<DeliveryChangesStatus>();
                }

                // A genuinely new order is stored as New whatever its actual status is, so the
                // next event is compared against New.
                StoreSnapshot(deliveryOrder.Id, DeliveryChangesStatus.New, cookingFinish, parsedCookingFinish, deliveryOrder.Courier);
                return new List<DeliveryChangesStatus> { DeliveryChangesStatus.New };
            }

            // The previous status is passed as the fallback, so a status skipped for pickups
            // produces no change.
            var newStatus = GetDeliveryStatus(deliveryOrder, deliveryOrder.Status, prev.Status, isPickup);
            var prevCourier = prev.Courier?.Id;
            var newCourier = deliveryOrder.Courier?.Id;
            var changes = DeliveryOrderRules.GetChanges(prev.Status, prevCourier, newStatus, newCourier);

            // The snapshot is rewritten only when status or courier changed. The cooking times
            // stored in it therefore date from the last real change.
            if (DeliveryOrderRules.IsSnapshotChanged(prev.Status, prevCourier, newStatus, newCourier))
            {
                StoreSnapshot(deliveryOrder.Id, newStatus, cookingFinish, parsedCookingFinish, deliveryOrder.Courier);
            }

            if (changes.Count == 0)
                return changes;

            Log.Info($"[DeliveryOrderHandler] Order #{deliveryOrder.Number} status: {prev.Status} -> {string.Join(", ", changes)}");

            return changes;
        }

        /// <summary>
        /// Returns an estimated cooking end and a reported cooking finish for the snapshot. The
        /// estimate is the earliest kitchen start plus the longest item cooking time. For example,
        /// starts at 12:00 and 12:05 with cooking times of 10 and 15 minutes give 12:15.
        /// </summary>
        private static (DateTime, DateTime?) GetCookingTimes(IDeliveryOrder deliveryOrder, IKitchenOrder kitchenOrder)
        {
            // Nullable dates sort with nulls first, so the first item that has a value is the
            // earliest start. Without a kitchen start, a printed order item's print time is used,
            // then the bill time.
            DateTime? cookingFinish = kitchenOrder?.Items?
                                .OrderBy(x => x.Processing1BeginTime)
                                .FirstOrDefault(x => x.Processing1BeginTime.HasValue)?.Processing1BeginTime
                                ?? deliveryOrder.Items?
                                       .OrderBy(x => x.Status == OrderItemStatus.Printed)
                                       .LastOrDefault()?.PrintTime
                                   ?? deliveryOrder.BillTime;

            // A reported finish exists only when every kitchen item has a completion time; it is
            // then the latest of them. A kitchen order with no items passes All but leaves null.
            DateTime? parsedCookingFinish = kitchenOrder?.Items?.All(x => x.ProcessingCompleteTime.HasValue) == true
                ? kitchenOrder.Items
                    .OrderBy(x => x.ProcessingCompleteTime)
                    .LastOrDefault(x => x.ProcessingCompleteTime.HasValue)?.ProcessingCompleteTime
                : null;

            // Sorting ascending and taking the last item that has a value gives the longest
            // cooking time.
            TimeSpan? cookingTime = kitchenOrder?.Items?
                .OrderBy(x => x.CookingTime)
                .LastOrDefault(x => x.CookingTime.HasValue)?.CookingTime;

            // Without both a start and a cooking time, the current time stands in as the estimate.
            var maxCookingFinish = cookingFinish.HasValue && cookingTime.HasValue
                ? cookingFinish.Value + cookingTime.Value
                : DateTime.Now;

            // When the kitchen gives no full completion, the order's own CookingFinishTime is
            // used.
            return (maxCookingFinish, parsedCookingFinish ?? deliveryOrder.CookingFinishTime);
        }

        /// <summary>
        /// Converts the order's delivery status into the change status used for voicing. prevStatus
        /// is returned for states that pickups ignore, so those states never register as a change.
        /// </summary>
        private DeliveryChangesStatus GetDeliveryStatus(IDeliveryOrder order, OrderStatus baseOrderStatus, DeliveryChangesStatus prevStatus, bool isPickup)
        {
            // A deletion at either the order level or the delivery level counts as a cancellation,
            // and takes precedence over every other state.
            if (baseOrderStatus == OrderStatus.Deleted || order.DeliveryStatus == Brarovo.Front.Api.Data.Brd.DeliveryStatus.Deleted)
            {
                return DeliveryChangesStatus.Cancelled;
            }

            if (isPickup && DeliveryOrderRules.IsSkippedForPickup(order.DeliveryStatus))
            {
                Log.Info($"[GetDeliveryStatus] Order ID: {order.Id}, {order.DeliveryStatus} delivery status for pickup, returning {prevStatus}");
                return prevStatus;
            }

            switch (order.DeliveryStatus)
            {
                // Only the initial state differs between pickup and delivery. The later states map
                // to the same values.
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.None: return isPickup ? DeliveryChangesStatus.PickupNew : DeliveryChangesStatus.New;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Unconfirmed: return DeliveryChangesStatus.Unconfirmed;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Confirmed: return DeliveryChangesStatus.Confirmed;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Cooking: return DeliveryChangesStatus.Cooking;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Prepared: return DeliveryChangesStatus.Prepared;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Packed:
                    {
                        // Статус для упакованного заказа зависит от настройки PackedStatusOnCookingEnabled.
                        var packed = DeliveryOrderRules.GetPackedChangesStatus(
                            PluginContext.Operations.GetHostRestaurant().PackedStatusOnCookingEnabled);

                        // The rule may map Packed to another status when the restaurant's packing
                        // setting is off. Only that substitution is logged.
                        if (packed != DeliveryChangesStatus.Packed)
                            Log.Info($"[GetDeliveryStatus] Order ID: {order.Id}, Packed delivery status with packing disabled, returning {packed}");

                        return packed;
                    }
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.WaitingForCourier: return DeliveryChangesStatus.DeliveryStatusWaiting;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.OnWay:
                    Log.Info($"[GetDeliveryStatus] Order ID: {order.Id}, Delivery status OnWay");
                    return DeliveryChangesStatus.DeliveryStatusOnWay;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Delivered: return DeliveryChangesStatus.DeliveryStatusDelivered;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Closed: return DeliveryChangesStatus.DeliveryStatusClosed;
                case Brarovo.Front.Api.Data.Brd.DeliveryStatus.Deleted: return DeliveryChangesStatus.Cancelled;
                // Delivery statuses not listed here are treated as Confirmed.
                default: return DeliveryChangesStatus.Confirmed;
            }
        }

        /// <summary>
        /// Each call replaces the whole snapshot for the id, or adds one. Every field is rewritten
        /// from the arguments, so callers must pass the current values of all of them.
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
