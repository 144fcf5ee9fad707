/*
 * Restores a database by sending a single restore operation to the backup agent named in its
 * config and polling that agent until the operation ends. Before submitting, it asks for file
 * access credentials, and it writes any credential returned into the config. Failure,
 * cancellation, skipping, an unreachable agent and exceptions all set the settings error message.
 * Most of these paths also set Abort. The post-condition is true only after a restore that
 * finished complete or complete with warnings, or whose polling stopped returning status.
 */
using System;
using System.Collections.Generic;

using SQLsafe = Melretro.SQLsafe;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Restore a database using settings contained in the backup file.
    /// </summary>
    public class FullRestoreTask : PolicyTask
    {
        /// <summary>
        /// Sent to the agent as is, apart from the Windows credentials, which may be overwritten
        /// once the user answers the prompt.
        /// </summary>
        private SQLsafe.Shared.Service.Backup.RestoreOperationConfig config;
        /// <summary>
        /// Read by IsPostConditionTrue; true only when the method reaches its end without aborting
        /// or throwing.
        /// </summary>
        private bool hasExecuted;

        public FullRestoreTask(IPolicyModel model, SQLsafe.Shared.Service.Backup.RestoreOperationConfig config)
            : base(model, config.CompleteServerInstanceName)
        {
            this.Name = string.Format("{0} restore of {1} on {2}.",
              BackupTypeDescriptor.ToString(config.BackupType),
              config.DatabaseName,
              config.CompleteServerInstanceName);

            this.config = config;

            // Sets the inherited authorization flag for this task.
            this.alwaysAuthorized = true;
        }

        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings)
        {
            // An earlier task in the run has already aborted, so no restore is attempted.
            if (settings.Abort == true)
                return;

            SQLsafe.Shared.Service.Backup.IBackupRemotable bc
                = SQLsafe.Shared.Service.Backup.BackupServiceHelper.GetBackupRemotableObject(this.config.BackupServer, SQLsafe.Shared.Service.ServicePorts.Instance.BackupServerTcpPort);

            // An unreachable agent records a message but leaves Abort unchanged.
            if (bc == null)
            {
                settings.lastErrorMessage = "Could not contact backup agent on " + this.config.BackupServer;
                return;
            }

            bool waiting = true;
            SQLsafe.Shared.Service.Backup.SimpleProgressOperationStatus[] ops;

            List<SQLsafe.Shared.Service.Backup.OperationConfig> opsList = new List<SQLsafe.Shared.Service.Backup.OperationConfig>();

            List<Guid> operationGuids = new List<Guid>();

            try
            {
                System.Net.NetworkCredential networkCredential = null;
                // Builds a starting credential only when both username and password are present;
                // otherwise the prompt starts from null.
                if (this.config.WindowsUsername != null && this.config.WindowsPassword != null)
                {
                    networkCredential = new SQLsafe.Shared.AuthToken(this.config.WindowsUsername, this.config.WindowsPassword).ToNetworkCredential();
                }

                // The handler can replace networkCredential through the ref argument; Cancel or
                // Skip stops the task before anything is submitted.
                PolicyPromptResult result = OnFileAccessCredentialsRequest(this.config.BackupServer,
                    this.config.BackupFilename, SQLsafe.Shared.Service.Backup.OperationType.Restore, ref networkCredential);
                if (result == PolicyPromptResult.Cancel || result == PolicyPromptResult.Skip)
                {
                    settings.Abort = true;
                    settings.lastErrorMessage = "Canceled: Could not access " + this.config.BackupFilename;
                    return;
                }

                if (networkCredential != null)
                {
                    // Stores the credential as Domain\UserName so that the submitted config
                    // carries what the prompt returned.
                    this.config.WindowsUsername = networkCredential.Domain + @"\" + networkCredential.UserName;
                    this.config.WindowsPassword = networkCredential.Password;
                }

                opsList.Add(this.config);
                // Submits a one-item batch; ops receives one status entry per accepted operation.
                bc.SubmitOperationBatch(opsList, out ops);

                if (ops.Length == 0)
                {
                    settings.lastErrorMessage = "Error: Operation failed to execute for unknown reason.  Check backup agent event log or status view for more information.";
                    settings.Abort = true;
                    return;
                }

                // Only this one operation is tracked, so every later status query is about it
                // alone.
                operationGuids.Add(ops[0].OperationGuid);

                // Each query passes a one-second TimeSpan, and Queued and Executing only refresh
                // the displayed state. Status codes not handled by the switch keep the loop
                // running.
                while (waiting)
                {
                    ops = bc.QueryOperationStatus(operationGuids, TimeSpan.FromSeconds(1));
                    if (ops.Length == 0)
                    {
                        // An empty status result ends the wait without setting Abort, so the task
                        // then counts as executed.
                        break;
                    }
                    switch (ops[0].StatusCode)
                    {
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.Queued:
                            UpdateState(PolicyTaskState.Working, "Queued");
                            break;
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.Executing:
                            UpdateState(PolicyTaskState.Working, string.Format("Restore {0}% complete", ops[0].Progress));
                            break;
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.Complete:
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.CompleteWithWarnings:
                            UpdateState(PolicyTaskState.Working, "Done");
                            waiting = false;
                            break;
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.Failed:
                            settings.lastErrorMessage = "Failed: " + ops[0].ResultText;
                            settings.Abort = true;
                            waiting = false;
                            break;
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.Cancelled:
                            settings.lastErrorMessage = "Canceled: " + ops[0].ResultText;
                            settings.Abort = true;
                            waiting = false;
                            break;
                        case SQLsafe.Shared.Service.Backup.OperationStatusCode.Skipped:
                            settings.lastErrorMessage = "Skipped: " + ops[0].ResultText;
                            settings.Abort = true;
                            waiting = false;
                            break;
                    }
                }

                // Failed, Cancelled and Skipped all set Abort inside the loop, and this check
                // keeps hasExecuted false for them.
                if (settings.Abort == true)
                    return;

                hasExecuted = true;
            }
            catch (Exception ex)
            {
                // Any exception from the remote calls or the prompt becomes a failed, aborted task
                // instead of propagating.
                settings.LastErrorMessage = "Failed: " + ex.Message;
                settings.Abort = true;
                hasExecuted = false;
            }
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings)
        {
            return hasExecuted;
        }
    }
}
