/*
 * A background consumer takes queued kitchen-order actions, waits a configured delay and rereads
 * each order. It maps the order's processing state to a balancer status and plays the sound
 * configured for that status when the status differs from the stored snapshot. Snapshots live in a
 * dictionary handed in by the caller and keyed by kitchen order id: Add events only record a
 * baseline, while Change events compare against it and notify. A deleted overall order, or a
 * served order after its sound, releases the order number, its sounds and its tracked id.
 * Cancelling the token ends the loop quietly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;
using MelraVik.Common.Models;
using ClientOrder = Brarovo.Front.Api.Data.Orders.IOrder;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;
namespace MelraVik.Play.Handlers
{
    public class BalanserOrderHandler : BaseHandler
    {
        /// <summary>
        /// Actions produced elsewhere; this class only consumes them, on the task started by
        /// HandleBalanserOrderChanges.
        /// </summary>
        private readonly BlockingCollection<EntityAction> _balancerOrderChanges;
        private readonly int _delay;
        /// <summary>
        /// Last known balancer status per kitchen order id, written by StoreSnapshot and read by
        /// DetectChanges to decide whether a Change event should play a sound.
        /// </summary>
        private readonly Dictionary<Guid, BalanserSnapshot> _orderBalanserSnapshots;
        /// <summary>
        /// Reloaded from the current plugin config on every action, so config edits take effect for
        /// the next queued action.
        /// </summary>
        private BalanserConfig _balanserConfig;
        public BalanserOrderHandler(BlockingCollection<EntityAction> balancerOrderChanges, Dictionary<Guid, BalanserSnapshot> orderBalanserSnapshots, AppSettings settings, SoundManager soundManager, ITtsRoutingService ttsRouter, IPluginLogger log, IPlaybackIssueNotifier playbackIssueNotifier = null) : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier)
        {
            // Milliseconds to wait between taking an action and rereading the order.
            _delay = settings.Delay;
            _balancerOrderChanges = balancerOrderChanges;
            _orderBalanserSnapshots = orderBalanserSnapshots;
        }
        /// <summary>
        /// Returns at once; the loop runs on Task.Run until the token is cancelled or the
        /// collection is marked complete and drained.
        /// </summary>
        public void HandleBalanserOrderChanges(CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;
            Task.Run(async () =>
            {
                try
                {
                    // GetConsumingEnumerable blocks until an item arrives and throws
                    // OperationCanceledException once the token is cancelled, which the outer
                    // catch absorbs.
                    foreach (var action in _balancerOrderChanges.GetConsumingEnumerable(token))
                    {
                        token.ThrowIfCancellationRequested();
                        // When the config is not the V1 shape, the action is dropped without being
                        // logged.
                        if (!(PluginConfigManager.Current.Versions is V1 config)) continue;
                        _balanserConfig = config.BalanserConfig;
                        // This first check is not tied to an order; if it fails, the action is
                        // dropped before the order is looked up.
                        if (!TryPrepareSounds(_balanserConfig, nameof(BalanserOrderHandler), Guid.Empty, EntityType.Order, out _)) continue;
                        try
                        {
                            // If the kitchen order cannot be loaded, the error is logged and the
                            // action is skipped before the delay.
                            var order = PluginContext.Operations.GetKitchenOrderById(action.Id);
                            TryPrepareSounds(_balanserConfig, nameof(BalanserOrderHandler), order.BaseOrderId, EntityType.Order, out _);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("[BalanserOrderHandler] " + ex.Message);
                            continue;
                        }
                        // The order is fetched again after this wait, so the status used below is
                        // the one after the delay. Cancellation during the wait also ends the
                        // loop.
                        await Task.Delay(_delay, token);
                        _log.Info(" [BalanserOrderHandler] Checking balancer notifications");
                        try
                        {
                            var order = PluginContext.Operations.GetKitchenOrderById(action.Id);
                            var overallOrder = PluginContext.Operations.GetOrderById(order.BaseOrderId);
                            _log.Info($"[BalanserOrderHandler] Overall order status {overallOrder.Status}");
                            // For a deleted parent order, the number, sounds and id are released
                            // and nothing is played, whatever the kitchen status.
                            if (overallOrder.Status == OrderStatus.Deleted)
                            {
                                CleanupOrderNumber(order.Number);
                                CleanupOrderSounds(order.Id, order.Number, EntityType.Order);
                                RemoveOrderId(action.Id, EntityType.Order);
                                continue;
                            }
                            var status = GetStatusForKitchenOrder(order.ProcessingStatus);
                            var hasChanched = false;
                            _log.Info($"[BalanserOrderHandler] {order.Id} {status}");
                            // Add only records a baseline and plays nothing. Example: added as
                            // None gives Waiting; a later Change to TimeToStart gives TimeToCook,
                            // which differs from Waiting, so the TimeToCook sound plays.
                            if (action.EventType == ActionEventType.Add)
                            {
                                StoreSnapshot(order.Id, status);
                            }
                            else if (action.EventType == ActionEventType.Change)
                            {
                                DetectChanges(order.Id, status, out hasChanched);
                                if (hasChanched)
                                {
                                    var orderNumber = PluginContext.Operations.GetKitchenOrderById(action.Id).Number;
                                    HandleBalanserOrderStatus(PluginConfigManager.Current, status, orderNumber, order.Id, order);
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so that cancellation leaves the loop instead of being
                            // logged like other errors and continuing.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            _log.Error("[BalanserOrderHandler] " + ex.Message);
                        }
                    }
                }
                catch (OperationCanceledException) //NOSONAR
                {
                }
            }, token);
        }
        /// <summary>
        /// Several kitchen states collapse into one balancer status. Paused, NeedServing and
        /// ExternalPlacement all give Processing, and any unlisted state gives Waiting.
        /// </summary>
        public static BalanserStatus GetStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            switch (state)
            {
                case KitchenOrderProcessingStatus.None: return BalanserStatus.Waiting;
                case KitchenOrderProcessingStatus.TimeToStart: return BalanserStatus.TimeToCook;
                case KitchenOrderProcessingStatus.Paused:
                case KitchenOrderProcessingStatus.NeedServing:
                case KitchenOrderProcessingStatus.ExternalPlacement: return BalanserStatus.Processing;
                case KitchenOrderProcessingStatus.Ready: return BalanserStatus.Processed;
                case KitchenOrderProcessingStatus.Served: return BalanserStatus.Served;
                default: return BalanserStatus.Waiting;
            }
        }
        /// <summary>
        /// An order with no snapshot counts as changed, so the first Change for an order whose Add
        /// was never seen still plays a sound.
        /// </summary>
        private void DetectChanges(Guid orderId, BalanserStatus status, out bool hasChages)
        {
            hasChages = false;
            if (!_orderBalanserSnapshots.TryGetValue(orderId, out var balanserSnapshot))
            {
                StoreSnapshot(orderId, status);
                hasChages = true;
                return;
            }
            if (balanserSnapshot.Status != status)
            {
                _log.Info($"[BalanserOrderHandler] Balancer order status changed from {balanserSnapshot.Status} to {status}");
                StoreSnapshot(orderId, status);
                hasChages = true;
            }
        }
        private void StoreSnapshot(Guid orderId, BalanserStatus status)
        {
            _orderBalanserSnapshots[orderId] = new BalanserSnapshot
            {
                Status = status
            };
        }
        /// <summary>
        /// The config is read again here, so a disabled balancer or a status with no sound config
        /// returns without playing. Served orders are cleaned up only after their sound has been
        /// requested.
        /// </summary>
        private void HandleBalanserOrderStatus(PluginConfig currentConfig, BalanserStatus status, int orderNumber, Guid entityId, object entity)
        {
            _log.Info("HandleBalanserOrderStatus");
            if (!(PluginConfigManager.Current.Versions is V1 config)) return;
            if (!config.BalanserConfig.IsEnable) return;
            var balanserConfig = config.BalanserConfig;
            var soundConfig = GetSoundConfigByStatus(status, balanserConfig);
            if (balanserConfig != null) _log.Info(JsonConvert.SerializeObject(balanserConfig) ?? "");
            if (soundConfig == null)
            {
                _log.Info("[BalanserOrderHandler] Handler not configured");
                return;
            }
            _log.Info(JsonConvert.SerializeObject(soundConfig) ?? "");
            _log.Info($"[BalanserOrderHandler] BalanserConfig {status} {soundConfig?.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");
            ProcessNotificationSound(soundConfig, orderNumber, entityId, entity);
            if (status == BalanserStatus.Served)
            {
                CleanupOrderNumber(orderNumber);
                CleanupOrderSounds(entityId, orderNumber, EntityType.Order);
                RemoveOrderId(entityId, EntityType.Order);
            }
        }
        /// <summary>
        /// Returns null for a status with no case, and HandleBalanserOrderStatus then logs it as
        /// not configured.
        /// </summary>
        private static SoundConfig GetSoundConfigByStatus(BalanserStatus status, BalanserConfig balanserConfig)
        {
            switch (status)
            {
                case BalanserStatus.Waiting: return balanserConfig.WaitingStateOrder;
                case BalanserStatus.TimeToCook: return balanserConfig.TimeToCookStateOrder;
                case BalanserStatus.Processing: return balanserConfig.ProcessingStateOrder;
                case BalanserStatus.Served: return balanserConfig.ServedStateOrder;
                case BalanserStatus.Processed: return balanserConfig.ProcessedStateOrder;
                default: return null;
            }
        }
    }
}
