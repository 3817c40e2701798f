/*
 * Checks reservation bookings and plays the reserve prep-reminder sound when cooking should start.
 * Each entry maps a reserve id to a booking time; the cook moment is that time minus the timeout
 * in minutes, and the reminder plays on any call made within one minute after it, compared against
 * DateTime.Now. Bookings whose window has passed are removed from the caller's dictionary, and an
 * error on one booking is logged without stopping the rest.
 */
using System;
using System.Collections.Concurrent;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Enums;
using Brarovo.Front.Api;
using MelraVik.Common.Constants;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Handlers
{
    public class ReadyToMakeHandler : BaseHandler
    {
        private readonly IPluginLogger _log;

        public ReadyToMakeHandler(AppSettings settings, SoundManager soundManager, ITtsRoutingService ttsRouter, IPluginLogger log, IPlaybackIssueNotifier playbackIssueNotifier = null)
            : base(settings, soundManager, ttsRouter, log, playbackIssueNotifier)
        {
            _log = log;
        }

        public void Handle(
            ConcurrentDictionary<Guid, DateTime> bookings
            , int timeout
            , ReserveOrderConfig reserveOrderConfig)

        {
            _log.Info("Checking bookings for readiness to cook, count: " + bookings.Count);

            // Iterate over the collection
            foreach (var booking in bookings)
            {
                try
                {
                    DateTime timeInUtc = booking.Value;
                    // Calculate the time difference
                    TimeSpan timeDifference = TimeSpan.FromMinutes(timeout);
                    // Subtract the time difference from the given moment to get the desired moment
                    DateTime bookTimeToCook = timeInUtc - timeDifference;

                    TimeSpan gap = TimeSpan.FromMinutes(1);

                    // Example: a booking at 18:30 with a timeout of 20 gives 18:10, so a call
                    // between 18:10 and 18:11 inclusive plays the reminder, and a call after 18:11
                    // removes the booking.
                    if (DateTime.Now >= bookTimeToCook && DateTime.Now <= bookTimeToCook + gap)
                    {
                        _log.Info($"Time to cook" + booking.Key);
                        var reserve = PluginContext.Operations.TryGetReserveById(booking.Key);
                        if (reserve == null)
                        {
                            _log.Info("Reserve not found for booking " + booking.Key);
                            continue;
                        }

                        // A reserve without an order is announced with number 0.
                        int orderNumber = reserve.Order?.Number ?? 0;
                        ProcessNotificationSound(reserveOrderConfig.ReservePrepReminder, orderNumber, booking.Key, reserve);
                    }

                    else if (DateTime.Now > bookTimeToCook + gap)
                    {
                        // Removing while iterating is allowed here because a ConcurrentDictionary
                        // enumerator does not throw on concurrent changes.
                        bookings.TryRemove(booking.Key, out _);
                        _log.Info("Removing booking from notification list " + booking.Key);
                    }

                }

                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
            }
        }

    }
}
