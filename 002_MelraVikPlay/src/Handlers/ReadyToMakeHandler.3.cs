/*
 * Sends a preparation reminder for each reservation whose booking time minus the timeout falls
 * inside a one-minute window around the current time. It also drops bookings whose window has
 * already passed. The shared concurrent dictionary maps reserve ids to booking times. Entries
 * leave it only after their window, so a reminder is raised only if Handle is called during that
 * minute.
 */
using System;
using System.Collections.Concurrent;
using MelraVik.Common.Helpers;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Helpers;
using Brarovo.Front.Api;
using Brarovo.Front.Api.UI;
using System.Linq;
using MelraVik.Common.Models.Snapshots;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI.Custom;
using MelraVik.Common;
using Newtonsoft.Json;

namespace MelraVik.Play.Handlers
{
    public class ReadyToMakeHandler : BaseHandler
    {
        public ReadyToMakeHandler(AppSettings settings, SoundManager soundManager) : base(settings, soundManager)
        {
        }

        public void Handle(ConcurrentDictionary<Guid, DateTime> bookings,
            int timeout, ReserveOrderConfig reserveOrderConfig)  
        {
            PluginContext.Log.Info("Проверка бронирований на готовность к приготовлению, в списке " + bookings.Count);
            foreach (var book in bookings)
            {
                // Errors are caught per booking, so one failure only logs its message and the
                // remaining bookings are still checked.
                try
                {
                    var bookingDateTime = book.Value;

                    var timeoutSpan = TimeSpan.FromMinutes(timeout);
                    var timePreparationNotice = bookingDateTime - timeoutSpan;

                    var delaySpan = TimeSpan.FromMinutes(1);
                    // For example, with a booking at 19:00 and a timeout of 30, the notice time is
                    // 18:30. Calls from 18:30 to 18:31 inclusive send the reminder, and a call at
                    // 18:32 drops the entry. Every call inside the window sends the reminder
                    // again, since nothing is removed in that branch.
                    if (DateTime.Now >= timePreparationNotice && 
                        DateTime.Now <= timePreparationNotice + delaySpan)
                    {
                        PluginContext.Log.Info("Пора готовить" + book.Key);
                        var bookingInfo = PluginContext.Operations.TryGetReserveById(book.Key);
                        if (bookingInfo == null)
                        {
                            PluginContext.Log.Info("Резерв не найден для бронирования " + book.Key);
                            continue;
                        }
                        // A reserve with no order passes 0 as its number.
                        var orderNumber = bookingInfo.Order?.Number ?? 0;
                        ProcessNotificationSound(reserveOrderConfig.ReservePrepReminder,  orderNumber, book.Key, bookingInfo);
                    }
                    else if (DateTime.Now > timePreparationNotice + delaySpan)
                    {
                        DateTime trash;
                        // ConcurrentDictionary allows removal while it is being enumerated, so
                        // this does not break the surrounding foreach.
                        bookings.TryRemove(book.Key, out trash);
                        PluginContext.Log.Info("Удаляем из списка оповещений бронирование " + book.Key);
                    }
                    else
                    {
                        PluginContext.Log.Info("Пока не пора готовить" + book.Key);
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                }
            }
        }
    }
}
