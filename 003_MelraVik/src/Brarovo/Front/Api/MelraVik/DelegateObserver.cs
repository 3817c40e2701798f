/*
 * Wraps one callback as an IObserver<T>; the constructor rejects null, so OnNext invokes the
 * callback unchecked, and any exception it throws goes to whoever called OnNext.
 */
namespace Brarovo.Front.Api.MelraVik
{
    #region Usings

    using System;

    #endregion

    /// <summary>
    /// Наблюдатель, реализованный на делегатах.
    /// </summary>
    /// <typeparam name="T">Тип передаваемого объекта.</typeparam>
    internal sealed class DelegateObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;

        public DelegateObserver(Action<T> onNext)
        {
            // Throwing here makes a missing callback fail at construction instead of on the first
            // OnNext.
            _onNext = onNext ?? throw new ArgumentNullException(nameof(onNext));
        }

        public void OnNext(T value)
        {
            _onNext(value);
        }

        #region Not used

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        #endregion
    }
}
