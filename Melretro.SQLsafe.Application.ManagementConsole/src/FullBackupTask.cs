/*
 * Runs one full database backup on a remote backup agent and follows it until the agent reports an
 * end state. ExecutePrimaryTask first asks listeners for file access credentials for the backup
 * file and stores any credential it gets in the config. It then submits a one-element batch and
 * polls the operation's status, turning each status into a progress message through UpdateState.
 * Failures are reported through settings.lastErrorMessage and settings.Abort, and hasExecuted
 * carries the result to IsPostConditionTrue.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole {
    public class FullBackupTask : PolicyTask {
		#region Private members

		private BackupOperationConfig config;
        /// <summary>
        /// Set true once the status loop exits without an exception, whatever end status the agent
        /// gave; failed, canceled and skipped outcomes are carried by the error message and the
        /// Abort flag instead.
        /// </summary>
        private bool hasExecuted;

		#endregion
		#region Construction
		public FullBackupTask(IPolicyModel model, BackupOperationConfig config)
			: base(model, config.CompleteServerInstanceName) {

			Name = String.Format("Full backup of {0} on {1}.", config.DatabaseName, config.CompleteServerInstanceName);
			this.config = config;
            // Lets IsTaskAuthorized pass without an authorization entry for this server in the
            // settings.
            this.alwaysAuthorized = true;
		}
		#endregion

		#region Public members
        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings) {
            if (settings.Abort) {
                return;
            }

            // A null remote object means the agent could not be reached; the task returns before
            // any credential prompt, and hasExecuted keeps its earlier value.
            IBackupRemotable backupServer = BackupServiceHelper.GetBackupRemotableObject(config.BackupServer, ServicePorts.Instance.BackupServerTcpPort);
            if (backupServer == null) {
                settings.lastErrorMessage = "Could not contact backup agent on " + config.BackupServer;
                return;
            }

            bool keepWaiting = true;
            SimpleProgressOperationStatus[] opCount;

            List<OperationConfig> opConfigs = new List<OperationConfig>();
            List<Guid> opIDs = new List<Guid>();
            try
            {
                // A credential is built only when both the user name and the password are present;
                // otherwise null is passed, so the listener can supply one.
                NetworkCredential filecred = (config.WindowsUsername == null || config.WindowsPassword == null) ? null : new AuthToken(config.WindowsUsername, config.WindowsPassword).ToNetworkCredential();
                // With no listener attached, the request returns Cancel. Cancel and Skip both set
                // Abort, which stops the tasks that follow.
                PolicyPromptResult action = OnFileAccessCredentialsRequest(config.BackupServer, config.BackupFilename, OperationType.Backup, ref filecred);
                if (action == PolicyPromptResult.Cancel || action == PolicyPromptResult.Skip)
                {
                    settings.Abort = true;
                    settings.lastErrorMessage = "Canceled: Could not access " + config.BackupFilename;
                    return;
                }
                if (filecred != null)
                {
                    // The config is changed in place, so a later run reuses the credential. For
                    // example, domain CORP and user svc are stored as CORP\svc.
                    config.WindowsUsername = filecred.Domain + "\\" + filecred.UserName;
                    config.WindowsPassword = filecred.Password;
                }

                opConfigs.Add(config);

                // The out array holds one status per submitted operation; an empty array means the
                // agent started nothing.
                backupServer.SubmitOperationBatch(opConfigs, out opCount);    // send backup to server

                if (opCount.Length == 0) {
                    settings.lastErrorMessage = "Error: Operation failed to execute for unknown reason.  Check backup agent event log.";
                    settings.Abort = true;
                    return;
                }
                opIDs.Add(opCount[0].OperationGuid);

                // The loop ends on Succeeded, Completed, Failed, Canceled or Unknown, or when a
                // query returns no status. Any other status code loops again, paced only by the
                // one-second TimeSpan passed to each query.
                while (keepWaiting) {
                    opCount = backupServer.QueryOperationStatus(opIDs, TimeSpan.FromSeconds(1));
                    // An empty result ends polling without recording an error, and hasExecuted
                    // still becomes true.
                    if (opCount.Length == 0) break;

                    switch (opCount[0].StatusCode) {
                        case OperationStatusCode.Queued:
                            UpdateState(PolicyTaskState.Working, "Queued");
                            break;
                        case OperationStatusCode.Executing:
                            // For example, Progress 42 is shown as "Backup 42% complete".
                            UpdateState(PolicyTaskState.Working, String.Format("Backup {0}% complete", opCount[0].Progress));
                            break;
                        case OperationStatusCode.Succeeded:
                        case OperationStatusCode.Completed:
                            UpdateState(PolicyTaskState.Working, "Done");
                            keepWaiting = false;
                            break;
                        case OperationStatusCode.Failed:
                            settings.lastErrorMessage = "Failed: " + opCount[0].ResultText;
                            settings.Abort = true;
                            keepWaiting = false;
                            break;
                        case OperationStatusCode.Canceled:
                            settings.lastErrorMessage = "Canceled: " + opCount[0].ResultText;
                            settings.Abort = true;
                            keepWaiting = false;
                            break;
                        case OperationStatusCode.Unknown:
                            settings.lastErrorMessage = "Skipped: " + opCount[0].ResultText;
                            settings.Abort = true;
                            keepWaiting = false;
                            break;
                    }
                }
                hasExecuted = true;
            } catch (Exception ex) {
                // An exception from credentials, submission or polling records its message and
                // clears hasExecuted, but it does not set Abort.
                settings.LastErrorMessage = "Failed: " + ex.Message;
                hasExecuted = false;
            }
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings) {
	        return hasExecuted;
		}
        #endregion
	}
}
