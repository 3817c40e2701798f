/*
 * Turns queued reserve and banquet actions into sound announcements. HandleReserveChanges starts a
 * background consumer over a blocking queue fed by Add. For each action it reloads the current V1
 * configuration, prepares sounds, waits the configured delay, re-reads the reserve and its linked
 * order, and passes one or more change kinds to HandleBookingChanges. GetCurrentStatus finds those
 * kinds by comparing the live reserve with the last state kept per reserve id, and it replaces
 * that state on every call. HandleBookingChanges maps each kind to a sound configuration through
 * GetSoundConfigByStatus, plays it through the base handler and clears the booking's sounds on
 * terminal kinds.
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
using MelraVik.Play.Models;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;

namespace MelraVik.Play.Handlers
{
    public class BookingHandler : BaseHandler
    {
        /// <summary>
        /// Change kinds produced by GetCurrentStatus or the restored path and looked up in
        /// GetSoundConfigByStatus; NoChanges has no case there, so it reaches the default branch
        /// and yields no sound.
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
        /// The constructor assigns the caller's collection here, so producers calling Add and the
        /// consumer loop share one queue.
        /// </summary>
        private readonly BlockingCollection<Brarovo.Front.Api.MelraVik.EntityAction> _reserveChanges = new BlockingCollection<Brarovo.Front.Api.MelraVik.EntityAction>();
        /// <summary>
        /// Last known reserve status per order id, used by DetectChanges and StoreSnapshot; the
        /// dictionary is supplied by the caller through the constructor.
        /// </summary>
        private readonly Dictionary<Guid, ReserveOrderSnapshot> _reserveSnapshots = new Dictionary<Guid, ReserveOrderSnapshot>();
        /// <summary>
        /// Last seen state of each reserve keyed by reserve id; GetCurrentStatus is the only member
        /// that reads or writes it, and entries are never removed here, so a closed reserve keeps
        /// its entry.
        /// </summary>
        private readonly Dictionary<Guid, ReserveInMemory> _bookingStore = new Dictionary<Guid, ReserveInMemory>();
        /// <summary>
        /// Milliseconds to wait after an action arrives before reading the reserve again, taken
        /// from AppSettings.Delay.
        /// </summary>
        private readonly int _delay;
        /// <summary>
        /// Reserve section of the current V1 configuration, refreshed for every queued action
        /// before any change is handled; HandleBookingChanges reads it, so the loop must have set
        /// it first.
        /// </summary>
        private ReserveOrderConfig _reserveOrderConfig;

        /// <summary>
        /// Takes the shared action queue and snapshot dictionary from the caller instead of
        /// creating them, and passes the remaining services to BaseHandler.
        /// </summary>
        public BookingHandler(
            Dictionary<Guid, ReserveOrderSnapshot> reserveSnapshots,
            BlockingCollection<Brarovo.Front.Api.MelraVik.EntityAction> reserveOrderChanges,
            AppSettings settings,
            SoundManager soundManager,
            ITtsRoutingService ttsRouter,
            IPluginLogger log,
            IPlaybackIssueNotifier playbackIssueNotifier = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier)
        {
            _reserveChanges = reserveOrderChanges;
            _reserveSnapshots = reserveSnapshots;
            _delay = settings.Delay;
            Log.Info($"BookingHandler initialized with delay {_delay}ms");
        }

        /// <summary>
        /// Returns at once after launching a background task that drains the queue until the token
        /// is cancelled; a null token source is logged and nothing starts.
        /// </summary>
        public void HandleReserveChanges(CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource == null)
            {
                Log.Warn("[ReserveOrderHandler] cancellationTokenSource == null, handler start cancelled");
                return;
            }

            Log.Info($"[ReserveOrderHandler] Starting booking change processing. Delay={_delay}ms");
            var ct = cancellationTokenSource.Token;

            // The token is also passed to Task.Run, so if cancellation comes before the task
            // starts, the body never runs.
            Task.Run(async () =>
            {
                Log.Info("[ReserveOrderHandler] Reserve processing thread started");

                try
                {
                    // GetConsumingEnumerable blocks until an item arrives and throws
                    // OperationCanceledException once ct is cancelled, which the outer catch turns
                    // into a normal end of the loop.
                    foreach (Brarovo.Front.Api.MelraVik.EntityAction entityAction in _reserveChanges.GetConsumingEnumerable(ct))
                    {
                        // Also stops between items if cancellation was requested while the
                        // previous action was being handled.
                        ct.ThrowIfCancellationRequested();

                        if (entityAction == null)
                        {
                            Log.Warn("[ReserveOrderHandler] Received null entityAction, skipping");
                            continue;
                        }

                        Log.Info($"[ReserveOrderHandler] Action received. ReserveId={entityAction.Id}, IsRestored={entityAction.IsRestored}");

                        try
                        {
                            // The configuration is read again for each action, so config edits
                            // apply from the next event; any version other than V1 drops the
                            // action without touching the booking store.
                            var versions = PluginConfigManager.Current.Versions as MelraVik.Common.Models.Configs.V1;
                            if (versions == null)
                            {
                                Log.Warn("[ReserveOrderHandler] Configuration is not V1, skipping action");
                                continue;
                            }

                            _reserveOrderConfig = versions.ReserveOrderConfig;
                            // The out value is discarded; if preparation fails the action is
                            // dropped before the reserve is loaded.
                            if (!TryPrepareSounds(_reserveOrderConfig, "ReserveOrderHandler", entityAction.Id, EntityType.Reserve, out _))
                                continue;

                            // This first read only confirms that the reserve exists and logs its
                            // state; the decision uses the second read after the delay.
                            IReserve reserve = PluginContext.Operations.GetReserveById(entityAction.Id);
                            if (reserve == null)
                            {
                                Log.Warn($"[ReserveOrderHandler] Reserve not found. ReserveId={entityAction.Id}");
                                continue;
                            }

                            Log.Info(
                                $"[ReserveOrderHandler] Reserve retrieved. ReserveId={reserve.Id}, " +
                                $"IsBanquet={reserve.IsBanquet}, Status={reserve.Status}, CancelReason={reserve.CancelReason}, " +
                                $"Guests={reserve.GuestsCount}, Start={reserve.EstimatedStartTime:O}, Duration={reserve.Duration}");

                            Log.Info($"[ReserveOrderHandler] Delay before reading actual state. Delay={_delay}ms, ReserveId={entityAction.Id}");
                            // After the wait, the reserve and its order are read again, so edits
                            // made in that interval are included in this action; cancellation
                            // during the wait throws OperationCanceledException and ends the loop.
                            await Task.Delay(_delay, ct);

                            reserve = PluginContext.Operations.GetReserveById(entityAction.Id);
                            if (reserve == null)
                            {
                                Log.Warn($"[ReserveOrderHandler] Reserve not found after delay. ReserveId={entityAction.Id}");
                                continue;
                            }

                            // With no linked order the lookup is made with Guid.Empty; a null
                            // result means order number 0 is used below.
                            Guid linkedOrderId = reserve.Order?.Id ?? Guid.Empty;
                            var orderAfterDelay = PluginContext.Operations.TryGetOrderById(linkedOrderId);

                            Log.Info(
                                $"[ReserveOrderHandler] Actual state. ReserveId={reserve.Id}, LinkedOrderId={(linkedOrderId == Guid.Empty ? "EMPTY" : linkedOrderId.ToString())}, OrderFound={(orderAfterDelay != null)}, OrderNumber={(orderAfterDelay != null ? orderAfterDelay.Number : 0)}");

                            // Restored actions skip GetCurrentStatus, so the booking store is not
                            // updated for them, and the next ordinary action compares against the
                            // state stored before.
                            if (entityAction.IsRestored)
                            {
                                if (orderAfterDelay == null)
                                {
                                    Log.Info($"[ReserveOrderHandler] Restored booking without order. ReserveId={entityAction.Id}");
                                    // Order number 0 stands for no linked order here and in the
                                    // change loop below.
                                    HandleBookingChanges(ReserveChangeType.Restored, 0, reserve.Id, reserve);
                                }
                                else
                                {
                                    Log.Info($"[ReserveOrderHandler] Restored booking for order. ReserveId={entityAction.Id}, OrderNumber={orderAfterDelay.Number}");
                                    HandleBookingChanges(ReserveChangeType.Restored, orderAfterDelay.Number, reserve.Id, reserve);
                                }
                                continue;
                            }

                            Log.Info($"[ReserveOrderHandler] Looking for changes. ReserveId={entityAction.Id}");
                            // The call compares against stored state and also records the new
                            // state, so a second call for the same action would see no differences
                            // and return NoChanges.
                            List<ReserveChangeType> reserveChangeResult = GetCurrentStatus(entityAction.Id);

                            if (reserveChangeResult == null)
                            {
                                Log.Warn($"[ReserveOrderHandler] GetCurrentStatus returned null. ReserveId={entityAction.Id}");
                                continue;
                            }

                            Log.Info($"[ReserveOrderHandler] Changes detected: {reserveChangeResult.Count}. ReserveId={entityAction.Id}. Statuses=[{string.Join(", ", reserveChangeResult)}]");

                            foreach (ReserveChangeType status in reserveChangeResult)
                            {
                                // All changes from one action share the order number read after
                                // the delay; for example GuestsChanged and CommentChanged for
                                // order 57 are announced one after the other, in the order
                                // GetCurrentStatus listed them.
                                int orderNumber = orderAfterDelay != null ? orderAfterDelay.Number : 0;

                                Log.Info($"[ReserveOrderHandler] Processing change. DeviceType={status}, ReserveId={entityAction.Id}, OrderNumber={orderNumber}");
                                HandleBookingChanges(status, orderNumber, reserve.Id, reserve);
                            }

                            Log.Info($"[ReserveOrderHandler] Action processed successfully. ReserveId={entityAction.Id}");
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so that cancellation is not logged as an error; the outer
                            // catch then ends the loop.
                            throw;
                        }
                        catch (Exception e)
                        {
                            // Any other failure is logged and the loop moves on to the next
                            // action, so one failing reserve does not stop processing.
                            Log.Error($"[ReserveOrderHandler] Error processing reserve {entityAction.Id}: {e.Message}, ex:{e}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }

                Log.Info("[ReserveOrderHandler] Reserve processing thread finished");
            }, ct);
        }

        /// <summary>
        /// Reads the reserve again and compares it with its stored copy. On first sight it returns
        /// a Created kind, or NoChanges if the reserve is already cancelled or past New. For a
        /// known reserve, a status transition is checked first in priority order and returned
        /// alone. Otherwise every secondary difference is listed, or NoChanges if nothing differs.
        /// </summary>
        private List<ReserveChangeType> GetCurrentStatus(Guid bookingId)
        {
            Log.Info($"Determining status for reserve {bookingId}");

            var reserveStatus = new List<ReserveChangeType>();
            var reserve = PluginContext.Operations.GetReserveById(bookingId);

            if (!_bookingStore.TryGetValue(bookingId, out var existingBooking))
            {
                Log.Info($"New booking {bookingId}, type: {(reserve.IsBanquet ? "Banquet" : "Reserve")}");

                // The first sighting stores a baseline before deciding what to report, so even a
                // skipped reserve is compared normally on its next action;
                // StartTimeReachedAnnounced is not assigned in this record.
                _bookingStore[bookingId] = new ReserveInMemory
                {
                    Id = bookingId,
                    GuestCount = reserve.GuestsCount,
                    IsBanquet = reserve.IsBanquet,
                    Comment = reserve.Comment,
                    Duration = reserve.Duration,
                    GuestsComingTime = reserve.GuestsComingTime,
                    Client = reserve.Client,
                    Order = reserve.Order,
                    ActivityType = reserve.ActivityType,
                    ShouldRemind = reserve.ShouldRemind,
                    CancelReason = reserve.CancelReason,
                    EstimatedStartTime = reserve.EstimatedStartTime,
                    Status = reserve.Status,
                    WasPrepaid = reserve.Order?.WasPrepaid ?? false,
                    BillTime = reserve.Order?.BillTime,
                    Tables = reserve.Tables.Select(x => x.Id).ToArray()
                };

                // A reserve first seen with a cancel reason or any status other than New counts as
                // already in progress (for example one already Started when first seen) and
                // announces nothing.
                if ((reserve.CancelReason != null) || reserve.Status != ReserveStatus.New)
                {
                    Log.Info($"Reserve {bookingId} is not new (Status: {reserve.Status}, CancelReason: {reserve.CancelReason}), skipping");
                    return new List<ReserveChangeType> { ReserveChangeType.NoChanges };
                }

                // New banquets and new reserves use different config entries.
                reserveStatus.Add(reserve.IsBanquet ? ReserveChangeType.BanquetCreated : ReserveChangeType.ReserveCreated);
                return reserveStatus;
            }

            // Store new state FIRST before any comparison
            _bookingStore[bookingId] = new ReserveInMemory
            {
                Id = bookingId,
                GuestCount = reserve.GuestsCount,
                IsBanquet = reserve.IsBanquet,
                Comment = reserve.Comment,
                Duration = reserve.Duration,
                GuestsComingTime = reserve.GuestsComingTime,
                Client = reserve.Client,
                Order = reserve.Order,
                ActivityType = reserve.ActivityType,
                ShouldRemind = reserve.ShouldRemind,
                CancelReason = reserve.CancelReason,
                EstimatedStartTime = reserve.EstimatedStartTime,
                Status = reserve.Status,
                WasPrepaid = reserve.Order?.WasPrepaid ?? false,
                BillTime = reserve.Order?.BillTime,
                Tables = reserve.Tables.Select(x => x.Id).ToArray(),
                StartTimeReachedAnnounced = existingBooking.StartTimeReachedAnnounced || DateTime.Now >= reserve.EstimatedStartTime
            };

            // Check sequentially in priority order
            if (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Closed && reserve.CancelReason == ReserveCancelReason.ClientNotAppeared)
            {
                // existingBooking still refers to the previous object because the store now holds
                // a new one, so these checks compare old and new; the new state is already saved
                // even when one of them returns early.
                Log.Info("Guest did not arrive");
                return new List<ReserveChangeType> { ReserveChangeType.NoShow };
            }

            if (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Closed && reserve.CancelReason == ReserveCancelReason.ClientRefused)
            {
                Log.Info("Client refused");
                return new List<ReserveChangeType> { ReserveChangeType.ClientRefused };
            }

            if (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Closed && reserve.CancelReason == ReserveCancelReason.Other)
            {
                Log.Info("Cancelled for other reason");
                return new List<ReserveChangeType> { ReserveChangeType.CancelledOthers };
            }

            // A closed banquet reaches this check only if its cancel reason matched none of the
            // three above; a banquet closed as a no-show is reported only as NoShow.
            if (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Closed && reserve.IsBanquet)
            {
                Log.Info("Banquet finished");
                return new List<ReserveChangeType> { ReserveChangeType.BanquetClosed };
            }

            // A move to Started returns BanquetStarted for banquets only.
            if (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Started && reserve.IsBanquet)
            {
                Log.Info("Banquet started");
                return new List<ReserveChangeType> { ReserveChangeType.BanquetStarted };
            }

            // Applies to closed reserves without a cancel reason; a closed non-banquet with a
            // cancel reason other than the three above falls through to the secondary checks.
            if (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Closed && reserve.CancelReason == null)
            {
                Log.Info("Guest arrived, reserve closed");
                return new List<ReserveChangeType> { ReserveChangeType.ReserveClosed };
            }

            // Secondary change checks
            Log.Info($"Comparing changes for reserve {bookingId}");

            // From here the checks add up: one action with guests going from 2 to 4 and an edited
            // comment returns [GuestsChanged, CommentChanged], in this listing order.
            if (existingBooking.EstimatedStartTime != reserve.EstimatedStartTime)
            {
                Log.Info($"Start time changed: {existingBooking.EstimatedStartTime} -> {reserve.EstimatedStartTime}");
                reserveStatus.Add(ReserveChangeType.TimeChanged);
            }

            if (existingBooking.Duration != reserve.Duration)
            {
                Log.Info($"Duration changed: {existingBooking.Duration} -> {reserve.Duration}");
                reserveStatus.Add(ReserveChangeType.DurationChanged);
            }

            if (existingBooking.GuestCount != reserve.GuestsCount)
            {
                Log.Info($"Guest count changed: {existingBooking.GuestCount} -> {reserve.GuestsCount}");
                reserveStatus.Add(ReserveChangeType.GuestsChanged);
            }

            // Comparing ids through ?. makes adding or removing a client count as a change, while
            // two null clients compare equal.
            if (existingBooking.Client?.Id != reserve.Client?.Id)
            {
                Log.Info($"Client changed: {existingBooking.Client?.Id} -> {reserve.Client?.Id}");
                reserveStatus.Add(ReserveChangeType.ClientChanged);
            }

            if (existingBooking.Comment != reserve.Comment)
            {
                Log.Info("Comment changed");
                reserveStatus.Add(ReserveChangeType.CommentChanged);
            }

            if (reserve.ShouldRemind && !existingBooking.ShouldRemind)
            {
                Log.Info("Preparation reminder set");
            }

            // The stored record already has StartTimeReachedAnnounced set once the start time has
            // passed, so this fires at most once per reserve: with a 19:00 start, an action at
            // 19:05 with the flag still false adds StartTimeReached, and every later action sees
            // the flag as true.
            if (!existingBooking.StartTimeReachedAnnounced && DateTime.Now >= reserve.EstimatedStartTime)
            {
                Log.Info("Reserve start time reached");
                reserveStatus.Add(ReserveChangeType.StartTimeReached);
            }

            // Activation
            if (existingBooking.GuestsComingTime != reserve.GuestsComingTime &&
                reserve.GuestsComingTime != null ||
                (existingBooking.Status != reserve.Status && reserve.Status == ReserveStatus.Started))
            {
                // && binds tighter than ||, so this fires when GuestsComingTime changed to a
                // non-null value or when the status moved to Started; a banquet moving to Started
                // has already returned BanquetStarted, so the second part only applies to ordinary
                // reserves.
                Log.Info("Reserve activated (guests arrived)");
                reserveStatus.Add(ReserveChangeType.Activated);
            }

            // Only a move from no order to an order counts; replacing or removing an earlier order
            // is reported as BanquetOrderUpdated below.
            if (existingBooking.Order == null && reserve.Order != null)
            {
                Log.Info($"Reserve linked to order {reserve.Order.Number}");
                reserveStatus.Add(ReserveChangeType.BoundToOrder);
            }

            // SequenceEqual compares table ids in order, so the same tables listed in a different
            // order also count as a change.
            if (reserve.IsBanquet && !existingBooking.Tables.SequenceEqual(reserve.Tables.Select(x => x.Id)))
            {
                Log.Info("Banquet table changed");
                reserveStatus.Add(ReserveChangeType.BanquetTableChanged);
            }

            // Reserve table changed (not banquet)
            if (!reserve.IsBanquet && !existingBooking.Tables.SequenceEqual(reserve.Tables.Select(x => x.Id)))
            {
                Log.Info("Reserve table changed");
                reserveStatus.Add(ReserveChangeType.TableChanged);
            }

            // Banquet prepayment scenarios
            if (reserve.IsBanquet && !existingBooking.WasPrepaid)
            {
                // A missing order counts as not prepaid, on both the stored and the live side.
                if (reserve.Order?.WasPrepaid ?? false)
                {
                    Log.Info("Banquet prepayment added");
                    reserveStatus.Add(ReserveChangeType.BanquetPrepaymentAdded);
                }
            }

            if (reserve.IsBanquet && existingBooking.WasPrepaid)
            {
                // Removing the order from a prepaid banquet also lands here, because the live side
                // then counts as not prepaid.
                if (!(reserve.Order?.WasPrepaid ?? false))
                {
                    Log.Info("Banquet prepayment changed/refunded");
                    reserveStatus.Add(ReserveChangeType.BanquetPrepaymentAdjusted);
                }
            }

            // Banquet order updated (linked order changed)
            if (existingBooking.Order != null && existingBooking.Order?.Id != reserve.Order?.Id)
            {
                // Fires when a previously linked order is replaced or removed, for reserves and
                // banquets alike, since the condition does not check IsBanquet.
                Log.Info("Banquet menu updated");
                reserveStatus.Add(ReserveChangeType.BanquetOrderUpdated);
            }

            // The returned list is never empty; NoChanges then finds no sound configuration in
            // HandleBookingChanges.
            if (reserveStatus.Count == 0)
            {
                Log.Info($"No changes detected for reserve {bookingId}");
                reserveStatus.Add(ReserveChangeType.NoChanges);
            }

            return reserveStatus;
        }

        /// <summary>
        /// Plays the sound configured for one change kind, then clears the booking's sounds for
        /// terminal kinds; it relies on _reserveOrderConfig having been set by the consumer loop,
        /// and entity goes to the base handler unchanged.
        /// </summary>
        private void HandleBookingChanges(ReserveChangeType status, int orderNumber, Guid entityId, object entity)
        {
            if (PluginConfigManager.Current.Versions is MelraVik.Common.Models.Configs.V1)
            {
                // A disabled reserve section silences every change kind, including restored
                // actions.
                if (!_reserveOrderConfig.IsEnable)
                {
                    return;
                }

                Log.Info($"Processing booking change: {status}, order: {orderNumber}, ID: {entityId}");
                Log.Info("ReserveOrderConfig: " + JsonConvert.SerializeObject(_reserveOrderConfig));

                var soundConfig = GetSoundConfigByStatus(status, _reserveOrderConfig);
                // NoChanges, and any kind whose config property is null, stop here without a
                // sound.
                if (soundConfig == null)
                {
                    Log.Info($"Handler not configured for status {status}");
                    return;
                }

                Log.Info("Sound configuration: " + JsonConvert.SerializeObject(soundConfig));
                Log.Info($"ReserveOrderConfig {status} {soundConfig.Sounds.FirstOrDefault(x => x.IsEnable)?.Path}");

                ProcessNotificationSound(soundConfig, orderNumber, entityId, entity);

                if (status == ReserveChangeType.BanquetClosed ||
                    status == ReserveChangeType.ReserveClosed ||
                    status == ReserveChangeType.Cancelled ||
                    status == ReserveChangeType.NoShow ||
                    status == ReserveChangeType.ClientRefused ||
                    status == ReserveChangeType.CancelledOthers)
                {
                    // Cleanup runs after the final sound is handed to ProcessNotificationSound,
                    // keyed by reserve id and an order number that is 0 when no order was found.
                    CleanupOrderSounds(entityId, orderNumber, EntityType.Booking);
                }

                return;
            }

            Log.Warn("Configuration is not V1, skipping processing");
        }

        /// <summary>
        /// Maps a change kind to the matching property of the reserve configuration; kinds without
        /// a case, such as NoChanges, log a warning and return null.
        /// </summary>
        private SoundConfig GetSoundConfigByStatus(ReserveChangeType status, ReserveOrderConfig reserveOrderConfig)
        {
            Log.Info($"Getting sound configuration for status {status}");

            switch (status)
            {
                case ReserveChangeType.BanquetCreated:
                    return reserveOrderConfig.BanquetCreated;
                case ReserveChangeType.ReserveCreated:
                    return reserveOrderConfig.ReserveCreated;
                case ReserveChangeType.TimeChanged:
                    return reserveOrderConfig.ReserveTimeChanged;
                case ReserveChangeType.DurationChanged:
                    return reserveOrderConfig.ReserveDurationChanged;
                case ReserveChangeType.TableChanged:
                    return reserveOrderConfig.BanquetTableChanged;
                case ReserveChangeType.GuestsChanged:
                    return reserveOrderConfig.ReserveGuestsChanged;
                case ReserveChangeType.ClientChanged:
                    return reserveOrderConfig.ReserveClientChanged;
                case ReserveChangeType.CommentChanged:
                    return reserveOrderConfig.ReserveCommentChanged;
                case ReserveChangeType.PrepReminder:
                    return reserveOrderConfig.ReservePrepReminder;
                case ReserveChangeType.StartTimeReached:
                    return reserveOrderConfig.ReserveStartTimeReached;
                case ReserveChangeType.Activated:
                    return reserveOrderConfig.ReserveActivated;
                case ReserveChangeType.Cancelled:
                    return reserveOrderConfig.ReserveCancelled;
                case ReserveChangeType.NoShow:
                    return reserveOrderConfig.ReserveNoShow;
                case ReserveChangeType.ClientRefused:
                    return reserveOrderConfig.ReserveClientRefused;
                case ReserveChangeType.CancelledOthers:
                    return reserveOrderConfig.ReserveClosedOther;
                case ReserveChangeType.Restored:
                    return reserveOrderConfig.ReserveRestored;
                case ReserveChangeType.BanquetStarted:
                    return reserveOrderConfig.BanquetStarted;
                case ReserveChangeType.BanquetClosed:
                    return reserveOrderConfig.BanquetClosed;
                case ReserveChangeType.BoundToOrder:
                    return reserveOrderConfig.ReserveBoundToOrder;
                case ReserveChangeType.OrderDetached:
                    return reserveOrderConfig.ReserveOrderDetached;
                case ReserveChangeType.BanquetTableChanged:
                    return reserveOrderConfig.BanquetTableChanged;
                case ReserveChangeType.BanquetPrepaymentAdded:
                    return reserveOrderConfig.BanquetPrepaymentAdded;
                case ReserveChangeType.BanquetPrepaymentAdjusted:
                    return reserveOrderConfig.BanquetPrepaymentAdjusted;
                case ReserveChangeType.BanquetOrderUpdated:
                    return reserveOrderConfig.BanquetOrderUpdated;
                case ReserveChangeType.CardPrinted:
                    return reserveOrderConfig.ReserveCardPrinted;
                case ReserveChangeType.ReserveClosed:
                    return reserveOrderConfig.ReserveClosed;
                default:
                    Log.Warn($"Unknown booking status: {status}");
                    return null;
            }
        }

        /// <summary>
        /// Stores the status per order id in the caller-supplied snapshot dictionary and reports
        /// through hasChanges whether it is new or different; for example New, New, Started on one
        /// order gives true, false, true.
        /// </summary>
        private void DetectChanges(Guid orderId, ReserveStatus status, out bool hasChanges)
        {
            Log.Info($"DetectChanges for order {orderId}, status: {status}");
            hasChanges = false;

            if (!_reserveSnapshots.TryGetValue(orderId, out var snapshot))
            {
                Log.Info($"New snapshot created for order {orderId}");
                StoreSnapshot(orderId, status);
                hasChanges = true;
                return;
            }

            if (snapshot.Status != status)
            {
                Log.Info($"Booking status changed for order {orderId} from {snapshot.Status} to {status}");
                StoreSnapshot(orderId, status);
                hasChanges = true;
                return;
            }

            Log.Info($"Order {orderId} status unchanged: {status}");
        }

        /// <summary>
        /// Replaces the whole snapshot object, so only Status is kept.
        /// </summary>
        private void StoreSnapshot(Guid orderId, ReserveStatus status)
        {
            Log.Info($"Saving snapshot for order {orderId}, status: {status}");

            _reserveSnapshots[orderId] = new ReserveOrderSnapshot
            {
                Status = status
            };
        }

        /// <summary>
        /// Producer side of the queue; the action is handled later by the consumer loop, not during
        /// this call.
        /// </summary>
        public void Add(Brarovo.Front.Api.MelraVik.EntityAction entityAction)
        {
            Log.Info($"Adding action for reserve {entityAction.Id} to processing queue");
            _reserveChanges.Add(entityAction);
        }
    }
}
