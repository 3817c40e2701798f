/*
 * Consumes order IDs from a shared blocking queue on a background task and records deleted or
 * closed orders in shared dictionaries for later notification. For each ID it first rechecks the
 * V1 plugin config for speech mode and may prepare sounds. It then waits the configured delay and
 * reads the order's current status. The queue and both dictionaries come from the constructor's
 * caller, so whoever fills the queue and whoever reads the dictionaries share state with this
 * loop.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Events.EventArgs;
using Brarovo.Front.Api.UI;
using MelraVik.Common;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Handlers;
using MelraVik.Play.Helpers;
using MelraVik.Play.Network;



namespace MelraVik.Play.Handlers
{
    public class OrderHandler : BaseHandler
    {
        private int _delay;
        private int _parts;
        /// <summary>
        /// The field initializers are replaced in the constructor by the caller's instances, so
        /// items added to the queue elsewhere reach this handler.
        /// </summary>
        private readonly BlockingCollection<Guid> _orderChanges = new BlockingCollection<Guid>();
        private readonly Dictionary<Guid, bool> _deletedOrders = new Dictionary<Guid, bool>();
        private readonly Dictionary<Guid, bool> _closedOrders = new Dictionary<Guid, bool>();
        private bool _onSpeechGenerationEnabled;

        public OrderHandler(BlockingCollection<Guid> orderChanges,
            Dictionary<Guid, bool> deletedOrders, Dictionary<Guid, bool> closedOrders, AppSettings settings,
            SoundManager soundManager) : base(settings, soundManager)
        {
            _orderChanges = orderChanges;
            _deletedOrders = deletedOrders;
            _closedOrders = closedOrders;
            _delay = settings.Delay;
            _parts = settings.DelimiterCount;
            _soundManager = soundManager;
        }

        /// <summary>
        /// Returns at once after starting the loop. The loop blocks on the queue and ends when the
        /// token is cancelled or the queue is completed.
        /// </summary>
        public void HandleOrderChanges(CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;
            Task.Run(async () =>
            {
                foreach (var orderId in _orderChanges.GetConsumingEnumerable(token))
                {
                    try
                    {
                        // The config is read again for every order, so a config change applies
                        // from the next queued ID. Non-V1 configs skip sound preparation entirely.
                        if (PluginConfigManager.Current.Versions is V1 V1_cfg)
                        {
                            // Reflection scans every SoundConfig-typed property of the kitchen
                            // order config. Null properties count as disabled, and one enabled
                            // event is enough.
                            _onSpeechGenerationEnabled = typeof(KitchenOrderConfig)
                                .GetProperties()
                                .Where(p => p.PropertyType == typeof(SoundConfig))
                                .Select(p => p.GetValue(V1_cfg.KitchenOrderConfig) as SoundConfig)
                                .Any(sc => sc?.EnableSpeakMode == true);
                            if (_onSpeechGenerationEnabled) PluginContext.Log.Info(
                                $"[OrderHandler] Озвучка включена хотя бы для одного события: {_onSpeechGenerationEnabled}");

                            // Sounds are prepared only for IDs not already in _orderIds.
                            if (_onSpeechGenerationEnabled && !_orderIds.Contains(orderId))
                            {
                                PrepareOrderSounds(orderId, "Order");
                            }
                        }
                        // основное тело
                        Thread.Sleep(_delay);
                        // The delay runs before this lookup, so the status is read after it has
                        // had time to settle. With a Delay of 500, each order waits half a second
                        // and the queue is handled one order at a time.
                        var deliveryOrder = PluginContext.Operations.TryGetOrderById(orderId);

                        if (deliveryOrder != null && deliveryOrder.Status == OrderStatus.Deleted)
                        {
                            PluginContext.Log.Info($"Удалили заказ {orderId} ");
                            // False means not yet notified. The ContainsKey guard stops a repeat
                            // event from resetting an entry that a notifier has already changed.
                            if (!_deletedOrders.ContainsKey(orderId))
                            {
                                PluginContext.Log.Info($"Пока не оповестили что удален {orderId} ");
                                _deletedOrders[orderId] = false;
                            }
                        }

                        if (deliveryOrder != null && deliveryOrder.Status == OrderStatus.Closed)
                        {
                            PluginContext.Log.Info($"Закрыли заказ {orderId} ");
                            if (!_closedOrders.ContainsKey(orderId))
                            {
                                PluginContext.Log.Info($"Пока не оповестили что закрыт {orderId} ");
                                _closedOrders[orderId] = false;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        PluginContext.Log.Info($"Обработка заказов отменена.");
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per order, so one failing ID does not stop the loop.
                        PluginContext.Log.Error($"Ошибка в HandleOrderChanges: {ex}");
                    }
                }
            }, token);
        }
    }
}
