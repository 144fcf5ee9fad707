/*
 * Holds the single PollingControl object, its stop signal and its lock; Stop marks the control as
 * stopping and sets stopEvent, which ends the polling thread's wait early.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace BackupTasks
{
    internal sealed partial class PollingControl : Shared.Service.ThreadControl
    {
        private readonly System.Threading.ManualResetEvent stopEvent = new System.Threading.ManualResetEvent(false);
        private static readonly PollingControl instance = new PollingControl();
        private readonly object syncRoot = new object();

        private PollingControl()
        {
        }

        public override void Stop()
        {
            // Takes the same lock as Start, so the stopping flag and the event always change
            // together.
            lock (this.stopLock)
            {
                this.stopping = true;
                this.stopEvent.Set();
            }
        }

        /// <summary>
        /// Keys each status by its ServerName, ignoring case under the current culture: "SQL1" and
        /// "sql1" are one key, and adding both throws.
        /// </summary>
        private sealed class InstanceStatusCollection : System.Collections.ObjectModel.KeyedCollection<string, Shared.Service.Backup.InstanceDatabaseListStatus>
        {
            public InstanceStatusCollection()
                : base(System.StringComparer.CurrentCultureIgnoreCase)
            {
            }

            protected override string GetKeyForItem(Shared.Service.Backup.InstanceDatabaseListStatus status)
            {
                return status.ServerName;
            }
        }
    }
}
