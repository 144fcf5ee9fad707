/*
 * Holds a policy's SQL Server Agent job definition: the job name from its owner, a description and
 * an enabled flag. It maps this definition onto msdb stored procedures through the PolicyJobPart
 * hooks. SaveData creates the job, writes the id that msdb assigns back to the parent, and
 * registers the job on the local server. UpdateData, LoadData and DeleteData then address the job
 * by that id. CheckExistenceData compares the server's row with this object to tell apart a
 * matching job, a mismatched one, another policy's job and a missing one, while Equals compares
 * the same three values in memory.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// The definition of a policy's SQL Server Agent job (name, description, enabled flag), kept
    /// in msdb by sp_add_job / sp_update_job / sp_delete_job under the policy's job id.
    /// </summary>
    [Serializable]
    public class PolicyJobMetaInfo : PolicyJobPart
    {
        /// <summary>
        /// The Description setter caps this at 512 characters, and LoadData goes through that
        /// setter too.
        /// </summary>
        private string description;
        private bool enabled;

        public PolicyJobMetaInfo(PolicyJobInfo parent)
            : base(parent)
        {
            spHelpCommand = "sp_help_job";
            spAddCommand = "sp_add_job";
            spUpdateCommand = "sp_update_job";
            spDeleteCommand = "sp_delete_job";
            // A new job is enabled unless it is told otherwise.
            enabled = true;
        }

        public override PolicyJobDataType JobDataType
        {
            get { return PolicyJobDataType.JobMeta; }
        }

        public override string JobDataTypeString
        {
            get { return "Job"; }
        }

        /// <summary>
        /// Gets or sets the job description; msdb keeps at most 512 characters.
        /// </summary>
        public string Description
        {
            get { return description; }
            set
            {
                description = value;
                // The limit is applied on each assignment, including when the value is loaded from
                // the server.
                EnforceLength(ref description, 512, false);
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        protected override void SaveData(SqlConnection connection)
        {
            // InputOutput lets sp_add_job return the id it assigns through this same parameter.
            SqlParameter jobId = SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId, ParameterDirection.InputOutput);
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spAddCommand,
                SqlServerHelper.NewParameter("@" + paramJobName, SqlDbType.NVarChar, JobName),
                SqlServerHelper.NewParameter("@enabled", SqlDbType.TinyInt, enabled ? 1 : 0),
                SqlServerHelper.NewParameter("@description", SqlDbType.NVarChar, description ?? String.Empty),
                jobId);
            // sp_add_job gives a new job its id; the owner keeps it for the step, the schedule
            // and the policy's job list.
            Parent.JobId = (Guid)jobId.Value;
            // sp_add_jobserver needs the job that sp_add_job just created, and "(local)" targets
            // the Agent on the instance this connection reaches.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "sp_add_jobserver",
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, "(local)"));
        }

        protected override void UpdateData(SqlConnection connection)
        {
            // @new_name applies a changed JobName to the same job, which is found by its id.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spUpdateCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@new_name", SqlDbType.NVarChar, JobName),
                SqlServerHelper.NewParameter("@enabled", SqlDbType.TinyInt, enabled ? 1 : 0),
                SqlServerHelper.NewParameter("@description", SqlDbType.NVarChar, description ?? String.Empty));
        }

        protected override void LoadData(SqlConnection connection)
        {
            DataRow row = GetJobRow(connection);
            if (row != null)
            {
                Description = ReadColumn<string>("description", row);
                // The description goes through the property so the 512-character cap holds, and
                // enabled counts any non-zero value as true.
                enabled = Convert.ToInt32(row["enabled"]) != 0;
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spDeleteCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId));
        }

        /// <summary>
        /// A job with this id that matches name, description and enabled flag exists; with other
        /// values it exists but mismatches. Without it, a job of the same name belongs to another
        /// policy.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            // sp_help_job raises an error for an unknown job.
            DataRow row;
            // The job is looked up by id first; an error from that lookup is treated like an empty
            // result.
            try
            {
                row = GetJobRow(connection);
            }
            catch (SqlException)
            {
                row = null;
            }
            if (row == null)
            {
                // If no job has this id but a lookup by name returns without an error, a job with
                // this name belongs to another policy; if that lookup also fails, the job does not
                // exist.
                try
                {
                    SqlServerHelper.ExecuteStoredProcedureQuery(connection, spHelpCommand,
                        SqlServerHelper.NewParameter("@" + paramJobName, SqlDbType.NVarChar, JobName));
                    return PolicyJobExistenceType.ExistsOtherPolicy;
                }
                catch (SqlException)
                {
                    return PolicyJobExistenceType.NotExists;
                }
            }

            // The name is compared case-insensitively in the current culture, and a null
            // description equals an empty one; for example, a server name "NIGHTLY" matches
            // JobName "Nightly".
            bool same = String.Equals(ReadColumn<string>("name", row), JobName, StringComparison.CurrentCultureIgnoreCase)
                        && String.Equals(ReadColumn<string>("description", row) ?? String.Empty, description ?? String.Empty)
                        && (Convert.ToInt32(row["enabled"]) != 0) == enabled;
            return same ? PolicyJobExistenceType.Exists : PolicyJobExistenceType.ExistsMismatch;
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobMetaInfo other = info as PolicyJobMetaInfo;
            if (ReferenceEquals(other, null))
                return false;
            // Unlike the server check, these comparisons are ordinal and case-sensitive, and a
            // null description differs from an empty one.
            return String.Equals(JobName, other.JobName)
                   && String.Equals(description, other.description)
                   && enabled == other.enabled;
        }

        private DataRow GetJobRow(SqlConnection connection)
        {
            DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, spHelpCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId));
            // Only the first row is used; an empty result gives null.
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }
    }
}
