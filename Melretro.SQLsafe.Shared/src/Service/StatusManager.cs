using System;
using System.Collections.Generic;
using System.Threading;
using Bamboo.Prevalence;
using Bamboo.Prevalence.Configuration;
using Bamboo.Prevalence.Implementation;
using Bamboo.Prevalence.Util;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// Singleton class responsible for managing the configuration and interactions with the StatusQueue.  If the service
    /// is configured to persist the status queue, it does all of the initialization and usage of the Bamboo.Prevalence
    /// API, exposing Enqueue/Dequeue functionality that the Service or a Monitor can use.
    /// </summary>
    /// <remarks>Threading notes:  All public static members of this class are thread-safe.  All private static members are not thread-
    /// safe and should only be called by public static members, all of which are responsible for acquiring locks before using
    /// those members.</remarks>
    public static class StatusManager
    {
        private static volatile bool usePrevalence;
        private static StatusQueue statusQueue;
        private static PrevalenceEngine engine;
        private static SnapshotTaker snapshotTaker;

        private static readonly object queueLock = new object();

        /// <summary>
        /// Pulsed when an enqueue leaves the queue holding only what was just added. It is always
        /// acquired while queueLock is held, so code holding ConsumerLock must not wait for
        /// queueLock, or the two can deadlock.
        /// </summary>
        public static readonly object ConsumerLock = new object();
 
        public const int ConsumerLockWaitTime = 5;
        /// <summary>
        /// Above this count, ITemporalStatus entries are dropped at enqueue time.
        /// </summary>
        public const int LargeQueueSize = 10000;

        /// <summary>
        /// Filters out the "Temporal" status-too-frequent messages.  Once the queue is larger than LargeQueueSize, things
        /// are probably backing up and we don't want status-too-frequently spam in there to make the queue even bigger.
        /// </summary>
        [NonSerialized]
        public static readonly Predicate<OperationStatus> NoTemporalStatusFilterPredicate = StatusFilterPredicate;

        /// <summary>
        /// If set to a value greater than zero, no more statuses can be added to the queue when the queue size is greater
        /// than this value.  Attempts to add more statuses will result in an Exception.
        /// </summary>
        public static volatile int MaxQueueSize = 0;

        /// <summary>
        /// If set to a non-null value, can be used to filter out statuses we don't care about.
        /// </summary>
        public static volatile Predicate<OperationStatus> StatusFilter = null;

        /// <summary>
        /// The message used when the queue is full and we are unable to accept statuses.
        /// </summary>
        public static string FullQueueMessage = null;

        /// <summary>
        /// Initializes the status queue, persisted when durable is set.
        /// </summary>
        public static void Initialize(ServiceConfig config,bool durable)
        {
            // Not locked. It must complete before any other member touches statusQueue.
            if (durable)
            {
				InitializePrevalence(config, out statusQueue, out engine, out snapshotTaker);
            }
            else
            {
                statusQueue = new StatusQueue();
                engine = null;
                snapshotTaker = null;
            }
        }

		/// <summary>
		/// The out parameters shadow the static fields of the same names, and Initialize passes
		/// those fields. If persistence cannot be set up, this falls back to an in-memory queue
		/// rather than failing.
		/// </summary>
		private static void InitializePrevalence(ServiceConfig config, out StatusQueue statusQueue, out PrevalenceEngine engine, out SnapshotTaker snapshotTaker)
        {
			ArgumentHelper.AssertNotNull(config, "serviceConfig");

			string statusCacheDir = config.StatusCacheDir;
			engine = null;
            // This is a global Bamboo setting and must be set before the engine is created.
            PrevalenceSettings.FlushAfterCommand = config.PrevalenceFlushAfterCommand;

            // At most two attempts. The second runs against an emptied cache directory, so any
            // persisted statuses are lost.
            for (int i=0; i<2; ++i)
            {
                try
                {
                    Logger.Debug("Initializing status queue.  This might take a few moments.");
	                engine = PrevalenceActivator.CreateTransparentEngine(typeof(StatusQueue), statusCacheDir);
	                engine.Failure += OnEngineFailure;
                    Logger.Debug("Status queue initialization complete.");
                }
                catch (Exception e)
                {
                    Logger.Error(String.Format("Could not initialize status queue because of: {0}; deleting status cache directory {1} and trying again", e.Message, statusCacheDir), e);
                    System.IO.Directory.Delete(statusCacheDir, true);
                    continue;
                }
                break;
            }

            if (engine != null)
            {
				// If the restored system is not a StatusQueue, "as" yields null and the in-memory
				// fallback below is used.
				statusQueue = engine.PrevalentSystem as StatusQueue;
                
                if (statusQueue == null)
                {
                    Logger.Debug("A persisted StatusQueue could not be initialized.  A non-persisted StatusQueue will be used.");
                    engine = null; 
                    statusQueue = new StatusQueue();
                }
            }
            else
            {
                Logger.Debug("A persisted StatusQueue could not be initialized.  A non-persisted StatusQueue will be used.");
				statusQueue = new StatusQueue();
            }

			// This also sets the queue's own filter to null, so from here on only StatusManager's
			// filters apply.
			statusQueue.TestEnqueueDequeue();

            if (engine != null)
            {
				// Snapshots run every 15 minutes. One is taken immediately and old files are
				// cleaned up, so startup state is folded into a fresh snapshot.
				snapshotTaker = new SnapshotTaker(engine, TimeSpan.FromMinutes(15), CleanUpAllFilesPolicy.Default);
				engine.TakeSnapshot();
				CleanUpAllFilesPolicy.Default.Cleanup(engine);
            }
            else
            {
				snapshotTaker = null;
            }
        }

        /// <summary>
        /// Throws RepositoryNotAvailableException when the queue is full. A status is kept only if
        /// StatusFilter (when set) accepts it and the large-queue rule allows it. IsQueueFull
        /// re-enters queueLock, which is allowed because Monitor is reentrant.
        /// </summary>
        public static void EnqueueStatus(OperationStatus status)
        {
            ArgumentHelper.AssertNotNull(status, "status");

            Monitor.Enter(queueLock);
            try
            {
                if (IsQueueFull())
                {
                    throw new RepositoryNotAvailableException(FullQueueMessage ?? "Cannot accept any more statuses at this time.");
                }

                if (StatusFilter != null)
                {
                    if (StatusFilter(status))
                    {
						if (DetermineIfStatusShouldBeAdded(status))
						{
							statusQueue.Enqueue(status);
						}
                    }
                }
				else if (DetermineIfStatusShouldBeAdded(status))
				{
					statusQueue.Enqueue(status);
				}
				else
				{
					// Only this branch returns early. Statuses rejected in the filtered branch
					// still fall through to the count check.
					return;
				}

				// A count of 1 means the queue was empty before this status, so a waiting consumer
				// is woken.
				if (statusQueue.Count() == 1)
				{
					Monitor.Enter(ConsumerLock);
					try
					{
						Monitor.Pulse(ConsumerLock);
					}
					finally
					{
						Monitor.Exit(ConsumerLock);
					}
				}

            }
            finally
            {
                Monitor.Exit(queueLock);
            }

            return;
        }

		/// <summary>
		/// Fullness is checked once for the whole list, so a batch can carry the queue past
		/// MaxQueueSize. The large-queue rule is evaluated per item against the growing count.
		/// </summary>
		public static void EnqueueStatus(IList<OperationStatus> statuses)
		{
			ArgumentHelper.AssertNotNull(statuses, "statuses");

			Monitor.Enter(queueLock);
			try
			{
				if (IsQueueFull())
				{
					throw new RepositoryNotAvailableException(FullQueueMessage ?? "Cannot accept any more statuses at this time.");
				}

				foreach (OperationStatus status in statuses)
				{

					if (StatusFilter != null)
					{
						if (StatusFilter(status))
						{
							if (DetermineIfStatusShouldBeAdded(status))
							{
								statusQueue.Enqueue(status);
							}
						}
					}
					else if (DetermineIfStatusShouldBeAdded(status))
					{
						statusQueue.Enqueue(status);
					}
				}

				// Pulses only when the count equals the list length. Example: 3 statuses into an
				// empty queue, all kept, gives 3 and a pulse. If the queue already held 2, the
				// count is 5 and there is no pulse.
				if (statusQueue.Count() == statuses.Count)
				{
					Monitor.Enter(ConsumerLock);
					try
					{
						Monitor.Pulse(ConsumerLock);
					}
					finally
					{
						Monitor.Exit(ConsumerLock);
					}
				}
				

			}
			finally
			{
				Monitor.Exit(queueLock);
			}
			return;
		}

        public static OperationStatus DequeueStatus()
        {
            OperationStatus status;
            Monitor.Enter(queueLock);
            try
            {
                // The check and the dequeue share one lock, so another thread cannot empty the
                // queue in between.
                if (statusQueue.Count() == 0)
                {
                    throw new SQLsafeException("Queue is empty; cannot dequeue!");
                }
                status = statusQueue.Dequeue();
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return status;
        }

        /// <summary>
        /// Returns between 1 and 100 statuses in queue order. Throws SQLsafeException when the
        /// queue is empty.
        /// </summary>
        public static List<OperationStatus> DequeueStatusBatch()
        {
            List<OperationStatus> result;
            Monitor.Enter(queueLock);
            try
            {
                if (statusQueue.Count() == 0)
                {
                    throw new SQLsafeException("Queue is empty; cannot dequeue!");
                }
                result = statusQueue.DequeueBatch();
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return result;
        }

        public static OperationStatus Peek()
        {
            OperationStatus status;
            Monitor.Enter(queueLock);
            try
            {
                if (statusQueue.Count() == 0)
                {
                    throw new SQLsafeException("Queue is empty; cannot peek!");
                }
                status = statusQueue.Peek();
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return status;
        }

        /// <summary>
        /// Unlike Peek(), returns null with count 0 on an empty queue instead of throwing.
        /// </summary>
        public static OperationStatus Peek(out int count)
        {
            count = 0;
            OperationStatus status = null;
            Monitor.Enter(queueLock);
            try
            {
                if (statusQueue.Count() == 0)
                {
					return null;
                }
				count = statusQueue.Count();
                status = statusQueue.Peek();
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return status;
        }

        public static int Count()
        {
            int count;
            Monitor.Enter(queueLock);
            try
            {
                count = statusQueue.Count();
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return count;
        }

        public static bool QueueEmpty()
        {
            bool result;
            Monitor.Enter(queueLock);
            try
            {
                result =  (statusQueue.Count() == 0) ? true : false;
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return result;
        }

        /// <summary>
        /// Applies the same tests as EnqueueStatus without taking queueLock. The large-queue part
        /// reflects the count at the moment of the call.
        /// </summary>
        public static bool IsStatusDiscardable(OperationStatus status)
        {
            if (StatusFilter != null)
            {
                return (!StatusFilter(status) || !DetermineIfStatusShouldBeAdded(status));
            }
            return !DetermineIfStatusShouldBeAdded(status);
        }

        public static void Shutdown()
        {
            // Periodic snapshots are stopped before the final compaction and snapshot.
            if (snapshotTaker != null)
            {
                snapshotTaker.Dispose();
            }

            // An in-memory queue is not compacted at shutdown.
            if (engine != null)
            {
	            Compact();
            }
        }

		/// <summary>
		/// Drops every ITemporalStatus entry regardless of queue size. When persisted, it then
		/// snapshots and cleans up old files.
		/// </summary>
		public static void Compact()
		{
			Monitor.Enter(queueLock);
			try
			{
				statusQueue.Compact();

				if (engine != null)
				{
					Logger.Debug("Creating snapshot of uncommited status.");
                    engine.TakeSnapshot();
					CleanUpAllFilesPolicy.Default.Cleanup(engine);
					Logger.Debug("Finished creating snapshot of uncommited status.");
				}
			}
			finally
			{
				Monitor.Exit(queueLock);
			}
		}
        
        /// <summary>
        /// Checks the queue size and returns whether or not the status queue is to full (if MaxQueueSize is specified).
        /// </summary>
        /// <returns>True if the queue is full and cannot accept any more statuses.  False otherwise.</returns>
        public static bool IsQueueFull()
        {
            bool result;
            Monitor.Enter(queueLock);
            try
            {
                // Strictly greater than the limit: with MaxQueueSize 500, a queue of 500 still
                // accepts, and at 501 it refuses. Zero or a negative value disables the limit.
                result = (MaxQueueSize > 0 && statusQueue.Count() > MaxQueueSize) ? true : false;
            }
            finally
            {
                Monitor.Exit(queueLock);
            }
            return result;
        }

        private static bool DetermineIfStatusShouldBeAdded(OperationStatus status)
        {
			// Up to and including 10000 queued, everything is accepted. From 10001, temporal
			// statuses are rejected.
			if (statusQueue.Count() <= LargeQueueSize) return true;
			return StatusFilterPredicate(status);
        }

        private static bool StatusFilterPredicate(OperationStatus status)
        {
			return !(status is ITemporalStatus);
        }

        /// <summary>
        /// Only logs. The engine and queue keep running.
        /// </summary>
        private static void OnEngineFailure(object obj, PrevalenceFailureEventArgs e)
        {
            Logger.ErrorEventFormat(Logger.EventID.ERROR, "An error was encountered while persisting the status queue.  Persistance will be disabled until the next snapshot is attempted.  The error encountered was: {0}", new object[] { e.Exception.Message });
        }
    }
}
