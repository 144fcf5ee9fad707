using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Chooses the account a policy's backup jobs use to reach their archive location: the SQL
	/// Server Agent service account, or a Windows account (DOMAIN\user and password).
	/// </summary>
	internal class PolicyLocationCredentialDialog : BaseDialog
	{
		private readonly RadioButton serviceAccount;
		private readonly RadioButton windowsAccount;
		private readonly TextBox userName;
		private readonly TextBox password;
		private readonly Button okButton;

		public PolicyLocationCredentialDialog()
		{
			SuspendLayout();
			Text = "Backup Location Credentials";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			ClientSize = new Size(360, 180);
			serviceAccount = new RadioButton { Text = "SQL Server Agent service account", Location = new Point(12, 12), Width = 330, Checked = true };
			windowsAccount = new RadioButton { Text = "Windows account", Location = new Point(12, 38), Width = 330 };
			var userLabel = new Label { Text = "User (DOMAIN\\user):", Location = new Point(30, 68), Width = 120 };
			userName = new TextBox { Name = "userName", Location = new Point(155, 65), Width = 190 };
			var passwordLabel = new Label { Text = "Password:", Location = new Point(30, 98), Width = 120 };
			password = new TextBox { Name = "password", Location = new Point(155, 95), Width = 190, UseSystemPasswordChar = true };
			okButton = new Button { Text = "OK", Location = new Point(189, 140), Size = new Size(75, 23) };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(270, 140), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
			// Only this radio button's event is handled: both buttons share the form as their
			// container, so checking either one raises CheckedChanged here.
			windowsAccount.CheckedChanged += delegate { UpdateControls(); };
			okButton.Click += OkButton_Click;
			Controls.AddRange(new Control[] { serviceAccount, windowsAccount, userLabel, userName, passwordLabel, password, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ResumeLayout(false);
			// This runs once so the fields start disabled, matching the preselected service
			// account.
			UpdateControls();
		}

		/// <summary>
		/// The Windows account; setting one selects the Windows account choice.
		/// </summary>
		public NetworkCredential Credential
		{
			get
			{
				string user = userName.Text.Trim();
				int slash = user.IndexOf('\\');
				return slash < 0
					? new NetworkCredential(user, password.Text)
					: new NetworkCredential(user.Substring(slash + 1), password.Text, user.Substring(0, slash));
			}
			set
			{
				// A null value selects the service account and clears both fields.
				windowsAccount.Checked = value != null;
				serviceAccount.Checked = value == null;
				userName.Text = value == null ? string.Empty : (string.IsNullOrEmpty(value.Domain) ? value.UserName : value.Domain + "\\" + value.UserName);
				password.Text = value == null ? string.Empty : value.Password;
			}
		}

		public PolicyOperationCredentialType CredentialType
		{
			get { return windowsAccount.Checked ? PolicyOperationCredentialType.WindowsCredential : PolicyOperationCredentialType.SqlServerAgentService; }
		}

		private void UpdateControls()
		{
			userName.Enabled = windowsAccount.Checked;
			password.Enabled = windowsAccount.Checked;
		}

		private void OkButton_Click(object sender, EventArgs e)
		{
			// Only the user name is required; an empty password is accepted.
			if (windowsAccount.Checked && userName.Text.Trim().Length == 0)
			{
				ShowErrorMessage("Enter the Windows account's user name.");
				userName.Focus();
				return;
			}
			// Setting DialogResult closes the modal dialog; Cancel closes it through its own
			// DialogResult.
			DialogResult = DialogResult.OK;
		}
	}
}
