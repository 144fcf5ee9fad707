using System;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A backup policy wizard page that hosts one of the policy's edit controls (operations,
	/// schedules) and leaves its validation to the control.
	/// </summary>
	internal class BackupPolicyControlPage : WizardPage
	{
		public BackupPolicyControlPage(string title, string instructions, Control control, Action<PageValidatingEventArgs> validate)
		{
			Title = title;
			Instructions = instructions;
			control.Dock = DockStyle.Fill;
			Controls.Add(control);
			PageValidating += delegate(object sender, PageValidatingEventArgs e) { validate(e); };
		}
	}
}
