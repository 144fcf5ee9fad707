/*
 * Brings the backup service up and down under m_lock, with m_serviceStarted making repeated Start
 * or Stop calls return at once. Start reads the registry configuration, sets logging from it,
 * watches the key for changes, then starts the status, background, licence, queue, state and
 * polling parts before publishing the remoted objects on the TCP channel. Stop clears the flag and
 * takes remoting down before the worker parts, so clients lose access before the queue aborts its
 * operations. OnConfigurationChanged swaps m_config under the same lock and raises
 * s_configurationUpdated outside it.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using Microsoft.Win32;
using BackupTasks;
using DecompressionFilters;
using Devices;
using Melretro.SQLsafe.Service.Backup;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Reporting
{
    /// <summary>
    /// Start and stop of the backup service. Start: logger, configuration from the registry and
    /// its change monitor, status queue and its forwarding to the management service, licences,
    /// operation queue, the polling, background and state threads, then the remoting channels
    /// with the remoted objects. Stop undoes it in reverse.
    /// </summary>
    internal sealed partial class ConfigProvider
    {
        /// <summary>Name of the agent's state file, in the status cache folder.</summary>
        private const string StateFileName = "BackupServiceState.bin";

        /// <summary>SQL Server client aliases (name = "DBMSSOCN,host,port"), as SQL Server's client tools keep them.</summary>
        private const string SqlClientAliasKey = @"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo";

        /// <summary>Optional SQL login of the agent (SQL Server authentication); without it the service account is used.</summary>
        private const string BackupAgentKey = @"Software\Melretro\SQLsafe\Backup Agent";

        /// <summary>
        /// Published under two well-known names, and its lease is renewed by m_sponsor.
        /// </summary>
        private BackupRemotable m_remotable;
        private BackupServiceManager m_manager;
        /// <summary>
        /// Outlives Stop and is disposed only by Dispose(true), so the stop message is still
        /// logged.
        /// </summary>
        private IDisposable m_loggerScope;
        private ClientSponsor m_sponsor;

        internal static ConfigProvider GetInstance()
        {
            return s_instance;
        }

        /// <summary>
        /// Reads the registry directly whenever m_config is null, as it is before the first Start.
        /// </summary>
        internal BackupServiceConfig GetBackupServiceConfig()
        {
            lock (m_lock)
            {
                return m_config ?? RegistrySettings.BackupService.BackupServiceConfig;
            }
        }

        public void Start()
        {
            lock (m_lock)
            {
                // A second Start returns here, so nothing is registered or published twice.
                if (m_serviceStarted)
                {
                    return;
                }

                // The logger comes first so every later step can log its failures.
                m_loggerScope = Logger.Initialize(Logger.EventApplication.BackupService, SharedConstants.BackupServiceName, true, false, true);

                m_config = RegistrySettings.BackupService.BackupServiceConfig;
                Logger.SetDebugMode(m_config.DebugFlag, m_config.LogFileRecycleLimit, m_config.LogFileSizeLimit);
                m_osVersion = Environment.OSVersion;
                m_processorCount = Environment.ProcessorCount;
                // Whole gigabytes, truncated: a MemTotal of 16384000 kB gives 16777216000 bytes,
                // 15.625 GB, stored as 15; unknown memory gives 0.
                m_ramInGigabytes = GetPhysicalMemory() / (1024L * 1024L * 1024L);

                // m_serviceStarted is still false until the end of Start, so
                // OnConfigurationChanged ignores changes that arrive during startup.
                m_registryMonitor = RegistrySettings.BackupService.NotifyOnChange(OnConfigurationChanged, true);

                // A resolver that is already set is kept.
                if (SqlServerHelper.NetworkNameResolver == null)
                {
                    SqlServerHelper.NetworkNameResolver = ResolveSqlClientAlias;
                }

                StatusManager.Initialize(m_config, true);
                BackgroundControl.Instance.Start();

                LicenseTokenCache.GetInstance().Load();

                // OperationQueue.Start raises a limit below 1 to 1 and starts the worker thread
                // only if it is not already running.
                OperationQueue.GetInstance().Start(m_config.MaxNumberConcurrentOperations);
                StateControl.Instance.Start(Path.Combine(m_config.StatusCacheDir, StateFileName));
                PollingControl.GetInstance().Start();

                // The channel must exist before objects are marshaled onto it.
                ServiceHelper.RegisterServerChannel(SharedConstants.BackupServerRemotingName, ServicePorts.Instance.BackupServerTcpPort);
                m_remotable = new BackupRemotable();
                // Both names bind to the same instance, so clients using either share its state.
                RemotingServices.Marshal(m_remotable, SharedConstants.BackupRemotableWellKnownName);
                RemotingServices.Marshal(m_remotable, SharedConstants.BackupRemotableWellKnownNameOpen);
                m_manager = new BackupServiceManager();
                RemotingServices.Marshal(m_manager, SharedConstants.BackupServiceManagerWellKnownName);
                RemotingServices.Marshal(m_manager, SharedConstants.BackupServiceManagerWellKnownNameOpen);
                // The published objects live as long as the service: their leases are renewed.
                m_sponsor = new ClientSponsor(TimeSpan.FromMinutes(10));
                m_sponsor.Register(m_remotable);

                // Set last, so a failed step above leaves the service marked as stopped and a
                // later Start tries everything again.
                m_serviceStarted = true;
                Logger.InfoFormat("{0} {1} started on TCP port {2}.", SharedConstants.BackupServiceName,
                    typeof(ConfigProvider).Assembly.GetName().Version, ServicePorts.Instance.BackupServerTcpPort);
                Logger.DebugFormat("Configuration:{0}{1}", Environment.NewLine, m_config);
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                if (!m_serviceStarted)
                {
                    return;
                }
                // Cleared first, so a configuration change that waits for m_lock finds the service
                // stopped and returns.
                m_serviceStarted = false;

                // The sponsor is closed before disconnecting so it stops renewing a lease on an
                // object that is going away.
                if (m_sponsor != null)
                {
                    m_sponsor.Close();
                    m_sponsor = null;
                }
                if (m_remotable != null)
                {
                    RemotingServices.Disconnect(m_remotable);
                    m_remotable = null;
                }
                if (m_manager != null)
                {
                    RemotingServices.Disconnect(m_manager);
                    m_manager = null;
                }
                // Remoting is torn down before the workers, so no client can submit or query while
                // the queue is aborting.
                ServiceHelper.UnregisterServerChannel(SharedConstants.BackupServerRemotingName);

                // OperationQueue.Stop aborts every queued and running operation and waits up to 30
                // seconds for its worker thread.
                PollingControl.GetInstance().Stop();
                OperationQueue.GetInstance().Stop();
                StateControl.Instance.Stop();
                BackgroundControl.Instance.Stop();
                StatusManager.Shutdown();

                if (m_registryMonitor != null)
                {
                    m_registryMonitor.Dispose();
                    m_registryMonitor = null;
                }

                Logger.InfoFormat("Service stopped at {0}", DateTime.Now);
            }
        }

        /// <summary>
        /// The connection to a SQL Server instance of this machine: the agent's SQL login when one
        /// is configured (SqlUsername, SqlPassword under the Backup Agent key), else the service
        /// account (integrated security).
        /// </summary>
        internal SqlServerConnectionInfo GetSqlConnectionInfo(string sqlServerName)
        {
            // Both stay null when the key is missing, which selects integrated security below.
            string user = null;
            string password = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BackupAgentKey, false))
            {
                if (key != null)
                {
                    user = key.GetValue("SqlUsername") as string;
                    password = key.GetValue("SqlPassword") as string;
                }
            }
            // An empty or missing user name means integrated security; a user with no password
            // value gets an empty password, and master is always the database.
            return string.IsNullOrEmpty(user)
                ? new SqlServerConnectionInfo(sqlServerName, "master", SecurityModel.Integrated, null, null)
                : new SqlServerConnectionInfo(sqlServerName, "master", SecurityModel.User, user, password ?? string.Empty);
        }

        /// <summary>"host,port" of a SQL Server client alias (DBMSSOCN = TCP/IP), or null when the name has none.</summary>
        private static string ResolveSqlClientAlias(string sqlServerName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SqlClientAliasKey, false))
            {
                // A missing key and a missing value both end in null.
                string alias = key == null ? null : key.GetValue(sqlServerName) as string;
                if (string.IsNullOrEmpty(alias))
                {
                    return null;
                }
                // "DBMSSOCN,sqlhost,1433" gives "sqlhost,1433", "DBMSSOCN,sqlhost" gives
                // "sqlhost", and any other prefix gives null.
                string[] parts = alias.Split(',');
                if (parts.Length >= 2 && string.Equals(parts[0], "DBMSSOCN", StringComparison.OrdinalIgnoreCase))
                {
                    return parts.Length >= 3 ? parts[1] + "," + parts[2] : parts[1];
                }
                return null;
            }
        }

        /// <summary>Installed memory in bytes (from /proc/meminfo), 0 when unknown.</summary>
        private static long GetPhysicalMemory()
        {
            try
            {
                if (File.Exists("/proc/meminfo"))
                {
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemTotal:"))
                        {
                            // "MemTotal:       16384000 kB" splits into "MemTotal:", "16384000"
                            // and "kB"; the kB value is multiplied by 1024 to give bytes.
                            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            return long.Parse(parts[1]) * 1024L;
                        }
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reloads the configuration after a registry change. Running operations keep the
        /// configuration they started with; the change applies to new ones.
        /// </summary>
        private void OnConfigurationChanged(object sender, EventArgs e)
        {
            // The handler is copied under the lock and invoked after it is released, so
            // subscribers run without m_lock held.
            EventHandler handler;
            lock (m_lock)
            {
                if (!m_serviceStarted)
                {
                    return;
                }
                try
                {
                    // A failed read keeps the previous m_config and skips the wake-up and the
                    // notification.
                    m_config = RegistrySettings.BackupService.BackupServiceConfig;
                    Logger.SetDebugMode(m_config.DebugFlag, m_config.LogFileRecycleLimit, m_config.LogFileSizeLimit);
                }
                catch (Exception x)
                {
                    Logger.Error(x);
                    return;
                }
                handler = s_configurationUpdated;
            }
            Logger.Info("Backup service configuration change is pending, and will be applied when service is idle.");
            // Wakes the background thread so the new configuration is acted on promptly.
            BackgroundControl.Instance.Wake();
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Dispose(bool disposing)
        {
            // The disposing path does the full Stop and then releases the logger scope.
            if (disposing)
            {
                Stop();
                if (m_loggerScope != null)
                {
                    m_loggerScope.Dispose();
                    m_loggerScope = null;
                }
            }
            else if (m_registryMonitor != null)
            {
                // When called without disposing, only the registry watch is released.
                m_registryMonitor.Dispose();
            }
        }
    }
}
