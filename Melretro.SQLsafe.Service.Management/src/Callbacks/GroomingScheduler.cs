using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Service.Management;

namespace Callbacks
{
    /// <summary>
    /// Grooms the repository: every few seconds it reads the grooming settings from the repository
    /// and, once in each daily grooming window, deletes the statuses and history older than the
    /// settings keep (ms_GroomRepository, a number of statuses at a time, until none is left or the
    /// window closes).
    /// </summary>
    internal static class GroomingScheduler
    {
        private const int DefaultIntervalInSeconds = 5;
        private const string sp_ms_GroomRepository = "ms_GroomRepository";

        private static volatile bool m_processing;
        private static Thread m_thread = null;
        private static ThreadStart startDelegate;

        private static Melretro.SQLsafe.Shared.Service.Management.GroomingSettings m_config = new Melretro.SQLsafe.Shared.Service.Management.GroomingSettings();

        private static PeriodicWorker m_worker;
        /// <summary>Start of the last grooming window that was groomed to its end.</summary>
        private static DateTime m_groomedWindow = DateTime.MinValue;

        internal static void Start()
        {
            m_worker = new PeriodicWorker("GroomingScheduler", "The repository could not be groomed.",
                delegate { Groom(ServiceCore.Service.Configuration); },
                delegate { return TimeSpan.FromSeconds(DefaultIntervalInSeconds); });
            m_worker.Start();
        }

        internal static void Stop(TimeSpan timeout)
        {
            m_worker.Stop(timeout);
        }

        private static void Groom(ManagementServiceConfig config)
        {
            SqlConnection connection;
            if (!config.TryRepositoryConnection(out connection))
                return;

            using (connection)
            {
                m_config.Load(connection);
                DateTime? window = m_config.GetWindowStart(DateTime.Now);
                if (!m_config.Enabled || !window.HasValue || window.Value == m_groomedWindow)
                    return;

                int total = 0;
                while (!m_worker.Stopping && m_config.GetWindowStart(DateTime.Now) == window)
                {
                    int deleted = Convert.ToInt32(SqlServerHelper.ExecuteScalarStoredProc(connection, null, config.SqlQueryTimeout, sp_ms_GroomRepository,
                        SqlServerHelper.NewParameter("@retain_days", SqlDbType.Int, m_config.RetainDays),
                        SqlServerHelper.NewParameter("@max_count", SqlDbType.Int, m_config.Number)));
                    total += deleted;
                    if (deleted < m_config.Number)
                    {
                        m_groomedWindow = window.Value;
                        Logger.InfoEvent(Logger.EventID.MS_GROOM, string.Format(
                            "The repository was groomed: {0} operation statuses older than {1} days were deleted, with the history of that time.", total, m_config.RetainDays));
                        return;
                    }
                }
            }
        }
    }
}
