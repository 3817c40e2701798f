/*
 * Internal order-change handler contract; it receives the whole cancellation source rather than
 * only a token.
 */
using System.Threading;

namespace MelraVik.Play.Interfaces
{
    interface IOrderChangesHandler
    {
        void HandleChanges(CancellationTokenSource cancellationTokenSource);
    }
}
