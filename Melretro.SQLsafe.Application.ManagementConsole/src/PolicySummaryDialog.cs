using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Shows a policy's settings: the summary its wizard shows on its last page.
	/// </summary>
	internal class PolicySummaryDialog : BaseDialog
	{
		private readonly TextBox summary;

		public PolicySummaryDialog(IPolicyModel model)
		{
			SuspendLayout();
			Text = "Policy Settings - " + model.Name;
			ClientSize = new Size(520, 480);
			summary = NewSummaryBox(model);
			var buttons = new Panel { Dock = DockStyle.Bottom, Size = new Size(ClientSize.Width, 40) };
			var closeButton = new Button { Text = "Close", Size = new Size(75, 23), Location = new Point(437, 8), Anchor = AnchorStyles.Right | AnchorStyles.Top, DialogResult = DialogResult.OK };
			buttons.Controls.Add(closeButton);
			Controls.Add(summary);
			Controls.Add(buttons);
			AcceptButton = closeButton;
			CancelButton = closeButton;
			ActiveControl = closeButton;
			ResumeLayout(false);
		}

		internal string SummaryText
		{
			get { return summary.Text; }
		}

		/// <summary>
		/// A read-only box with the policy's summary as text (the console shows no HTML).
		/// </summary>
		internal static TextBox NewSummaryBox(IPolicyModel model)
		{
			string text = MessageDialog.ToPlainText(WizardSummaryHelper.GetHtmlSummaryText(model));
			return new TextBox
			{
				Name = "summary", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
				BackColor = SystemColors.Window, Text = text.Replace("\n", "\r\n")
			};
		}
	}
}
