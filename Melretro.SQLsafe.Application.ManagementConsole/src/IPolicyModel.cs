/*
 * Declares what a backup policy model offers the console: identity and enabled state, its
 * instances, last backup and failure times, job and sync handling, and loading and saving, on top
 * of the status tracking it inherits. PolicySyncState has two states, and NeedsUpdate is another
 * name for OutOfSync.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public interface IPolicyModel : IPolicyStatusManager
    {
        string Name { get; set; }
        IList<PolicyInstanceInfo> Instances { get; }
        bool Enabled { get; set; }
        PolicyType PolicyType { get; }
        Guid PolicyGuid { get; set; }
        int PolicyId { get; }
        int PolicyUID { get; }
        int DatabaseCount { get; }

        int[] BackupTypes { get; }
        /// <summary>
        /// Redeclares SyncState from IPolicyStatusManager with the same type, so one implementing
        /// property can serve both.
        /// </summary>
        PolicySyncState SyncState { get; }

        DateTime LastBackupTime { get; }
        string LastBackupTimeString { get; }
        DateTime LastFailureTime { get; }
        string LastFailureTimeString { get; }

        bool AutoCreateJobs { get; set; }

        bool OpenedForEdit { get; set; }
        bool IsSaved { get; }
        bool ConvertToMonitorOnlyDeleteJobs { get; set; }

        void AddJobStatus(SqlServerJobInfo job);
        List<PolicyJobInfo> GenerateJobInfoItems();
        List<PolicyJobInfo> GenerateJobInfoItems(IPolicyModel newPolicy);
        List<PolicyTask> GetResyncTasks(bool forceResync, bool forceNoCurrentAgent);
        void UpdateSyncState(bool autofix);
        IList<string> OutOfSyncMessages { get; }

        DateTime LastModified { get; }

        bool Open(int policyId);
        /// <summary>
        /// Reports success as the return value and passes a message back through the out parameter.
        /// </summary>
        bool Save(out string message);
    }

    public enum PolicySyncState
    {
        InSync,
        OutOfSync,

        /// <summary>Name used by the policy status view.</summary>
        NeedsUpdate = OutOfSync
    }
}
