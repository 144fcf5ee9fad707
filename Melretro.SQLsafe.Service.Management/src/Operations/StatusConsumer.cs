using System;
using System.Data.SqlClient;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Service.Management;

namespace Operations
{
    /// <summary>
    /// Takes the statuses the agents sent off the status queue, in the order they came, and writes
    /// them to the repository. A status leaves the queue only once it is written (or StatusWriter
    /// cannot write it at all), so while the repository cannot be reached or used every status
    /// stays queued.
    /// </summary>
    internal sealed class StatusConsumer : ThreadControl
    {
        /// <summary>Seconds between attempts to reach the repository while it cannot be reached.</summary>
        internal const int RetryIntervalSeconds = 10;

        private readonly object m_wakeGate = new object();
        private Thread m_thread;

        public void Start()
        {
            SetRunning();
            m_thread = new Thread(Run);
            m_thread.Name = "StatusConsumer";
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        /// <summary>Asks the thread to stop and wakes it from any wait.</summary>
        public override void Stop()
        {
            base.Stop();
            lock (StatusManager.ConsumerLock)
            {
                Monitor.PulseAll(StatusManager.ConsumerLock);
            }
            lock (m_wakeGate)
            {
                Monitor.PulseAll(m_wakeGate);
            }
        }

        /// <summary>Waits for the thread to end; false when it did not end in time.</summary>
        public bool Join(TimeSpan timeout)
        {
            Thread thread = m_thread;
            return thread == null || thread.Join(timeout);
        }

        private void Run()
        {
            try
            {
                while (!Stopping)
                {
                    if (StatusManager.QueueEmpty())
                    {
                        // The queue pulses ConsumerLock when a status arrives in an empty queue; the
                        // timeout covers a pulse sent between the check and the wait.
                        lock (StatusManager.ConsumerLock)
                        {
                            if (!Stopping)
                                Monitor.Wait(StatusManager.ConsumerLock, TimeSpan.FromSeconds(StatusManager.ConsumerLockWaitTime));
                        }
                        continue;
                    }

                    if (!WriteQueuedStatuses())
                    {
                        lock (m_wakeGate)
                        {
                            if (!Stopping)
                                Monitor.Wait(m_wakeGate, TimeSpan.FromSeconds(RetryIntervalSeconds));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorEvent(Logger.EventID.MS_ERROR, "The status consumer stopped unexpectedly.", ex);
            }
            finally
            {
                SetStopped();
            }
        }

        /// <summary>
        /// Writes queued statuses until the queue is empty (true) or a write fails (false; the status
        /// being written stays first in the queue).
        /// </summary>
        private bool WriteQueuedStatuses()
        {
            ManagementServiceConfig config = ServiceCore.Service.Configuration;
            SqlConnection connection;
            if (!config.TryRepositoryConnection(out connection))
                return false;

            using (new StatusWriter(connection))
            {
                while (!Stopping)
                {
                    int count;
                    OperationStatus status = StatusManager.Peek(out count);
                    if (status == null)
                        return true;

                    try
                    {
                        StatusWriter.Write(status, connection, null, config.SqlQueryTimeout);
                    }
                    catch (ArgumentException ex)
                    {
                        // StatusWriter refuses a status it cannot write (an unsupported type, a missing
                        // value); it would never be written, so it must not hold up the others.
                        Logger.ErrorEvent(Logger.EventID.MS_ERROR,
                            string.Format("A {0} cannot be written to the repository; the status is discarded.", status.GetType().Name), ex);
                    }
                    catch (Exception ex)
                    {
                        Logger.DebugFormat("A status could not be written to the repository; {0} statuses stay queued.  {1}", count, ex.Message);
                        return false;
                    }

                    StatusManager.DequeueStatus();
                }
            }
            return true;
        }
    }
}
