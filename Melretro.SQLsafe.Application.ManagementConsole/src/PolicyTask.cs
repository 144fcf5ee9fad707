using System;
using System.Net;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Installers;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole {
    /// <summary>
    /// Base for one step of applying a backup or log-shipping policy. Callers run it through
    /// Execute, which skips work whose post-condition already holds and re-checks that condition
    /// after the work is done.
    /// </summary>
    public abstract class PolicyTask : InstallerBase {
		#region Private members
        private readonly Guid id;
        /// <summary>
        /// Tasks start with integrated SQL authentication until a prompt through SqlAuthRequest
        /// supplies another token.
        /// </summary>
        private SqlServerAuthToken sqlAuthToken = SqlServerAuthToken.DefaultIntegrated;
        private readonly string sqlServerName;
        private PolicyTaskState state;
        private string message;
        private string name;
        private bool requiresCurrentAgent;

        // this is available for subclasses to use when they need it but it must be set by the subclasses
        protected bool alwaysAuthorized;
        /// <summary>
        /// Reference to model
        /// </summary>
        protected IPolicyModel model;
        #endregion
        #region Construction

        /// <summary>
        /// Every task starts as Waiting with a fresh id, and status events use that id to tell
        /// tasks apart. Subclasses that pass an empty server name should also set alwaysAuthorized,
        /// because authorization is looked up by server name.
        /// </summary>
        public PolicyTask(IPolicyModel model, string sqlServerName) : base(String.Empty) {
            id = Guid.NewGuid();
            state = PolicyTaskState.Waiting;
            this.sqlServerName = sqlServerName;
            requiresCurrentAgent = false;
            this.model = model;
        }

        #endregion
        #region Public members

        /// <summary>
        /// The display name of the PolicyTask. Should be set in the constructor of each subclass.
        /// </summary>
        public string Name {
            get { return name; }
            protected set { name = value; }
        }
        
        /// <summary>
        /// Message produced by the task which will be displayed in the task log. 
        /// </summary>
        public string Message {
            get { return message; }
            protected set { message = value; }
        }

        /// <summary>
        /// State of the task
        /// </summary>
        public PolicyTaskState State {
            get { return state; }
        }

        /// <summary>
        /// Is the current agent certificate required by this task.  Common for any tasks requiring an agent operation.
        /// </summary>
        public bool RequiresCurrentAgent {
            get { return requiresCurrentAgent; }
            protected set { requiresCurrentAgent = value; }
        }

        #endregion
        #region Events

        /// <summary>
        /// A PolicyTask will fire this event when it requests the SQL Server authentication. 
        /// </summary>
        public event EventHandler<PolicyTaskSqlAuthRequestEventArgs> SqlAuthRequest;

		/// <summary>
        /// This will trigger the SqlAuthRequest event so the task can request the sql auth token
        /// </summary>
        /// <param name="sqlServerName">SQL Server name or instance name</param>
        /// <param name="token">current sql token</param>
        /// <param name="newToken">out parm containing new token</param>
        /// <returns>status of user response to request message</returns>
        protected PolicyPromptResult OnSqlAuthRequest(string sqlServerName, SqlServerAuthToken token, out SqlServerAuthToken newToken) {
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");
            ArgumentHelper.AssertNotNull(token, "token");

            // With no subscriber nobody can supply credentials, so the request counts as Cancel
            // and newToken is null.
            if (SqlAuthRequest != null) {
                PolicyTaskSqlAuthRequestEventArgs arg = new PolicyTaskSqlAuthRequestEventArgs(sqlServerName, token);
                SqlAuthRequest(this, arg);

                // newToken is copied before the Cancel and Skip checks, so the caller gets
                // whatever the handler left even when the user declined.
                newToken = arg.NewAuthToken;
                if (arg.Cancel) return PolicyPromptResult.Cancel;
                if (arg.Skip) return PolicyPromptResult.Skip;

                return PolicyPromptResult.OK;
            }

            newToken = null;
            return PolicyPromptResult.Cancel;
        }

        /// <summary>
        /// A PolicyTask will fire this event when it requests the agent upgrade information. 
        /// </summary>
        public event EventHandler<PolicyTaskWindowsIdentityRequestEventArgs> AgentUpgradeRequest;

        /// <summary>
        /// This will trigger the AgentUpgradeRequest event so the task can request the agent upgrade info
        /// </summary>
        /// <param name="computerName">Computer name</param>
        /// <param name="licenseRequired">Should we require licensing</param>
        /// <param name="instanceNode">Instance node with credentials</param>
        /// <returns>status of user response to request message</returns>
        protected PolicyPromptResult OnAgentUpgradeRequest(string computerName, bool licenseRequired, InstanceNode instanceNode) {
            ArgumentHelper.AssertNotNullOrEmpty(computerName, "computerName");

            // With no subscriber this returns Cancel. Nothing is copied back from the event args,
            // so a handler has to apply its result through the instance node or identity it was
            // given.
            if (AgentUpgradeRequest != null) {
                PolicyTaskWindowsIdentityRequestEventArgs arg = new PolicyTaskWindowsIdentityRequestEventArgs(computerName, instanceNode, this.WindowsIdentity);
				arg.LicenseRequired = licenseRequired;
                AgentUpgradeRequest(this, arg);

				if (arg.Cancel)
					return PolicyPromptResult.Cancel;

				if (arg.Skip)
					return PolicyPromptResult.Skip;

				return PolicyPromptResult.OK;
            }

			return PolicyPromptResult.Cancel;
		}

		/// <summary>
		/// A PolicyTask will fire this event when it requests file access credentials. 
		/// </summary>
		public event EventHandler<PolicyTaskFileAccessRequestEventArgs> FileAccessCredentialsRequest;

		/// <summary>
		/// This will trigger the FileAccessCredentialsRequest event so the task can request file access credentials
		/// </summary>
		/// <param name="hostname">hostname</param>
		/// <param name="filename">filename</param>
		/// <param name="operationType">Operation type</param>
		/// <param name="credential">Credentials</param>
		/// <returns>status of user response to request message</returns>
		protected PolicyPromptResult OnFileAccessCredentialsRequest(string hostname, string filename, OperationType operationType, ref NetworkCredential credential) {
			if (FileAccessCredentialsRequest != null) {
				PolicyTaskFileAccessRequestEventArgs arg = new PolicyTaskFileAccessRequestEventArgs(hostname, filename, operationType);
				// The current credential goes to the handler as the default, and the handler's
				// choice replaces it through ref. The handler decides the result; with no
				// subscriber the credential is left as it was and the result is Cancel.
				arg.Credential = credential;

				FileAccessCredentialsRequest(this, arg);

				credential = arg.Credential;
				return arg.FileAccessResult;
			}

			return PolicyPromptResult.Cancel;
		}
        #endregion

		#region InstallerBase implementation

		/// <summary>
		/// Overridden to only allow objects of type PolicyTask (subclasses of PolicyTask) to be installed
		/// </summary>
		public override void Install() {
			// Policy tasks run only through Execute(ref PolicyTaskSettings), so the installer
			// entry point always throws.
			throw new ApplicationException("Install not implemented for policy task classes. Use Execute()");
		}
        #endregion
        #region Abstract members

        /// <summary>
        /// Subclasses must execute their primary task - i.e. whatever this class was designed to do.
        /// </summary>
        protected abstract void ExecutePrimaryTask(ref PolicyTaskSettings settings);

        /// <summary>
        /// Subclasses must check some condition to see if their task is already complete.  Though many subclasses operate on instance jobs, the
        /// condition does not have to be job related.
        /// </summary>
        protected abstract bool IsPostConditionTrue(PolicyTaskSettings settings);

        #endregion

		#region Public members
		/// <summary>
		/// Executes this task. First, the task will check its post-condition. If the condition was met, the task will return a state of
		/// <code>PolicyTaskState.CompletedSuccess</code>. Otherwise the task will execute
		/// ExecutePrimaryTask. Following execution, the task will recheck its post-condition and update its state accordingly.
		/// </summary>
		public void Execute(ref PolicyTaskSettings taskSettings) {

            Logger.Debug("PolicyTask.Execute: Starting task " + name);

            // An abort set by an earlier task cancels every later task before its post-condition
            // is checked.
            if (taskSettings.Abort) {
                Logger.Debug("PolicyTask.Execute: Tasks have been aborted.");
                UpdateState(PolicyTaskState.Canceled, "Task canceled.");
                return;
            }

            // CompletedSkipped is only set by this class, here and below, and a skipped task stays
            // skipped when it is executed again.
            if (state == PolicyTaskState.CompletedSkipped) {
                Logger.Debug("PolicyTask.Execute: Task was skipped.  Task should not be executed.");
                UpdateState(PolicyTaskState.CompletedSkipped, "Task cannot execute because a previous task skipped it.");
                return;
            }

            if (!IsTaskAuthorized(taskSettings)) {
                Logger.Debug("PolicyTask.Execute: Task is not authorized (skipped).");
                UpdateState(PolicyTaskState.CompletedSkipped, "Task was not executed.");
                return;
            }

            try {
                // The first check makes the task idempotent: work that is already done is reported
                // as success without running it.
                if (IsPostConditionTrue(taskSettings)) {
                    Logger.Debug("PolicyTask.Execute: First post condition check returned true.");
                    UpdateState(PolicyTaskState.CompletedSuccess);
                    return;
                }
                Logger.Debug("PolicyTask.Execute: First post condition check returned false.");

                try {
                    // The error message is cleared before running so that a failure left by an
                    // earlier task is not reported against this one.
                    taskSettings.LastErrorMessage = String.Empty;

                    UpdateState(PolicyTaskState.Working);
                    ExecutePrimaryTask(ref taskSettings);
                } catch(Exception e) {
                    Logger.Debug(String.Format("Task '{0}' failed with the following message: {1}", name, e.Message));
                    taskSettings.LastErrorMessage = e.Message;

                    UpdateState(PolicyTaskState.Failed, e.Message);
                    return;
                }

                // Success needs both that no errors were recorded and that the post-condition now
                // holds. A task that only writes lastErrorMessage, without throwing, fails here
                // through ErrorsHaveOccurred.
                if (!taskSettings.ErrorsHaveOccurred && IsPostConditionTrue(taskSettings)) {
                    Logger.Debug("PolicyTask.Execute: Second post condition check returned true and no errors encountered.");
                    UpdateState(PolicyTaskState.CompletedSuccess);
                } else {
                    if (taskSettings.ErrorsHaveOccurred) {
                        Logger.Debug("PolicyTask.Execute: Errors occurred during task execution. Error = " + taskSettings.LastErrorMessage);
                    } else {
                        Logger.Debug("PolicyTask.Execute: Second post condition check returned false.");

                    }
                    string message =
                        taskSettings.ErrorsHaveOccurred
                            ? taskSettings.LastErrorMessage
                            : "Unable to verify success of job task.  Try manually verifying job was created successfully. ";
                    UpdateState(PolicyTaskState.Failed, message);
                }
            } catch (Exception e) {
                Logger.Debug(String.Format("Task '{0}' failed with the following message: {1}", name, e.Message));
                taskSettings.LastErrorMessage = e.Message;

                UpdateState(PolicyTaskState.Failed, e.Message);
            }
        }

        /// <summary>
        /// Used from within wizards to authorize a sub-task for retry.  This is necessary because sub-tasks are not
        /// automatically authorized after a previous task fails.  However, user is informed on failure and given option
        /// to retry.  Most wizards allow since because the automatic authorization is too drastic of an action.
        /// </summary>
        /// <param name="settings"></param>
        public void AuthorizeForRetry(PolicyTaskSettings settings) {
            // Authorization is stored per SQL Server name in the shared settings, so this
            // re-authorizes every task aimed at the same server, not just this one.
            settings.SetSqlServerTaskAuthorization(sqlServerName, PolicyTaskAuthType.Authorized);
        }
        #endregion

	    protected InstanceNode GetRegisteredInstanceNode() {
            return ApplicationModel.Instance.RegistrationModel.GetInstanceByName(sqlServerName);
	    }
        protected bool IsTaskAuthorized(PolicyTaskSettings taskSettings) {
            // alwaysAuthorized overrides the per-server setting, so such tasks still run after a
            // failure elsewhere has withdrawn authorization.
            return taskSettings.GetSqlServerTaskAuthorization(sqlServerName) == PolicyTaskAuthType.Authorized || alwaysAuthorized;
        }

        #region Protected members
        protected void UpdateState(PolicyTaskState newState) {
            UpdateState(newState, String.Empty);
        }

        protected void UpdateState(PolicyTaskState newState, string newMessage) {
            state = newState;
            message = newMessage;
            // Every change of state or message raises a status event carrying the task id, which
            // keeps the task log in step.
            OnStatusChanged(new InstallerEventArgs(message, true, new PolicyTaskStatus(state, id)));
        }
        #endregion
    }
}
