/*
 * Models one policy job as three parts: metadata, step and schedule. Each part is a PolicyJobPart
 * constructed with this object as its parent, so all three read the connection, name, id,
 * operation type and backup type from here. Save, Update and Load pass straight through to the
 * parts in the order meta, step, schedule, and each part opens its own connection. Delete asks
 * only the meta part. The job id is not stored in this object; it lives on the IPolicyJobOwner
 * passed in. Clone makes a serialized copy and attaches a different owner to it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;


namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [Serializable]
    public class PolicyJobInfo : PolicyJobBase
    {
        private SqlServerConnectionInfo connectionInfo;
        /// <summary>
        /// Excluded from serialization, so copies made by Clone do not carry this owner; Clone
        /// assigns one explicitly.
        /// </summary>
        [NonSerialized]
        private IPolicyJobOwner owner;

        private readonly PolicyJobMetaInfo jobMeta;
        private readonly PolicyJobStepInfo jobStep;
        private readonly PolicyJobScheduleInfo jobSchedule;

        string jobName;
        private PolicyOperationType operationType;
        private BackupType backupOperationType;
        private PolicyWizardModelInstanceInfo instanceInfo;
        
        public PolicyJobInfo(SqlServerConnectionInfo connectionInfo, IPolicyJobOwner owner)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNull(owner, "owner");

            this.connectionInfo = connectionInfo;
            // Every later operation on this job or its parts therefore runs against the msdb
            // database.
            this.connectionInfo.DatabaseName = "msdb";

            this.owner = owner;
            this.jobMeta = new PolicyJobMetaInfo(this);
            this.jobStep = new PolicyJobStepInfo(this);
            this.jobSchedule = new PolicyJobScheduleInfo(this);

            // A new job starts as a full backup until the caller changes these values.
            this.operationType = PolicyOperationType.Backup;
            this.backupOperationType = BackupType.Full;
        }
        
        public PolicyJobMetaInfo Meta
        {
            get { return jobMeta; }
        }
        public PolicyJobStepInfo Step
        {
            get { return jobStep; }
        }
        public PolicyJobScheduleInfo Schedule
        {
            get { return jobSchedule; }
        }
        
        public string JobName
        {
            get { return jobName; }
            set
            {
                jobName = value;
                // The value is truncated to 128 characters without an exception and then has
                // trailing whitespace trimmed. A trimmed result can therefore be shorter than 128.
                // A null value is stored as null.
                EnforceLength(ref jobName, 128, false);
                if (!string.IsNullOrEmpty(jobName))
                    jobName = jobName.TrimEnd();
            }
        }

        public Guid JobId
        {
            // Reads and writes go through to the owner, so every part and every SqlServerJobInfo
            // built from this job sees the owner's current id.
            get { return owner.JobGuid; }
            set { owner.JobGuid = value; }
        }

        public PolicyOperationType OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }
        public BackupType BackupOperationType
        {
            get { return backupOperationType; }
            set { backupOperationType = value; }
        }
        public DatabaseStatisticType StatType
        {
            // Packs both values into one number: the operation value is shifted left four bits and
            // the backup value is added. For example, operation 1 and backup 2 give 16 + 2 = 18.
            // The two stay distinct only while the backup value is between 0 and 15.
            get { return (DatabaseStatisticType)(((int)this.operationType << 4) + (int)this.backupOperationType); }
        }
        public PolicyWizardModelInstanceInfo InstanceInfo
        {
            get { return instanceInfo; }
            set { instanceInfo = value; }
        }

        /// <summary>
        /// Each part's Save opens its own connection and logs its own failures, so a failing meta
        /// part does not stop the step and schedule parts from being saved.
        /// </summary>
        protected override void SaveData(SqlConnection connection)
        {
            jobMeta.Save();
            jobStep.Save();
            jobSchedule.Save();
        }
        protected override void UpdateData(SqlConnection connection)
        {
            jobMeta.Update();
            jobStep.Update();
            jobSchedule.Update();
        }
        protected override void LoadData(SqlConnection connection)
        {
            jobMeta.Load();
            jobStep.Load();
            jobSchedule.Load();
        }
        /// <summary>
        /// Only the meta part is asked to delete; the step and schedule parts are not called here.
        /// </summary>
        protected override void DeleteData(SqlConnection connection)
        {
            jobMeta.Delete();
        }

        public override SqlServerConnectionInfo ConnectionInfo
        {
            get { return connectionInfo; }
            set { connectionInfo = value; }
        }

        /// <summary>
        /// Existence checks are offered only per part, through PolicyJobPart.CheckExistence; the
        /// job as a whole does not support one.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Two jobs are equal when their meta, step and schedule parts are pairwise equal. Any
        /// argument that is not a PolicyJobInfo returns false.
        /// </summary>
        public override bool Equals<T>(T info)
        {
            PolicyJobInfo cmpInfo = info as PolicyJobInfo;
            if (ReferenceEquals(cmpInfo, null))
                return false;

            return
                jobMeta.Equals(cmpInfo.Meta) &&
                jobStep.Equals(cmpInfo.Step) &&
                jobSchedule.Equals(cmpInfo.Schedule);
        }

        /// <summary>
        /// After the serialized copy is made, newOwner is assigned to it, because the owner field
        /// is not serialized. The copy's JobId is then read from newOwner.
        /// </summary>
        public PolicyJobInfo Clone(IPolicyJobOwner newOwner)
        {
            ArgumentHelper.AssertNotNull(newOwner, "newOwner");
            PolicyJobInfo newInfo = ArgumentHelper.CloneSerializableObject(this);
            newInfo.owner = newOwner;
            return newInfo;
        }

        /// <summary>
        /// Lazily yields three parts per job, in the order meta, step, schedule. A null sequence
        /// throws only once enumeration begins.
        /// </summary>
        public static IEnumerable<PolicyJobPart> EnumerateParts(IEnumerable<PolicyJobInfo> infos)
        {
            foreach (var info in infos)
            {
                yield return info.Meta;
                yield return info.Step;
                yield return info.Schedule;
            }
        }
    } 
}
