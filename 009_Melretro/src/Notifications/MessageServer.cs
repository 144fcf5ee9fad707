using System;
using System.Collections.Generic;
using System.Threading;

using Melretro.SQLsafe.Shared.Service;

using Callbacks;
using Contracts;

namespace Notifications
{
    internal sealed class WorkerGroup : ThreadControl
    {
        private readonly IOperationSink[] m_workers;

        public WorkerGroup(params IOperationSink[] workers)
        {
            m_workers = workers;
        }

        public override void Stop()
        {
            base.Stop();
            lock (RequestQueueHost.pulseGate)
            {
                Monitor.PulseAll(RequestQueueHost.pulseGate);
            }
        }
    }
}

namespace Callbacks
{
    [Serializable]
    internal sealed class RequestQueueHost : MarshalByRefObject
    {
        public const int DefaultBatchSize = 5;

        private readonly static object SyncObject = new object();
        public readonly static object pulseGate = new object();

        private readonly Queue<ReportGroup> m_messages;

        public RequestQueueHost()
        {
            m_messages = new Queue<ReportGroup>();
        }
    }
}
