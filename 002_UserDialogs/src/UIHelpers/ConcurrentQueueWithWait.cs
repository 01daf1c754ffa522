/*
 * Pairs a concurrent queue with a semaphore that counts its items, so a consumer can await an item
 * instead of polling. Enqueue adds the item and then releases one count, and WaitAndPopAsync
 * awaits a count and then dequeues, so each completed wait finds an item ready.
 */
namespace UIHelpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;

	class ConcurrentQueueWithWait<T>
    {
        private readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        /// <summary>
        /// Starts at zero, so a waiter stays suspended until the first Enqueue.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0);

        public void Enqueue(T item)
        {
            this.queue.Enqueue(item);
            this.semaphore.Release();
        }

        public async Task<T> WaitAndPopAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await this.semaphore.WaitAsync(cancellationToken);
            T t;
            this.queue.TryDequeue(out t);
            return t;
        }

        public Boolean HasMessage()
        {
            return queue.Count > 0;
        }

    }

}
