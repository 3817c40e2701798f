/*
 * Starts an external voice server executable stored under Scripts/dist next to the running
 * assembly and relays its stdout and stderr lines to the plugin logger. StartServer finishes only
 * when a line containing the startup-complete marker appears on either stream. StopServer kills
 * every process named "voicover", then kills and disposes the tracked one. The `_voiceServer`
 * field links the two methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;
using LogLevel = MelraVik.Play.Interfaces.LogLevel;
namespace MelraVik.Play.Infrastructure
{
    public class SpeechService : IGeneratorSpeechService
    {
        /// <summary>
        /// Holds the process started by StartServer; it is null before the first start and after
        /// StopServer.
        /// </summary>
        private Process _voiceServer;
        private readonly IPluginLogger _log;

        public SpeechService(IPluginLogger log = null)
        {
            // Without a logger, an Info-level PluginLogger is used.
            _log = log ?? new PluginLogger(LogLevel.Info);
        }

        public async Task StartServer()
        {
            // A live tracked process blocks a second start, but one that has exited gets replaced.
            if (_voiceServer != null && !_voiceServer.HasExited)
            {
                _log.Warn("Server already running.");
                return;
            }

            // Get the path of the current assembly
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var assemblyDirectory = Path.GetDirectoryName(assemblyLocation);

            // Construct the full path to the executable
            var exePath = Path.Combine(assemblyDirectory, "Scripts", "dist/voicover.exe");

            // The output handlers complete this; TrySetResult keeps a repeated marker line from
            // throwing.
            var tcs = new TaskCompletionSource<bool>();
            _log.Info(exePath);
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            
            _voiceServer = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            _voiceServer.OutputDataReceived += (sender, args) =>
            {
                // A null line marks the end of the stream and is skipped along with empty lines.
                if (string.IsNullOrEmpty(args.Data)) return;

                _log.Info(args.Data);
                if (args.Data.Contains("Application startup complete"))
                    tcs.TrySetResult(true); 
            };
            _voiceServer.ErrorDataReceived += (sender, args) =>
            {
                if (string.IsNullOrEmpty(args.Data)) return;

                _log.Error(args.Data);
                if (args.Data.Contains("Application startup complete"))
                    tcs.TrySetResult(true);
            };

            _voiceServer.Start();
            // Reading must begin after Start; otherwise neither handler ever fires.
            _voiceServer.BeginOutputReadLine(); 
            _voiceServer.BeginErrorReadLine();
            
            // The marker races a 100-second delay; on timeout the process is left running and
            // still tracked.
            if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(100))) != tcs.Task)
            {
                throw new TimeoutException("Server failed to start within 10 seconds");
            }
    
            _log.Info("Server is ready!");

        }
        public void StopServer()
        {
            // This matches by name machine-wide, so it also kills copies this instance never
            // started.
            foreach (var process in Process.GetProcessesByName("voicover"))
            {
                try
                {
                    process.Kill();
                    _log.Info($"Voiceover process (PID: {process.Id}) stopped");
                }
                catch (Exception ex)
                {
                    _log.Error("Error stopping process: " + ex.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }
            
            if (_voiceServer != null)
            {
                try
                {
                    if (!_voiceServer.HasExited)
                    {
                        _voiceServer.Kill(); // Принудительное закрытие
                        _voiceServer.WaitForExit(); // Ждем завершения
                    }
                    _voiceServer.Dispose();
                    _log.Info("Voiceover server shut down.");
                }
                catch (Exception ex)
                {
                    _log.Error("Error shutting down server: " + ex.Message);
                }
                finally
                {
                    // Clearing the field even when shutdown throws lets the next StartServer
                    // launch a fresh process.
                    _voiceServer = null;
                }
            }
        }
    }
}
