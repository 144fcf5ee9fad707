namespace Melretro.SQLsafe.Application.ManagementConsole
{
	using System;

	/// <summary>
	/// Save a policy.
	/// </summary>
	public class SavePolicyTask : PolicyTask
	{
		/// <summary>
		/// Initializes a new instance of the SavePolicyTask class.
		/// </summary>
		/// <param name="policyModel">The policy model to save.</param>
		public SavePolicyTask(IPolicyModel policyModel)
			: base(policyModel, String.Empty)
		{
			// Authorization is not checked for this task, so the save runs even for servers marked
			// skipped or canceled.
			this.Name = "Save policy to repository";

			// Authorization is unnecessary - we've already been granted permission to do this.
			this.alwaysAuthorized = true;
		}

		#region PolicyTask overrides
		/// <summary>
		/// Execute the installer task.
		/// </summary>
		/// <param name="settings">The settings to use for execution.</param>
        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings)
		{
			string errorMessage;

			// Write the policy object, and set the flag if successful.
            if (!PolicyWriter.Write(model, out errorMessage))
            {
                settings.lastErrorMessage = errorMessage;
            }
		}

		/// <summary>
		/// Returns whether the post condition of the installer task is true after execution.
		/// </summary>
		/// <param name="settings">The settings to use for execution.</param>
		/// <returns>True if the post condition is true, false otherwise.</returns>
        protected override bool IsPostConditionTrue(PolicyTaskSettings settings)
		{
			return model.IsSaved;
		}
		#endregion
	}
}
