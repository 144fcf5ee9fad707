/*
 * Immutable record of one database's latest backup outcome: its id, last status code, times of the
 * last success and failure, and a UTC offset, all set through the private constructor, so only
 * code inside this class can create one.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public class DatabaseBackupInfo2
    {
        public readonly int DatabaseId;
        public readonly OperationStatusCode LastStatus;
        public readonly DateTime LastSuccess;
        public readonly DateTime LastFailure;
        public readonly int UtcOffset;

        private DatabaseBackupInfo2(int databaseId, OperationStatusCode lastStatus, DateTime lastSuccess, DateTime lastFailure, int utcOffset)
        {
            this.DatabaseId = databaseId;
            this.LastStatus = lastStatus;
            this.LastSuccess = lastSuccess;
            this.LastFailure = lastFailure;
            this.UtcOffset = utcOffset;
        }
    }
}
