// Stand-in for the Windows audio endpoint layer (WASAPI output), used where the build is not on
// Windows. Play writes the audio given to Init as a WAV file, named after the device with a
// timestamp and a counter, into the folder MELRAVIK_AUDIO_OUT (default: melravik-audio-out under
// the temp path), then waits as long as the audio lasts (Stop ends the wait) and raises
// PlaybackStopped on its background thread.
using System;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class WasapiOut : IDisposable
    {
        private static int _counter;

        private readonly MMDevice _device;
        private readonly ManualResetEventSlim _stopRequested = new ManualResetEventSlim();
        private IWaveProvider _source;
        private Thread _thread;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            _device = device;
        }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            _source = waveProvider;
        }

        public void Play()
        {
            if (_thread is { IsAlive: true })
                return;
            _stopRequested.Reset();
            _thread = new Thread(PlayThread) { IsBackground = true, Name = "WasapiOut" };
            _thread.Start();
        }

        // Like the real one, waits for the playback thread, which raises PlaybackStopped.
        public void Stop()
        {
            var thread = Interlocked.Exchange(ref _thread, null);
            _stopRequested.Set();
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        private void PlayThread()
        {
            Exception exception = null;
            try
            {
                var folder = Environment.GetEnvironmentVariable("MELRAVIK_AUDIO_OUT");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetTempPath(), "melravik-audio-out");
                Directory.CreateDirectory(folder);

                var deviceName = string.Join("_", _device.FriendlyName.Split(Path.GetInvalidFileNameChars()));
                var fileName = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _counter):D4}-{deviceName}.wav";

                var format = _source.WaveFormat;
                long written = 0;
                using (var writer = new WaveFileWriter(Path.Combine(folder, fileName), format))
                {
                    var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign)];
                    int read;
                    while (!_stopRequested.IsSet && (read = _source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        writer.Write(buffer, 0, read);
                        written += read;
                    }
                }

                _stopRequested.Wait(TimeSpan.FromSeconds((double)written / format.AverageBytesPerSecond));
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(exception));
        }
    }
}
