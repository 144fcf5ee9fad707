using System;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup policy wizard's first page: the policy's name and description, and whether the
	/// console creates its SQL Server Agent jobs.
	/// </summary>
	internal class BackupPolicyGeneralPage : WizardPage
	{
		private readonly PolicyWizardModel wizardModel;
		private readonly TextBox policyName;
		private readonly TextBox description;
		private readonly CheckBox createJobs;

		public BackupPolicyGeneralPage(PolicyWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "General";
			Instructions = "Name the policy and describe it.";
			policyName = new TextBox { Name = "policyName", Location = new Point(110, 12), Width = 400, MaxLength = 128 };
			description = new TextBox { Name = "description", Location = new Point(110, 42), Size = new Size(400, 80), Multiline = true, MaxLength = 512 };
			createJobs = new CheckBox { Name = "createJobs", Text = "Create and update the policy's SQL Server Agent jobs", Location = new Point(110, 134), Width = 400 };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "Name:", Location = new Point(6, 15), Width = 100 }, policyName,
				new Label { Text = "Description:", Location = new Point(6, 45), Width = 100 }, description, createJobs
			});
			PageLoaded += delegate
			{
				policyName.Text = wizardModel.Name;
				description.Text = wizardModel.Description;
				createJobs.Checked = wizardModel.AutoCreateBackupJobs;
				policyName.TextChanged += Settings_Changed;
				description.TextChanged += Settings_Changed;
				createJobs.CheckedChanged += Settings_Changed;
			};
			PageValidating += GeneralPage_PageValidating;
		}

		private void Settings_Changed(object sender, EventArgs e)
		{
			wizardModel.Name = policyName.Text.Trim();
			wizardModel.Description = description.Text;
			wizardModel.AutoCreateBackupJobs = createJobs.Checked;
			wizardModel.SetPolicyChanged();
			OnPageChanged();
		}

		/// <summary>
		/// The name is needed, and no other backup policy may have it.
		/// </summary>
		private void GeneralPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			string name = policyName.Text.Trim();
			if (name.Length == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Enter a name for the policy.", policyName));
				return;
			}
			foreach (PolicyWizardModel other in PolicyModelHelper.GetAllBackupPolicyModels())
			{
				if (other.PolicyGuid != wizardModel.PolicyGuid && string.Equals(other.Name, name, StringComparison.CurrentCultureIgnoreCase))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("A backup policy named \"{0}\" exists already.", name), policyName));
					return;
				}
			}
		}
	}
}
