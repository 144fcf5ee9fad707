/*
 * Connects the shared general page to the log shipping model: it fills the base's name and
 * description boxes from the model, writes them back on each edit through the base's change
 * handler, and gives the base the log shipping policies to check for a duplicate name.
 */
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The log shipping policy wizard's first page: the policy's name and description.
	/// </summary>
	internal class LogShippingGeneralPage : PolicyGeneralPage
	{
		private readonly LogShippingWizardModel wizardModel;

		public LogShippingGeneralPage(LogShippingWizardModel wizardModel) : base(wizardModel, "log shipping")
		{
			this.wizardModel = wizardModel;
		}

		protected override void LoadSettings()
		{
			policyName.Text = wizardModel.PolicyName;
			description.Text = wizardModel.PolicyDescription;
		}

		protected override void SaveSettings()
		{
			// The name is stored trimmed and the description as typed.
			wizardModel.PolicyName = policyName.Text.Trim();
			wizardModel.PolicyDescription = description.Text;
		}

		protected override IEnumerable<IPolicyModel> GetPoliciesOfKind()
		{
			return PolicyModelHelper.GetAllLogShippingPolicyModels();
		}
	}
}
