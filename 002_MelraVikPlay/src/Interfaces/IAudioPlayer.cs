/*
 * Disposable queue-based player that takes sounds with an integer ID, a file path or bytes, an
 * optional output device and a delay, clears them all at once, and lists available devices.
 */
using System;
using System.Threading;
using MelraVik.Common.Models.Requests;

namespace MelraVik.Play.Interfaces
{
    public interface IAudioPlayer : IDisposable
    {
        /// <summary>
        /// Добавить новый звук в очередь
        /// </summary>
        /// <param name="orderId">Уникальный ИД этого звука</param>
        /// <param name="filePath">Файл звука</param>
        /// <param name="fileBytes">Содержимое звука</param>
        /// <param name="deviceFriendlyName">Устройство вывода</param>
        /// <param name="timeout">Таймаут перед воспроизведением</param>
        /// <param name="useDefaultDevice">Флаг использования устройства вывода по умолчанию</param>
        /// <param name="cancellationToken">Токен отмены для остановки воспроизведения</param>
        void Enqueue(int orderId, string filePath, byte[] fileBytes, string deviceFriendlyName = null, int timeout = 0, bool useDefaultDevice = false, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Очистить все звуки
        /// </summary>
        void Clear();

        /// <summary>
        /// Lists output devices, with the default device included in the result.
        /// </summary>
        Device[] GetAudioDevicesWithDefault();
    }
}
