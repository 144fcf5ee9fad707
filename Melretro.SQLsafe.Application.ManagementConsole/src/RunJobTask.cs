/*
 * Starts an existing SQL Server Agent job for a policy by calling msdb.dbo.sp_start_job with the
 * job's id over the job's connection. The task's name is built from the job's operation type and
 * server. The post-condition reports only whether the start call returned without error. It does
 * not report whether the job itself succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using SQLsafe = Melretro.SQLsafe;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class RunJobTask : PolicyTask
    {
        private SQLsafe.Application.ManagementConsole.PolicyJobInfo parentJob;
        protected List<SQLsafe.Application.ManagementConsole.PolicyJobPart> jobInfoItems;

        private bool jobStarted;

        public RunJobTask(IPolicyModel model, SQLsafe.Application.ManagementConsole.PolicyJobInfo jobInfo)
            : base(model, jobInfo.InstanceInfo.SqlServerName)
        {
            // For a backup job whose BackupOperationType is Full, the label becomes "full backup";
            // every non-backup job is labelled "restore".
            string operation = (jobInfo.OperationType == SQLsafe.Application.ManagementConsole.PolicyOperationType.Backup) ?
                    jobInfo.BackupOperationType.ToString().ToLower() + " backup" :
                    "restore";

            this.Name = string.Format("Run {0} job on {1}", operation, jobInfo.InstanceInfo.SqlServerName);

            this.jobInfoItems = new List<SQLsafe.Application.ManagementConsole.PolicyJobPart>();
            this.parentJob = jobInfo;
            this.jobStarted = false;

            this.RequiresCurrentAgent = false;
            this.Message = "Click \"Start\" to continue.";
        }


        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings)
        {
            // Throws before any connection is opened, so an empty id never reaches the server.
            if (this.parentJob.JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot run job {0} on {1} because JobId id is empty.",
                this.parentJob.JobName, this.parentJob.ConnectionInfo.InstanceName));
            }

            try
            {
                // The using block closes the connection even when the call throws.
                using (SqlConnection conn = SQLsafe.Shared.SqlServerHelper.OpenConnection(this.parentJob.ConnectionInfo))
                {
                    string sql = string.Format("EXEC msdb.dbo.sp_start_job @job_id = '{0}'", this.parentJob.JobId);

                    // sp_start_job returns once the job has been started, not when it finishes.
                    SQLsafe.Shared.SqlServerHelper.ExecuteScalar(conn, sql);

                    this.jobStarted = true;
                }
            }
            catch (Exception ex)
            {
                // Unlike the restore task, errors are rethrown to the caller instead of being
                // recorded in settings.
                this.jobStarted = false;
                throw ex;
            }
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings)
        {
            // True only if the start call completed in this run.
            return this.jobStarted;
        }

    }
}
