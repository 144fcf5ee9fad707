/*
 * Builds a snapshot of the database names on each local SQL Server instance and hands it to
 * StatusManager. Start clears the stop state, marks the control running and starts a background
 * thread. That thread sends one snapshot at once, then waits on stopEvent for up to
 * PollingInterval, sends again each time the wait times out, and leaves once Stop sets the event.
 * SendDatabaseListStatus can also be called from other threads; syncRoot keeps those calls and the
 * polling thread from building snapshots at the same time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Reporting;

namespace BackupTasks
{
    /// <summary>
    /// Polls the SQL Server instances of this machine for their databases and queues an
    /// InstanceDatabaseListStatus for the management service: at start, every PollingInterval,
    /// and when a client asks (UpdateInstanceDatabaseLists).
    /// </summary>
    internal sealed partial class PollingControl
    {
        /// <summary>Time between two database list refreshes.</summary>
        private static readonly TimeSpan PollingInterval = TimeSpan.FromHours(1);

        private Thread pollingThread;

        internal static PollingControl GetInstance()
        {
            return instance;
        }

        internal void Start()
        {
            // Resets the flag and the event under stopLock, so a Stop running at the same moment
            // cannot land between the two changes.
            lock (this.stopLock)
            {
                this.stopping = false;
                this.stopEvent.Reset();
            }
            this.SetRunning();
            this.pollingThread = ThreadSpawner.StartBackground("Polling", this.PollingThread);
        }

        private void PollingThread()
        {
            try
            {
                // A do-while loop, so the first snapshot goes out before any wait. WaitOne returns
                // false on timeout, which repeats the loop, and true once stopEvent is set, which
                // ends it.
                do
                {
                    this.SendDatabaseListStatus();
                }
                while (!this.stopEvent.WaitOne(PollingInterval));
            }
            finally
            {
                // Runs even when the loop throws, for example from GetLocalServerInstances, which
                // lies outside the per-instance catch.
                this.SetStopped();
            }
        }

        /// <summary>
        /// Reads the database names of every local instance and queues them as one status. An
        /// instance that cannot be read is logged and left out.
        /// </summary>
        internal void SendDatabaseListStatus()
        {
            lock (this.syncRoot)
            {
                InstanceDatabaseListStatus status = new InstanceDatabaseListStatus(Environment.MachineName, SystemMetrics.Current.GetUtcOffset());
                // Names are compared with OrdinalIgnoreCase, so an entry "tempdb" also leaves out
                // a database named "TempDB".
                List<string> excluded = new List<string>(RegistrySettings.BackupService.DatabaseListExclude);
                foreach (SqlServerInstanceInfo instanceInfo in SqlServerHelper.GetLocalServerInstances())
                {
                    string serverName = instanceInfo.SqlServerName;
                    // A failure on one instance is logged, and that instance gets no entry; the
                    // status is still queued with the other instances, and with no entries at all
                    // when no instance is found.
                    try
                    {
                        List<string> databases = new List<string>();
                        using (SqlConnection connection = SqlServerHelper.OpenConnection(ConfigProvider.GetInstance().GetSqlConnectionInfo(serverName)))
                        using (SqlCommand command = new SqlCommand("SELECT name FROM master.dbo.sysdatabases ORDER BY name", connection))
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                if (!excluded.Exists(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    databases.Add(name);
                                }
                            }
                        }
                        // Stored only after the reader finishes, so a read that fails part way
                        // through never leaves a partial list.
                        status.InstanceDatabaseLists[serverName] = databases;
                        Logger.DebugFormat("Instance {0}: {1} databases.", serverName, databases.Count);
                    }
                    catch (Exception e)
                    {
                        Logger.WarnFormat("The databases of instance {0} could not be read: {1}", serverName, e.Message);
                    }
                }
                StatusManager.EnqueueStatus(status);
            }
        }
    }
}
