/*
 * Watches a queue of changed order ids on a background task and reacts to each order's current
 * state. For each id it prepares kitchen-order sounds, waits a configured delay, then reloads the
 * order. A deleted order is added to a shared deleted set, and a closed order is added to a shared
 * closed set, where the first add for an id also plays the configured order-closed notification.
 * Once a closed or deleted order has no matching kitchen order left, its cached number, sounds and
 * tracked id are removed. SeedExistingOrders fills the inherited _orderIds set with orders already
 * open, so they are tracked from startup.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Enums;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using MelraVik.Common.Constants;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Handlers
{
    public class OrderHandler : BaseHandler
    {
        /// <summary>
        /// Producer-consumer queue of order ids; HandleOrderChanges drains it until the token is
        /// cancelled or adding is completed.
        /// </summary>
        private readonly BlockingCollection<Guid> _orderChanges;
        /// <summary>
        /// Shared set of ids seen as deleted; TryAdd keeps one entry per id, so the "not yet
        /// notified" message is logged only the first time.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> _deletedOrders;
        /// <summary>
        /// Shared set of ids seen as closed; only the first successful TryAdd for an id plays the
        /// OrderClosed sound, so later change events for the same closed order stay silent while
        /// the id remains here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> _closedOrders;
        /// <summary>
        /// Milliseconds to wait after each change before the order is reloaded.
        /// </summary>
        private readonly int _delay;

        public OrderHandler(BlockingCollection<Guid> orderChanges, ConcurrentDictionary<Guid, bool> deletedOrders, ConcurrentDictionary<Guid, bool> closedOrders, AppSettings settings, SoundManager soundManager, ITtsRoutingService ttsRouter, IPluginLogger log, IPlaybackIssueNotifier playbackIssueNotifier = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier)
        {
            _orderChanges = orderChanges;
            _deletedOrders = deletedOrders;
            _closedOrders = closedOrders;
            _delay = settings.Delay;
        }

        /// <summary>
        /// Populates the in-memory gate with all non-deleted, non-closed orders that are already open.
        /// </summary>
        public void SeedExistingOrders()
        {
            // A failure from the order API is logged and swallowed, so startup goes on with
            // whatever ids were added before it.
            try
            {
                var orders = PluginContext.Operations.GetOrders(false, false);
                // A null result from GetOrders leaves activeOrders null, which ends the method
                // with nothing added.
                var activeOrders = orders?.Where(o => o.Status != OrderStatus.Closed && o.Status != OrderStatus.Deleted);
                if (activeOrders == null) return;

                foreach (var order in activeOrders)
                {
                    if (order == null) continue;
                    _orderIds.Add(order.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Error("[OrderHandler] SeedExistingOrders error: " + ex.Message);
            }
        }

        public void HandleOrderChanges(CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;
            // Runs the loop on the thread pool and returns at once; the caller stops it through
            // the CancellationTokenSource it passed in.
            Task.Run(async () =>
            {
                try
                {
                    // Blocks until an id arrives; cancelling the token throws
                    // OperationCanceledException, which the outer catch turns into a quiet stop.
                    foreach (var orderId in _orderChanges.GetConsumingEnumerable(token))
                    {
                        try
                        {
                            // The config is read again for every id, so a change to the current
                            // configuration applies to the next order; a version that is not V1
                            // skips sound preparation.
                            var version = PluginConfigManager.Current?.Versions as V1;

                            // Prepare sounds for KitchenOrder events.
                            if (version != null)
                                TryPrepareSounds(version.KitchenOrderConfig, "OrderHandler", orderId, EntityType.KitchenOrder, out _);

                            // The order is reloaded only after this wait, so it is read in its
                            // later state; cancelling during the wait also ends the loop.
                            await Task.Delay(_delay, token);

                            // May return null; every status check below uses null-aware access, so
                            // a missing order falls through all three blocks.
                            var entity = PluginContext.Operations.TryGetOrderById(orderId);

                            // 🔹 Удаление
                            if (entity?.Status == OrderStatus.Deleted)
                            {
                                Log.Info($"Deleted order {orderId} ");
                                if (_deletedOrders.TryAdd(orderId, false))
                                    Log.Info($"Not yet notified that order {orderId} is deleted ");

                                 // cleanup happens after kitchen removes the card (see block below)
                            }

                            // 🔹 Закрытие
                            if (entity?.Status == OrderStatus.Closed)
                            {
                                Log.Info($"Closed order {orderId} ");
                                if (_closedOrders.TryAdd(orderId, true))
                                {
                                    Log.Info($"Not yet notified that order {orderId} is closed — sending OrderClosed notification");

                                    var closeVersion = PluginConfigManager.Current?.Versions as V1;
                                    // The order's own Number is passed as the number to speak.
                                    if (closeVersion?.KitchenOrderConfig?.OrderClosed != null)
                                        await ProcessNotificationSoundAsync(
                                            closeVersion.KitchenOrderConfig.OrderClosed,
                                            entity.Number, orderId, entity).ConfigureAwait(false);
                                }
                                // cleanup happens after kitchen removes the card (see block below)
                            }

                            // 🔹 Cleanup in-memory cache once a closed/deleted order
                            // is no longer present on the kitchen display.
                            if (entity != null && (entity.Status == OrderStatus.Closed || entity.Status == OrderStatus.Deleted))
                            {
                                // Cleanup waits while any kitchen order still points at this
                                // order; it happens only on a change event for the id that finds
                                // no kitchen order left.
                                bool stillInKitchen = PluginContext.Operations
                                    .GetKitchenOrders(false)
                                    .Any(x => x.BaseOrderId == orderId);

                                if (!stillInKitchen)
                                {
                                    CleanupOrderNumber(entity.Number);
                                    CleanupOrderSounds(orderId, entity.Number, EntityType.KitchenOrder);
                                    RemoveOrderId(orderId, EntityType.KitchenOrder);
                                }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // Any other failure is logged for this id only, and the loop goes on
                            // with the next one.
                            Log.Error($"Error in HandleOrderChanges: {ex.ToString()}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // graceful stop
                }
            }, token);
        }
    }
}
