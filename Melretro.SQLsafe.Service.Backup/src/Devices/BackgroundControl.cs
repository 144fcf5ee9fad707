using System;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Reporting;

namespace Devices
{
    /// <summary>
    /// Forwards the status queue to the management service, oldest first; a status leaves the
    /// queue only once the management service has taken it. While the management service is
    /// unreachable (or none is configured) statuses wait in the queue.
    /// </summary>
    internal sealed partial class BackgroundControl
    {
        /// <summary>Wait between attempts while the management service is unreachable.</summary>
        private const int RetryMilliseconds = 30000;
        private const int IdleMilliseconds = 1000;

        private Thread forwarderThread;
        private volatile bool managementServiceConnected;

        /// <summary>True while the last status sent to the management service got through.</summary>
        internal bool IsManagementServiceConnected
        {
            get { return this.managementServiceConnected; }
        }

        internal void Start()
        {
            lock (this.syncRoot)
            {
                this.active = true;
                this.wakeEvent.Reset();
            }
            this.SetRunning();
            this.forwarderThread = ThreadSpawner.StartBackground("StatusForwarder", this.ForwarderThread);
        }

        /// <summary>Wakes the forwarder at once (new statuses, or a changed management server).</summary>
        internal void Wake()
        {
            this.wakeEvent.Set();
        }

        private void ForwarderThread()
        {
            bool reachable = true;
            try
            {
                while (!this.Stopping)
                {
                    this.wakeEvent.Reset();
                    int wait = IdleMilliseconds;
                    string server = ConfigProvider.GetInstance().GetBackupServiceConfig().ManagementServer;
                    OperationStatus status = StatusManager.QueueEmpty() ? null : StatusManager.Peek();
                    if (status != null && !string.IsNullOrEmpty(server))
                    {
                        try
                        {
                            ManagementServiceHelper.GetStatusReceiverObject(server).ReceiveStatus(status);
                            StatusManager.DequeueStatus();
                            this.managementServiceConnected = true;
                            if (!reachable)
                            {
                                Logger.InfoFormat("The management service on {0} is reachable again; queued statuses are being sent.", server);
                                reachable = true;
                            }
                            continue;
                        }
                        catch (Exception e)
                        {
                            this.managementServiceConnected = false;
                            if (reachable)
                            {
                                Logger.WarnFormat("The management service on {0} is unavailable; {1} statuses stay queued.  {2}", server, StatusManager.Count(), e.Message);
                                reachable = false;
                            }
                            wait = RetryMilliseconds;
                        }
                    }
                    this.wakeEvent.WaitOne(wait);
                }
            }
            finally
            {
                lock (this.syncRoot)
                {
                    this.active = false;
                }
                this.SetStopped();
            }
        }
    }
}
