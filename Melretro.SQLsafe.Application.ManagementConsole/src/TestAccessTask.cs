namespace Melretro.SQLsafe.Application.ManagementConsole
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using System.Windows.Forms;

	using Melretro.SQLsafe.Shared;
    using Melretro.SQLsafe.Shared.Application.Policy;

    /// <summary>
    /// This class is responsible for testing access to instances and allow users to authenticate on all instances
    /// if we do not currently have access to their instances.
    /// </summary>
    public class TestAccessTask : PolicyTask
    {
		private readonly List<PolicyInstanceInfo> instances;
		private bool instancesTested;

		/// <summary>
		/// Initializes a new instance of the TestAccessTask class.
		/// </summary>
        /// <param name="instances">The instances to check access on.</param>
        public TestAccessTask(IList<PolicyInstanceInfo> instances)
            : base(null, String.Empty)
        {
            this.Name = "Test access to instances";

			// The instances are copied into a new list, so later changes to the caller's list do
			// not affect this task.
			this.instances = new List<PolicyInstanceInfo>();

			// Consider this one authorized in case we abort - re-authenticating would be nice, but it prevents the check box from
			// being checked on job creation
            this.alwaysAuthorized = true;

            this.instances.AddRange(instances);
        }

		#region Protected Members
		/// <summary>
		/// Execute the test access task.
		/// </summary>
		/// <param name="settings">The settings to use.</param>
        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings)
        {
			if (settings.Abort)
				return;

			instancesTested = false;

			// Synchronize the ManagementConsole auth tokens with the cached ones.
			for (int index = 0; index < instances.Count; index++)
			{
				PolicyModelHelper.SyncPolicyInstanceInfoAuthToken(instances[index]);
			}

			foreach (PolicyInstanceInfo instance in instances)
			{
                // On the first test every instance is tried. Later tests only retry servers still
                // Authorized, so skipped or canceled servers are not prompted again.
                if (!settings.AuthorizationsInitialized || (settings.GetSqlServerTaskAuthorization(instance.SqlServerName) == PolicyTaskAuthType.Authorized))
                {
                    settings.SetSqlServerTaskAuthorization(instance.SqlServerName, PolicyTaskAuthType.Authorized);

                    PolicyPromptResult canConnectResult = CanConnect(instance);

                    if (canConnectResult == PolicyPromptResult.Skip)
                    {
                        settings.SetSqlServerTaskAuthorization(instance.SqlServerName, PolicyTaskAuthType.SkipRequested);
                    }

                    if (canConnectResult == PolicyPromptResult.Cancel)
                    {
                        SetAuthorizations(ref settings, PolicyTaskAuthType.Canceled);
                        settings.Abort = true;
                        // Cancel marks every instance in this task as Canceled, not only the ones
                        // already tested, and stops the loop.
                        break;
                    }
                }
			}

			// Set even after a cancel, so later tasks honour the Canceled and SkipRequested marks.
			settings.AuthorizationsInitialized = true;
			instancesTested = true;
        }

		/// <summary>
		/// Returns whether the post condition is true or not.
		/// </summary>
		/// <param name="settings">The settings to use.</param>
		/// <returns>True if the post condition is satisfied.</returns>
        protected override bool IsPostConditionTrue(PolicyTaskSettings settings)
        {
			return instancesTested;
		}
		#endregion

		#region Private Members
		private PolicyPromptResult CanConnect(PolicyInstanceInfo instanceInfo)
		{
			SqlServerAuthToken token = instanceInfo.AuthToken;
			SqlServerAuthToken newToken;
			PolicyPromptResult switchAuthResult;

			// The loop retries until it connects, the user skips or cancels, or an error other
			// than an auth or timeout error is rethrown.
			while (true)
			{
				try
				{
					// The connection is opened only to prove access and is disposed right away.
					using (SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(instanceInfo.SqlServerName, token)))
					{
					}
					// The token that worked is stored on the instance, so later tasks reuse the
					// credentials the user supplied.
					instanceInfo.AuthToken = token;
					return PolicyPromptResult.OK;
				}
				catch (Exception e)
				{
					if (e is SqlException)
					{
						Logger.Debug(
							String.Format("TestAccessTask.CanConnect: Caught SqlException with error number {0}."
							+ "  Message= '{1}'", ((SqlException) e).Number, e.Message));

						if (SqlServerHelper.IsAuthException((SqlException) e))
						{
							switchAuthResult = OnSqlAuthRequest(instanceInfo.SqlServerName, token, out newToken);

							if (switchAuthResult == PolicyPromptResult.Cancel
								|| switchAuthResult == PolicyPromptResult.Skip)
							{
								return switchAuthResult;
							}

							// Loop around and try to connect again, newToken is supposed to have valid credentials.
							token = newToken;
						}
						else if (SqlServerHelper.IsTimeoutException((SqlException) e))
						{
							DialogResult messageResult = OnPromptUserForDialogResult(
								String.Format(
									"Could not connect to {0}.  Do you wish to skip this instance? Click Yes to skip or No to retry.",
									instanceInfo.SqlServerName));

							if (messageResult == DialogResult.Yes)
							{
								return PolicyPromptResult.Skip;
							}
							else if (messageResult == DialogResult.Cancel)
							{
								return PolicyPromptResult.Cancel;
							}

							// Any answer other than Yes or Cancel retries the connection with the
							// same token.
							continue;
						}
						else
						{
							// Other SQL errors propagate out of the task.
							throw;
						}
					}
					else
					{
						Logger.Debug(
							String.Format("TestAccessTask.CanConnect: Caught unknown exeption.  Message= '{0}'",
							e.Message));

						throw;
					}
				}
			}
		}

		private void SetAuthorizations(ref PolicyTaskSettings settings, PolicyTaskAuthType authType)
		{
			foreach (PolicyInstanceInfo instance in instances)
			{
				settings.SetSqlServerTaskAuthorization(instance.SqlServerName, authType);
			}
		}
		#endregion
    }
}
