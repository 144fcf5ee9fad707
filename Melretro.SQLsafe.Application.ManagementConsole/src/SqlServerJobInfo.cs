/*
 * Describes one job on a SQL Server instance for a given backup type, together with its creation
 * status and status message. It serves as an IPolicyJobOwner: a PolicyJobInfo it owns reads and
 * writes the job id through the explicit JobGuid property, which uses the same field as the public
 * JobId. The instance name and backup type are fixed at construction, and the name and description
 * setters turn null into an empty string. Matches decides whether two descriptions refer to the
 * same job.
 */
using System;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class SqlServerJobInfo : IPolicyJobOwner
    {
        /// <summary>
        /// A new description starts in the Working status.
        /// </summary>
        private JobCreationStatus creationStatus = JobCreationStatus.Working;
        private String statusMessage = String.Empty;
        private Guid jobId = Guid.Empty;
        private readonly string instanceName;
        private readonly BackupType backupType;
        private String jobName = String.Empty;
        private String jobDescription = String.Empty;

        public SqlServerJobInfo(string instanceName, BackupType backupType)
        {
            this.instanceName = instanceName;
            this.backupType = backupType;
        }

        public JobCreationStatus CreationStatus
        {
            get { return this.creationStatus; }
            set { this.creationStatus = value; }
        }
        public string StatusMessage
        {
            get { return this.statusMessage; }
            set { this.statusMessage = value; }
        }
        public Guid JobId
        {
            get { return this.jobId; }
            set { this.jobId = value; }
        }
        public string InstanceName
        {
            get { return instanceName; }
        }
        public BackupType BackupType
        {
            get { return backupType; }
        }
        public String BackupTypeString
        {
            get
            {
                // Any backup type not listed here yields an empty string.
                switch (backupType)
                {
                    case BackupType.Full: 
                        return "Full";
                    case BackupType.Diff:
                        return "Diff";
                    case BackupType.Log: 
                        return "Log";
                    case BackupType.File:
                        return "File";
                    default: 
                        return String.Empty;
                }
            }
        }
        
        public String JobName
        {
            get { return jobName; }
            set { jobName = value ?? String.Empty; }
        }
        
        public String JobDescription
        {
            get { return jobDescription; }
            set { jobDescription = value ?? String.Empty; }
        }

        /// <summary>
        /// Copies every field into a new object. A null status message becomes "" in the copy,
        /// while a non-empty message is duplicated as a separate string instance.
        /// </summary>
        public SqlServerJobInfo Clone()
        {
            return new SqlServerJobInfo(instanceName, backupType)
                       {
                           JobId = jobId, 
                           StatusMessage = String.IsNullOrEmpty(statusMessage) ? "" : String.Copy(statusMessage),
                           CreationStatus = creationStatus,
                           JobName = this.JobName, 
                           JobDescription = this.JobDescription
                       };
        }
        
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, two descriptions match when their ids are
        /// equal, or when the instance name and job name both match ignoring case and the backup
        /// types are equal. Two unsaved descriptions, both with Guid.Empty ids, therefore match
        /// whatever their names. The other object's instance name must not be null, because Equals
        /// is called on it.
        /// </summary>
        public bool Matches(SqlServerJobInfo other)
        {
            return other != null && (other.jobId == jobId ||
                                     other.instanceName.Equals(instanceName, StringComparison.CurrentCultureIgnoreCase) &&
                                     other.backupType.Equals(backupType) &&
                                     other.jobName.Equals(jobName, StringComparison.CurrentCultureIgnoreCase));
        }

        #region IPolicyJobOwner Members
        /// <summary>
        /// Implemented explicitly, so it is reachable only through the interface. It shares the
        /// jobId field with JobId, so a PolicyJobInfo that changes its JobId also changes this
        /// object's JobId.
        /// </summary>
        Guid IPolicyJobOwner.JobGuid
        {
            get { return jobId; }
            set { jobId = value; }
        }
        #endregion
    }
}
