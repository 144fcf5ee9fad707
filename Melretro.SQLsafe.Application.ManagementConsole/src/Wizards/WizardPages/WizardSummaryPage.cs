using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// A wizard's last page: what the wizard will do, written anew each time the page is shown.
	/// Finish starts it.
	/// </summary>
	internal abstract class WizardSummaryPage : WizardPage
	{
		private readonly TextBox summary;

		protected WizardSummaryPage(string operation)
		{
			Title = "Summary";
			Instructions = "Review the " + operation;
			Instructions2 = "Click Finish to start the " + operation + " on the Backup Agent.";
			Font = new Font("Tahoma", 8.25F);
			Size = new Size(600, 400);

			summary = new TextBox { Name = "summary", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
			Controls.Add(summary);
			PageEnter += delegate { summary.Text = GetSummaryText(); };
		}

		protected abstract string GetSummaryText();

		/// <summary>Who the notifications go to, or that there are none.</summary>
		protected static void WriteNotifications(TextWriter writer, bool notify, IEnumerable<MailAddress> addresses)
		{
			if (!notify)
			{
				writer.WriteLine("Notifications: none");
				return;
			}
			var recipients = new List<string>();
			foreach (MailAddress address in addresses)
			{
				recipients.Add(address.ToString());
			}
			writer.WriteLine("Notifications to: {0}", string.Join("; ", recipients.ToArray()));
		}
	}
}
