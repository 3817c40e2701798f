/*
 * Runs the plug-in against a separate voice server process, built from the VoiceServer project
 * under stubs and listening on a loopback port. The audio devices and output folder are given
 * through the MELRAVIK_AUDIO_DEVICES and MELRAVIK_AUDIO_OUT environment variables. Each test
 * closes orders and then checks three things: the route the log reports, the WAV files written to
 * the output folder, and the speak requests the server prints to its standard output. FreePort and
 * StartVoiceServer also serve the resource test in TerminalSettingsTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Helpers;
using Xunit;

namespace MelraVik.Tests
{
    /// <summary>
    /// Spoken announcements through the voice server stand-in (needs espeak-ng): the legacy path
    /// asks it to speak, the generator path pre-generates the phrase and plays it from the cache.
    /// </summary>
    [Collection("Host")]
    public class SpeechTests
    {
        [Theory]
        [InlineData(0, "Legacy: cache not found, direct TTS request")]
        [InlineData(1, "Generator: WAV taken from cache")]
        public void SpokenOrderClosed_IsSynthesized_AndPlaysOnTheNamedDevice(int ttsMode, string route)
        {
            // Each run gets its own port, so the server of one case does not clash with that of
            // another.
            var port = FreePort();
            var server = new StringBuilder();
            var voiceServer = StartVoiceServer(port, server);
            // Device names are separated by semicolons; the sound below plays on Kitchen, one of
            // the two.
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_DEVICES", "Hall;Kitchen");
            string folder = null, log;
            try
            {
                // Doubled braces in the interpolated string produce literal JSON braces; TtsMode 0
                // takes the legacy route and 1 the generator route, as the InlineData route texts
                // show.
                log = PluginStartTests.RunPlugin(
                    $"{{\"AppSettings\":{{\"VoiceServer\":\"http://127.0.0.1:{port}\",\"ApiKey\":\"k\",\"PluginSigningKey\":\"k\",\"TtsMode\":{ttsMode}}}}}",
                    (path, readLog) =>
                    {
                        // The settings path lies in the temporary folder RunPlugin created, so the
                        // out and TTS folders are looked up next to it.
                        folder = Path.GetDirectoryName(path);
                        // Set inside the run, since the temporary folder is known only from the
                        // path handed in here.
                        Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_OUT", Path.Combine(folder, "out"));
                        var config = new PluginConfig { IsEnabled = true };
                        var kitchen = ((V1)config.Versions).KitchenOrderConfig;
                        kitchen.IsEnable = true;
                        // A default template with the order number in it.
                        kitchen.OrderClosed = new SoundConfig { Name = "closed", IsEnable = true, EnableSpeakMode = true, SpeechText = kitchen.ProcessedKitchenOrder.SpeechText, DeviceName = "Kitchen" };
                        // This config is saved after the start, unlike the second test, which
                        // passes its config to RunPlugin.
                        PluginConfigManager.Save(config);
                        var order = new Order { Number = 21 };
                        FrontHost.Orders.Add(order);
                        // In generator mode the close waits until the phrase is saved to the
                        // cache, so playback takes the cache route; mode 0 does not wait.
                        SpinWait.SpinUntil(() => ttsMode == 0 || readLog().Contains("saved 1 files to cache"), TimeSpan.FromSeconds(20));
                        // A new object with the same Id and a Closed status is the change that
                        // triggers the announcement.
                        FrontHost.Orders.Update(new Order { Id = order.Id, Number = 21, Status = OrderStatus.Closed });
                    },
                    text => text.Contains("Playback completed"), 20);
            }
            finally
            {
                // Kills the whole process tree, since dotnet run starts the server as a child
                // process; this runs even if the plug-in run throws.
                voiceServer.Kill(true);
            }

            Assert.Contains(route, log);
            // Exactly one file must be written, and its name must end with the device name given
            // in the SoundConfig.
            Assert.EndsWith("-Kitchen.wav", Assert.Single(Directory.GetFiles(Path.Combine(folder, "out"))));
            // Legacy mode must have asked the server to speak the template filled in with 21;
            // generator mode must have left a file in the TTS folder whose name holds a word of
            // the phrase.
            if (ttsMode == 0) Assert.Contains("speak: 'Заказ № 21 полностью приготовлен'", server.ToString());
            else Assert.Contains(Directory.GetFiles(Path.Combine(folder, "TTS")), f => f.Contains("приготовлен"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LegacyMode_PlaysClosedOrdersAssembledFromBaseWordsAndNumerals_OrSpeaksWhereNumeralsAreMissing(bool localMode)
        {
            // In local mode the start launches the stand-in through Scripts/dist/voicover.exe, on 5005.
            var port = localMode ? 5005 : FreePort();
            var server = new StringBuilder();
            // In local mode no server is started here, because the plug-in's own start launches
            // one.
            var voiceServer = localMode ? null : StartVoiceServer(port, server);
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_DEVICES", "Kitchen");
            // This config goes to RunPlugin below, so it is saved before the start.
            var config = new PluginConfig { IsEnabled = true, IsSpeechEnabled = true };
            var kitchen = ((V1)config.Versions).KitchenOrderConfig;
            kitchen.IsEnable = true;
            kitchen.OrderClosed = new SoundConfig { Name = "closed", IsEnable = true, EnableSpeakMode = true, SpeechText = "Заказ {order_number} закрыт", DeviceName = "Kitchen" };
            // Orders with a source are voiced by their whole number; 0 has no numeral of its own.
            var orders = new[] { 117, 342, 0 }.Select(number => new Order { Number = number, OriginName = "Kiosk" }).ToArray();
            string output = null, log;
            try
            {
                log = PluginStartTests.RunPlugin(
                    $"{{\"AppSettings\":{{\"VoiceServer\":\"http://127.0.0.1:{port}\",\"ApiKey\":\"{(localMode ? "example-api-key" : "k")}\",\"LocalMode\":{(localMode ? "true" : "false")}}}}}",
                    (path, readLog) =>
                    {
                        output = Path.Combine(Path.GetDirectoryName(path), "out");
                        Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_OUT", output);
                        // Orders are added only after the base words exist; Assert.True fails the
                        // run if that takes more than 60 seconds.
                        Assert.True(SpinWait.SpinUntil(() => readLog().Contains("Finished generating base words"), TimeSpan.FromSeconds(60)));
                        foreach (var order in orders) FrontHost.Orders.Add(order);
                        // Gives the plug-in a second to take in the new orders before each one is
                        // closed.
                        Thread.Sleep(1000);
                        foreach (var order in orders)
                        {
                            order.Status = OrderStatus.Closed;
                            FrontHost.Orders.Update(order);
                        }
                    },
                    text => Regex.Matches(text, "Playback completed").Count == 3, 30, config);
            }
            finally
            {
                voiceServer?.Kill(true);
            }

            // In local mode the test holds no server output of its own, so the requests are looked
            // for in the plug-in's log.
            var speakRequests = localMode ? log : server.ToString();
            // 117 and 342 are assembled from cached words and numerals, so exactly two cache hits
            // are logged; 0 goes to a speak request instead.
            Assert.Equal(2, Regex.Matches(log, "Legacy: cache found").Count);
            Assert.DoesNotContain("speak: 'Заказ 117 закрыт'", speakRequests);
            Assert.DoesNotContain("speak: 'Заказ 342 закрыт'", speakRequests);
            Assert.Contains("speak: 'Заказ 0 закрыт'", speakRequests);
            // Each of the three orders leaves one file, whichever way it was voiced.
            Assert.Equal(3, Directory.GetFiles(output).Length);
            // After the plug-in is disposed, nothing may still accept connections on 5005.
            if (localMode) Assert.False(Listens(port), "the launched voice server outlived the plug-in");
        }

        internal static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back and released
            // at once for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listens(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                // Pauses only after a failed connect, so the SpinUntil loops that poll this do not
                // spin hard while a server starts.
                Thread.Sleep(200);
                return false;
            }
        }

        internal static Process StartVoiceServer(int port, StringBuilder output, string files = null)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "MelraVik.slnx"))) root = root.Parent;
            // --no-build needs the VoiceServer project built beforehand; the optional files
            // argument names a folder for the server to serve files from.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"run --no-build --project {Path.Combine(root.FullName, "stubs", "VoiceServer")} -- {port} --signing-key k --api-key k{(files == null ? "" : $" --files {files}")}")
                { RedirectStandardOutput = true, UseShellExecute = false },
            };
            // Output lines arrive on another thread, so the appends lock the StringBuilder.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // No output events are raised until BeginOutputReadLine is called.
            process.BeginOutputReadLine();
            // The returned process is already accepting connections; otherwise the test fails
            // after 30 seconds.
            Assert.True(SpinWait.SpinUntil(() => Listens(port), TimeSpan.FromSeconds(30)), "voice server stand-in did not start");
            return process;
        }
    }
}
