// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter), used where the
// build is not on Windows, where the real package throws PlatformNotSupportedException. Only the
// "Process" / "% Processor Time" counter: the named process's processor time between two NextValue
// calls, in percent of one core (several busy cores give more than 100); the first call returns 0.
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter : IDisposable
    {
        private readonly string _instanceName;
        private Process _process;
        private TimeSpan _lastProcessorTime;
        private long _lastTimestamp;

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            if (categoryName != "Process" || counterName != "% Processor Time")
                throw new InvalidOperationException($"Counter '{counterName}' of category '{categoryName}' is not provided by this stand-in.");
            _instanceName = instanceName;
        }

        public float NextValue()
        {
            if (_process == null)
            {
                // The current process is taken when it has the name; otherwise the first process of that name.
                var current = Process.GetCurrentProcess();
                _process = current.ProcessName == _instanceName
                    ? current
                    : Process.GetProcessesByName(_instanceName).FirstOrDefault()
                      ?? throw new InvalidOperationException($"Instance '{_instanceName}' does not exist in the specified Category.");
                _lastProcessorTime = _process.TotalProcessorTime;
                _lastTimestamp = Stopwatch.GetTimestamp();
                return 0;
            }

            _process.Refresh();
            var processorTime = _process.TotalProcessorTime;
            var timestamp = Stopwatch.GetTimestamp();
            var elapsed = Stopwatch.GetElapsedTime(_lastTimestamp, timestamp);
            var value = elapsed > TimeSpan.Zero ? (float)(100 * (processorTime - _lastProcessorTime) / elapsed) : 0;
            _lastProcessorTime = processorTime;
            _lastTimestamp = timestamp;
            return value;
        }

        public void Dispose()
        {
            _process?.Dispose();
        }
    }
}
