/*
 * Enqueue packs its arguments into a QueueItem and hands it to the AudioQueue. The queue's
 * callback passes each item's fields unchanged to AudioPlayer.PlayAsync on the player that was
 * built with the default device name and the optional issue notifier. Clear only empties the
 * queue. Device listing goes through a new AudioPlayerService on each call and does not touch this
 * player.
 */
using System.Threading;
using Brarovo.Front.Api.MelraVik.Infrastructure;
using MelraVik.Common.Models.Requests;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Audio.Players
{
    /// <summary>
    /// Queue-based player: sounds are queued in an AudioQueue and played one after another by an
    /// AudioPlayer on the named device.
    /// </summary>
    public class BaseAudioPlayer : IAudioPlayer
    {
        private readonly AudioPlayer _player;
        private readonly AudioQueue _queue;

        public BaseAudioPlayer(string defaultDeviceName, IPluginLogger logger, IPlaybackIssueNotifier issueNotifier = null)
        {
            _player = new AudioPlayer(defaultDeviceName, logger, issueNotifier);
            // The queue's callback closes over _player, so the player has to exist before the
            // queue is built.
            _queue = new AudioQueue(item => _player.PlayAsync(item.OrderId, item.FilePath, item.FileBytes, item.DeviceFriendlyName, item.Timeout, item.UseDefaultDevice, item.CancellationToken), logger);
        }

        public void Enqueue(int orderId, string filePath, byte[] fileBytes, string deviceFriendlyName = null, int timeout = 0, bool useDefaultDevice = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            _queue.Enqueue(new QueueItem
            {
                OrderId = orderId,
                FilePath = filePath,
                FileBytes = fileBytes,
                DeviceFriendlyName = deviceFriendlyName,
                Timeout = timeout,
                UseDefaultDevice = useDefaultDevice,
                CancellationToken = cancellationToken
            });
        }

        public void Clear() => _queue.Clear();

        public Device[] GetAudioDevicesWithDefault() => new AudioPlayerService().GetAudioDevicesWithDefault();

        public void Dispose()
        {
            // The queue, whose callback calls into the player, is disposed first and the player
            // after it.
            _queue.Dispose();
            _player.Dispose();
        }
    }
}
