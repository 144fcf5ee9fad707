using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
	/// <summary>
	/// Backs up databases of one instance now: databases, locations, options, notifications and a
	/// summary. Finish submits the backup through <see cref="BackupWizardModel.SubmitBackup"/>; the
	/// Script button shows the command-line and T-SQL scripts of the choices made.
	/// </summary>
	internal class BackupWizard : WizardDialog
	{
		private readonly BackupWizardModel wizardModel;

		public BackupWizard(BackupWizardModel wizardModel)
		{
			ArgumentHelper.AssertNotNull(wizardModel, "wizardModel");
			this.wizardModel = wizardModel;

			Text = "Backup Wizard";
			ClientSize = new Size(735, 560);
			AddPage("Databases", new BackupWizardDatabasesPage(wizardModel));
			AddPage("Locations", new BackupWizardLocationsPage(wizardModel));
			AddPage("Options", new BackupWizardOptionsPage(wizardModel));
			AddPage("Notifications", new BackupWizardNotificationsPage(wizardModel));
			AddPage("Summary", new BackupWizardSummaryPage(wizardModel));

			var scriptButton = new Button { Name = "scriptButton", Text = "&Script...", UseVisualStyleBackColor = true };
			scriptButton.Click += delegate { ShowScript(); };
			AddButton(scriptButton);
		}

		/// <summary>
		/// Takes the choices of the page shown into the model, then shows the scripts of the backup,
		/// or what keeps the backup from being scripted.
		/// </summary>
		private void ShowScript()
		{
			if (CurrentPage != null)
			{
				CurrentPage.ValidatePage(new PageValidatingEventArgs(true));
			}
			List<string> messages;
			if (!wizardModel.TryValidate(out messages))
			{
				MessageDialog.Show(this, string.Join("<br>", messages.ToArray()), Text, MessageBoxType.Error);
				return;
			}
			using (var dialog = new GenerateScriptDialog())
			{
				dialog.CliScriptText = wizardModel.GetScript(new CliScriptGenerator());
				dialog.TsqlScriptText = wizardModel.GetScript(new TsqlScriptGenerator());
				dialog.ShowDialog(this);
			}
		}

		/// <summary>
		/// Finish (DialogResult.OK) submits the backup; when it cannot be, the wizard stays open.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			SubmitOnFinish(e, "backup", wizardModel.SubmitBackup);
		}
	}
}
