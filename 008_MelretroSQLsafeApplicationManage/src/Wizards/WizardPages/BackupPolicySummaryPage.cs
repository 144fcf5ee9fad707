using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The backup policy wizard's last page: the summary of the policy as it will be saved.
	/// </summary>
	internal class BackupPolicySummaryPage : WizardPage
	{
		private TextBox summary;

		public BackupPolicySummaryPage(PolicyWizardModel wizardModel)
		{
			Title = "Summary";
			Instructions = "Review the policy; click Finish to apply it.";
			PageEnter += delegate
			{
				if (summary != null)
				{
					Controls.Remove(summary);
					summary.Dispose();
				}
				summary = PolicySummaryDialog.NewSummaryBox(wizardModel);
				Controls.Add(summary);
			};
		}

		internal string SummaryText
		{
			get { return summary == null ? string.Empty : summary.Text; }
		}
	}
}
