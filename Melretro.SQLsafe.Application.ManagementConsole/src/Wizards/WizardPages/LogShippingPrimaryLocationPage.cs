/*
 * Edits the primary's log backup folder, access account, retention in minutes and log schedule on
 * the log shipping model. The folder and retention controls write to the model on each change,
 * except while PageLoaded copies the model into them, which the loading flag guards. The
 * credential dialog and the schedule control write their own model fields. Validation checks the
 * folder, then the retention against the model's minimum, then lets the schedule control check
 * itself, stopping at the first critical message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The log shipping policy wizard's location: the folder the primary's log backups are written
	/// to and the secondaries restore from, the account that reaches it, how long the backups are
	/// kept, and the log backups' schedule.
	/// </summary>
	internal class LogShippingPrimaryLocationPage : WizardPage
	{
		private readonly LogShippingWizardModel wizardModel;
		private readonly TextBox location;
		private readonly Label account;
		private readonly NumericUpDown lifetime;
		private readonly DatabasePolicyScheduleSettingsControl schedule;
		/// <summary>
		/// True while PageLoaded fills the controls, so their change events do not write back to
		/// the model.
		/// </summary>
		private bool loading;

		public LogShippingPrimaryLocationPage(LogShippingWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Backup Location";
			Instructions = "Choose where the log backups are written and kept, and when they are taken.";
			location = new TextBox { Name = "location", Location = new Point(130, 12), Width = 380 };
			account = new Label { Name = "account", Location = new Point(130, 42), Width = 290 };
			var credentials = new Button { Name = "credentials", Text = "Account...", Location = new Point(430, 38), Size = new Size(80, 23) };
			// Retention is edited in whole minutes from 1 to 100000.
			lifetime = new NumericUpDown { Name = "lifetime", Location = new Point(130, 70), Width = 80, Minimum = 1, Maximum = 100000 };
			schedule = new DatabasePolicyScheduleSettingsControl { Name = "schedule", Location = new Point(0, 100), HeaderText = "log" };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "Backup folder:", Location = new Point(6, 15), Width = 120 }, location,
				new Label { Text = "Access as:", Location = new Point(6, 42), Width = 120 }, account, credentials,
				new Label { Text = "Keep backups for:", Location = new Point(6, 72), Width = 120 }, lifetime,
				new Label { Text = "minutes", Location = new Point(216, 72), Width = 60 }, schedule
			});
			location.TextChanged += Settings_Changed;
			lifetime.ValueChanged += Settings_Changed;
			credentials.Click += Credentials_Click;
			// On every schedule change a clone of the control's schedule is put in the model, and
			// the page is marked changed.
			schedule.ScheduleChanged += delegate
			{
				wizardModel.BackupSchedule = schedule.Schedule.Clone();
				OnPageChanged();
			};
			PageLoaded += LocationPage_PageLoaded;
			PageValidating += LocationPage_PageValidating;
		}

		private void LocationPage_PageLoaded(object sender, EventArgs e)
		{
			loading = true;
			location.Text = wizardModel.TLogBackupLocation;
			// The model's minutes are clamped to the control's range: 0 shows as 1 and 200000 as
			// 100000; the model keeps its own value until a field is edited.
			lifetime.Value = Math.Max(lifetime.Minimum, Math.Min(lifetime.Maximum, (decimal)wizardModel.TLogBackupLifetime.TotalMinutes));
			ShowAccount();
			schedule.Schedule = wizardModel.BackupSchedule.Clone();
			loading = false;
		}

		private void ShowAccount()
		{
			// A null credential means the folder is reached as the SQL Server Agent service
			// account.
			account.Text = wizardModel.TLogBackupLocationCredential == null ? "SQL Server Agent service account" : wizardModel.TLogBackupLocationCredential.UserName;
		}

		private void Settings_Changed(object sender, EventArgs e)
		{
			if (loading)
			{
				return;
			}
			// Whichever control fired, the folder (trimmed) and the retention are both written.
			wizardModel.TLogBackupLocation = location.Text.Trim();
			wizardModel.TLogBackupLifetime = TimeSpan.FromMinutes((double)lifetime.Value);
			OnPageChanged();
		}

		private void Credentials_Click(object sender, EventArgs e)
		{
			// The dialog is disposed when the block ends, whatever it returns.
			using (var dialog = new PolicyLocationCredentialDialog())
			{
				dialog.Credential = wizardModel.TLogBackupLocationCredential;
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					// Only a Windows credential is kept; any other type stores null, shown as the
					// agent account. Cancel leaves the model as it was.
					wizardModel.TLogBackupLocationCredential = dialog.CredentialType == PolicyOperationCredentialType.WindowsCredential ? dialog.Credential : null;
					ShowAccount();
				}
			}
		}

		/// <summary>
		/// The folder is needed; the backups must be kept long enough for every secondary to
		/// restore them; the schedule checks itself.
		/// </summary>
		private void LocationPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			// The box's text is checked rather than the model, so spaces alone count as empty.
			if (location.Text.Trim().Length == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Enter the folder the log backups are written to.", location));
				return;
			}
			// With a minimum of 30 minutes and 20 stored, the message asks for at least 30 minutes
			// and stops there.
			TimeSpan minimum = wizardModel.TLogBackupLifetimeMinimum;
			if (wizardModel.TLogBackupLifetime < minimum)
			{
				e.CriticalMessages.Add(new ValidationMessage(string.Format("Keep the log backups for at least {0} minutes, twice as long as the time between two backups or restores.", minimum.TotalMinutes), lifetime));
				return;
			}
			// Reached only when the folder and retention pass.
			schedule.Validate(e);
		}
	}
}
