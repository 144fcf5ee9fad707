/*
 * Binds the general page's name and description boxes to the restore policy model. LoadSettings
 * copies the model's values into the boxes, and SaveSettings writes them back. GetPoliciesOfKind
 * narrows every known policy model to restore policy models.
 */
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore policy wizard's first page: the policy's name and description.
	/// </summary>
	internal class RestorePolicyWizardGeneralPage : PolicyGeneralPage
	{
		private readonly RestorePolicyWizardModel wizardModel;

		public RestorePolicyWizardGeneralPage(RestorePolicyWizardModel wizardModel) : base(wizardModel, "restore")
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
			// The name is trimmed, so "  Nightly " is stored as "Nightly"; the description is kept
			// exactly as typed.
			wizardModel.PolicyName = policyName.Text.Trim();
			wizardModel.PolicyDescription = description.Text;
		}

		protected override IEnumerable<IPolicyModel> GetPoliciesOfKind()
		{
			foreach (IPolicyModel other in PolicyModelHelper.GetPolicyModels())
			{
				if (other is RestorePolicyWizardModel)
				{
					yield return other;
				}
			}
		}
	}
}
