using System;
using System.Data;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Service.Management;

using Callbacks;

using SqlConnection = System.Data.SqlClient.SqlConnection;

namespace Licensing
{
    /// <summary>
    /// Keeps the service bound to its repository: every heartbeat
    /// (<see cref="SharedConstants.RepositoryMaintenance_Heartbeat_Lifespan"/> seconds, or at once when
    /// the configuration changes) it connects to the repository of the configuration in force and
    /// reads its totals (whether maintenance runs); when that configuration is not the one it last
    /// bound to, or <see cref="TimeBetweenBindingAttempts"/> seconds have passed, it binds again and
    /// refreshes the licences the repository holds (each checked and its state logged).
    /// </summary>
    internal static partial class RefreshScheduler
    {
        private const string sp_ms_EnumLicenses = "ms_EnumLicenses";

        /// <summary>Days before expiry from which an expiring licence is logged as a warning.</summary>
        private const int ExpirationWarningDays = 14;

        private static PeriodicWorker m_worker;
        private static volatile bool m_maintenanceRunning;
        private static ManagementServiceState m_state;

        internal static void Start(ManagementServiceState state)
        {
            m_state = state;
            m_worker = new PeriodicWorker("RefreshScheduler", "The repository could not be refreshed.", delegate
                {
                    ManagementServiceConfig config = ServiceCore.Service.Configuration;
                    WithRepository(config, delegate(SqlConnection connection) { Refresh(connection, config); });
                },
                delegate { return TimeSpan.FromSeconds(SharedConstants.RepositoryMaintenance_Heartbeat_Lifespan); });
            m_worker.Start();
        }

        internal static void Stop(TimeSpan timeout)
        {
            m_worker.Stop(timeout);
        }

        /// <summary>Asks for a refresh now, and for a new binding (the configuration changed).</summary>
        internal static void Poll()
        {
            if (m_state != null)
                m_state.RefreshNeeded = true;
            if (m_worker != null)
                m_worker.Wake();
        }

        /// <summary>
        /// True while the repository reports maintenance running (its shared data value
        /// <see cref="SharedConstants.RepositoryMaintenance_IsMaintenanceRunning_Name"/>), as last
        /// refreshed; false when it is not set or the repository cannot be reached.
        /// </summary>
        internal static bool GetTotalsForStatus()
        {
            return m_maintenanceRunning;
        }

        /// <summary>Runs the handler with a connection to the configuration's repository; without one the totals are cleared.</summary>
        private static void WithRepository(ManagementServiceConfig config, ConnectionHandler handler)
        {
            SqlConnection connection;
            if (!config.TryRepositoryConnection(out connection))
            {
                m_maintenanceRunning = false;
                m_state.RefreshNeeded = true;
                return;
            }
            using (connection)
            {
                handler(connection);
            }
        }

        private static void Refresh(SqlConnection connection, ManagementServiceConfig config)
        {
            bool running;
            m_maintenanceRunning = RepositoryRegistry.TryGetValue(connection, SharedConstants.RepositoryMaintenance_IsMaintenanceRunning_Name, out running) && running;

            if (m_state.IsBindingDue(config.Guid, TimeSpan.FromSeconds(TimeBetweenBindingAttempts)))
            {
                RefreshLicenses(connection, config);
                m_state.Bind(config.Guid);
            }
        }

        /// <summary>Checks each licence the repository holds and logs the state of those that need attention.</summary>
        private static void RefreshLicenses(SqlConnection connection, ManagementServiceConfig config)
        {
            int count = 0;
            using (DataTable licenses = SqlServerHelper.ExecuteStoredProcedureQuery(connection, sp_ms_EnumLicenses))
            {
                foreach (DataRow row in licenses.Rows)
                {
                    string instance = (string)row["server_instance"];
                    bool isTrial, isPermanent, isExpired, isFreeEdition;
                    int days;
                    count++;
                    if (!LicenseHelper.IsLicenseValid(instance, (string)row["license_key"], out isTrial, out isPermanent, out days, out isExpired, out isFreeEdition))
                    {
                        Logger.WarnFormat("The license that the repository holds for the SQL Server instance {0} is not valid.", instance);
                        continue;
                    }

                    string edition = (isFreeEdition ? SQLsafeProductType.Free : SQLsafeProductType.Enterprise).ToString();
                    if (isExpired)
                        Logger.WarnFormat(isTrial ? SharedConstants.Info_TrialLicenseHasExpired : SharedConstants.Info_ProductionLicenseHasExpired, edition, instance);
                    else if (!isPermanent && days <= ExpirationWarningDays)
                        Logger.WarnFormat(isTrial ? SharedConstants.Info_TrialLicenseWillExpire : SharedConstants.Info_ProductionLicenseWillExpire,
                            edition, instance, days, DateTime.Today.AddDays(days).ToShortDateString());
                }
            }
            Logger.InfoFormat("The licenses of {0} SQL Server instances were refreshed from the repository {1} on {2}.", count, config.DatabaseName, config.ServerInstance);
        }
    }
}
