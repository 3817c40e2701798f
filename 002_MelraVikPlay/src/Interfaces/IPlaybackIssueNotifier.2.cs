/*
 * Raises and clears playback problems, each keyed by a device key.
 */
namespace MelraVik.Play.Interfaces
{
    public interface IPlaybackIssueNotifier
    {
        void Report(string deviceKey, string message);
        void Resolve(string deviceKey);
    }
}
