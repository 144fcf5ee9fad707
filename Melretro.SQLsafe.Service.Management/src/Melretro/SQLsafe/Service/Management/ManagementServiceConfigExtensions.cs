using System;
using System.Data.SqlClient;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;

namespace Melretro.SQLsafe.Service.Management
{
    /// <summary>
    /// What the management service does with its configuration: reach the repository it names and
    /// log it.
    /// </summary>
    internal static class ManagementServiceConfigExtensions
    {
        /// <summary>True when the repository settings are complete and a connection to it opens.</summary>
        internal static bool IsRepositoryAvailable(this ManagementServiceConfig config)
        {
            SqlServerConnectionInfo info;
            return config != null && config.TryGetRepositoryConnectionInfo(out info) && SqlServerHelper.Ping(info);
        }

        /// <summary>
        /// Opens a connection to the repository; false (and no connection) when the settings are
        /// incomplete or the repository cannot be reached. The caller disposes the connection.
        /// </summary>
        internal static bool TryRepositoryConnection(this ManagementServiceConfig config, out SqlConnection connection)
        {
            connection = null;
            SqlServerConnectionInfo info;
            if (config == null || !config.TryGetRepositoryConnectionInfo(out info))
                return false;

            try
            {
                connection = SqlServerHelper.OpenConnection(info);
                return true;
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Could not connect to the repository {0} on {1}.  {2}", config.DatabaseName, config.ServerInstance, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the configuration summary to the log; <paramref name="reconfigured"/> marks a
        /// configuration that replaced the one the service started with.
        /// </summary>
        internal static void WriteManagementServiceConfig(this ManagementServiceConfig config, bool reconfigured)
        {
            if (reconfigured)
                Logger.InfoEvent(Logger.EventID.MS_RECONFIG, "The Management Service configuration has changed.\n" + config);
            else
                Logger.Info(config.ToString());
        }
    }
}
