/*
 * Disposable player that queues sounds by path or bytes for an order, with optional device and
 * timeout, and can clear the queue.
 */
using System;
using System.Threading;
using MelraVik.Common.Models.Requests;

namespace MelraVik.Play.Interfaces
{
    public interface IAudioPlayer : IDisposable
    {
        void Enqueue(int orderId, string filePath, byte[] fileBytes, string deviceFriendlyName = null, int timeout = 0, bool useDefaultDevice = false, CancellationToken cancellationToken = default);
        void Clear();
        Device[] GetAudioDevicesWithDefault();
    }
}
