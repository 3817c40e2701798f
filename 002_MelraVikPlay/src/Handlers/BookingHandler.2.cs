/*
 * Watches a queue of reserve and banquet actions, works out what changed in each reserve, and
 * plays the sound set up for each kind of change. HandleReserveChanges starts one background task
 * that consumes EntityAction items from the shared BlockingCollection, which Add also feeds. For
 * each action the task checks the V1 config, reads the reserve, waits a set delay and reads it
 * again, then either treats it as restored or asks GetCurrentStatus for a list of change types.
 * GetCurrentStatus compares the reserve with the last copy held in _bookingStore and replaces that
 * copy, so the order of actions on one reserve decides what gets reported. Each change type goes
 * through HandleBookingChanges and GetSoundConfigByStatus to a SoundConfig and then to
 * ProcessNotificationSound, while DetectChanges and StoreSnapshot keep a per-order status snapshot
 * in the dictionary given to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play.Helpers;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.MelraVik;
using ReserveCancelReason = Brarovo.Front.Api.Data.Brd.ReserveCancelReason;

namespace MelraVik.Play.Handlers
{
    public class BookingHandler : BaseHandler
    {
        /// <summary>
        /// Kinds of change that GetCurrentStatus reports and GetSoundConfigByStatus maps to
        /// settings. NoChanges marks "nothing found" and has no setting, so it plays nothing.
        /// GetCurrentStatus never produces PrepReminder, Cancelled, OrderDetached or CardPrinted.
        /// </summary>
        public enum ReserveChangeType
        {
            ReserveCreated,
            BanquetCreated,
            TimeChanged,
            DurationChanged,
            TableChanged,
            GuestsChanged,
            ClientChanged,
            CommentChanged,
            PrepReminder,
            StartTimeReached,
            Activated,
            Cancelled,
            NoShow,
            ClientRefused,
            CancelledOthers,
            Restored,
            BanquetStarted,
            BanquetClosed,
            BoundToOrder,
            OrderDetached,
            BanquetTableChanged,
            BanquetPrepaymentAdded,
            BanquetPrepaymentAdjusted,
            BanquetOrderUpdated,
            CardPrinted,
            ReserveClosed,
            NoChanges
        }

        /// <summary>
        /// Last seen state of one reserve, kept so the next action on it can be compared field by
        /// field. WasPrepaid and BillTime come from the linked order and are false and null when
        /// there is no order.
        /// </summary>
        public class ReserveInMemory
        {
            public Guid Id { get; set; }
            public bool IsBanquet { get; set; }

            public int GuestCount { get; set; }
            public string Comment { get; internal set; }
            public TimeSpan Duration { get; internal set; }
            public DateTime? GuestsComingTime { get; internal set; }
            public IClient Client { get; internal set; }

            public string ActivityType { get; internal set; }
            public bool ShouldRemind { get; internal set; }

            public ReserveCancelReason? CancelReason { get; internal set; }

            public IOrder Order { get; internal set; }
            /// <summary>
            /// Holds table ids only. GetCurrentStatus compares them with SequenceEqual, which is
            /// order-sensitive, so the same tables in a different order count as a table change.
            /// </summary>
            public IEnumerable<Guid> Tables { get; internal set; }

            public DateTime EstimatedStartTime { get; internal set; }

            public ReserveStatus Status { get; internal set; }

            public bool WasPrepaid { get; internal set; }

            public DateTime? BillTime { get; internal set; }
        }

        /// <summary>
        /// Wait in milliseconds between the first and second read of a reserve, taken from
        /// settings.Delay.
        /// </summary>
        private readonly int _delay;
        /// <summary>
        /// The constructor replaces this initial instance with the collection passed in, so outside
        /// producers and Add feed the same queue the consumer reads.
        /// </summary>
        private readonly BlockingCollection<EntityAction> _reserveChanges = new BlockingCollection<EntityAction>();
        /// <summary>
        /// Per-order status snapshots used by DetectChanges. The constructor takes this dictionary
        /// from its caller, so the caller shares it.
        /// </summary>
        private readonly Dictionary<Guid, ReserveOrderSnapshot> _reserveSnapshots = new Dictionary<Guid, ReserveOrderSnapshot>();
        /// <summary>
        /// Last known state per reserve id. Only GetCurrentStatus reads or writes it, and it runs
        /// on the single consumer task started by HandleReserveChanges.
        /// </summary>
        private readonly Dictionary<Guid, ReserveInMemory> _bookingStore = new Dictionary<Guid, ReserveInMemory>();

        /// <summary>
        /// Overwritten from the current V1 config on every action that passes the config checks.
        /// </summary>
        private ReserveOrderConfig _reserveOrderConfig;
        /// <summary>
        /// True when at least one SoundConfig property of the config has speak mode on. It decides
        /// whether sounds are prepared for a reserve id not yet in _reservesIds.
        /// </summary>
        private bool _onSpeechGenerationEnabled;

        /// <summary>
        /// _delay goes to Task.Delay. A value of -1 waits until cancellation, and any other
        /// negative value makes Task.Delay throw, which the loop logs as a failed action.
        /// </summary>
        public BookingHandler(Dictionary<Guid, ReserveOrderSnapshot> reserveSnapshots, BlockingCollection<EntityAction> reserveOrderChanges, AppSettings settings, SoundManager soundManager) : base(settings, soundManager)
        {
            _reserveChanges = reserveOrderChanges;
            _reserveSnapshots = reserveSnapshots;
            _delay = settings.Delay;
            PluginContext.Log.Info($"BookingHandler инициализирован с задержкой {_delay}ms");
        }

        /// <summary>
        /// Starts the consumer and returns at once. The Task is not kept, so the caller stops it
        /// only through the token source or by completing the queue. Cancellation throws
        /// OperationCanceledException out of GetConsumingEnumerable and ends the task without the
        /// final log. A completed, empty queue ends the loop normally.
        /// </summary>
        public void HandleReserveChanges(CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource == null)
            {
                PluginContext.Log.Warn("[ReserveOrderHandler] cancellationTokenSource == null, отмена запуска обработчика");
                return;
            }
    
            PluginContext.Log.Info($"[ReserveOrderHandler] Запуск обработки изменений бронирований. Delay={_delay}ms");
            var token = cancellationTokenSource.Token;
    
            // The token is also passed to Task.Run, so if it is already cancelled the delegate
            // never starts.
            Task.Run(async () =>
            {
                PluginContext.Log.Info("[ReserveOrderHandler] Поток обработки резервов запущен");
        
                // Blocks until an item arrives, the collection is marked complete, or the token is
                // cancelled.
                foreach (var entityAction in _reserveChanges.GetConsumingEnumerable(token))
                {
                    token.ThrowIfCancellationRequested();
            
                    if (entityAction == null)
                    {
                        PluginContext.Log.Warn("[ReserveOrderHandler] Получен null entityAction, пропуск");
                        continue;
                    }
            
                    PluginContext.Log.Info($"[ReserveOrderHandler] Получено действие. ReserveId={entityAction.Id}, IsRestored={entityAction.IsRestored}");

                    // Each action has its own try block. Any exception other than cancellation is
                    // logged with the reserve id and the loop goes on to the next action.
                    try
                    {
                        // The config is read again for every action, so changes to it take effect
                        // without restarting the task. A non-V1, missing or disabled config drops
                        // the action without updating _bookingStore.
                        if (!(PluginConfigManager.Current.Versions is V1 versions))
                        {
                            PluginContext.Log.Warn("[ReserveOrderHandler] Конфигурация не является V1, пропускаем действие");
                            continue;
                        }

                        if (versions.ReserveOrderConfig == null)
                        {
                            PluginContext.Log.Warn("[ReserveOrderHandler] ReserveOrderConfig == null, пропускаем действие");
                            continue;
                        }
                
                        if (!versions.ReserveOrderConfig.IsEnable)
                        {
                            PluginContext.Log.Info("[ReserveOrderHandler] Кухонное оповещение отключено в конфигурации");
                            continue;
                        }

                        _reserveOrderConfig = versions.ReserveOrderConfig;
                        // Reflection checks every property of ReserveOrderConfig typed
                        // SoundConfig. Example: if only ReserveCreated has EnableSpeakMode true
                        // and the rest are false or null, Any returns true. Null properties count
                        // as false through ?. and ??.
                        _onSpeechGenerationEnabled = typeof(ReserveOrderConfig).GetProperties()
                            .Where(p => p.PropertyType == typeof(SoundConfig))
                            .Select(p => p.GetValue(_reserveOrderConfig) as SoundConfig)
                            .Any(sc => sc?.EnableSpeakMode ?? false);
                        PluginContext.Log.Info($"[ReserveOrderHandler] SpeechEnabled={_onSpeechGenerationEnabled}");

                        var reserve = PluginContext.Operations.GetReserveById(entityAction.Id);
                        if (reserve == null)
                        {
                            PluginContext.Log.Warn($"[ReserveOrderHandler] Резерв не найден. ReserveId={entityAction.Id}");
                            continue;
                        }

                        PluginContext.Log.Info($"[ReserveOrderHandler] Reserve получен. ReserveId={reserve.Id}, IsBanquet={reserve.IsBanquet}, Status={reserve.Status}, CancelReason={reserve.CancelReason}, Guests={reserve.GuestsCount}, Start={reserve.EstimatedStartTime:O}, Duration={reserve.Duration}");
                
                        // Sound preparation happens before the delay, using the first read, and
                        // only for an id not already in _reservesIds.
                        if (_onSpeechGenerationEnabled && !_reservesIds.Contains(reserve.Id))
                        {
                            PluginContext.Log.Info($"[ReserveOrderHandler] Подготовка звуков для нового резерва. ReserveId={reserve.Id}");
                            PrepareOrderSounds(reserve.Id, "Reserve");
                        }

                        PluginContext.Log.Info($"[ReserveOrderHandler] Задержка перед чтением актуального состояния. Delay={_delay}ms, ReserveId={entityAction.Id}");
                        // The wait can be cancelled. A cancellation here reaches the
                        // OperationCanceledException catch and ends the task.
                        await Task.Delay(_delay, token);

                        // Read again so that change detection sees the state after the delay,
                        // including edits made just after the action was queued. The reserve may
                        // have disappeared in the meantime, which is checked again.
                        reserve = PluginContext.Operations.GetReserveById(entityAction.Id);
                        if (reserve == null)
                        {
                            PluginContext.Log.Warn($"[ReserveOrderHandler] Резерв не найден после задержки. ReserveId={entityAction.Id}");
                            continue;
                        }

                        // Guid.Empty stands for "no linked order". When TryGetOrderById finds
                        // nothing, the order number passed on below falls back to 0.
                        var linkedOrderId = reserve.Order?.Id ?? Guid.Empty;
                        var linkedOrder = PluginContext.Operations.TryGetOrderById(linkedOrderId);

                        PluginContext.Log.Info($"[ReserveOrderHandler] Актуальное состояние. ReserveId={reserve.Id}, LinkedOrderId={(linkedOrderId == Guid.Empty ? "EMPTY" : linkedOrderId.ToString())}, OrderFound={linkedOrder != null}, OrderNumber={linkedOrder?.Number ?? 0}");

                        // Restored actions skip GetCurrentStatus, so _bookingStore is not
                        // refreshed. The next normal action on this reserve compares against the
                        // copy stored before the restore.
                        if (entityAction.IsRestored)
                        {
                            if (linkedOrder == null)
                            {
                                PluginContext.Log.Info($"[ReserveOrderHandler] Восстановлено бронирование без заказа. ReserveId={entityAction.Id}");
                                HandleBookingChanges(ReserveChangeType.Restored, 0, reserve.Id, reserve);
                            }
                            else
                            {
                                PluginContext.Log.Info($"[ReserveOrderHandler] Восстановлено бронирование для заказа. ReserveId={entityAction.Id}, OrderNumber={linkedOrder.Number}");
                                HandleBookingChanges(ReserveChangeType.Restored, linkedOrder.Number, reserve.Id, reserve);
                            }
                        }
                        else
                        {
                            PluginContext.Log.Info($"[ReserveOrderHandler] Поиск изменений. ReserveId={entityAction.Id}");
                            var currentStatus = GetCurrentStatus(entityAction.Id);

                            // Null is handled here, but GetCurrentStatus always builds a list.
                            if (currentStatus == null)
                            {
                                PluginContext.Log.Warn($"[ReserveOrderHandler] GetCurrentStatus вернул null. ReserveId={entityAction.Id}");
                                continue;
                            }

                            PluginContext.Log.Info($"[ReserveOrderHandler] Обнаружено изменений: {currentStatus.Count}. ReserveId={entityAction.Id}. Statuses=[{string.Join(", ", currentStatus)}]");

                            // Change types are handled in list order, all with the same order
                            // number. Example: a time and guest-count edit plays the TimeChanged
                            // sound and then the GuestsChanged sound.
                            foreach (var changeType in currentStatus)
                            {
                                var orderNumber = linkedOrder?.Number ?? 0;
                                PluginContext.Log.Info($"[ReserveOrderHandler] Обработка изменения. Type={changeType}, ReserveId={entityAction.Id}, OrderNumber={orderNumber}");
                                HandleBookingChanges(changeType, orderNumber, reserve.Id, reserve);
                            }

                            PluginContext.Log.Info($"[ReserveOrderHandler] Действие обработано успешно. ReserveId={entityAction.Id}");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        PluginContext.Log.Info("[ReserveOrderHandler] Обработка резервов отменена.");
                        throw;
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"[ReserveOrderHandler] Ошибка при обработке резерва {entityAction.Id}: {e.Message}", e);
                    }
                }
        
                PluginContext.Log.Info("[ReserveOrderHandler] Поток обработки резервов завершен");
            }, token);
        }

        /// <summary>
        /// Returns the changes since the last action on this reserve. A first sighting gives a
        /// creation type or NoChanges. Closing transitions return a single-item list at once.
        /// Otherwise every field difference is added, and NoChanges is used when none is found. The
        /// caller has just checked that the reserve exists; currentBooking is dereferenced without
        /// a null check.
        /// </summary>
        private List<ReserveChangeType> GetCurrentStatus(Guid bookingId)
        {
            PluginContext.Log.Info($"Определение статуса для резерва {bookingId}");
    
            var insiders = new List<ReserveChangeType>();
            var currentBooking = PluginContext.Operations.GetReserveById(bookingId);
            
            // First sighting: the current state is stored whatever is returned, so the next action
            // compares against it.
            if (!_bookingStore.TryGetValue(bookingId, out var bookingOld))
            {
                PluginContext.Log.Info($"Новое бронирование {bookingId}, тип: {(currentBooking.IsBanquet ? "Банкет" : "Резерв")}");
                _bookingStore[bookingId] = new ReserveInMemory
                {
                    Id = bookingId,
                    GuestCount = currentBooking.GuestsCount,
                    IsBanquet = currentBooking.IsBanquet,
                    Comment = currentBooking.Comment,
                    Duration = currentBooking.Duration,
                    GuestsComingTime = currentBooking.GuestsComingTime,
                    Client = currentBooking.Client,
                    Order = currentBooking.Order,
                    ActivityType = currentBooking.ActivityType,
                    ShouldRemind = currentBooking.ShouldRemind,
                    CancelReason = currentBooking.CancelReason,
                    EstimatedStartTime = currentBooking.EstimatedStartTime,
                    Status = currentBooking.Status,
                    WasPrepaid = currentBooking.Order?.WasPrepaid ?? false,
                    BillTime = currentBooking.Order?.BillTime,
                    Tables = currentBooking.Tables.Select(x => x.Id)
                };
                // A reserve first seen when it is already cancelled or not New reports NoChanges.
                // Example: a reserve first seen as Started is stored, and only later differences
                // from that state are reported.
                if (currentBooking.CancelReason != null || currentBooking.Status != ReserveStatus.New)
                {
                    PluginContext.Log.Info($"Резерв {bookingId} не новый (Status: {currentBooking.Status}, CancelReason: {currentBooking.CancelReason}), пропускаем");
                    return new List<ReserveChangeType> { ReserveChangeType.NoChanges };
                }
                insiders.Add(currentBooking.IsBanquet ? ReserveChangeType.BanquetCreated : ReserveChangeType.ReserveCreated);
                return insiders;
            }

            // The stored copy is replaced before the comparisons, and bookingOld still holds the
            // previous copy. Reported changes are therefore relative to the previous action, not
            // to creation.
            _bookingStore[bookingId] = new ReserveInMemory
            {
                Id = bookingId,
                GuestCount = currentBooking.GuestsCount,
                IsBanquet = currentBooking.IsBanquet,
                Comment = currentBooking.Comment,
                Duration = currentBooking.Duration,
                GuestsComingTime = currentBooking.GuestsComingTime,
                Client = currentBooking.Client,
                Order = currentBooking.Order,
                ActivityType = currentBooking.ActivityType,
                ShouldRemind = currentBooking.ShouldRemind,
                CancelReason = currentBooking.CancelReason,
                EstimatedStartTime = currentBooking.EstimatedStartTime,
                Status = currentBooking.Status,
                WasPrepaid = currentBooking.Order?.WasPrepaid ?? false,
                BillTime = currentBooking.Order?.BillTime,
                Tables = currentBooking.Tables.Select(x => x.Id)
            };
            // Checked before the cancel-reason branches, so a banquet's transition to Closed
            // returns BanquetClosed even when a cancel reason is set. It fires only on the
            // transition itself.
            if (bookingOld.Status != currentBooking.Status && currentBooking.Status == ReserveStatus.Closed && currentBooking.IsBanquet)
            {
                PluginContext.Log.Info("Банкет завершён");
                return new List<ReserveChangeType> { ReserveChangeType.BanquetClosed };
            }
            // This branch is limited to banquets, so only a banquet that moves to Started returns
            // BanquetStarted.
            if (bookingOld.Status != currentBooking.Status && currentBooking.Status == ReserveStatus.Started && currentBooking.IsBanquet)
            {
                PluginContext.Log.Info("Банкет начат");
                return new List<ReserveChangeType> { ReserveChangeType.BanquetStarted };
            }

            PluginContext.Log.Info($"Сравнение изменений для резерва {bookingId}");
            // These Closed checks do not compare with the stored status. Every later action on a
            // closed reserve with this reason reports the same type again. Example: two actions on
            // a no-show reserve give NoShow twice.
            if (currentBooking.Status == ReserveStatus.Closed && currentBooking.CancelReason == ReserveCancelReason.ClientNotAppeared)
            {
                PluginContext.Log.Info("Гость не пришёл");
                insiders.Add(ReserveChangeType.NoShow);
                return insiders;
            }
            if (currentBooking.Status == ReserveStatus.Closed && currentBooking.CancelReason == ReserveCancelReason.ClientRefused)
            {
                PluginContext.Log.Info("Клиент отказался");
                return new List<ReserveChangeType> { ReserveChangeType.ClientRefused };
            }
            if (currentBooking.Status == ReserveStatus.Closed && currentBooking.CancelReason == ReserveCancelReason.Other)
            {
                PluginContext.Log.Info("По другой причине отказался");
                return new List<ReserveChangeType> { ReserveChangeType.CancelledOthers };
            }
            
            // Closed with no cancel reason, including a banquet already stored as Closed that gets
            // another action, returns ReserveClosed.
            if (currentBooking.Status == ReserveStatus.Closed && !currentBooking.CancelReason.HasValue)
            {
                PluginContext.Log.Info("Гость пришел, резерв снят");
                return new List<ReserveChangeType> { ReserveChangeType.ReserveClosed };
            }
            // From here on, changes are collected rather than returned, so one action can report
            // several types.
            if (bookingOld.EstimatedStartTime != currentBooking.EstimatedStartTime)
            {
                PluginContext.Log.Info($"Изменено время начала: {bookingOld.EstimatedStartTime} -> {currentBooking.EstimatedStartTime}");
                insiders.Add(ReserveChangeType.TimeChanged);
            }
            if (bookingOld.Duration != currentBooking.Duration)
            {
                PluginContext.Log.Info($"Изменена длительность: {bookingOld.Duration} -> {currentBooking.Duration}");
                insiders.Add(ReserveChangeType.DurationChanged);
            }
            if (!bookingOld.Tables.SequenceEqual(currentBooking.Tables.Select(x => x.Id)))
            {
                PluginContext.Log.Info($"Изменены столы: [{string.Join(", ", bookingOld.Tables)}] -> [{string.Join(", ", currentBooking.Tables.Select(x => x.Id))}]");
                insiders.Add(ReserveChangeType.TableChanged);
            }
            if (bookingOld.GuestCount != currentBooking.GuestsCount)
            {
                PluginContext.Log.Info($"Изменено число гостей: {bookingOld.GuestCount} -> {currentBooking.GuestsCount}");
                insiders.Add(ReserveChangeType.GuestsChanged);
            }
            if (bookingOld.Client?.Id != currentBooking.Client?.Id)
            {
                PluginContext.Log.Info($"Изменён клиент: {bookingOld.Client?.Id} -> {currentBooking.Client?.Id}");
                insiders.Add(ReserveChangeType.ClientChanged);
            }
            if (bookingOld.Comment != currentBooking.Comment)
            {
                PluginContext.Log.Info("Изменён комментарий");
                insiders.Add(ReserveChangeType.CommentChanged);
            }
            // Only logs. No change type is added for this.
            if (currentBooking.ShouldRemind && !bookingOld.ShouldRemind)
            {
                PluginContext.Log.Info("Установлено напоминание о подготовке");
            }
            // True only when the stored start time was still in the future and the new start time
            // is not. Example: stored 19:00, new 18:00, now 18:30 gives StartTimeReached. A start
            // time that just passes without an edit leaves both times equal, so this check does
            // not fire.
            if (DateTime.Now >= currentBooking.EstimatedStartTime && DateTime.Now < bookingOld.EstimatedStartTime)
            {
                PluginContext.Log.Info("Наступило время начала резерва");
                insiders.Add(ReserveChangeType.StartTimeReached);
            }
            // && binds tighter than ||. Activated fires when the arrival time changed to a value,
            // or when the status moved to Started. A banquet moving to Started has already
            // returned above.
            if (bookingOld.GuestsComingTime != currentBooking.GuestsComingTime && currentBooking.GuestsComingTime.HasValue || bookingOld.Status != currentBooking.Status && currentBooking.Status == ReserveStatus.Started)
            {
                PluginContext.Log.Info("Резерв активирован (гости пришли)");
                insiders.Add(ReserveChangeType.Activated);
            }
            // Only a move from no order to an order counts. A change from one order to another is
            // not BoundToOrder.
            if (bookingOld.Order == null && currentBooking.Order != null)
            {
                PluginContext.Log.Info($"Резерв привязан к заказу {currentBooking.Order.Number}");
                insiders.Add(ReserveChangeType.BoundToOrder);
            }
            // For banquets the earlier table check has already added TableChanged, so a banquet
            // table move reports both TableChanged and BanquetTableChanged.
            if (currentBooking.IsBanquet && !bookingOld.Tables.SequenceEqual(currentBooking.Tables.Select(x => x.Id)))
            {
                PluginContext.Log.Info("Изменён стол банкета");
                insiders.Add(ReserveChangeType.BanquetTableChanged);
            }
            if (!currentBooking.IsBanquet && !insiders.Contains(ReserveChangeType.TableChanged) && !bookingOld.Tables.SequenceEqual(currentBooking.Tables.Select(x => x.Id)))
            {
                PluginContext.Log.Info("Изменён стол резерва");
                insiders.Add(ReserveChangeType.TableChanged);
            }
            // Prepayment is tracked only as a move of the order's WasPrepaid flag between false
            // and true. A missing order counts as not prepaid.
            if (currentBooking.IsBanquet && !bookingOld.WasPrepaid && (currentBooking.Order?.WasPrepaid ?? false))
            {
                PluginContext.Log.Info("Добавлена предоплата по банкету");
                insiders.Add(ReserveChangeType.BanquetPrepaymentAdded);
            }
            if (currentBooking.IsBanquet && bookingOld.WasPrepaid && !(currentBooking.Order?.WasPrepaid ?? false))
            {
                PluginContext.Log.Info("Изменена/возвращена предоплата по банкету");
                insiders.Add(ReserveChangeType.BanquetPrepaymentAdjusted);
            }
            // IOrder is an interface, so this compares references. It applies to reserves and
            // banquets alike. Example: attaching an order to a reserve that had none reports both
            // BoundToOrder and BanquetOrderUpdated.
            if (bookingOld.Order != currentBooking.Order)
            {
                PluginContext.Log.Info("Обновлено меню банкета");
                insiders.Add(ReserveChangeType.BanquetOrderUpdated);
            }
            // An empty result is replaced with NoChanges so callers always get at least one item.
            if (insiders.Count == 0)
            {
                PluginContext.Log.Info($"Изменений для резерва {bookingId} не обнаружено");
                insiders.Add(ReserveChangeType.NoChanges);
            }
            return insiders;
        }

        /// <summary>
        /// Checks IsEnable again because the config can change between detection and playback.
        /// entity passes through untouched to ProcessNotificationSound.
        /// </summary>
        private void HandleBookingChanges(ReserveChangeType status, int orderNumber, Guid entityId, object entity)
        {
            if (PluginConfigManager.Current.Versions is V1 v1Config)
            {
                if (!v1Config.ReserveOrderConfig.IsEnable)
                    return;
                var reserveOrderConfig = v1Config.ReserveOrderConfig;
                PluginContext.Log.Info($"Обработка изменения бронирования: {status}, заказ: {orderNumber}, ID: {entityId}");
                // Serializes the whole config into the log on every change handled.
                PluginContext.Log.Info($"ReserveOrderConfig: { Newtonsoft.Json.JsonConvert.SerializeObject(reserveOrderConfig) }");
                // A null result means no sound for this type. Example: NoChanges reaches the
                // default branch and stops here.
                var sConfig = GetSoundConfigByStatus(status, reserveOrderConfig);

                if (sConfig == null)
                {
                    PluginContext.Log.Info($"Не настроен обработчик для статуса {status}");
                    return;
                }

                PluginContext.Log.Info($"Конфигурация звука: { Newtonsoft.Json.JsonConvert.SerializeObject(sConfig) }");

                // Logs the path of the first enabled sound, or nothing when no sound is enabled,
                // since FirstOrDefault then gives null.
                PluginContext.Log.Info($"ReserveOrderConfig {status} {sConfig.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");

                ProcessNotificationSound(sConfig, orderNumber, entityId, entity);
            }
            else
            {
                PluginContext.Log.Warn("Конфигурация не является V1, пропускаем обработку");
            }
        }

        /// <summary>
        /// Maps each change type to the ReserveOrderConfig property read for it. TableChanged and
        /// BanquetTableChanged both read BanquetTableChanged, and CancelledOthers reads
        /// ReserveClosedOther. NoChanges and unknown values log a warning and return null.
        /// </summary>
        private SoundConfig GetSoundConfigByStatus(ReserveChangeType status, ReserveOrderConfig reserveOrderConfig)
        {
            PluginContext.Log.Info($"Получение конфигурации звука для статуса {status}");
    
            switch (status)
            {
                case ReserveChangeType.BanquetCreated: return reserveOrderConfig.BanquetCreated;
                case ReserveChangeType.ReserveCreated: return reserveOrderConfig.ReserveCreated;
                case ReserveChangeType.TimeChanged: return reserveOrderConfig.ReserveTimeChanged;
                case ReserveChangeType.DurationChanged: return reserveOrderConfig.ReserveDurationChanged;
                case ReserveChangeType.TableChanged: return reserveOrderConfig.BanquetTableChanged;
                case ReserveChangeType.GuestsChanged: return reserveOrderConfig.ReserveGuestsChanged;
                case ReserveChangeType.ClientChanged: return reserveOrderConfig.ReserveClientChanged;
                case ReserveChangeType.CommentChanged: return reserveOrderConfig.ReserveCommentChanged;
                case ReserveChangeType.PrepReminder: return reserveOrderConfig.ReservePrepReminder;
                case ReserveChangeType.StartTimeReached: return reserveOrderConfig.ReserveStartTimeReached;
                case ReserveChangeType.Activated: return reserveOrderConfig.ReserveActivated;
                case ReserveChangeType.Cancelled: return reserveOrderConfig.ReserveCancelled;
                case ReserveChangeType.NoShow: return reserveOrderConfig.ReserveNoShow;
                case ReserveChangeType.ClientRefused: return reserveOrderConfig.ReserveClientRefused;
                case ReserveChangeType.CancelledOthers: return reserveOrderConfig.ReserveClosedOther;
                case ReserveChangeType.Restored: return reserveOrderConfig.ReserveRestored;
                case ReserveChangeType.BanquetStarted: return reserveOrderConfig.BanquetStarted;
                case ReserveChangeType.BanquetClosed: return reserveOrderConfig.BanquetClosed;
                case ReserveChangeType.BoundToOrder: return reserveOrderConfig.ReserveBoundToOrder;
                case ReserveChangeType.OrderDetached: return reserveOrderConfig.ReserveOrderDetached;
                case ReserveChangeType.BanquetTableChanged: return reserveOrderConfig.BanquetTableChanged;
                case ReserveChangeType.BanquetPrepaymentAdded: return reserveOrderConfig.BanquetPrepaymentAdded;
                case ReserveChangeType.BanquetPrepaymentAdjusted: return reserveOrderConfig.BanquetPrepaymentAdjusted;
                case ReserveChangeType.BanquetOrderUpdated: return reserveOrderConfig.BanquetOrderUpdated;
                case ReserveChangeType.CardPrinted: return reserveOrderConfig.ReserveCardPrinted;
                case ReserveChangeType.ReserveClosed: return reserveOrderConfig.ReserveClosed;
                default:
                    PluginContext.Log.Warn($"Неизвестный статус бронирования: {status}");
                    return null;
            }
        }

        /// <summary>
        /// Reports a change the first time an order id is seen and whenever its status differs from
        /// the stored snapshot, storing the new status in both cases. Example: first call with
        /// Started gives true, a second call with Started gives false, and a call with Closed gives
        /// true.
        /// </summary>
        private void DetectChanges(Guid orderId, ReserveStatus status, out bool hasChanges)
        {
            PluginContext.Log.Info($"DetectChanges для заказа {orderId}, статус: {status}");
            hasChanges = false;
            if (!_reserveSnapshots.TryGetValue(orderId, out var value))
            {
                PluginContext.Log.Info($"Создан новый снимок для заказа {orderId}");
                StoreSnapshot(orderId, status);
                hasChanges = true;
                return;
            }

            if (value.Status != status)
            {
                PluginContext.Log.Info($"Сменился статус бронирования заказа {orderId} с {value.Status} на {status}");
                StoreSnapshot(orderId, status);
                hasChanges = true;
                return;
            }
            
            PluginContext.Log.Info($"Статус заказа {orderId} не изменился: {status}");
        }
        
        /// <summary>
        /// Replaces the whole snapshot with one holding only Status, so any other snapshot fields
        /// are not kept.
        /// </summary>
        private void StoreSnapshot(Guid orderId, ReserveStatus status)
        {
            PluginContext.Log.Info($"Сохранение снимка для заказа {orderId}, статус: {status}");
            _reserveSnapshots[orderId] = new ReserveOrderSnapshot()
            {
                Status = status
            };
        }
        
        /// <summary>
        /// Queues an action for the consumer task and returns at once. The BlockingCollection
        /// throws InvalidOperationException once CompleteAdding has been called, and entityAction
        /// is dereferenced for logging before it is queued.
        /// </summary>
        public void Add(EntityAction entityAction)
        {
            PluginContext.Log.Info($"Добавление действия для резерва {entityAction.Id} в очередь обработки");
            _reserveChanges.Add(entityAction);
        }
    }
}
