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

namespace Notifications
{
    internal sealed class WorkerGroup : ThreadControl
    {
        private readonly IOperationSink[] m_workers;

        public WorkerGroup(params IOperationSink[] workers)
        {
            m_workers = workers;
        }

        /// <summary>
        /// Takes the reports off the queue, a batch at a time, until stopped, and hands each on.
        /// </summary>
        public void Run(RequestQueueHost queue)
        {
            SetRunning();
            try
            {
                while (!Stopping)
                {
                    foreach (ReportGroup report in queue.Dequeue(RequestQueueHost.DefaultBatchSize, this))
                    {
                        try
                        {
                            Dispatch(report);
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorEvent(Logger.EventID.MS_ERROR, "An alert could not be handed on: " + report.Subject, ex);
                        }
                    }
                }
            }
            finally
            {
                SetStopped();
            }
        }

        /// <summary>
        /// Writes the report to the event log when it holds an event log section, and hands it to
        /// the first worker that the configuration selects when it has recipients.
        /// </summary>
        private void Dispatch(ReportGroup report)
        {
            TextSerializer serializer = new TextSerializer();
            string body = serializer.Serialize(report);
            EventLogTarget eventLog = serializer.Find<EventLogTarget>();
            if (eventLog != null)
                eventLog.Publish(report.Subject, body);

            if (!report.Recipients.Any())
                return;
            ManagementServiceConfig config = ServiceCore.Service.Configuration;
            foreach (IOperationSink worker in m_workers)
            {
                if (worker.Accepts(config))
                {
                    worker.Publish(report, body);
                    return;
                }
            }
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
