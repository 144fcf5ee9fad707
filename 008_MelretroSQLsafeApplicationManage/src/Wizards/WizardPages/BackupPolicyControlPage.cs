using System;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A backup policy wizard page that hosts one of the policy's edit controls (operations,
	/// schedules) and leaves its validation to the control; a change of the policy revalidates
	/// the page.
	/// </summary>
	internal class BackupPolicyControlPage : WizardPage
	{
		private readonly Control control;

		public BackupPolicyControlPage(PolicyWizardModel wizardModel, string title, string instructions, Control control, Action<PageValidatingEventArgs> validate)
		{
			this.control = control;
			Title = title;
			Instructions = instructions;
			control.Dock = DockStyle.Fill;
			Controls.Add(control);
			PageValidating += delegate(object sender, PageValidatingEventArgs e) { validate(e); };
			wizardModel.PolicyChanged += delegate
			{
				if (Visible)
				{
					OnPageChanged();
				}
			};
		}

		internal Control EditControl
		{
			get { return control; }
		}
	}
}
