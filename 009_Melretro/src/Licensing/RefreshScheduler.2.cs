using System;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Service.Management;

using SqlConnection = System.Data.SqlClient.SqlConnection;

namespace Licensing
{
    internal static partial class RefreshScheduler
    {
        /// <summary>
        /// True while the repository reports maintenance running (its shared data value
        /// <see cref="SharedConstants.RepositoryMaintenance_IsMaintenanceRunning_Name"/>); false when
        /// it is not set or the repository cannot be reached.
        /// </summary>
        internal static bool GetTotalsForStatus()
        {
            SqlConnection connection;
            if (!ServiceCore.Service.Configuration.TryRepositoryConnection(out connection))
                return false;

            using (connection)
            {
                try
                {
                    bool running;
                    return RepositoryRegistry.TryGetValue(connection, SharedConstants.RepositoryMaintenance_IsMaintenanceRunning_Name, out running) && running;
                }
                catch (Exception ex)
                {
                    Logger.DebugFormat("Could not read the repository maintenance state.  {0}", ex.Message);
                    return false;
                }
            }
        }
    }
}
