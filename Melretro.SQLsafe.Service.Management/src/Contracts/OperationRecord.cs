/*
 * Keeps one operation's result for the policy monitor and derives two keys from it: a
 * server-instance name, and a statistic type packed from the operation kind and the backup kind.
 */
using System;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Contracts
{
    /// <summary>
    /// An operation's result as the policy monitor keeps it: where it ran, on which database, of
    /// which kind, with which status and when.
    /// </summary>
    internal sealed class OperationRecord
    {
        private readonly string m_serverName;
        private readonly string m_instanceName;
        private readonly OperationType m_operationType;
        private readonly BackupType m_backupType;

        public OperationRecord(string serverName, string instanceName, string databaseName, OperationType operationType, BackupType backupType,
            OperationStatusCode statusCode, DateTime startTime, int utcOffsetHours)
        {
            m_serverName = serverName;
            m_instanceName = instanceName;
            m_operationType = operationType;
            m_backupType = backupType;
            DatabaseName = databaseName;
            StatusCode = statusCode;
            StartTime = startTime;
            UtcOffsetHours = utcOffsetHours;
        }

        public string DatabaseName { get; private set; }

        public OperationStatusCode StatusCode { get; private set; }

        public DateTime StartTime { get; private set; }

        public int UtcOffsetHours { get; private set; }

        /// <summary>SERVER for a default instance, SERVER\INSTANCE otherwise.</summary>
        public string GetServerInstance()
        {
            // A null, empty or MSSQLSERVER instance (in any case) is the default instance. Server
            // SQL1 with mssqlserver gives SQL1, and with DEV gives SQL1\DEV.
            return string.IsNullOrEmpty(m_instanceName) || m_instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                ? m_serverName
                : m_serverName + @"\" + m_instanceName;
        }

        public DatabaseStatisticType GetStatisticType()
        {
            // The operation type goes above the low four bits and the backup type into them:
            // operation 2 with backup 3 gives (2 << 4) + 3 = 35. This stays distinct only while
            // the backup type is below 16.
            return (DatabaseStatisticType)(((int)m_operationType << 4) + (int)m_backupType);
        }
    }
}
