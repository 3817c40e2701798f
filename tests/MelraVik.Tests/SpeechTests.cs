using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            var port = FreePort();
            var server = new StringBuilder();
            var voiceServer = StartVoiceServer(port, server);
            Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_DEVICES", "Hall;Kitchen");
            string folder = null, log;
            try
            {
                log = PluginStartTests.RunPlugin(
                    $"{{\"AppSettings\":{{\"VoiceServer\":\"http://127.0.0.1:{port}\",\"ApiKey\":\"k\",\"PluginSigningKey\":\"k\",\"TtsMode\":{ttsMode}}}}}",
                    (path, readLog) =>
                    {
                        folder = Path.GetDirectoryName(path);
                        Environment.SetEnvironmentVariable("MELRAVIK_AUDIO_OUT", Path.Combine(folder, "out"));
                        var config = new PluginConfig { IsEnabled = true };
                        var kitchen = ((V1)config.Versions).KitchenOrderConfig;
                        kitchen.IsEnable = true;
                        // A default template with the order number in it.
                        kitchen.OrderClosed = new SoundConfig { Name = "closed", IsEnable = true, EnableSpeakMode = true, SpeechText = kitchen.ProcessedKitchenOrder.SpeechText, DeviceName = "Kitchen" };
                        PluginConfigManager.Save(config);
                        var order = new Order { Number = 21 };
                        FrontHost.Orders.Add(order);
                        SpinWait.SpinUntil(() => ttsMode == 0 || readLog().Contains("saved 1 files to cache"), TimeSpan.FromSeconds(20));
                        FrontHost.Orders.Update(new Order { Id = order.Id, Number = 21, Status = OrderStatus.Closed });
                    },
                    text => text.Contains("Playback completed"), 20);
            }
            finally
            {
                voiceServer.Kill(true);
            }

            Assert.Contains(route, log);
            Assert.EndsWith("-Kitchen.wav", Assert.Single(Directory.GetFiles(Path.Combine(folder, "out"))));
            if (ttsMode == 0) Assert.Contains("speak: 'Заказ № 21 полностью приготовлен'", server.ToString());
            else Assert.Contains(Directory.GetFiles(Path.Combine(folder, "TTS")), f => f.Contains("приготовлен"));
        }

        private static int FreePort()
        {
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
                Thread.Sleep(200);
                return false;
            }
        }

        private static Process StartVoiceServer(int port, StringBuilder output)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "MelraVik.slnx"))) root = root.Parent;
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"run --no-build --project {Path.Combine(root.FullName, "stubs", "VoiceServer")} -- {port} --signing-key k --api-key k")
                { RedirectStandardOutput = true, UseShellExecute = false },
            };
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => Listens(port), TimeSpan.FromSeconds(30)), "voice server stand-in did not start");
            return process;
        }
    }
}
