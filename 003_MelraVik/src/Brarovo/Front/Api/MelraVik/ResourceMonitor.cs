#nullable enable
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Infrastructure.Logger;

namespace Brarovo.Front.Api.MelraVik
{
    /// <summary>
    /// Monitors process CPU and memory consumption on a background thread.
    /// </summary>
    public class ResourceMonitor : IDisposable
    {
        private readonly Process _process;
        private readonly PerformanceCounter? _cpuCounter;
        private readonly IPluginLogger _log;

        /// <summary>
        /// Initializes the monitor with an optional logger.
        /// </summary>
        /// <param name="log">Logger for warnings about unavailable counters.</param>
        public ResourceMonitor(IPluginLogger? log = null)
        {
            _log = log ?? new PluginLogger(LogLevel.Debug);
            _process = Process.GetCurrentProcess();
            _cpuCounter = CreateCpuCounter();
        }

        /// <summary>
        /// Starts the monitoring loop and pauses indefinitely if counters are unavailable.
        /// </summary>
        /// <param name="token">Cancellation token to stop monitoring.</param>
        public async Task StartMonitoringAsync(CancellationToken token)
        {
            if (_cpuCounter == null)
            {
                // Cancellation ends this by throwing, not returning.
                await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
                return;
            }

            // A rate counter's first NextValue returns 0, so this call sets the baseline and the
            // delay gives the next reading an interval to measure.
            _cpuCounter.NextValue();
            await Task.Delay(500, token).ConfigureAwait(false);

            while (!token.IsCancellationRequested)
            {
                // Process caches its figures until refreshed.
                _process.Refresh();
                // The counter sums load across cores, so dividing yields 0–100; e.g. 200 on 8
                // cores gives 25.
                var cpu = _cpuCounter.NextValue() / Environment.ProcessorCount;
                // Bytes to whole megabytes, truncating; 157286400 gives 150.
                var ram = _process.WorkingSet64 / 1024 / 1024;
                _log.Debug($"[ResourceMonitor] CPU: {cpu:F1}%, RAM: {ram} MB");
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
        }

        private PerformanceCounter? CreateCpuCounter()
        {
            try
            {
                return new PerformanceCounter("Process", "% Processor Time", _process.ProcessName);
            }
            catch (InvalidOperationException ex)
            {
                _log.Warn($"[ResourceMonitor] Performance counters unavailable: {ex.Message}. CPU monitoring disabled.");
                return null;
            }
        }

        /// <summary>
        /// Disposes the CPU counter and the process handle.
        /// </summary>
        public void Dispose()
        {
            _cpuCounter?.Dispose();
            _process.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
