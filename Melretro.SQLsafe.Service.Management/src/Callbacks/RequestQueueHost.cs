/*
 * Queues alert reports for workers. Enqueue adds a report under SyncObject, then pulses pulseGate.
 * Dequeue waits on pulseGate until a report is there or the caller is stopping, then takes a batch
 * in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Service.Management;

using Callbacks;
using Contracts;
using Operations;

namespace Callbacks
{
    [Serializable]
    internal sealed class RequestQueueHost : MarshalByRefObject
    {
        public const int DefaultBatchSize = 5;

        /// <summary>
        /// Static, so every host shares this lock and pulseGate, though each host has its own
        /// queue.
        /// </summary>
        private readonly static object SyncObject = new object();
        public readonly static object pulseGate = new object();

        private readonly Queue<ReportGroup> m_messages;

        public RequestQueueHost()
        {
            m_messages = new Queue<ReportGroup>();
        }

        public void Enqueue(ReportGroup report)
        {
            lock (SyncObject)
            {
                m_messages.Enqueue(report);
            }
            // A waiter holds pulseGate from its Count check until Wait, so this pulse cannot fall
            // between them and be lost.
            lock (pulseGate)
            {
                Monitor.PulseAll(pulseGate);
            }
        }

        /// <summary>
        /// Up to <paramref name="count"/> reports, in the order they came; waits while there are
        /// none, and gives none once <paramref name="control"/> is stopping.
        /// </summary>
        public ReportGroup[] Dequeue(int count, ThreadControl control)
        {
            lock (pulseGate)
            {
                while (Count == 0 && !control.Stopping)
                    Monitor.Wait(pulseGate);
            }

            List<ReportGroup> batch = new List<ReportGroup>();
            lock (SyncObject)
            {
                // Takes at most count: with 7 queued and count 5, five come back and two stay. The
                // batch is empty if another caller drained the queue first or stopping began.
                while (batch.Count < count && m_messages.Count > 0 && !control.Stopping)
                    batch.Add(m_messages.Dequeue());
            }
            return batch.ToArray();
        }

        private int Count
        {
            get
            {
                lock (SyncObject)
                {
                    return m_messages.Count;
                }
            }
        }
    }
}
