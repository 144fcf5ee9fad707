using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// The single step of a policy's SQL Server Agent job: an operating-system command that runs
    /// the command-line client. Kept in msdb by sp_add_jobstep / sp_update_jobstep.
    /// </summary>
    [Serializable]
    public class PolicyJobStepInfo : PolicyJobPart
    {
        private const int StepId = 1;
        private const string Subsystem = "CmdExec";
        private static readonly Regex EncryptedArgument = new Regex(@"(-Encrypted\w*Password)\s+(""[^""]*""|\S+)", RegexOptions.IgnoreCase);

        private string stepName;
        private string command;
        private string existingCommand;
        private bool keepExistingCommandPath;

        public PolicyJobStepInfo(PolicyJobInfo parent)
            : base(parent)
        {
            spHelpCommand = "sp_help_jobstep";
            spAddCommand = "sp_add_jobstep";
            spUpdateCommand = "sp_update_jobstep";
            spDeleteCommand = "sp_delete_jobstep";
        }

        public override PolicyJobDataType JobDataType
        {
            get { return PolicyJobDataType.JobStep; }
        }

        public override string JobDataTypeString
        {
            get { return "Job step"; }
        }

        /// <summary>
        /// Gets or sets the step name; msdb keeps at most 128 characters.
        /// </summary>
        public string StepName
        {
            get { return stepName; }
            set
            {
                stepName = value;
                EnforceLength(ref stepName, 128, false);
            }
        }

        public string Command
        {
            get { return command; }
            set { command = value; }
        }

        /// <summary>
        /// Gets the command the job step on the server had when it was last checked or loaded.
        /// </summary>
        public string ExistingCommand
        {
            get { return existingCommand; }
        }

        /// <summary>
        /// Gets or sets a value indicating that the executable path of the existing command is
        /// kept when the command is written.
        /// </summary>
        public bool KeepExistingCommandPath
        {
            get { return keepExistingCommandPath; }
            set { keepExistingCommandPath = value; }
        }

        protected override void SaveData(SqlConnection connection)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spAddCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@step_id", SqlDbType.Int, StepId),
                SqlServerHelper.NewParameter("@step_name", SqlDbType.NVarChar, stepName ?? String.Empty),
                SqlServerHelper.NewParameter("@subsystem", SqlDbType.NVarChar, Subsystem),
                SqlServerHelper.NewParameter("@command", SqlDbType.NVarChar, command ?? String.Empty));
        }

        protected override void UpdateData(SqlConnection connection)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spUpdateCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@step_id", SqlDbType.Int, StepId),
                SqlServerHelper.NewParameter("@step_name", SqlDbType.NVarChar, stepName ?? String.Empty),
                SqlServerHelper.NewParameter("@command", SqlDbType.NVarChar, command ?? String.Empty));
        }

        protected override void LoadData(SqlConnection connection)
        {
            DataRow row = GetStepRow(connection);
            if (row != null)
            {
                StepName = ReadColumn<string>("step_name", row);
                command = ReadColumn<string>("command", row);
                existingCommand = command;
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, spDeleteCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@step_id", SqlDbType.Int, StepId));
        }

        /// <summary>
        /// Compares the step on the server with this one; the command path is ignored when the
        /// existing path is to be kept.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            DataRow row;
            try
            {
                row = GetStepRow(connection);
            }
            catch (SqlException)
            {
                // sp_help_jobstep raises an error for an unknown job.
                return PolicyJobExistenceType.NotExists;
            }
            if (row == null)
                return PolicyJobExistenceType.NotExists;

            existingCommand = ReadColumn<string>("command", row);
            string expected = command ?? String.Empty;
            if (keepExistingCommandPath)
            {
                string path = CliScriptGenerator.ScrapeExecutablePath(existingCommand);
                if (!String.IsNullOrEmpty(path))
                    expected = CliScriptGenerator.UpdateExecutablePath(expected, path);
            }

            bool same = String.Equals(ReadColumn<string>("step_name", row) ?? String.Empty, stepName ?? String.Empty)
                        && String.Equals(WithoutSecrets(existingCommand), WithoutSecrets(expected));
            return same ? PolicyJobExistenceType.Exists : PolicyJobExistenceType.ExistsMismatch;
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobStepInfo other = info as PolicyJobStepInfo;
            if (ReferenceEquals(other, null))
                return false;
            return String.Equals(stepName, other.stepName) && String.Equals(command, other.command);
        }

        /// <summary>
        /// The command without the values of its encrypted passwords: a secret reads differently
        /// each time it is encrypted, so those values cannot be compared.
        /// </summary>
        private static string WithoutSecrets(string command)
        {
            return EncryptedArgument.Replace(command ?? String.Empty, "$1");
        }

        private DataRow GetStepRow(SqlConnection connection)
        {
            DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, spHelpCommand,
                SqlServerHelper.NewParameter("@" + paramJobId, SqlDbType.UniqueIdentifier, JobId),
                SqlServerHelper.NewParameter("@step_id", SqlDbType.Int, StepId));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }
    }
}
