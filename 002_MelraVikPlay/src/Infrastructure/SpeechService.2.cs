/*
 * Runs an external speech executable as a child process and tracks it in _voiceServer. StartServer
 * launches Scripts/dist/voicover.exe beside the plugin assembly and copies both output streams
 * into the plugin log. It completes when either stream prints "Application startup complete", and
 * returns early while the tracked process is still running. StopServer kills every process named
 * voicover, then disposes and clears the tracked one so that a later start launches a new process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MelraVik.Play.Interfaces;
using Brarovo.Front.Api;

namespace MelraVik.Play.Infrastructure
{
    public class SpeechService : IGeneratorSpeechService
    {
        public async Task StartServer()
        {
            // Проверяем, запущен ли уже сервер
            if (_voiceServer != null && !_voiceServer.HasExited)
            {
                PluginContext.Log.Info("Сервер уже запущен.");
                return;
            }

            var pathToExe = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Scripts", "dist/voicover.exe");

            // Completed from the output handlers; TrySetResult ignores later calls, so repeated
            // startup lines are harmless.
            var serverStarted = new TaskCompletionSource<bool>();
            PluginContext.Log.Info(pathToExe);

            // Redirecting output requires UseShellExecute to be off, and it is what lets the
            // BeginOutputReadLine and BeginErrorReadLine calls below receive the child's lines.
            var startInfo = new ProcessStartInfo
            {
                FileName = pathToExe,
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

            // Подписка на вывод данных
            _voiceServer.OutputDataReceived += (sender, args) =>
            {
                if (!string.IsNullOrEmpty(args.Data))
                {
                    PluginContext.Log.Info($"[OUT] {args.Data}");

                    if (args.Data.Contains("Application startup complete"))
                    {
                        serverStarted.TrySetResult(true);
                    }
                }
            };

            // Подписка на вывод ошибок
            _voiceServer.ErrorDataReceived += (sender, args) =>
            {
                if (!string.IsNullOrEmpty(args.Data))
                {
                    PluginContext.Log.Info($"[ERROR] {args.Data}");
                }

                if (!string.IsNullOrEmpty(args.Data))
                {
                    PluginContext.Log.Info($"[OUT] {args.Data}");

                    if (args.Data.Contains("Application startup complete"))
                    {
                        serverStarted.TrySetResult(true);
                    }
                }
            };

            // Asynchronous reading can begin only after Start; the handlers then run on
            // thread-pool threads as each line arrives.
            _voiceServer.Start();
            _voiceServer.BeginOutputReadLine();
            _voiceServer.BeginErrorReadLine();

            // Waits up to 100000 ms. On timeout the exception is thrown but the process keeps
            // running and stays in _voiceServer, so a following StartServer returns early for as
            // long as it lives.
            var timeout = Task.Delay(100000);
            if (await Task.WhenAny(serverStarted.Task, timeout) != serverStarted.Task)
                throw new TimeoutException("Сервер не успел стартовать за 10 секунд");

            PluginContext.Log.Info("Сервер готов к работе!");
        }

        public void StopServer()
        {
            // Matches by name, so it also kills voicover instances this object never started;
            // errors for processes that are already gone or cannot be accessed are ignored.
            foreach (var process in Process.GetProcessesByName("voicover"))
                using (process)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }

            // Only a live process is killed here; an exited one is released and cleared, so
            // StartServer then allows a restart.
            if (_voiceServer?.HasExited == false)
            {
                _voiceServer.Kill();
                _voiceServer.WaitForExit();
                _voiceServer.Dispose();
                _voiceServer = null;
                PluginContext.Log.Info("Сервер озвучки завершён.");
            }
            else
            {
                _voiceServer?.Dispose();
                _voiceServer = null;
            }
        }

        /// <summary>
        /// Null when no server has been started or after StopServer; read and replaced by both
        /// methods.
        /// </summary>
        private Process _voiceServer;
    }
}
