using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MelraVik;
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Infrastructure;
using MelraVik.Play.Helpers;
using NAudio.Wave;
using Xunit;

namespace MelraVik.Tests
{
    /// <summary>
    /// Each job runs from the plug-in's start on host data changes, and ends in a WAV file written
    /// by the audio stand-in.
    /// </summary>
    [Collection("Host")]
    public class PluginJobTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test holds the chime, the configs and the out folder, so file counts
        /// see only this test's sounds.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter _console = new StringWriter();
        private readonly TextWriter _syncConsole;
        private readonly TextWriter _originalConsole = Console.Out;
        private readonly string _sound;
        private readonly MelraVikPlugin _plugin;
        private readonly V1 _config;

        public PluginJobTests()
        {
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_OUT", Path.Combine(_folder, "out"));
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_DEVICES", "Hall;Kitchen");
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_MUTED", "Hall");
            _sound = Path.Combine(_folder, "chime.wav");
            // 8000 zero bytes at 8000 Hz, 16-bit mono are 4000 samples, that is 0.5 s of silence,
            // the length checked in the balancer test.
            using (var writer = new WaveFileWriter(_sound, new WaveFormat(8000, 16, 1)))
                writer.Write(new byte[8000], 0, 8000);
            FrontHost.ConfigsDirectoryPath = _folder;
            _syncConsole = TextWriter.Synchronized(_console);
            // The console is redirected before the plug-in starts, so its log lines from the first
            // moment are captured.
            Console.SetOut(_syncConsole);
            _plugin = new MelraVikPlugin();
            var config = new PluginConfig { IsEnabled = true };
            // The cast assumes a new PluginConfig starts with V1 versions, and it throws if it
            // does not.
            _config = (V1)config.Versions;
            PluginConfigManager.Save(config);
        }

        public void Dispose()
        {
            _plugin.Dispose();
            Console.SetOut(_originalConsole);
            FrontHost.Reset();
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_MUTED", null);
        }

        // The synchronized writer locks itself while the plug-in writes.
        private string Log { get { lock (_syncConsole) return _console.ToString(); } }

        /// <summary>
        /// An enabled sound that plays the chime on the named device. The default, Kitchen, is not
        /// muted.
        /// </summary>
        private SoundConfig Sound(string device = "Kitchen") =>
            new SoundConfig { Name = "test", IsEnable = true, DeviceName = device, Sounds = new List<Sound> { new Sound(_sound, true) } };

        /// <summary>
        /// Waits up to the given seconds for at least count WAVs but does not fail on timeout.
        /// Callers assert the exact number, so checking that a sound did not play costs the full
        /// wait.
        /// </summary>
        private string[] WaitForWavs(int count, int seconds = 10)
        {
            var folder = Path.Combine(_folder, "out");
            SpinWait.SpinUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length >= count, TimeSpan.FromSeconds(seconds));
            // Gives a file beyond the expected count time to appear, so an extra sound breaks the
            // caller's exact count.
            Thread.Sleep(300);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).ToArray() : new string[0];
        }

        [Fact]
        public void BalancerStateChange_PlaysItsSoundOnTheNamedDevice_AndADisabledStatePlaysNothing()
        {
            _config.BalanserConfig.IsEnable = true;
            _config.BalanserConfig.ProcessingStateOrder = Sound();
            var order = new Order { Number = 5 };
            FrontHost.Orders.Add(order);
            KitchenOrder KitchenOrder(KitchenOrderProcessingStatus status) =>
                new KitchenOrder { Id = order.Id, Number = 5, BaseOrderId = order.Id, ProcessingStatus = status };
            FrontHost.KitchenOrders.Add(KitchenOrder(KitchenOrderProcessingStatus.Starting));
            // Waits until the plug-in has logged TimeToCook for the Starting kitchen order, so the
            // Propagated update reaches it after that state was handled.
            SpinWait.SpinUntil(() => Log.Contains("TimeToCook"), TimeSpan.FromSeconds(10));
            FrontHost.KitchenOrders.Update(KitchenOrder(KitchenOrderProcessingStatus.Propagated));
            var wav = Assert.Single(WaitForWavs(1));
            FrontHost.KitchenOrders.Update(KitchenOrder(KitchenOrderProcessingStatus.Delivered));

            // Only ProcessingStateOrder is configured, so the Delivered change must add no second
            // file within the ten seconds.
            Assert.Single(WaitForWavs(2));
            Assert.EndsWith("-Kitchen.wav", wav);
            using var reader = new WaveFileReader(wav);
            Assert.Equal(TimeSpan.FromSeconds(0.5), reader.TotalTime);
        }

        [Fact]
        public void ClosedOrder_PlaysOrderClosed_ButNotWhileTheSectionIsOff()
        {
            _config.KitchenOrderConfig.OrderClosed = Sound();
            Guid Close(int number)
            {
                var order = new Order { Number = number };
                FrontHost.Orders.Add(order);
                FrontHost.Orders.Update(new Order { Id = order.Id, Number = number, Status = OrderStatus.Closed });
                return order.Id;
            }
            var off = Close(7);
            // The CleanupOrderSounds line for order 7 shows that its close was handled while the
            // section was off, before the section is turned on.
            SpinWait.SpinUntil(() => Log.Contains($"CleanupOrderSounds: entityId={off}"), TimeSpan.FromSeconds(10));
            _config.KitchenOrderConfig.IsEnable = true;
            Close(8);

            // Waits three seconds for two files. A single file means order 7 played nothing and
            // order 8 played OrderClosed.
            Assert.Single(WaitForWavs(2, 3));
        }

        [Fact]
        public void NewReserve_PlaysReserveCreated_AndItsStartPlaysActivatedNotBanquetStarted()
        {
            _config.ReserveOrderConfig.IsEnable = true;
            _config.ReserveOrderConfig.ReserveCreated = Sound();
            _config.ReserveOrderConfig.ReserveActivated = Sound("Hall");
            _config.ReserveOrderConfig.BanquetStarted = Sound();
            var start = DateTime.Now.AddDays(1);
            var reserve = new Reserve { GuestsCount = 2, EstimatedStartTime = start };
            FrontHost.Reserves.Add(reserve);
            Assert.Single(WaitForWavs(1));
            FrontHost.Reserves.Update(new Reserve { Id = reserve.Id, GuestsCount = 2, EstimatedStartTime = start, Status = ReserveStatus.Started });

            var wavs = WaitForWavs(2);
            // Two files rule out a third of the three configured sounds. The one Hall file is
            // ReserveActivated, the only Hall sound, so BanquetStarted did not play.
            Assert.Equal(2, wavs.Length);
            Assert.Single(wavs, wav => wav.EndsWith("-Hall.wav"));
        }

        [Fact]
        public void ReserveDueSoon_GetsThePeriodicPrepReminder()
        {
            _config.ReserveOrderConfig.IsEnable = true;
            _config.ReserveOrderConfig.ReservePrepReminder = Sound();
            // Due within the default BookingNotificationTimeout of 30 minutes.
            FrontHost.Reserves.Add(new Reserve { GuestsCount = 2, EstimatedStartTime = DateTime.Now.AddMinutes(30).AddSeconds(-5) });

            // The reminder comes from a periodic check, so the wait is forty seconds rather than
            // the usual ten.
            Assert.NotEmpty(WaitForWavs(1, 40));
            Assert.Contains("Time to cook" + FrontHost.Reserves.All[0].Id, Log);
        }

        [Fact]
        public void NewDeliveryOrder_PlaysNewDeliverOrder_AndAChangeWhileUnconfirmedPlaysUnconfirmed()
        {
            _config.DeliveryOrderConfig.IsEnable = true;
            _config.DeliveryOrderConfig.NewDeliverOrder = Sound();
            _config.DeliveryOrderConfig.DeliveryStatusUnconfirmed = Sound();
            var order = new DeliveryOrder { Number = 9, DeliveryStatus = DeliveryStatus.New };
            FrontHost.DeliveryOrders.Add(order);

            Assert.Single(WaitForWavs(1));

            FrontHost.DeliveryOrders.Update(new DeliveryOrder { Id = order.Id, Number = 9, DeliveryStatus = DeliveryStatus.Unconfirmed });
            Assert.Equal(2, WaitForWavs(2).Length);
            Assert.Contains("Order #9 status: New -> Unconfirmed", Log);
        }

        [Fact]
        public void LateDeliveryOrder_IsAnnouncedByThePeriodicCheck()
        {
            _config.DeliveryOrderConfig.IsEnable = true;
            _config.DeliveryOrderConfig.TimeOutStateOrder = Sound();
            // Cooking started 40 minutes ago and takes 10, so it is 15 minutes (the default
            // Timeout) past due well before now.
            var order = new DeliveryOrder { Number = 11, DeliveryStatus = DeliveryStatus.New };
            // Added first and linked through BaseOrderId, so its cooking times exist when the
            // delivery order arrives.
            FrontHost.KitchenOrders.Add(new KitchenOrder
            {
                Number = 11,
                BaseOrderId = order.Id,
                Items = new List<IKitchenOrderItem> { new KitchenOrderLine { Processing1BeginTime = DateTime.Now.AddMinutes(-40), CookingTime = TimeSpan.FromMinutes(10) } },
            });
            FrontHost.DeliveryOrders.Add(order);

            Assert.NotEmpty(WaitForWavs(1, 40));
            Assert.Contains("Order is late " + order.Id, Log);
        }

        [Fact]
        public void ScreenDevices_WithoutModulesPlayLocally_ThenGetThePlaySoundOfAVisibleOrder()
        {
            _config.KitchenOrderConfig.IsEnable = true;
            _config.KitchenOrderConfig.OrderClosed = Sound();
            _config.KitchenOrderConfig.OrderClosed.HandlerId = Guid.NewGuid();
            // Each device goes to the module of its type. The WebKDS call carries this DeviceId as
            // displayId.
            _config.KitchenOrderConfig.OrderClosed.Devices = new List<SoundDevice>
            {
                new SoundDevice { DeviceName = "Hall screen", DeviceId = "12:HALL", DeviceType = DeviceType.Arrivals },
                new SoundDevice { DeviceName = "Kitchen screen", DeviceId = "kds-1", DeviceType = DeviceType.WebKDS },
            };
            void Close(int number)
            {
                var order = new Order { Number = number };
                FrontHost.Orders.Add(order);
                FrontHost.Orders.Update(new Order { Id = order.Id, Number = number, Status = OrderStatus.Closed });
            }
            Close(12);
            // With no module registered, the close plays the chime locally and logs that Arrivals
            // is not available.
            Assert.Single(WaitForWavs(1));
            Assert.Contains("Arrivals plugin is not available", Log);

            var calls = new List<string>();
            // Calls are recorded under a lock because the test thread reads the list while the
            // plug-in calls. The settings answer names one display, HALL.
            ExternalModule Module(int id, string service, params string[] operations) => new ExternalModule(id, service, operations, (operation, request) =>
            {
                lock (calls) calls.Add($"{operation} {request}");
                return operation == "PlaySound" ? "{\"Accepted\":true}" : "{\"displays\":[{\"code\":\"HALL\",\"areas\":[{\"orderTypes\":[\"common\"]}]}]}";
            });
            FrontHost.RegisterModule(Module(ArrivalsService.ArrivalsModuleId, ArrivalsService.ServiceName, "PlaySound", ArrivalsService.SoundSettingsOperationName));
            FrontHost.RegisterModule(Module(WebKdsService.ModuleId, WebKdsService.ServiceName, "PlaySound"));
            Close(13);

            Assert.True(SpinWait.SpinUntil(() => { lock (calls) return calls.Count(c => c.StartsWith("PlaySound ")) == 2; }, TimeSpan.FromSeconds(10)));
            Assert.Contains(calls, c => c.Contains("\"code\":\"HALL\""));
            Assert.Contains(calls, c => c.Contains("\"displayId\":\"kds-1\""));
            // Still one file after two seconds: with the modules present, order 13 was not played
            // locally.
            Assert.Single(WaitForWavs(2, 2));
        }

        [Fact]
        public void MutedDevice_StillPlays_AndTheCashierIsTold()
        {
            _config.DeliveryOrderConfig.IsEnable = true;
            _config.DeliveryOrderConfig.NewDeliverOrder = Sound("Hall");
            FrontHost.DeliveryOrders.Add(new DeliveryOrder { Number = 10, DeliveryStatus = DeliveryStatus.New });

            // Hall is muted by the constructor, yet the WAV is still written there, and the
            // cashier warning reaches the console.
            Assert.EndsWith("-Hall.wav", Assert.Single(WaitForWavs(1)));
            Assert.Contains("[CASHIER WARNING]", Log);
            Assert.Contains("device muted", Log);
        }
    }
}
