/*
 * Base class for the pieces of a PolicyJobInfo. Each part keeps a reference to its parent and
 * forwards the connection details, job name, id, operation type, backup type and instance
 * information to it, so all parts of one job share those values. A part adds its own existence
 * state. CheckExistence refreshes that state by opening a connection and calling the subclass's
 * CheckExistenceData, and ExistenceTypeString gives it as readable text. GetSqlServerJobInfo
 * builds a job description for the parent's instance.
 */
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [System.Serializable]
    public abstract class PolicyJobPart : PolicyJobBase
    {
        private readonly PolicyJobInfo parent;
        private PolicyJobExistenceType existenceType;
        
        public abstract PolicyJobDataType JobDataType { get; }
        public abstract string JobDataTypeString { get; }

        public PolicyJobPart(PolicyJobInfo parent)
        {
            this.parent = parent;
            // Reported as Exists until CheckExistence has been called or the property is set.
            this.existenceType = PolicyJobExistenceType.Exists;
        }
        
        public override SqlServerConnectionInfo ConnectionInfo
        {
            get { return parent.ConnectionInfo; }
            // Setting this replaces the parent's connection, which changes it for every sibling
            // part as well.
            set { parent.ConnectionInfo = value; }
        }

        public PolicyJobInfo Parent
        {
            get { return parent; }
        }
        public PolicyJobExistenceType ExistenceType
        {
            get { return existenceType; }
            set { existenceType = value; }
        }
        public string ExistenceTypeString
        {
            get
            {
                // Any state not listed here yields an empty string.
                switch (existenceType)
                {
                    case PolicyJobExistenceType.Exists:
                        return "Exists";
                    case PolicyJobExistenceType.ExistsMismatch:
                        return "Does not match";
                    case PolicyJobExistenceType.NotExists:
                        return "Does not exist";
                    case PolicyJobExistenceType.ExistsOtherPolicy:
                        return "Exists, part of another policy";
                }
                return string.Empty;
            }
        }
        public string JobName
        {
            get { return parent.JobName; }
        }
        public System.Guid JobId
        {
            get { return parent.JobId; }
        }
        public PolicyOperationType OperationType
        {
            get { return parent.OperationType; }
        }
        public Melretro.SQLsafe.Shared.Service.Backup.BackupType BackupOperationType
        {
            get { return parent.BackupOperationType; }
        }
        public PolicyWizardModelInstanceInfo InstanceInfo
        {
            get { return parent.InstanceInfo; }
        }

        /// <summary>
        /// When the check succeeds, its result is stored in ExistenceType and returned. When it
        /// fails, Exists is returned but the stored state is left unchanged. A null connection
        /// throws before the try block.
        /// </summary>
        public PolicyJobExistenceType CheckExistence()
        {
            if (ConnectionInfo == null)
                throw new System.ApplicationException("PolicyJobInfo.CheckExistence(): connectionInfo cannot be null.");

            try
            {
                using (System.Data.SqlClient.SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    existenceType = CheckExistenceData(connection);
                    return existenceType;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Debug("PolicyJobInfo.CheckExistence: " + ex.Message);
                return PolicyJobExistenceType.Exists; // Exists=default: we don't want errors introducing duplicates
            }
        }
        
        public SqlServerJobInfo GetSqlServerJobInfo()
        {
            // Throws NullReferenceException if the parent's InstanceInfo has not been set. The
            // object it returns is a separate snapshot: it copies the id and name as they are now
            // and does not follow later changes.
            return new SqlServerJobInfo(parent.InstanceInfo.SqlServerName, parent.BackupOperationType)
                          {
                              JobId = this.parent.JobId,
                              JobName = this.parent.JobName
                          };
        }
    }
}
