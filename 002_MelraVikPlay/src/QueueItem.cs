using System.Threading;

namespace MelraVik.Play
{
    /// <summary>
    /// One sound waiting in the AudioQueue, with the arguments that AudioPlayer.PlayAsync takes.
    /// </summary>
    public class QueueItem
    {
        public int OrderId { get; set; }
        public string FilePath { get; set; }
        public byte[] FileBytes { get; set; }
        public string DeviceFriendlyName { get; set; }
        public int Timeout { get; set; }
        public bool UseDefaultDevice { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
