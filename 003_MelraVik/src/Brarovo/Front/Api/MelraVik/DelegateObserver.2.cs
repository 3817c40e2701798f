using System;

namespace Brarovo.Front.Api.MelraVik
{
    /// <summary>
    /// Генерик обсервер, который выполняет заданное действие при получении каждого значения
    /// </summary>
    internal sealed class DelegateObserver<T> : IObserver<T>
    {
        /// <summary>
        /// This is called directly on the thread that calls OnNext, so any exception it throws goes
        /// back to the source.
        /// </summary>
        private readonly Action<T> _onNext;

        /// <summary>
        /// Конструктор генерик обсервера
        /// </summary>
        /// <param name="onNext">Действие, выполняемое при получении каждого значения</param>
        public DelegateObserver(Action<T> onNext)
        {
            // Rejecting null here means OnNext never has to check, and a missing action fails when
            // the observer is created rather than on the first value.
            _onNext = onNext ?? throw new ArgumentNullException(nameof(onNext));
        }

        /// <summary>
        /// Выполняет заданное действие для полученного значения
        /// </summary>
        public void OnNext(T value) => _onNext(value);

        /// <summary>
        /// Игнорирует ошибку источника
        /// </summary>
        public void OnError(Exception error) 
        {
        }

        /// <summary>
        /// Игнорирует завершение источника
        /// </summary>
        public void OnCompleted() 
        {
        }
    }
}
