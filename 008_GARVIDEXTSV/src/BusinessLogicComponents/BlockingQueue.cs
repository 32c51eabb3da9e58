namespace GARVIDEX.TSV.BusinessLogicComponents
{
	using System.Collections;
	using System.Collections.Generic;
	using System.Threading;
	
	/// <summary>
	/// A queue that provides blocking dequeue operations.
	/// </summary>
	/// <typeparam name="T">The type of each element in the queue.</typeparam>
	/// <remarks>
	/// To provide blocking dequeue operations, we use a semaphore.
	/// </remarks>
	public class BlockingQueue<T>
	{
	    /// <summary>
        /// The queue
	    /// </summary>
		private readonly Queue<T> _queue = new Queue<T>();

        /// <summary>
        /// The semaphore
        /// </summary>
		private readonly Semaphore _sem = new Semaphore(0,int.MaxValue);
		/// <summary>
		/// Enqueue <paramref name="item"/>.
		/// </summary>
		/// <param name="item">The item to enqueue.</param>
		public void Enqueue(T item)
		{
			lock (_queue)
			{
				_queue.Enqueue(item);
			}
			// Release happens after the item is in the queue and the lock is released, so each
			// semaphore count always stands for an item that can already be dequeued.
			_sem.Release();
		}
		/// <summary>
		/// Dequeue the next item from the queue.
		/// </summary>
		/// <returns>The next item from the queue.</returns>
        public T Dequeue()
        {
            // Blocks without a timeout until an item is available, and because each Enqueue adds
            // one count, Dequeue never finds the queue empty.
            _sem.WaitOne();
            lock (_queue)
            {
                return _queue.Dequeue();
            }
        }
	}
}
