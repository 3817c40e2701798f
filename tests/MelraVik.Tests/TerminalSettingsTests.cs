/*
 * Builds terminal settings by hand and feeds them straight to MelraVik.Play classes without
 * starting the plug-in. MappingSettingsHelper turns events, handlers and devices into a saved
 * PluginConfig, and ArrivalsService maps handler IDs to arrivals displays. ResourcesService
 * downloads files from a voice server process into a cache folder and serves them back, and
 * KitchenOrderStateGrowthChecker compares two kitchen states. The two static handlers and the
 * device list built by Devices are shared by the first two tests, which link them through handler
 * IDs, display handler lists and device hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Helpers;
using MelraVik.Play.Infrastructure;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Services;
using MelraVik.Play.Services.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using EventHandler = MelraVik.Common.Models.EventHandler;

namespace MelraVik.Tests
{
    /// <summary>
    /// Terminal settings, resources and kitchen-state calls of MelraVik.Play, on settings made by hand.
    /// </summary>
    [Collection("Host")]
    public class TerminalSettingsTests
    {
        /// <summary>
        /// Plays a file on the local device with hash loc-1; the URL path /sounds/closed.mp3
        /// becomes the cached file name checked later. Its EventIds are set by the SaveSettings
        /// test and, as a static field, it keeps them afterwards.
        /// </summary>
        private static readonly EventHandler FileHandler = new EventHandler { Id = Guid.NewGuid(), Name = "file", VoiceType = "file", FileUrl = "http://127.0.0.1/sounds/closed.mp3", OutputDeviceHash = "loc-1" };
        /// <summary>
        /// Speaks a template with the order number on the arrivals device arr-1.
        /// </summary>
        private static readonly EventHandler TextHandler = new EventHandler { Id = Guid.NewGuid(), Name = "text", VoiceType = "text", TTS = "Заказ {order_number} готов", OutputDeviceHashes = new List<string> { "arr-1" } };

        /// <summary>
        /// Returns a new list on each call. arr-1 is arrivals module 12 with three displays: HALL
        /// lists TextHandler, BAR lists both handlers, and the third has no code. arr-2 has module
        /// 0, and the arrivals test expects its OFF display not to be among TextHandler's targets.
        /// </summary>
        private static List<OutputDevice> Devices() => new List<OutputDevice>
        {
            new OutputDevice { Hash = "loc-1", Type = "melravik", DeviceId = "speaker-1", DeviceName = "Hall" },
            new OutputDevice
            {
                Hash = "arr-1", Type = "arrivals", DeviceId = "12", DeviceName = "Arrivals", ArrivalsModuleId = 12, ArrivalsLogin = "arrivals",
                Displays = new List<DisplayInfo>
                {
                    new DisplayInfo { DisplayCode = "HALL", HandlerIds = new List<Guid> { TextHandler.Id } },
                    new DisplayInfo { DisplayCode = "BAR", HandlerIds = new List<Guid> { FileHandler.Id, TextHandler.Id } },
                    new DisplayInfo { DisplayName = "no code" },
                },
            },
            new OutputDevice { Hash = "arr-2", Type = "arrivals", ArrivalsModuleId = 0, Displays = new List<DisplayInfo> { new DisplayInfo { DisplayCode = "OFF", HandlerIds = new List<Guid> { TextHandler.Id } } } },
        };

        [Fact]
        public void SaveSettings_MapsEveryEvent_IncludingOneThatNoHandlerLists()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            PluginConfigManager.ConfigDirectory = folder;
            // Each event gets a new Id and its properties as parsed JSON; the property keys decide
            // which config slot the event fills.
            EventDescription Event(string name, string properties) => new EventDescription { Id = Guid.NewGuid(), Name = name, Properties = JObject.Parse(properties) };
            var closed = Event("closed", "{\"category\":\"orders_and_dishes\",\"orderStatus\":\"orderClosed\"}");
            var ready = Event("ready", "{\"category\":\"orders_and_dishes\",\"kitchenStatus\":\"Processed\"}");
            var delivery = Event("new delivery", "{\"category\":\"delivery\",\"deliveryStatus\":\"New\"}");
            var guests = Event("guests", "{\"category\":\"booking\",\"objectType\":\"reserve\",\"reserveStatus\":[\"Activated\",\"Restored\"]}");
            // closed and ready each get one handler, while delivery is left with none.
            FileHandler.EventIds = new List<Guid> { closed.Id };
            TextHandler.EventIds = new List<Guid> { ready.Id };
            // The mask handler has an empty file URL, and its mask text is expected as the speech
            // text of the reserve slot.
            var maskHandler = new EventHandler { Id = Guid.NewGuid(), VoiceType = "file", FileUrl = "", Properties = JObject.Parse("{\"mask\":\"Гости пришли\"}"), EventIds = new List<Guid> { guests.Id } };

            // The RefDisplay binds FileHandler on loc-1 to display hash 12:BAR, which is the
            // module Id and display code of arr-1 joined by a colon; it comes back as the closed
            // slot's RefDisplayHash.
            new MappingSettingsHelper(folder, new PluginLogger()).SaveSettings(new TerminalSettingFromWeb
            {
                OutputDevices = Devices(),
                EventHandlers = new List<EventHandler> { FileHandler, TextHandler, maskHandler },
                Events = new List<EventDescription> { closed, ready, delivery, guests },
                RefDisplays = new List<RefDisplay> { new RefDisplay { EventHandlerId = FileHandler.Id.ToString(), OutputDeviceHash = "loc-1", DisplayHash = "12:BAR" } },
            });

            // The result is read back from the file, so the test checks what was written rather
            // than an object in memory.
            var saved = JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(Path.Combine(folder, PluginConfigManager.ConfigFileName)));
            var v1 = (V1)saved.Versions;
            Assert.True(saved.IsSpeechEnabled);
            // The sound path is the URL path turned into a file name inside the helper's folder:
            // /sounds/closed.mp3 becomes sounds_closed.mp3.
            Assert.Equal(Path.Combine(folder, "sounds_closed.mp3"), v1.KitchenOrderConfig.OrderClosed.Sounds.Single(sound => sound.IsEnable).Path);
            Assert.Equal("12:BAR", v1.KitchenOrderConfig.OrderClosed.Devices.Single().RefDisplayHash);
            // ready has kitchenStatus Processed, so TextHandler's template fills the
            // ProcessedKitchenOrder slot, and its device arr-1 makes the type Arrivals.
            Assert.Equal("Заказ {order_number} готов", v1.KitchenOrderConfig.ProcessedKitchenOrder.SpeechText);
            Assert.Equal(DeviceType.Arrivals, v1.KitchenOrderConfig.ProcessedKitchenOrder.DeviceType);
            // The delivery event has no handler but still gets a slot with its name, on Hall (the
            // name of loc-1), and disabled.
            Assert.Equal(("new delivery", "Hall", false), (v1.DeliveryOrderConfig.NewDeliverOrder.Name, v1.DeliveryOrderConfig.NewDeliverOrder.DeviceName, v1.DeliveryOrderConfig.NewDeliverOrder.IsEnable));
            // A status list maps to its first matching slot; a blank file URL leaves the mask's sound on.
            Assert.Equal(("guests", true, "Гости пришли"), (v1.ReserveOrderConfig.ReserveActivated.Name, v1.ReserveOrderConfig.ReserveActivated.IsEnable, v1.ReserveOrderConfig.ReserveActivated.SpeechText));
        }

        [Fact]
        public void UpdateFromTerminalSettings_BindsEachHandlerToItsArrivalsDisplays()
        {
            // The service gets only the device list; the targets come from each display's handler
            // IDs.
            var arrivals = new ArrivalsService(new PluginLogger());
            arrivals.UpdateFromTerminalSettings(Devices());

            // Codes are sorted before the compare, since the order of the targets is not part of
            // the check; OFF from arr-2 must not appear.
            Assert.Equal(new[] { "BAR", "HALL" }, arrivals.ResolveTargets(TextHandler.Id).Select(t => t.Code).OrderBy(c => c));
            var target = Assert.Single(arrivals.ResolveTargets(FileHandler.Id));
            // The target carries the module Id and login of arr-1 as well as the display code.
            Assert.Equal(("BAR", 12, "arrivals"), (target.Code, target.ModuleId, target.Login));
        }

        [Fact]
        public async Task CacheResources_KeepsTheServedFiles_LogsAMissingOne_AndDropsStaleOnes()
        {
            // served is the folder the voice server serves files from; folder is the cache, seeded
            // with a stale file.
            var served = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(served, "sounds"));
            File.WriteAllText(Path.Combine(served, "sounds", "a.mp3"), "a");
            File.WriteAllText(Path.Combine(served, "sounds", "b.mp3"), "b");
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "stale.mp3"), "old");
            var port = SpeechTests.FreePort();
            var voiceServer = SpeechTests.StartVoiceServer(port, new StringBuilder(), served);
            var output = new StringWriter();
            var console = Console.Out;
            // Redirected so that the logger's message about the missing file can be checked.
            Console.SetOut(TextWriter.Synchronized(output));
            var resources = new ResourcesService(folder, new PluginLogger());
            try
            {
                // The call throws because one download fails, and the message counts one failure
                // out of three URIs; the two good files are still stored, as checked below.
                var error = await Assert.ThrowsAsync<Exception>(() => resources.CacheResources(
                    new[] { "a.mp3", "b.mp3", "missing.mp3" }.Select(name => $"http://127.0.0.1:{port}/sounds/{name}").ToArray()));
                Assert.Contains("1 / 3", error.Message);
            }
            finally
            {
                Console.SetOut(console);
                // The server is killed before the reads below, so their content must come from the
                // cache.
                voiceServer.Kill(true);
            }

            Assert.Contains($"Unable to get resource by uri http://127.0.0.1:{port}/sounds/missing.mp3", output.ToString());
            // The cached names follow the same path-to-name rule, and stale.mp3 is gone.
            Assert.Equal(new[] { "sounds_a.mp3", "sounds_b.mp3" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            // The Id is the URL path, and the stream holds the cached content of b.mp3.
            using (var stream = await resources.GetArrivalsResourceById(new GetResourceByIdRequest("/sounds/b.mp3")))
                Assert.Equal("b", new StreamReader(stream).ReadToEnd());
            // A file that was never cached gives null rather than an exception.
            Assert.Null(await resources.GetArrivalsResourceById(new GetResourceByIdRequest("/sounds/missing.mp3")));
        }

        [Fact]
        public void GetIncreasedState_ReportsTheFirstStageThatGrew_OrNone()
        {
            OrderItem Item() => new OrderItem { Id = Guid.NewGuid() };
            var first = Item();
            var second = Item();
            // Both items start idle; afterwards second has moved to Processing2 while the idle
            // list shrank, so Processing2 is the stage reported.
            var before = new KitchenOrderItemsState { IdleKitchenOrders = new List<OrderItem> { first, second } };
            var after = new KitchenOrderItemsState { IdleKitchenOrders = new List<OrderItem> { first }, Processing2KitchenOrders = new List<OrderItem> { second } };

            Assert.Equal(KitchenOrderChanges.NewProcessing2, Brarovo.Front.Api.MelraVik.KitchenOrderStateGrowthChecker.GetIncreasedState(before, after));
            // From after to a state with only first idle, no list grew, since Processing2 went
            // from one item to none, so the result is null.
            Assert.Null(Brarovo.Front.Api.MelraVik.KitchenOrderStateGrowthChecker.GetIncreasedState(after, new KitchenOrderItemsState { IdleKitchenOrders = new List<OrderItem> { first } }));
        }
    }
}
