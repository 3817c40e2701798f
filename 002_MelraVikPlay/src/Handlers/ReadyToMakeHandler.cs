/*
 * Checks a dictionary of booking IDs and booking times, and plays the reserve prep reminder with
 * the reserve's order number for each booking inside its prep window. The window opens timeout
 * minutes before the booking and lasts one minute. Bookings past the window are removed so later
 * checks skip them. Each booking runs in its own try, so one failure does not stop the rest.
 */
using System;
using System.Collections.Concurrent;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Interfaces;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;

namespace MelraVik.Play.Handlers
{
    public class ReadyToMakeHandler : BaseHandler
    {
        private readonly IPluginLogger _log;

        public ReadyToMakeHandler(
            AppSettings settings,
            Helpers.SoundManager soundManager,
            ITtsRoutingService ttsRouter,
            IPluginLogger log,
            IPlaybackIssueNotifier playbackIssueNotifier = null,
            Infrastructure.WebKdsService webKdsService = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier, webKdsService)
        {
            _log = log;
        }

        /// <summary>
        /// Meant to be called repeatedly, and a booking is announced on each call made inside its
        /// window. Example: a booking at 18:30 with timeout 20 opens at 18:10, a call at 18:10:30
        /// plays the reminder, and a call at 18:11:01 removes the booking. Times are compared with
        /// DateTime.Now, which is local time.
        /// </summary>
        public void Handle(ConcurrentDictionary<Guid, DateTime> bookings, int timeout, ReserveOrderConfig reserveOrderConfig)
        {
            _log.Info($"Checking bookings for readiness to cook, count: {bookings.Count}");

            foreach (var booking in bookings)
            {
                try

                {
                    var reserveDateTime = booking.Value;

                    var minutes = TimeSpan.FromMinutes(timeout);
                    var bookingTimePlusTimeout = reserveDateTime - minutes;

                    var plusMinuteTimeout = TimeSpan.FromMinutes(1);

                    if (DateTime.Now >= bookingTimePlusTimeout && DateTime.Now <= bookingTimePlusTimeout + plusMinuteTimeout)
                    {
                        _log.Info("Time to cook" + booking.Key);

                        var reserve = PluginContext.Operations.TryGetReserveById(booking.Key);
                        if (reserve == null)
                        {
                            _log.Info("Reserve not found for booking " + booking.Key);
                            continue;
                        }
                        // A reserve with no order is announced with number 0.
                        int orderNumber = reserve.Order?.Number ?? 0;

                         ProcessNotificationSound(reserveOrderConfig.ReservePrepReminder, orderNumber, booking.Key, reserve);

                    }
                    else if (DateTime.Now > bookingTimePlusTimeout + plusMinuteTimeout)
                    {
                        bookings.TryRemove(booking.Key, out _);
                        _log.Info("Removing booking from notification list " + booking.Key);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);

                };
            }
        }
    }
}
