using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A policy wizard's first page: the policy's name and description. The name is needed, and no
	/// other policy of the same kind may have it.
	/// </summary>
	internal abstract class PolicyGeneralPage : WizardPage
	{
		private readonly IPolicyModel policy;
		private readonly string kind;
		protected readonly TextBox policyName;
		protected readonly TextBox description;

		protected PolicyGeneralPage(IPolicyModel policy, string kind)
		{
			this.policy = policy;
			this.kind = kind;
			Title = "General";
			Instructions = "Name the policy and describe it.";
			policyName = new TextBox { Name = "policyName", Location = new Point(110, 12), Width = 400, MaxLength = 128 };
			description = new TextBox { Name = "description", Location = new Point(110, 42), Size = new Size(400, 80), Multiline = true, MaxLength = 512 };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "Name:", Location = new Point(6, 15), Width = 100 }, policyName,
				new Label { Text = "Description:", Location = new Point(6, 45), Width = 100 }, description
			});
			PageLoaded += delegate
			{
				LoadSettings();
				policyName.TextChanged += Settings_Changed;
				description.TextChanged += Settings_Changed;
			};
			PageValidating += GeneralPage_PageValidating;
		}

		/// <summary>Shows the policy's settings in the page's controls.</summary>
		protected abstract void LoadSettings();

		/// <summary>Writes the page's controls to the policy.</summary>
		protected abstract void SaveSettings();

		/// <summary>The other policies of the policy's kind.</summary>
		protected abstract IEnumerable<IPolicyModel> GetPoliciesOfKind();

		protected void Settings_Changed(object sender, EventArgs e)
		{
			SaveSettings();
			OnPageChanged();
		}

		private void GeneralPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			string name = policyName.Text.Trim();
			if (name.Length == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Enter a name for the policy.", policyName));
				return;
			}
			foreach (IPolicyModel other in GetPoliciesOfKind())
			{
				if (other.PolicyGuid != policy.PolicyGuid && string.Equals(other.Name, name, StringComparison.CurrentCultureIgnoreCase))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("A {0} policy named \"{1}\" exists already.", kind, name), policyName));
					return;
				}
			}
		}
	}
}
