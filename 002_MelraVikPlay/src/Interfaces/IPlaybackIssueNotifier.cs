/*
 * Raises playback problems keyed by device and clears them again by the same key.
 */
namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Уведомление о проблеме воспроизведения звука на кухонном устройстве.
    /// </summary>
    public interface IPlaybackIssueNotifier
    {
        void Report(string deviceKey, string message);
        void Resolve(string deviceKey);
    }
}
