/*
 * Consumes kitchen-order add and edit events from a shared blocking queue on a background task and
 * plays the sound configured for a kitchen order's new balancer status. For each event it
 * refreshes the balancer settings from the current plugin configuration, starts speech
 * pre-generation once per base order through the base class, waits the configured delay, then
 * re-reads the kitchen order. An add only records its status in the shared snapshot dictionary. An
 * edit compares the status against that snapshot and, when it has changed, picks that status's
 * SoundConfig and hands it to the base class for playback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Helpers;
using MelraVik.Play.Models.VariablesSnapshots;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.MelraVik;

namespace MelraVik.Play.Handlers
{
    
    /// <summary>
    /// Plain mutable holder for a kitchen order's sum, customers, processing status, order type and
    /// items; Payments can be assigned only from inside this assembly.
    /// </summary>
    internal class KitchenOrderInMemory
    {
        public decimal ResultSum { get; set; }
        public IReadOnlyList<Guid> CustomerIds { get; set; }
        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
        public Brarovo.Front.Api.Data.Organization.IOrderType OrderType { get; set; }
        public List<KitchenOrderItem> OrderItems { get; set; }
        public object Payments { get; internal set; }
    }

    
    internal class KitchenOrderItem
    {
        public KitchenOrderItemProcessingStatus Status { get; set; }
        public DateTime PrintTime { get; set; }
    }
    
    /// <summary>
    /// Отслеживает смену статусов кухонных заказов балансира
    /// и воспроизводит настроенные для них оповещения.
    /// </summary>
    public class BalanserOrderHandler : BaseHandler
    {
        /// <summary>
        /// Milliseconds the worker sleeps between starting sound pre-generation and reading the
        /// kitchen order status for an event.
        /// </summary>
        private readonly int delay;
        private int _parts;
        /// <summary>
        /// Recomputed from the configuration on each event; when the configuration is not V1 it
        /// keeps the previous event's value, which is false before the first event.
        /// </summary>
        private bool _onSpeechGenerationEnabled;

        /// <summary>
        /// The initializer is replaced by the queue the constructor receives, so the producers and
        /// this consumer share one queue.
        /// </summary>
        private BlockingCollection<EntityAction> _balancerOrderChanges = new BlockingCollection<EntityAction>();
        /// <summary>
        /// Last seen balancer status per kitchen order id, shared with the caller that passed it
        /// in; Edit events are compared against it.
        /// </summary>
        private Dictionary<Guid, BalanserSnapshot> _orderBalanserSnapshots = new Dictionary<Guid, BalanserSnapshot>();

        // Кэшированная конфигурация
  

        private BalanserConfig _balanserConfig;


        public BalanserOrderHandler(
            BlockingCollection<EntityAction> balancerOrderChanges,
            Dictionary<Guid, BalanserSnapshot> orderBalanserSnapshots,
            AppSettings settings,SoundManager soundManager
        ) : base(settings, soundManager)
        {
            delay = settings.Delay;
            _balancerOrderChanges = balancerOrderChanges;
            _orderBalanserSnapshots = orderBalanserSnapshots;
            _parts = settings.DelimiterCount;
        }

      

        /// <summary>
        /// Starts the consumer on a thread-pool task and returns at once; the task runs until the
        /// token is cancelled.
        /// </summary>
        public void HandleBalanserOrderChanges(CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;

            Task.Run(async () =>
            {
                // GetConsumingEnumerable blocks until an event arrives and throws
                // OperationCanceledException once the token is cancelled, which ends the task; the
                // loop also ends if the collection is marked complete and drained.
                foreach (var entityAction in _balancerOrderChanges.GetConsumingEnumerable(token))
                {
                    // This check sits outside the try blocks, so a cancellation here leaves the
                    // loop instead of being logged.
                    token.ThrowIfCancellationRequested();

                    // Обновляем кэшированную конфигурацию
                    if (PluginConfigManager.Current.Versions is V1 configV1)
                    {
                        // A disabled balancer skips the event entirely and stores no snapshot; the
                        // first Edit after re-enabling then finds no snapshot, and DetectChanges
                        // reports it as a change.
                        if (!configV1.BalanserConfig.IsEnable)
                        {
                            PluginContext.Log.Info("[BalanserOrderHandler] Оповещение балансира отключено в конфигурации");
                            continue;
                        }
                        
                        _balanserConfig = configV1.BalanserConfig;
                        // Uses reflection over the public SoundConfig-typed properties of
                        // BalanserConfig: speech counts as on if any of them has EnableSpeakMode
                        // set, and null properties count as off. Example: if only ServedStateOrder
                        // speaks, the result is true.
                        _onSpeechGenerationEnabled = typeof(BalanserConfig)
                            .GetProperties()
                            .Where(p => p.PropertyType == typeof(SoundConfig))
                            .Select(p => p.GetValue(_balanserConfig) as SoundConfig)
                            .Any(sc => sc?.EnableSpeakMode == true);

                        if (_onSpeechGenerationEnabled)
                        {   
                            PluginContext.Log.Info($"[BalanserOrderHandler] Озвучка включена хотя бы для одного события: {_onSpeechGenerationEnabled}");

                        }
                    }
                    // Pre-generation is started at most once per base order, because _orderIds
                    // holds the ids already handed to PrepareOrderSounds. A failure here is logged
                    // and does not stop the status check below.
                    try
                    {
                        var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(entityAction.Id);
                        if (_onSpeechGenerationEnabled)
                        {
                            if (!_orderIds.Contains(kitchenOrder.BaseOrderId))
                            {
                                PrepareOrderSounds(kitchenOrder.BaseOrderId, "Balanser");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"[BalanserOrderHandler] {ex.Message}");
                    }
                    // Blocks this worker for delay milliseconds, so the status is read after the
                    // wait and the pre-generation started above has that long to run; events
                    // queued in the meantime wait.
                    Thread.Sleep(delay);

                    PluginContext.Log.Info(" [BalanserOrderHandler] Проверяем оповещения для балансира");
                   
                    try
                    { 
                        var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(entityAction.Id);
                        var orderForKitchen = PluginContext.Operations.GetOrderById(kitchenOrder.BaseOrderId);
                        
                        PluginContext.Log.Info($"[BalanserOrderHandler] Статус общий заказа {orderForKitchen.Status}");
                        if (orderForKitchen.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted)
                        {
                            continue;
                        }
                            
                        var status = GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus);
                        var hasChanges = false;
                        
                        PluginContext.Log.Info($"[BalanserOrderHandler] {kitchenOrder.Id} {status}");

                        // An Add only sets the baseline status, and no sound plays for it; event
                        // types other than Add and Edit have no effect.
                        if (entityAction.EventType == ActionEventType.Add)
                        {
                            StoreSnapshot(kitchenOrder.Id, status);
                        }
                        else if (entityAction.EventType == ActionEventType.Edit)
                        {
                            // Only an Edit whose mapped status differs from the stored one, or
                            // whose order has no snapshot yet, triggers a notification. Example:
                            // stored TimeToCook, kitchen order now Processing, mapped to
                            // CookingInProcess, so hasChanges is true.
                            DetectChanges(kitchenOrder.Id, status, out hasChanges);
                            if (hasChanges)
                            {
                                var currentOrderNumber = PluginContext.Operations.GetKitchenOrderById(entityAction.Id).Number;
                                // Passes the current configuration rather than the cached
                                // _balanserConfig, and the kitchen order as the entity whose
                                // variables fill the speech text.
                                HandleBalanserOrderStatus(
                                    PluginConfigManager.Current, status, currentOrderNumber,
                                    kitchenOrder.Id, kitchenOrder);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Only a cancellation raised inside this try is caught here. The loop goes
                        // on, and if the handler's token is cancelled, the consuming enumerable
                        // throws on its next step.
                        PluginContext.Log.Info("[BalanserOrderHandler] Обработка заказов отменена.");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"[BalanserOrderHandler] {ex.Message}");
                    }
                    
                }

            }, token);
        }

     
     
        /// <summary>
        /// Maps the kitchen processing status onto the balancer status whose sound is configured;
        /// any other value falls back to WaitingForCooking. Example: Ready maps to ProcessedState
        /// and Served to ServedState.
        /// </summary>
        public static BalanserStatus GetStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            switch (state)
            {
                case KitchenOrderProcessingStatus.Waiting:
                    return BalanserStatus.WaitingForCooking;
                case KitchenOrderProcessingStatus.ReadyToCook:
                    return BalanserStatus.TimeToCook;
                case KitchenOrderProcessingStatus.Processing:
                    return BalanserStatus.CookingInProcess;
                case KitchenOrderProcessingStatus.Ready:
                    return BalanserStatus.ProcessedState;
                case KitchenOrderProcessingStatus.Served:
                    return BalanserStatus.ServedState;
                default:
                    return BalanserStatus.WaitingForCooking;
            }
        }
      

        /// <summary>
        /// Updates the snapshot whenever it reports a change, so each transition notifies once; a
        /// repeated Edit with the same status leaves hasChages false.
        /// </summary>
        private void DetectChanges(Guid orderId, BalanserStatus status, out bool hasChages)
        {
            hasChages = false;
            if (!_orderBalanserSnapshots.TryGetValue(orderId, out var snapshot))
            {
                // A missing snapshot, for example when the Add event was skipped while the
                // balancer was disabled, is stored and counted as a change.
                StoreSnapshot(orderId, status);
                hasChages = true;
                return;
            }

            if (snapshot.Status != status)
            {
                PluginContext.Log.Info($"[BalanserOrderHandler] Сменился статус заказ с балансира с {snapshot} на  {status}");
                StoreSnapshot(orderId, status);
                hasChages = true;
            }
        }
        
        private void StoreSnapshot(Guid orderId, BalanserStatus status)
        {
            _orderBalanserSnapshots[orderId] = new BalanserSnapshot { Status = status };
        }

        /// <summary>
        /// Re-reads the balanser section from the given configuration, selects the SoundConfig for
        /// the status, logs it as JSON and passes it to ProcessNotificationSound, which returns
        /// immediately and plays on its own task.
        /// </summary>
        private void HandleBalanserOrderStatus(
            PluginConfig currentConfig,
            BalanserStatus status,
            int orderNumber,
            Guid entityId,
            object entity)
        {
            PluginContext.Log.Info("HandleBalanserOrderStatus");
        
            if (!(currentConfig.Versions is V1 configV1))
                return;
            
            if (!configV1.BalanserConfig.IsEnable)
            {
                return;
            }

            var balanserConfig = configV1.BalanserConfig;
            var notificationConfig = GetSoundConfigByStatus(status, balanserConfig);

            if (balanserConfig != null)
            {
                PluginContext.Log.Info(JsonConvert.SerializeObject(balanserConfig)??"");
            }

            // A status whose sound section is not set in the configuration ends here without
            // playback.
            if (notificationConfig == null)
            {
                PluginContext.Log.Info("[BalanserOrderHandler] Не настроен обработчик");
                return;
            }

            PluginContext.Log.Info(JsonConvert.SerializeObject(notificationConfig)??"");


            PluginContext.Log.Info(
                $"[BalanserOrderHandler] BalanserConfig {status} {notificationConfig?.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");
            ProcessNotificationSound(notificationConfig, orderNumber, entityId, entity);
        }

        /// <summary>
        /// Picks the configured sound section for each of the five balancer statuses; any other
        /// value returns null, which the caller treats as not configured.
        /// </summary>
        private static SoundConfig GetSoundConfigByStatus(BalanserStatus status, BalanserConfig balanserConfig)
        {
            switch (status)
            {
                case BalanserStatus.WaitingForCooking:
                    return balanserConfig.WaitingStateOrder;
                case BalanserStatus.TimeToCook:
                    return balanserConfig.TimeToCookStateOrder;
                case BalanserStatus.CookingInProcess:
                    return balanserConfig.ProcessingStateOrder;
                case BalanserStatus.ServedState:
                    return balanserConfig.ServedStateOrder;
                case BalanserStatus.ProcessedState:
                    return balanserConfig.ProcessedStateOrder;
                default:
                    return null;
            }
        }
    }
}
