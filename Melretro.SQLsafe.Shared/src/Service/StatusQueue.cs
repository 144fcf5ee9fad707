/*
 * A serializable FIFO of OperationStatus objects, which StatusManager uses either as the
 * Bamboo.Prevalence prevalent system or as a plain in-memory queue. Its mutating members are
 * marked Obsolete to steer callers to StatusManager, which takes the lock and checks for emptiness
 * before calling Dequeue, DequeueBatch or Peek. After TestEnqueueDequeue runs, the queue does no
 * filtering of its own and every status passed to Enqueue is stored.
 */
using System;
using System.Collections.Generic;
using Bamboo.Prevalence.Attributes;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service
{
	/// <summary>
    /// Represents a queue of SQLsafe status events to be monitored.  Internal only.
	/// </summary>
    [Serializable]
    internal sealed class StatusQueue : System.MarshalByRefObject
    {
        /// <summary>
        /// The underlying queue; Compact replaces it with a new instance.
        /// </summary>
        private Queue<OperationStatus> statusQueue;

        /// <summary>
        /// A predicate filter that determines if the status should be added to the queue.
        /// </summary>
        [NonSerialized]
        [System.Runtime.Serialization.OptionalField]
        private Predicate<OperationStatus> StatusFilterInitial;

		/// <summary>
		/// Initializes the status queue.
		/// </summary>
        public StatusQueue()
        {
            statusQueue = new Queue<OperationStatus>();
            // Starts out dropping ITemporalStatus entries. Because the field is NonSerialized, a
            // deserialized instance has it null.
            StatusFilterInitial = StatusManager.NoTemporalStatusFilterPredicate;
        }

        #region Not PassThrough

        [Obsolete("This method is no longer usable by external callers.  Use StatusManager.Enqueue instead.")]
        public void Enqueue(OperationStatus status)
        {
			// A null filter means every status is enqueued.
			if (StatusFilterInitial != null)
			{
				if (StatusFilterInitial(status))
				{
					statusQueue.Enqueue(status);
				}
			}
			else
				statusQueue.Enqueue(status);
		}

		[Obsolete("This method is no longer usable by external callers.  Use StatusManager.Enqueue instead.")]
		public void Enqueue(IList<OperationStatus> statuses)
		{
			if (StatusFilterInitial != null)
			{
				foreach (OperationStatus status in statuses)
				{
					if (StatusFilterInitial(status))
					{
						statusQueue.Enqueue(status);
					}

				}
			}
			else
				foreach (OperationStatus status in statuses)
				{
					statusQueue.Enqueue(status);
				}
			
		}

		[Obsolete("This method is no longer usable by external callers.  Use StatusManager.Dequeue instead.")]
		public OperationStatus Dequeue()
		{
            // Queue.Dequeue throws on an empty queue, so the caller must check Count first.
            return statusQueue.Dequeue();
        }

        [Obsolete("This method is no longer usable by external callers.  Use StatusManager.DequeueBatch instead.")]
        public List<OperationStatus> DequeueBatch()
        {
            List<OperationStatus> result = new List<OperationStatus>();
            // The do-while always dequeues once, so an empty queue throws. A batch stops at 100
            // items or when the queue is drained; 250 queued statuses come out as 100, 100, then
            // 50.
            do
            {
                OperationStatus status = statusQueue.Dequeue();
                result.Add(status);
            }
            while (statusQueue.Count != 0 && result.Count != 100);

            result.TrimExcess(); // don't need the extra capcacity foisted upon us by an array-backed implementation
            return result;
        }

        [PassThrough]
        [Obsolete("This method is no longer usable by external callers.  Use StatusManager instead.")]
        public OperationStatus Peek()
        {
            return statusQueue.Peek();
        }

        [PassThrough]
        [Obsolete("This method is no longer usable by external callers.  Use StatusManager instead.")]
        public int Count()
        {
            return statusQueue.Count;
        }

		/// <summary>
		/// Removes all "Temporal" status messages that will have been overtaken by later events.
		/// </summary>
		[PassThrough]
        [Obsolete("This method is no longer usable by external callers.  Use StatusManager instead.")]
		public void Compact()
		{
			// Keeps only non-temporal statuses, preserving their order, in a new queue that then
			// replaces the old one.
			Queue<OperationStatus> actualStatuses = new Queue<OperationStatus>();

			foreach (OperationStatus status in statusQueue)
			{
				if (StatusManager.NoTemporalStatusFilterPredicate(status))
				{
					actualStatuses.Enqueue(status);
				}
			}

			statusQueue = actualStatuses;
		}

		#endregion

		/// <summary>
		/// Performs an enqueue/dequeue test.
		/// </summary>
		public void TestEnqueueDequeue()
		{
			// Clearing the filter here leaves all later filtering to StatusManager.
			StatusFilterInitial = null;
			// The round trip runs only on an empty queue, so statuses restored from persistence
			// are not disturbed, and the queue ends empty again.
			if(statusQueue.Count == 0 )
			{
				StartOperationStatus status = new StartOperationStatus();
                statusQueue.Enqueue(status);
				statusQueue.Dequeue();
			}
		}
    }
}
