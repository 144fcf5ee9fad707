/*
 * Edits the SMTP part of the Management Service's configuration on the computer given to the
 * constructor. OnLoad fetches the whole configuration through the manager and fills the controls;
 * if the fetch throws, it shows the error and cancels the dialog. OK edits a copy of the settings,
 * puts the copy into the fetched configuration, sends the configuration back and updates the
 * application's cached copy, and closes with OK only when none of that throws. EnableControls
 * keeps the fields editable only while alerts are on, and the login fields only when
 * authentication is on too.
 */
using System;
using System.Drawing;
using System.Net.Mail;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Management;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The Management Service's e-mail alert settings (the SMTP fields of its configuration): read
	/// from the service when the dialog opens, saved back to it with OK.
	/// </summary>
	internal class EmailNotificationSettingsDialog : BaseDialog
	{
		private readonly string managementService;
		/// <summary>
		/// The full configuration read in OnLoad; OK writes the SMTP part into it and sends all of
		/// it back, so the other fields go back as they were read.
		/// </summary>
		private ManagementServiceConfig config;

		private CheckBox smtpEnabled;
		private TextBox senderName;
		private TextBox replyToAddress;
		private ComboBox priority;
		private TextBox serverAddress;
		private NumericUpDown serverPort;
		private CheckBox serverSsl;
		private CheckBox authEnabled;
		private TextBox authUsername;
		private TextBox authPassword;
		private Button okButton;
		private Button cancelButton;

		/// <param name="managementService">The computer the Management Service runs on.</param>
		public EmailNotificationSettingsDialog(string managementService)
		{
			this.managementService = managementService;
			InitializeComponent();
		}

		private IManagementServiceManager Manager
		{
			// Asks the helper for the manager on each use; no manager is kept.
			get { return ManagementServiceHelper.GetManagementServiceManagerRemotableObject(managementService); }
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				config = Manager.GetManagementServiceConfig();
			}
			catch (Exception ex)
			{
				LogError(ex);
				ShowErrorMessage("The e-mail settings could not be read from the Management Service on " + managementService + ".  " + ex.Message);
				// Setting DialogResult closes the modal dialog, so OK, which needs config, is
				// never reached.
				DialogResult = DialogResult.Cancel;
				return;
			}

			SmtpNotificationSettings settings = config.SmtpSettings;
			smtpEnabled.Checked = settings.SmtpEnabled;
			senderName.Text = settings.MessageSenderName;
			replyToAddress.Text = settings.MessageReplyToAddress;
			priority.SelectedItem = Descriptor(settings.MessagePriority);
			serverAddress.Text = settings.ServerAddress;
			// Capped at the box's maximum of 65535 because NumericUpDown.Value throws above it.
			serverPort.Value = Math.Min(settings.ServerPort, (int)serverPort.Maximum);
			serverSsl.Checked = settings.ServerSSL;
			authEnabled.Checked = settings.ServerAuthEnabled;
			authUsername.Text = settings.ServerAuthUsername;
			authPassword.Text = settings.ServerAuthPassword ?? string.Empty;
			EnableControls();
		}

		private static MailPriorityDescriptor Descriptor(MailPriority value)
		{
			// Any value other than High or Low shows as Normal.
			return value == MailPriority.High ? MailPriorityDescriptor.High : value == MailPriority.Low ? MailPriorityDescriptor.Low : MailPriorityDescriptor.Normal;
		}

		private void EnableControls()
		{
			foreach (Control control in new Control[] { senderName, replyToAddress, priority, serverAddress, serverPort, serverSsl, authEnabled })
				control.Enabled = smtpEnabled.Checked;
			// The user name and password need both check boxes turned on.
			authUsername.Enabled = authPassword.Enabled = smtpEnabled.Checked && authEnabled.Checked;
		}

		/// <summary>Saves the settings to the Management Service; the dialog stays open when that fails.</summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			// Edits a copy and then stores it in config; text fields are trimmed, except the
			// password, which is kept as typed.
			SmtpNotificationSettings settings = config.SmtpSettings.Copy();
			settings.SmtpEnabled = smtpEnabled.Checked;
			settings.MessageSenderName = senderName.Text.Trim();
			settings.MessageReplyToAddress = replyToAddress.Text.Trim();
			settings.MessagePriority = ((MailPriorityDescriptor)priority.SelectedItem).Value;
			settings.ServerAddress = serverAddress.Text.Trim();
			settings.ServerPort = (int)serverPort.Value;
			settings.ServerSSL = serverSsl.Checked;
			settings.ServerAuthEnabled = authEnabled.Checked;
			settings.ServerAuthUsername = authUsername.Text.Trim();
			settings.ServerAuthPassword = authPassword.Text;
			config.SmtpSettings = settings;

			try
			{
				string[] errors;
				Manager.SetManagementServiceConfig(config, out errors);
				// The cached configuration is updated only after the service call returns without
				// throwing.
				ApplicationModel.Instance.ManagementService.UpdateCachedConfig(config);
			}
			catch (Exception ex)
			{
				LogError(ex);
				ShowErrorMessage("The e-mail settings could not be saved to the Management Service on " + managementService + ".  " + ex.Message);
				// Returning without setting DialogResult keeps the dialog open so the user can
				// retry or cancel.
				return;
			}
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Rows are laid out 28 pixels apart starting at 40; a row with an empty caption gets no
		/// label, and check boxes keep their automatic width. With nine rows, top ends at 40 + 9 ×
		/// 28 = 292, so the buttons sit at 304 and the client area is 339 high.
		/// </summary>
		private void InitializeComponent()
		{
			smtpEnabled = new CheckBox { Name = "smtpEnabled", Text = "&Send e-mail alerts", AutoSize = true, Location = new Point(12, 12) };
			senderName = new TextBox { Name = "senderName" };
			replyToAddress = new TextBox { Name = "replyToAddress" };
			priority = new ComboBox { Name = "priority", DropDownStyle = ComboBoxStyle.DropDownList };
			priority.Items.AddRange(new object[] { MailPriorityDescriptor.High, MailPriorityDescriptor.Normal, MailPriorityDescriptor.Low });
			serverAddress = new TextBox { Name = "serverAddress" };
			serverPort = new NumericUpDown { Name = "serverPort", Minimum = 1, Maximum = 65535 };
			serverSsl = new CheckBox { Name = "serverSsl", Text = "Use &SSL", AutoSize = true };
			authEnabled = new CheckBox { Name = "authEnabled", Text = "Server requires &authentication", AutoSize = true };
			authUsername = new TextBox { Name = "authUsername" };
			authPassword = new TextBox { Name = "authPassword", UseSystemPasswordChar = true };
			okButton = new Button { Name = "okButton", Text = "OK", Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Size = new Size(75, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };

			SuspendLayout();
			Controls.Add(smtpEnabled);
			int top = 40;
			foreach (var row in new Tuple<string, Control>[]
			{
				Tuple.Create("Sender &name:", (Control)senderName),
				Tuple.Create("&Reply-to address:", (Control)replyToAddress),
				Tuple.Create("&Priority:", (Control)priority),
				Tuple.Create("SMTP s&erver:", (Control)serverAddress),
				Tuple.Create("P&ort:", (Control)serverPort),
				Tuple.Create(string.Empty, (Control)serverSsl),
				Tuple.Create(string.Empty, (Control)authEnabled),
				Tuple.Create("&User name:", (Control)authUsername),
				Tuple.Create("Pass&word:", (Control)authPassword),
			})
			{
				if (row.Item1.Length > 0)
					Controls.Add(new Label { Text = row.Item1, AutoSize = true, Location = new Point(12, top + 3) });
				row.Item2.Location = new Point(130, top);
				if (!(row.Item2 is CheckBox))
					row.Item2.Width = 230;
				Controls.Add(row.Item2);
				top += 28;
			}
			okButton.Location = new Point(204, top + 12);
			cancelButton.Location = new Point(285, top + 12);
			Controls.Add(okButton);
			Controls.Add(cancelButton);

			smtpEnabled.CheckedChanged += delegate { EnableControls(); };
			authEnabled.CheckedChanged += delegate { EnableControls(); };
			okButton.Click += okButton_Click;

			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(372, top + 47);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			Name = "EmailNotificationSettingsDialog";
			Text = "Management Service E-mail Settings";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
