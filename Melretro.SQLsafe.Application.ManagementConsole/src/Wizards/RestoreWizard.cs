using System;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
	/// <summary>
	/// Restores or verifies backup sets the repository holds: what to do, the databases and backup
	/// sets, where they go, notifications and a summary. Finish submits the restore through
	/// <see cref="RestoreWizardModel.SubmitRestore"/>; the Script button shows the command-line
	/// script of the choices made.
	/// </summary>
	internal class RestoreWizard : WizardDialog
	{
		private readonly RestoreWizardModel wizardModel;

		public RestoreWizard(RestoreWizardModel wizardModel)
		{
			ArgumentHelper.AssertNotNull(wizardModel, "wizardModel");
			this.wizardModel = wizardModel;

			Text = "Restore Wizard";
			ClientSize = new Size(735, 560);
			AddPage("Action", new RestoreWizardActionPage(wizardModel));
			AddPage("Source", new RestoreWizardSourcePage(wizardModel));
			AddPage("Target", new RestoreWizardTargetPage(wizardModel));
			AddPage("Notifications", new RestoreWizardNotificationsPage(wizardModel));
			AddPage("Summary", new RestoreWizardSummaryPage(wizardModel));

			var scriptButton = new Button { Name = "scriptButton", Text = "&Script...", UseVisualStyleBackColor = true };
			scriptButton.Click += delegate { ShowScript(); };
			AddButton(scriptButton);
			wizardModel.OnError += WizardModel_OnError;
		}

		/// <summary>What kept the model from selecting a restore chain (a broken LSN chain, say).</summary>
		private void WizardModel_OnError(object sender, RestoreWizardErrorEvent e)
		{
			Logger.Warn("Restore wizard: " + e.Exception.Message);
			MessageDialog.Show(this, e.Exception.Message, Text, MessageBoxType.Information);
		}

		/// <summary>
		/// Shows the command-line script of the restore, once the databases and the target are chosen.
		/// </summary>
		private void ShowScript()
		{
			if (CurrentPage != null)
			{
				CurrentPage.ValidatePage(new PageValidatingEventArgs(true));
			}
			if (wizardModel.SourceDatabases.Length == 0 || wizardModel.TargetInstance == null)
			{
				MessageDialog.Show(this, "Choose the databases to restore and the instance to restore them to first.", Text, MessageBoxType.Error);
				return;
			}
			using (var dialog = new GenerateScriptDialog())
			{
				try
				{
					dialog.CliScriptText = wizardModel.GetScript(new CliScriptGenerator());
				}
				catch (Exception ex)
				{
					Logger.Error("The restore could not be scripted: " + ex.Message, ex);
					MessageDialog.Show(this, "The restore could not be scripted.<br><br>" + ex.Message, Text, MessageBoxType.Error);
					return;
				}
				dialog.ShowDialog(this);
			}
		}

		/// <summary>
		/// Finish (DialogResult.OK) submits the restore; when it cannot be, the wizard stays open.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			SubmitOnFinish(e, "restore", wizardModel.SubmitRestore);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				wizardModel.OnError -= WizardModel_OnError;
			}
			base.Dispose(disposing);
		}
	}
}
