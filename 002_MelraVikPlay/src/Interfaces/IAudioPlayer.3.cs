/*
 * Disposable player contract that queues audio by order id, as a file path and raw bytes, and can
 * clear.
 */
using System;

namespace MelraVik.Play.Interfaces
{
    public interface IAudioPlayer : IDisposable
    {
        void Enqueue(int orderId, string filePath, byte[] fileBytes, string deviceFriendlyName = null, int timeout = 0, bool useDefaultDevice = false);
        void Clear();
    }
}
