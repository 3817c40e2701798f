/*
 * Runs queued audio items one at a time, in arrival order, through a processor delegate on a
 * background task. Enqueue adds to a linked list under a lock and starts the consumer loop only if
 * none is running. The loop removes one item at a time under that lock and awaits the processor
 * outside it, logging failures and moving on. Clear discards pending items but does not stop an
 * item already being processed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play
{
    public class AudioQueue : IDisposable
    {
        private readonly LinkedList<QueueItem> _queue = new LinkedList<QueueItem>();
        /// <summary>
        /// Maps each order id to its list node; a repeated id overwrites the entry while both nodes
        /// stay in the list.
        /// </summary>
        private readonly Dictionary<int, LinkedListNode<QueueItem>> _orderMap = new Dictionary<int, LinkedListNode<QueueItem>>();
        private readonly object _lock = new object();
        /// <summary>
        /// Read and written only under the lock, so at most one consumer loop runs at a time.
        /// </summary>
        private bool _isRunning = false;
        private readonly Func<QueueItem, Task> _processor;
        private readonly IPluginLogger _logger;

        public AudioQueue(Func<QueueItem, Task> processor, IPluginLogger logger)
        {
            _processor = processor ?? throw new ArgumentNullException(nameof(processor));
            _logger = logger;
        }

        public void Enqueue(QueueItem item)
        {
            lock (_lock)
            {
                _logger.Info($"Enqueued");
                var node = _queue.AddLast(item);
                _orderMap[item.OrderId] = node;

                if (!_isRunning)
                {
                    _isRunning = true;
                    // Not awaited; the loop runs on the thread pool and Enqueue returns at once.
                    Task.Run(() => ProcessQueueAsync());
                }
            }
        }

        private async Task ProcessQueueAsync()
        {
            while (true)
            {
                QueueItem item;
                lock (_lock)
                {
                    if (_queue.Count == 0)
                    {
                        // Reset under the same lock as the empty check, so an Enqueue racing with
                        // the loop's exit either gets picked up by this loop or starts a new one.
                        _isRunning = false;
                        break;
                    }
                    item = _queue.First.Value;
                    _queue.RemoveFirst();
                    _orderMap.Remove(item.OrderId);
                }

                try
                {
                    // Awaited outside the lock so Enqueue and Clear are not blocked while a sound
                    // plays.
                    await _processor(item).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _logger.Info($"Queue item processing cancelled for order {item.OrderId}.");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged in full and the loop continues with the next
                    // item.
                    _logger.Error(ex.ToString());
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _queue.Clear();
                _orderMap.Clear();
            }
        }

        public void Dispose()
        {
            // The queue stays usable after disposal; a later Enqueue starts processing again.
            Clear();
        }
    }
}
