/*
 * Turns delivery order change events into sound or speech notifications. A background worker
 * drains a blocking queue of entity actions, rereads the current plugin configuration for each
 * one, fetches the delivery order, and announces a cancellation at most once per order id. For
 * other events DetectChanges compares the order with its stored snapshot and uses
 * GetDeliveryStatus to map the host delivery status to a change status. GetSoundConfigByStatus
 * then picks the sound configuration to play. StoreSnapshot writes to the dictionary shared with
 * the caller, so each event is compared against the last recorded stage.
 */
using MelraVik.Common.Enums;
using MelraVik.Common.Enums.Project;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play;
using MelraVik.Play.Helpers;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Brd;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// Alias для BaseHandler
using BaseHandler = MelraVik.Play.Handlers.BaseHandler;
using Sound = MelraVik.Common.Models.Configs.Sound;
namespace Brarovo.Front.Api.MelraVik
{
    /// <summary>
    /// Notification handler for delivery orders built on the shared base handler; per-event work
    /// runs inside the task started by HandleDeliveryOrderChanges.
    /// </summary>
    public class DeliveryOrderHandler : BaseHandler
    {
        /// <summary>
        /// The initializers on this and the snapshot field are replaced in the constructor by the
        /// caller's instances, so producers and the caller see the same queue and snapshots.
        /// </summary>
        private readonly BlockingCollection<EntityAction> _deliveryOrderChanges = new BlockingCollection<EntityAction>();
        private readonly Dictionary<Guid, DeliverySnapshot> _orderDeliverySnapshots = new Dictionary<Guid, DeliverySnapshot>();
        /// <summary>
        /// Order ids whose cancellation has already been announced; a true entry suppresses repeat
        /// cancellation sounds for that id. It is created here and not passed in by the caller.
        /// </summary>
        private readonly Dictionary<Guid, bool> _deletedOrders = new Dictionary<Guid, bool>();
        /// <summary>
        /// Milliseconds given to Thread.Sleep before each order is read, taken from settings.Delay.
        /// </summary>
        private readonly int _delay;
        private readonly int _parts;

        /// <summary>
        /// Recomputed for every event from the current config; true when any SoundConfig property
        /// of DeliveryOrderConfig has EnableSpeakMode set.
        /// </summary>
        private bool _onSpeechGenerationEnabled;

        public DeliveryOrderHandler(Dictionary<Guid, DeliverySnapshot> orderDeliverySnapshots, BlockingCollection<EntityAction> deliveryOrderChanges,
            global::MelraVik.Play.AppSettings settings, SoundManager soundManager)
            : base(settings, soundManager)
        {
            _delay = settings.Delay;
            _orderDeliverySnapshots = orderDeliverySnapshots;
            _deliveryOrderChanges = deliveryOrderChanges;
            _parts = settings.DelimiterCount;
        }

        /// <summary>
        /// Starts the consumer and returns at once. The loop blocks on the queue until an item
        /// arrives and handles items one at a time in queue order. Cancelling deliveryCts ends the
        /// enumeration with OperationCanceledException, raised outside the try block, which stops
        /// the task.
        /// </summary>
        public void HandleDeliveryOrderChanges(CancellationTokenSource deliveryCts)
        {
            var token = deliveryCts.Token;
            Task.Run(async () =>
            {
                Api.PluginContext.Log.Info("=== Запуск HandleDeliveryOrderChanges ===");
                foreach (var deliveryOrderChange in _deliveryOrderChanges.GetConsumingEnumerable(token))
                {
                    token.ThrowIfCancellationRequested();

                    // The config is read per event, so edits take effect on the next item; with
                    // any other config version the event is dropped without a log entry.
                    if (!(PluginConfigManager.Current.Versions is V1 config))
                        continue;

                    var deliveryOrderConfig = config.DeliveryOrderConfig;
                    if (!config.DeliveryOrderConfig.IsEnable)
                    {
                        Api.PluginContext.Log.Info("[DeliveryOrderHandler] Доставка оповещение отключено в конфигурации");
                        continue;
                    }
                    // Reflection scans every SoundConfig-typed property, so a new event property
                    // added to DeliveryOrderConfig is included automatically; null properties
                    // count as disabled.
                    _onSpeechGenerationEnabled = typeof(DeliveryOrderConfig)
                        .GetProperties()
                        .Where(p => p.PropertyType == typeof(SoundConfig))
                        .Select(p => p.GetValue(deliveryOrderConfig) as SoundConfig)
                        .Any(sc => sc?.EnableSpeakMode ?? false);
                    if (_onSpeechGenerationEnabled)
                    { Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Озвучка включена хотя бы для одного события: {_onSpeechGenerationEnabled}"); }

                    // Speech assets are prepared only when speech is on for some event and the id
                    // is not already in _orderIds.
                    if (_onSpeechGenerationEnabled && !_orderIds.Contains(deliveryOrderChange.Id))
                    {
                        PrepareOrderSounds(deliveryOrderChange.Id, "Delivery");
                    }

                    try
                    {
                        Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Обработка события для доставочного заказа ID: {deliveryOrderChange.Id}, Тип события: {deliveryOrderChange.EventType}");
                        // Blocks the pool thread for the configured delay before the order is
                        // fetched, so each event takes at least that long and later events wait
                        // behind it.
                        Thread.Sleep(_delay);

                        var deliveryOrder = Api.PluginContext.Operations.GetDeliveryOrderById(deliveryOrderChange.Id);

                        // Проверяем, удален ли заказ (DeliveryStatus.Cancelled = 9)
                        if (deliveryOrder.DeliveryStatus == DeliveryStatus.Cancelled)
                        {
                            // Проверяем, не отправляли ли мы уже оповещение об удалении
                            _deletedOrders.TryGetValue(deliveryOrder.Id, out var alreadyNotified);
                            // TryGetValue leaves false when the id is absent, so the first
                            // cancellation is announced and then recorded as true.
                            Api.PluginContext.Log.Info($"[KitchenOrderHandler] Заказ {deliveryOrder.Id} удален. Уже уведомлен: {alreadyNotified}");

                            if (!alreadyNotified)
                            {
                                Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Оповещаем об удалении заказа {deliveryOrder.Id}");
                                Api.PluginContext.Log.Info($"[DeliveryOrderHandler] KitchenOrder Removed - Путь к звуку: {deliveryOrderConfig.DeliveryStatusCancelled.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");
                                // The cancellation sound is played straight from
                                // DeliveryStatusCancelled without going through DetectChanges, so
                                // the snapshot is not updated for this event.
                                ProcessNotificationSound(deliveryOrderConfig.DeliveryStatusCancelled, deliveryOrder.Number, deliveryOrder.Id, deliveryOrder);
                                _deletedOrders[deliveryOrder.Id] = true; // Помечаем, что оповещение отправлено
                                Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Оповещение об удалении заказа {deliveryOrder.Id} отправлено");
                                continue; // Пропускаем дальнейшую обработку
                            }
                            else
                            {
                                Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Пропускаем повторное оповещение об удалении заказа {deliveryOrder.Id}");
                                continue; // Пропускаем дальнейшую обработку
                            }
                        }

                        // The initial value is overwritten by the out parameter; None means either
                        // nothing changed or the new stage equals the stored one.
                        var status = DeliveryChangesStatus.New;
                        DetectChanges(deliveryOrder, out status);

                        if (status == DeliveryChangesStatus.None)
                            continue;

                        // A status with no mapped config, such as PickupNew, yields null and the
                        // event is skipped with a log entry.
                        var soundConfig = GetSoundConfigByStatus(status, deliveryOrderConfig);
                        if (soundConfig == null)
                        {
                            Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Не настроен обработчик для статуса: {status}");
                            continue;
                        }

                        // Only the first enabled sound is logged here; ProcessNotificationSound
                        // receives the whole config.
                        var sound = soundConfig.Sounds.FirstOrDefault(x => x.IsEnable);
                        Api.PluginContext.Log.Info($"[DeliveryOrderHandler] Выбрана конфигурация звука для статуса {status}: - IsEnable: {soundConfig.IsEnable} EnableSpeakMode: {soundConfig.EnableSpeakMode} - Путь к звуку: {sound?.Path ?? "не задан"} Текст: {soundConfig?.SpeechText  ?? "не задан"} - Конфигурация: {JsonConvert.SerializeObject(soundConfig)}");

                        // Skips the event when the config has neither its sound enabled nor speak
                        // mode, even if a sound file path is set.
                        if (!soundConfig.IsEnable && !soundConfig.EnableSpeakMode)
                        {
                            Api.PluginContext.Log.Info("[DeliveryOrderHandler]Не настроено никакое оповещение для обработчика");
                            continue;
                        }
                        Api.PluginContext.Log.Info($"DeliveryOrderConfig {status} {soundConfig.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");

                        ProcessNotificationSound(soundConfig, deliveryOrder.Number, deliveryOrder.Id, deliveryOrder);
                    }
                    catch (OperationCanceledException)
                    {
                        // Catches cancellation raised inside the try block; the loop then
                        // continues with the next item unless the token also ends the enumeration.
                        Api.PluginContext.Log.Info("[DeliveryOrderHandler] Обработка заказов отменена.");
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged and only the current event is lost; the
                        // loop goes on.
                        Api.PluginContext.Log.Error(ex.ToString());
                    }
                }
                // Reached when the queue is marked complete for adding and is drained; a cancelled
                // token leaves the loop by exception instead.
                Api.PluginContext.Log.Info("Поток обработки доставочных заказов завершен");
            }, token);
        }

        /// <summary>
        /// Maps a change status to the event's SoundConfig. Pickup cooking, prepared and packed
        /// stages reuse the delivery configs for those stages. Statuses not listed, including
        /// PickupNew, reach the default arm, which logs and returns null; the lambda is invoked
        /// immediately so the log call can run inside the switch expression.
        /// </summary>
        private SoundConfig GetSoundConfigByStatus(DeliveryChangesStatus status, DeliveryOrderConfig deliveryOrderConfig) =>
            status switch
            {
                DeliveryChangesStatus.None => null,
                DeliveryChangesStatus.New => deliveryOrderConfig.NewDeliverOrder,
                DeliveryChangesStatus.Confirmed => deliveryOrderConfig.ConfirmedStateOrder,
                DeliveryChangesStatus.Cooking => deliveryOrderConfig.CookingStateOrder,
                DeliveryChangesStatus.Prepared => deliveryOrderConfig.PreparedStateOrder,
                DeliveryChangesStatus.Packed => deliveryOrderConfig.PackedStateOrder,
                DeliveryChangesStatus.OnWay => deliveryOrderConfig.DeliveryStatusOnWay,
                DeliveryChangesStatus.Delivered => deliveryOrderConfig.DeliveryStatusDelivered,
                DeliveryChangesStatus.Closed => deliveryOrderConfig.DeliveryStatusClosed,
                DeliveryChangesStatus.Cancelled => deliveryOrderConfig.DeliveryStatusCancelled,
                DeliveryChangesStatus.Waiting => deliveryOrderConfig.DeliveryStatusWaiting,
                DeliveryChangesStatus.ServiceChequePrinted => deliveryOrderConfig.OrderServiceChequePrinted,
                DeliveryChangesStatus.DeliveryUnconfirmed => deliveryOrderConfig.DeliveryStatusUnconfirmed,
                DeliveryChangesStatus.DeliveryCourierAssigned => deliveryOrderConfig.DeliveryCourierAssigned,
                DeliveryChangesStatus.PickupCooking => deliveryOrderConfig.CookingStateOrder,
                DeliveryChangesStatus.PickupPrepared => deliveryOrderConfig.PreparedStateOrder,
                DeliveryChangesStatus.PickupPacked => deliveryOrderConfig.PackedStateOrder,
                _ => ((Func<SoundConfig>)(() =>
                {
                    Api.PluginContext.Log.Info($"[DeliveryOrderHandler]GetSoundConfigByStatus не нашел конфигурацию для статуса: {status}");
                    return null;
                }))()
            };

        /// <summary>
        /// Decides which change, if any, to announce for the order and updates its snapshot. A
        /// first sighting yields New. Otherwise the snapshot is refreshed with current times and
        /// courier and the stage is derived by GetDeliveryStatus. A courier appearing where none
        /// was stored overrides that stage with DeliveryCourierAssigned, and a result equal to the
        /// stored status becomes None.
        /// </summary>
        void DetectChanges(IDeliveryOrder deliveryOrder, out DeliveryChangesStatus deliveryChangesStatus)
        {
            Api.PluginContext.Log.Info($"[DetectChanges] Начало обработки изменений для заказа ID: {deliveryOrder.Id}");

            var deliveryOrderJson = JsonConvert.SerializeObject(deliveryOrder, new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore // Игнорируем циклические ссылки
            });
            Api.PluginContext.Log.Info($"[DetectChanges] deliveryOrderJson {deliveryOrderJson}");

            // Pickup is recognised solely by this exact order type name; any other name is handled
            // as courier delivery.
            var isPickup = deliveryOrder.OrderType.Name == "Доставка самовывоз";
            deliveryChangesStatus = DeliveryChangesStatus.None;
            // Takes the first kitchen order whose BaseOrderId matches; null when there is none,
            // which makes every kitchen-based time below null.
            var kitchenOrder = Api.PluginContext.Operations.GetKitchenOrders(false)
                .FirstOrDefault(x => x.BaseOrderId == deliveryOrder.Id);

            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, KitchenOrder найден: {kitchenOrder != null}");

            // baseOrder.Status is used only to detect a deleted order in GetDeliveryStatus.
            var baseOrder = Api.PluginContext.Operations.GetOrderById(deliveryOrder.Id);
            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, BaseOrder статус: {baseOrder.Status}");

            // Start time is the earliest kitchen Processing1BeginTime. Failing that, ordering by
            // the printed flag puts printed items last, so the last printed item's PrintTime is
            // used, and failing that BillTime. Example: one item printed at 12:02 and one
            // unprinted gives 12:02.
            DateTime? cookingStartTime = kitchenOrder?.Items?
                .OrderBy(x => x.Processing1BeginTime)
                .FirstOrDefault(x => x.Processing1BeginTime.HasValue)?.Processing1BeginTime
                ?? deliveryOrder.Items?
                    .OrderBy(x => x.Status == OrderItemStatus.Printed)
                    .LastOrDefault()?.PrintTime
                ?? deliveryOrder.BillTime;
            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Время начала приготовления: {cookingStartTime?.ToString() ?? "не задано"}");

            // Completion is set only when every kitchen item has ProcessingCompleteTime, taking
            // the latest; one unfinished item gives null. An empty item list also gives null,
            // since All is true but LastOrDefault finds nothing.
            DateTime? cookingCompletedTime = kitchenOrder?.Items?.All(x => x.ProcessingCompleteTime.HasValue) == true
                ? kitchenOrder.Items.OrderBy(x => x.ProcessingCompleteTime)
                    .LastOrDefault(x => x.ProcessingCompleteTime.HasValue)?.ProcessingCompleteTime
                : null;
            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Время завершения приготовления: {cookingCompletedTime?.ToString() ?? "не задано"}");

            // The longest CookingTime among kitchen items, treated as the planned duration of the
            // whole order.
            var cookingTimeSystem = kitchenOrder?.Items?
                .OrderBy(x => x.CookingTime)
                .LastOrDefault(x => x.CookingTime.HasValue)?.CookingTime;
            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Системное время приготовления: {cookingTimeSystem?.ToString() ?? "не задано"}");

            var timeout = TimeSpan.Zero;
            // Falls back to the order's own CookingFinishTime when the kitchen has not finished
            // every item.
            var lastCookingTime = cookingCompletedTime ?? deliveryOrder.CookingFinishTime;
            // Stays at the current time when start or duration is unknown, and that value is what
            // gets stored as the snapshot's CookingCompletedTime.
            var startTime = DateTime.Now;
            bool exceedsMaxTime = false;

            if (cookingStartTime.HasValue && cookingTimeSystem.HasValue)
            {
                // Example: start 12:00 plus 20 minutes gives expected finish 12:20; finishing at
                // 12:25 makes timeout minus 5 minutes and exceedsMaxTime true. With no finish time
                // the current time is used. These values are only logged.
                startTime = cookingStartTime.Value + cookingTimeSystem.Value;
                timeout = startTime - (lastCookingTime ?? DateTime.Now);
                exceedsMaxTime = timeout < TimeSpan.Zero;
                Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Ожидаемое время завершения: {startTime}, Время ожидания: {timeout}, Превышен таймаут: {exceedsMaxTime}");
            }

            // Unknown ids are announced as New and stored at once, so the next event for the order
            // is compared against New.
            if (!_orderDeliverySnapshots.TryGetValue(deliveryOrder.Id, out var storedState))
            {
                deliveryChangesStatus = DeliveryChangesStatus.New;
                Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Новый заказ, статус: {deliveryChangesStatus}");
                StoreSnapshot(deliveryOrder.Id, deliveryChangesStatus, startTime, lastCookingTime, deliveryOrder.Courier);
                return;
            }

            // Refreshes times and courier while keeping the old status, so on the next event the
            // courier check sees the courier already stored and does not repeat the assignment.
            StoreSnapshot(deliveryOrder.Id, storedState.Status, startTime, lastCookingTime, deliveryOrder.Courier);
            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Снимок сохранен");

            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Сохраненный статус: {storedState.Status}");

            var stageStatus = GetDeliveryStatus(deliveryOrder, baseOrder.Status, storedState.Status, isPickup);
            deliveryChangesStatus = stageStatus;
            Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Текущий статус доставки: {deliveryChangesStatus}");

            // True only when no courier was stored and one is now present; a switch from one
            // courier to another does not match.
            if (storedState?.Courier == null && storedState?.Courier != deliveryOrder.Courier)
            {
                Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, сменился доставщик");

                deliveryChangesStatus = DeliveryChangesStatus.DeliveryCourierAssigned;
            }
            // Equal statuses mean the stage is unchanged, including pickup OnWay and Delivered,
            // for which GetDeliveryStatus returns the stored status.
            if (deliveryChangesStatus == storedState?.Status)
            {
                deliveryChangesStatus = DeliveryChangesStatus.None;
                Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Статус не изменился");

                return;
            }

            // Stores the stage from GetDeliveryStatus rather than DeliveryCourierAssigned, so
            // after a courier announcement the next event is compared against the order's stage.
            StoreSnapshot(deliveryOrder.Id, stageStatus, startTime, lastCookingTime, deliveryOrder.Courier);

            if (storedState != null)
                Api.PluginContext.Log.Info($"[DetectChanges] Заказ ID: {deliveryOrder.Id}, Сменился статус доставки с {storedState.Status} на {deliveryChangesStatus}");
        }

        /// <summary>
        /// Maps the host delivery status onto a change status. Deleted base orders and cancelled
        /// deliveries are checked first and yield Cancelled. For pickup, OnWay and Delivered return
        /// prevStatus, which DetectChanges turns into None, so pickups get no on-the-way or
        /// delivered sound. Unlisted statuses become Confirmed.
        /// </summary>
        private DeliveryChangesStatus GetDeliveryStatus(IDeliveryOrder order, OrderStatus baseOrderStatus, DeliveryChangesStatus prevStatus, bool isPickup)
        {
            Api.PluginContext.Log.Info($"DeliveryChangesStatus[DetectChanges] Заказ ID: {order.Id} {order.DeliveryStatus}");
            if (baseOrderStatus == OrderStatus.Deleted || order.DeliveryStatus == DeliveryStatus.Cancelled)
                return DeliveryChangesStatus.Cancelled;
            // DeliveryStatus.Cooked maps to the Cooking change status.
            return order.DeliveryStatus switch
            {
                DeliveryStatus.New => isPickup ? DeliveryChangesStatus.PickupNew : DeliveryChangesStatus.New,
                DeliveryStatus.Unconfirmed => DeliveryChangesStatus.DeliveryUnconfirmed,
                DeliveryStatus.Confirmed => DeliveryChangesStatus.Confirmed,
                DeliveryStatus.Cooked => DeliveryChangesStatus.Cooking,
                DeliveryStatus.Prepared => DeliveryChangesStatus.Prepared,
                DeliveryStatus.Packed => DeliveryChangesStatus.Packed,
                DeliveryStatus.Waiting => DeliveryChangesStatus.Waiting,
                DeliveryStatus.OnWay => isPickup
                    ? ((Func<DeliveryChangesStatus>)(() =>
                    {
                        Api.PluginContext.Log.Info($"[GetDeliveryStatus] Заказ ID: {order.Id}, Статус доставки OnWay для самовывоза, возвращаем {prevStatus}");
                        return prevStatus;
                    }))()
                    : ((Func<DeliveryChangesStatus>)(() =>
                    {
                        Api.PluginContext.Log.Info($"[GetDeliveryStatus] Заказ ID: {order.Id}, Статус доставки OnWay");
                        return DeliveryChangesStatus.OnWay;
                    }))(),
                DeliveryStatus.Delivered => isPickup
                    ? ((Func<DeliveryChangesStatus>)(() =>
                    {
                        Api.PluginContext.Log.Info($"[GetDeliveryStatus] Заказ ID: {order.Id}, Статус доставки Delivered для самовывоза, возвращаем {prevStatus}");
                        return prevStatus;
                    }))()
                    : DeliveryChangesStatus.Delivered,
                DeliveryStatus.Closed => DeliveryChangesStatus.Closed,
                DeliveryStatus.Cancelled => DeliveryChangesStatus.Cancelled,
                _ => DeliveryChangesStatus.Confirmed
            };

        }

        /// <summary>
        /// Определяет статус заказа на основе состояний позиций в KitchenOrder.
        /// </summary>
        private static (bool IsStatusDetected, DeliveryChangesStatus Status) GetDeliveryStatusByKitchenOrder(IKitchenOrder kitchenOrder)
        {
            // Rules are checked in order, so a fully Done order is Packed even when later rules
            // would also match; an empty item list makes All true and returns Packed. The first
            // tuple element is false for every detected stage and true only when no rule matches.
            if (kitchenOrder.Items.All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Done))
                return (false, DeliveryChangesStatus.Packed);

            if (kitchenOrder.Items.All(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Ready))
                return (false, DeliveryChangesStatus.Prepared);

            // Any item in progress, paused or waiting for readiness makes the whole order Cooking,
            // even when other items are Ready.
            if (kitchenOrder.Items.Any(x =>
                x.ProcessingStatus == KitchenOrderItemProcessingStatus.ReadyWaiting ||
                x.ProcessingStatus == KitchenOrderItemProcessingStatus.Cooking1 ||
                x.ProcessingStatus == KitchenOrderItemProcessingStatus.Cooking2 ||
                x.ProcessingStatus == KitchenOrderItemProcessingStatus.Paused))
                return (false, DeliveryChangesStatus.Cooking);

            // Reached only when nothing is cooking, so a mix of Waiting and Ready items yields
            // Confirmed.
            if (kitchenOrder.Items.Any(x => x.ProcessingStatus == KitchenOrderItemProcessingStatus.Waiting))
                return (false, DeliveryChangesStatus.Confirmed);

            return (true, DeliveryChangesStatus.None);
        }

        /// <summary>
        /// Replaces the whole snapshot for the id; the cookingCompletedTime argument receives the
        /// expected finish time, or the current time, computed in DetectChanges.
        /// </summary>
        private void StoreSnapshot(Guid orderId, DeliveryChangesStatus deliveryStatus, DateTime cookingCompletedTime,
            DateTime? orderCookingFinishTime, IUser courier)
        {
            Api.PluginContext.Log.Info("StoreSnapshot");

            // The indexer adds or overwrites, so repeated calls for one order keep a single entry
            // in the dictionary shared with the caller.
            _orderDeliverySnapshots[orderId] = new DeliverySnapshot
            {
                Status = deliveryStatus,
                CookingCompletedTime = cookingCompletedTime,
                OrderCookingFinishTime = orderCookingFinishTime
                ,Courier = courier
            };
        }
    }
}
