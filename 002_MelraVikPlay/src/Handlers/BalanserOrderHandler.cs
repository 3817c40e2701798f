/*
 * Consumes kitchen-order change events from a shared blocking queue on a background task and
 * voices status changes using the balancer section of the current plugin config. For each event it
 * prepares sounds, waits the configured delay, and re-reads the kitchen order and its base order.
 * It then compares the mapped status with the last status stored for that kitchen order. Append
 * events only record the status, and Update events play the configured sound when the status
 * differs. A deleted base order or the Served status clears the number, sound and id caches held
 * by the base handler.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Helpers;
using MelraVik.Play.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.MelraVik;

namespace MelraVik.Play.Handlers
{
    public class BalanserOrderHandler : BaseHandler
    {
        /// <summary>
        /// Milliseconds to wait before re-reading each kitchen order, read from settings once at
        /// construction.
        /// </summary>
        private readonly int _delay;
        private readonly BlockingCollection<EntityAction> _balancerOrderChanges;
        /// <summary>
        /// Last mapped status per kitchen order id. The dictionary is supplied by the caller and is
        /// read and written here from the consumer task without locks.
        /// </summary>
        private readonly Dictionary<Guid, BalanserSnapshot> _orderBalanserSnapshots;
        /// <summary>
        /// Replaced from the current config on every event.
        /// </summary>
        private BalanserConfig _balanserConfig;

        public BalanserOrderHandler(
            BlockingCollection<EntityAction> balancerOrderChanges,
            Dictionary<Guid, BalanserSnapshot> orderBalanserSnapshots,
            AppSettings settings,
            SoundManager soundManager,
            MelraVik.Play.Interfaces.ITtsRoutingService ttsRouter,
            MelraVik.Play.Interfaces.IPluginLogger log,
            MelraVik.Play.Interfaces.IPlaybackIssueNotifier playbackIssueNotifier = null,
            WebKdsService webKdsService = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier, webKdsService)
        {
            _delay = settings.Delay;
            _balancerOrderChanges = balancerOrderChanges;
            _orderBalanserSnapshots = orderBalanserSnapshots;
        }

        /// <summary>
        /// Starts the consumer and returns at once. Events are handled one at a time in queue
        /// order. An exception in one event is logged and the loop goes on, and cancellation ends
        /// the task through the outer catch.
        /// </summary>
        public void HandleBalanserOrderChanges(CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (var action in _balancerOrderChanges.GetConsumingEnumerable(token))
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Events that arrive while the config is not V1 are dropped, not
                            // deferred.
                            if (!(PluginConfigManager.Current?.Versions is MelraVik.Common.Models.Configs.V1 versionedCfgBalanser))
                                continue;
                            _balanserConfig = versionedCfgBalanser.BalanserConfig;
                            // The first call, with Guid.Empty, acts as a gate: when it fails the
                            // event is skipped before any order lookup.
                            if (!TryPrepareSounds(_balanserConfig, nameof(BalanserOrderHandler), Guid.Empty, EntityType.KitchenOrder, out _))
                                continue;

                            var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(action.Id);

                            if (kitchenOrder == null)
                            {
                                Log.Debug($"[BalanserOrderHandler] Kitchen order {action.Id} not found, event={action.EventType}");
                                continue;
                            }
                            // Repeated now that the kitchen order is found; its result is ignored.
                            TryPrepareSounds(_balanserConfig, nameof(BalanserOrderHandler), kitchenOrder.Id, EntityType.KitchenOrder, out _);

                            await Task.Delay(_delay, token);
                            Log.Info(" [BalanserOrderHandler] Checking balancer notifications");

                            // Fetched again after the delay, so the status below is the one
                            // current after the wait, and an order removed in the meantime is
                            // skipped.
                            kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(action.Id);

                            if (kitchenOrder == null)
                            {
                                Log.Debug($"[BalanserOrderHandler] Kitchen order {action.Id} not found after delay, event={action.EventType}");
                                continue;
                            }

                            // Resolve the base order for the overall status and client lookup.
                            // Orders from other terminal groups have an empty BaseOrderId — nothing to announce.
                            var baseOrder = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                            if (baseOrder == null)
                            {
                                if (kitchenOrder.BaseOrderId == Guid.Empty)
                                {
                                    Log.Debug($"[BalanserOrderHandler] Kitchen order {kitchenOrder.Id} has empty BaseOrderId (another terminal group), skipped");
                                    continue;
                                }
                                Log.Warn($"[BalanserOrderHandler] Base order not found for ID: {kitchenOrder.BaseOrderId}");
                                continue;
                            }

                            Log.Info($"[BalanserOrderHandler] Overall order status {baseOrder.Status}");

                            // For a deleted base order, caches are cleared by number and id and
                            // nothing is played.
                            if (baseOrder.Status == OrderStatus.Deleted)
                            {
                                CleanupOrderNumber(kitchenOrder.Number);
                                CleanupOrderSounds(kitchenOrder.Id, kitchenOrder.Number, EntityType.KitchenOrder);
                                RemoveOrderId(action.Id, EntityType.KitchenOrder);
                                continue;
                            }

                            var status = GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus);

                            var hasChages = false;
                            Log.Info($"[BalanserOrderHandler] {kitchenOrder.Id} {status}");

                            // Created records the first status without sound, so the first
                            // announcement comes from a later Updated that changes it. Other event
                            // types do nothing.
                            if (action.EventType == ActionEventType.Created)
                            {
                                StoreSnapshot(kitchenOrder.Id, status);
                            }
                            else if (action.EventType == ActionEventType.Updated)
                            {
                                // An Updated for an id with no stored status counts as a change and
                                // is voiced.
                                DetectChanges(kitchenOrder.Id, status, out hasChages);
                                if (hasChages)
                                {
                                    HandleBalanserOrderStatus(PluginConfigManager.Current, status, kitchenOrder.Number, kitchenOrder.Id, kitchenOrder, DeliveryOrderRules.IsVoicedByDeliveryHandler(baseOrder));
                                }
                            }
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"[BalanserOrderHandler] Error for kitchen order {action.Id}", ex);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Shutdown.
                }
            }, token);
        }

        /// <summary>
        /// Delivered maps to Processed and Removed maps to Served. All and any value not listed
        /// fall back to Waiting.
        /// </summary>
        public static BalanserStatus GetStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            switch (state)
            {
                case KitchenOrderProcessingStatus.All:
                    return BalanserStatus.Waiting;
                case KitchenOrderProcessingStatus.Starting:
                    return BalanserStatus.TimeToCook;
                case KitchenOrderProcessingStatus.Propagated:
                    return BalanserStatus.Processing;
                case KitchenOrderProcessingStatus.Delivered:
                    return BalanserStatus.Processed;
                case KitchenOrderProcessingStatus.Removed:
                    return BalanserStatus.Served;
                default:
                    return BalanserStatus.Waiting;
            }
        }
        /// <summary>
        /// Stores the new status whenever it reports a change, so a repeated Update with the same
        /// status is not voiced twice.
        /// </summary>
        private void DetectChanges(Guid orderId, BalanserStatus status, out bool hasChages)
        {
            hasChages = false;

            if (!_orderBalanserSnapshots.TryGetValue(orderId, out var snapshot))
            {
                StoreSnapshot(orderId, status);
                hasChages = true;

                return;
            }

            if (snapshot.Status != status)
            {
                Log.Info($"[BalanserOrderHandler] Balancer order status changed from {snapshot} to {status}");
                StoreSnapshot(orderId, status);
                hasChages = true;

                return;
            }
        }

        private void StoreSnapshot(Guid orderId, BalanserStatus status)
        {
            _orderBalanserSnapshots[orderId] = new BalanserSnapshot
            {
                Status = status,
            };
        }

        /// <summary>
        /// Reads the balancer section from PluginConfigManager.Current again. It returns before
        /// playing when the section is disabled or has no sound config for the status.
        /// </summary>
        private void HandleBalanserOrderStatus(PluginConfig currentConfig, BalanserStatus status, int orderNumber, Guid entityId, object entity, bool isDeliveryVoicedSeparately)
        {
            Log.Info("HandleBalanserOrderStatus");
            if (PluginConfigManager.Current.Versions is MelraVik.Common.Models.Configs.V1 versionedCfgBal)
            {
                if (!versionedCfgBal.BalanserConfig.IsEnable)
                    return;

                var balanserConfig = versionedCfgBal.BalanserConfig;
                var soundConfig = GetSoundConfigByStatus(status, balanserConfig);

                if (balanserConfig != null)
                {
                    Log.Debug(JsonConvert.SerializeObject(balanserConfig) ?? "");
                }
                if (soundConfig == null)
                {
                    Log.Info($"[BalanserOrderHandler] Handler not configured");
                    return;
                }

                Log.Debug(JsonConvert.SerializeObject(soundConfig) ?? "");
                Log.Info($"[BalanserOrderHandler] BalanserConfig {status} {soundConfig?.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");
                ProcessNotificationSound(soundConfig, orderNumber, entityId, entity);

                // For a delivery order voiced by the delivery handler, only the id caches are
                // cleared, and the number cache is kept for DeliveryOrderHandler. Otherwise both
                // the number and the id caches are cleared.
                if (status == BalanserStatus.Served)
                {
                    if (isDeliveryVoicedSeparately)
                    {
                        Log.Info($"[BalanserOrderHandler] Order #{orderNumber} is a delivery order, cache by number is kept for DeliveryOrderHandler");
                        CleanupOrderSounds(entityId, null, EntityType.KitchenOrder);
                    }
                    else
                    {
                        CleanupOrderNumber(orderNumber);
                        CleanupOrderSounds(entityId, orderNumber, EntityType.KitchenOrder);
                    }

                    RemoveOrderId(entityId, EntityType.KitchenOrder);
                }
            }
        }

        /// <summary>
        /// Each status maps to its own config slot; a null slot means that status is not voiced.
        /// </summary>
        private static SoundConfig GetSoundConfigByStatus(BalanserStatus status, BalanserConfig balanserConfig)
        {
            switch (status)
            {
                case BalanserStatus.Waiting:
                    return balanserConfig.WaitingStateOrder;
                case BalanserStatus.TimeToCook:
                    return balanserConfig.TimeToCookStateOrder;
                case BalanserStatus.Processing:
                    return balanserConfig.ProcessingStateOrder;
                case BalanserStatus.Served:
                    return balanserConfig.ServedStateOrder;
                case BalanserStatus.Processed:
                    return balanserConfig.ProcessedStateOrder;
                default:
                    return null;
            }
        }
    }
}
