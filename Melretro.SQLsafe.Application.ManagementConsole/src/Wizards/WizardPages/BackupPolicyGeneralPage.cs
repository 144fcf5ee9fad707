/*
 * Supplies the backup-specific parts of the shared policy general page: a check box for creating
 * the policy's SQL Server Agent jobs, the copying of name, description and that flag to and from
 * the PolicyWizardModel, and the existing backup policies for the base page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup policy wizard's first page: the policy's name and description, and whether the
	/// console creates its SQL Server Agent jobs.
	/// </summary>
	internal class BackupPolicyGeneralPage : PolicyGeneralPage
	{
		private readonly PolicyWizardModel wizardModel;
		private readonly CheckBox createJobs;

		public BackupPolicyGeneralPage(PolicyWizardModel wizardModel) : base(wizardModel, "backup")
		{
			this.wizardModel = wizardModel;
			createJobs = new CheckBox { Name = "createJobs", Text = "Create and update the policy's SQL Server Agent jobs", Location = new Point(110, 134), Width = 400 };
			Controls.Add(createJobs);
			// Settings_Changed is attached on PageLoaded, which WizardDialog raises once per page,
			// so the handler is attached only once.
			PageLoaded += delegate { createJobs.CheckedChanged += Settings_Changed; };
		}

		protected override void LoadSettings()
		{
			policyName.Text = wizardModel.Name;
			description.Text = wizardModel.Description;
			createJobs.Checked = wizardModel.AutoCreateBackupJobs;
		}

		protected override void SaveSettings()
		{
			// The name is trimmed but the description is kept as typed. Every save marks the
			// policy changed, even when nothing was edited.
			wizardModel.Name = policyName.Text.Trim();
			wizardModel.Description = description.Text;
			wizardModel.AutoCreateBackupJobs = createJobs.Checked;
			wizardModel.SetPolicyChanged();
		}

		protected override IEnumerable<IPolicyModel> GetPoliciesOfKind()
		{
			return PolicyModelHelper.GetAllBackupPolicyModels();
		}
	}
}
