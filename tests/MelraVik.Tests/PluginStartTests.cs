/*
 * Each test starts the real plug-in through RunPlugin on a fresh temporary configs folder and
 * captures console output as the log. While the plug-in runs, the test acts on the FrontHost order
 * collections or on the settings file. It then asserts on the log once an expected line shows up
 * or the wait ends. FrontHost, Console.Out and the PluginConfigManager folder are shared static
 * state, so the class joins the "Host" xUnit collection, whose classes are not run in parallel
 * with one another.
 */
using System;
using System.IO;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MelraVik;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    [Collection("Host")]
    public class PluginStartTests
    {
        [Fact]
        public void Start_WritesDefaultSettings_AndAChangedOrderReachesOrderHandler()
        {
            var order = new Order { Number = 7 };
            var log = RunPlugin(null, (path, _) =>
            {
                // No settings text was passed, so the file can only exist if the start wrote
                // default settings.
                Assert.True(File.Exists(path));
                // The status changes between Add and Update, and that change is what should
                // produce the "Closed order" line.
                FrontHost.Orders.Add(order);
                order.Status = OrderStatus.Closed;
                FrontHost.Orders.Update(order);
            }, text => text.Contains($"Closed order {order.Id}"));

            Assert.Contains($"Closed order {order.Id}", log);
        }

        [Fact]
        public void OrderClosedBeforeTheStart_IsSeeded_AndNotAnnouncedAgain()
        {
            var order = new Order { Number = 6, Status = OrderStatus.Closed };
            // The order is added before RunPlugin, so it is already closed when the plug-in
            // starts; the later Update repeats the same status.
            FrontHost.Orders.Add(order);
            var log = RunPlugin(null, (path, _) => FrontHost.Orders.Update(order), text => text.Contains($"CleanupOrderSounds: entityId={order.Id}"));

            Assert.Contains($"Closed order {order.Id}", log);
            // The cleanup line is awaited first, so the missing "Not yet notified" line is checked
            // only after the order was handled.
            Assert.DoesNotContain($"Not yet notified that order {order.Id}", log);
        }

        [Fact]
        public void DeliveryOrderFromBeforeTheStart_IsSeeded_SoItsNextStatusIsAChange()
        {
            var order = new DeliveryOrder { Number = 9, DeliveryStatus = DeliveryStatus.New };
            FrontHost.DeliveryOrders.Add(order);
            var log = RunPlugin(null, (path, _) =>
            {
                var config = new PluginConfig { IsEnabled = true };
                ((V1)config.Versions).DeliveryOrderConfig.IsEnable = true;
                // The config, with delivery notifications on, is saved after the start but before
                // the status update arrives.
                PluginConfigManager.Save(config);
                // A new object with the same Id carries the changed status; the expected line
                // shows the status recorded at seeding as Confirmed.
                FrontHost.DeliveryOrders.Update(new DeliveryOrder { Id = order.Id, Number = 9, DeliveryStatus = DeliveryStatus.OnWay });
            }, text => text.Contains("Order #9 status: "));

            Assert.Contains("Order #9 status: Confirmed -> DeliveryStatusOnWay", log);
        }

        /// <summary>
        /// Starts the plug-in on a new configs folder, runs whileRunning with the path of its
        /// AppSettings.json and a reader of the log so far, and returns the log once until holds.
        /// A given plug-in config is saved there before the start.
        /// </summary>
        internal static string RunPlugin(string settings, Action<string, Func<string>> whileRunning, Func<string, bool> until, int seconds = 10, PluginConfig pluginConfig = null)
        {
            var configs = Directory.CreateTempSubdirectory().FullName;
            // With null nothing is written, so the plug-in starts without an AppSettings.json of
            // its own.
            if (settings != null) File.WriteAllText(Path.Combine(configs, "AppSettings.json"), settings);
            FrontHost.ConfigsDirectoryPath = configs;
            PluginConfigManager.ConfigDirectory = configs;
            if (pluginConfig != null) PluginConfigManager.Save(pluginConfig);
            var output = new StringWriter();
            var console = Console.Out;
            var sync = TextWriter.Synchronized(output);
            // Locks the same object the synchronized writer locks for each write, so reading the
            // text never overlaps a write.
            string Log() { lock (sync) return output.ToString(); }
            Console.SetOut(sync);
            try
            {
                // Disposing the plug-in ends the run before the log is read, so lines written
                // while it stops are included.
                using (new MelraVikPlugin())
                {
                    whileRunning(Path.Combine(configs, "AppSettings.json"), Log);
                    // A timeout is not an error here: the log is returned as it is, and the test's
                    // asserts report what is missing.
                    SpinWait.SpinUntil(() => until(Log()), TimeSpan.FromSeconds(seconds));
                }
                return Log();
            }
            finally
            {
                // Runs even if whileRunning throws, so the next test gets the real console and a
                // reset host.
                Console.SetOut(console);
                FrontHost.Reset();
            }
        }

        [Fact]
        public void EditedSettings_AreReloaded_AndABrokenValueKeepsTheLastGoodOnes()
        {
            var log = RunPlugin(null, (path, _) =>
            {
                // The Replace only changes something if the written settings contain "Timeout": 15
                // with exactly this spacing.
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"Timeout\": 15", "\"Timeout\": 20"));
                // Gives the plug-in time to reload the first edit before the second edit writes a
                // value that is not a number.
                Thread.Sleep(1500);
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"Timeout\": 20", "\"Timeout\": \"abc\""));
            }, text => text.Contains("settings are not reloaded"));

            Assert.Contains("AppSettings.json reloaded", log);
            Assert.Contains("settings are not reloaded", log);
        }

        [Fact]
        public void LogPerformance_StartsTheResourceMonitor()
        {
            var log = RunPlugin("{\"AppSettings\":{\"LogPerformance\":true}}", (path, _) => { }, text => text.Contains("[ResourceMonitor] CPU"));

            Assert.Contains("[ResourceMonitor] CPU", log);
        }
    }
}
