using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
	/// <summary>
	/// Creates or edits a backup policy: general settings, instances and databases, backup
	/// operations, their locations and schedules, notifications and a summary. The pages edit a
	/// copy of the policy; Finish applies it through the task runner (new policy: its jobs are
	/// created and it is saved; edited policy: its jobs are created, updated or deleted as the
	/// edit asks, and it is saved).
	/// </summary>
	internal class BackupPolicyWizard : WizardDialog, IPolicyWizardDialog
	{
		private readonly PolicyWizardModel wizardModel;
		private PolicyWizardModel wizardModelOriginal;

		public BackupPolicyWizard() : this(new PolicyWizardModel(), false)
		{
		}

		public BackupPolicyWizard(PolicyWizardModel policy) : this(policy, true)
		{
		}

		private BackupPolicyWizard(PolicyWizardModel policy, bool edit)
		{
			ArgumentHelper.AssertNotNull(policy, "policy");
			wizardModel = policy.Clone();
			if (edit)
			{
				wizardModel.OpenedForEdit = true;
			}
			wizardModelOriginal = policy;

			Text = edit ? "SQLsafe Backup Policy Wizard - " + policy.Name : "SQLsafe Backup Policy Wizard";
			ClientSize = new Size(720, 560);
			AddPage("general", new BackupPolicyGeneralPage(wizardModel));
			AddPage("databases", new BackupPolicyDatabasesPage(wizardModel));
			var operations = new DatabasePolicyOperationControl(wizardModel);
			AddPage("operations", new BackupPolicyControlPage("Backup Operations",
				"Choose the backups the policy runs and their settings.", operations, operations.Validate));
			AddPage("locations", new BackupPolicyLocationsPage(wizardModel));
			var schedules = new DatabasePolicySchedulesControl(wizardModel);
			AddPage("schedules", new BackupPolicyControlPage("Schedules",
				"Choose when each backup runs.", schedules, schedules.Validate));
			AddPage("notifications", new BackupPolicyNotificationsPage(wizardModel));
			AddPage("summary", new PolicySummaryPage(wizardModel));

			ShowHelp = true;
			foreach (WizardPage page in Pages)
			{
				page.ShowHelp += WizardPage_ShowHelp;
			}
			_helpTopics.Add("general", "SQLsafe Help\\BPW General.htm");
			_helpTopics.Add("databases", "SQLsafe Help\\BPW Databases.htm");
			_helpTopics.Add("operations", "SQLsafe Help\\BPW Operations.htm");
			_helpTopics.Add("locations", "SQLsafe Help\\BPW Locations.htm");
			_helpTopics.Add("schedules", "SQLsafe Help\\BPW Schedules.htm");
			_helpTopics.Add("notifications", "SQLsafe Help\\BPW Notifications.htm");
			_helpTopics.Add("summary", "SQLsafe Help\\BPW Summary.htm");
			FormClosing += BackupPolicyWizard_FormClosing;
		}

		public PolicyWizardModel EditedModel
		{
			get { return wizardModel; }
		}

		/// <summary>
		/// Finish runs the policy's tasks; the wizard stays open when the task runner is closed
		/// before they ran. An edit without changes closes without tasks.
		/// </summary>
		private void BackupPolicyWizard_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (DialogResult != DialogResult.OK || wizardModel.ChangesSaved)
			{
				return;
			}
			using (var taskDialog = new PolicyWizardTaskDialog(wizardModel))
			{
				List<PolicyTask> tasks = wizardModel.OpenedForEdit
					? PolicyTaskGenerator.GenerateTasksForPolicyEdit(wizardModelOriginal, wizardModel)
					: PolicyTaskGenerator.GenerateTasksForNewPolicy(wizardModel);
				taskDialog.AddTasks(tasks);
				if (taskDialog.ShowDialog(this) == DialogResult.OK)
				{
					wizardModelOriginal = wizardModel;
				}
				else
				{
					e.Cancel = true;
				}
			}
		}

		IPolicyModel IPolicyWizardDialog.EditedModel
		{
			get { return EditedModel; }
		}

		DialogResult IPolicyWizardDialog.ShowDialog(IWin32Window owner)
		{
			return ShowDialog(owner);
		}
	}
}
