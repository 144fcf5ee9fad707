using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A policy wizard's last page: the summary of the policy as it will be saved.
	/// </summary>
	internal class PolicySummaryPage : WizardPage
	{
		private TextBox summary;

		public PolicySummaryPage(IPolicyModel wizardModel)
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
	}

	/// <summary>The log shipping policy wizard's summary.</summary>
	internal class LogShippingSummaryPage : PolicySummaryPage
	{
		public LogShippingSummaryPage(LogShippingWizardModel wizardModel) : base(wizardModel)
		{
		}
	}

	/// <summary>The restore policy wizard's summary.</summary>
	internal class RestorePolicyWizardSummaryPage : PolicySummaryPage
	{
		public RestorePolicyWizardSummaryPage(RestorePolicyWizardModel wizardModel) : base(wizardModel)
		{
		}
	}
}
