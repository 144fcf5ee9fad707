/*
 * Checks that the e-mail settings dialog saves its values to the management service and reads them
 * back after the console restarts. In the test process, the service's config is kept first. The
 * child then runs in the save phase and the restart phase, the stored SMTP settings are checked on
 * the service, and the kept config is written back in finally. In the child, the command opens the
 * dialog modally, and a timer that ticks inside the modal loop reads its four fields. The timer
 * then fills the fields and clicks OK in the save phase, or clicks Cancel in the restart phase.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Tests.ManagementService;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// The console's e-mail settings command (Dispid_EmailNotificationSettings, run by the wizards'
	/// notification pages): its dialog, driven through its controls, in the console's child process.
	/// </summary>
	public sealed partial class ConsoleStartupTests
	{
		[Fact]
		public void EmailSettings_SavedToTheServiceComeBackAfterARestartOfTheConsole()
		{
			if (!IsChild)
			{
				// Kept so that the finally block puts the service's settings back, whether or not
				// the assertions pass.
				ManagementServiceConfig original = service.Manager.GetManagementServiceConfig();
				try
				{
					// Both phases share one HOME and registry folder, so the restart phase sees
					// what the save phase left; the values are then checked on the service itself.
					InChild(service.Port, new[] { "save", "restart" });
					SmtpNotificationSettings stored = service.Manager.GetManagementServiceConfig().SmtpSettings;
					Assert.True(stored.SmtpEnabled);
					Assert.Equal("mail.example.test", stored.ServerAddress);
					Assert.Equal(2525, stored.ServerPort);
				}
				finally
				{
					string[] errors;
					service.Manager.SetManagementServiceConfig(original, out errors);
				}
				return;
			}

			string phase = Environment.GetEnvironmentVariable(PhaseVariable);
			ApplicationModel model = ApplicationModel.Instance;
			using (var form = new MainForm())
			{
				model.MainForm = form;
				Start();
				form.Show();
				// The command needs the service online; DoEvents inside the wait keeps the form's
				// messages moving.
				Assert.True(ManagementServiceHost.WaitFor(delegate
				{
					System.Windows.Forms.Application.DoEvents();
					return model.ManagementService.ServiceOnline;
				}, Wait));

				string[] shown = null;
				// Execute below does not return until the modal dialog closes, so this timer is
				// what reads and closes the dialog; its ticks keep arriving inside the modal loop.
				using (Timer timer = new Timer { Interval = 200 })
				{
					timer.Tick += delegate
					{
						Form dialog = System.Windows.Forms.Application.OpenForms.OfType<EmailNotificationSettingsDialog>().FirstOrDefault();
						if (dialog == null || !dialog.Visible)
							return;
						// Stopped before acting, so a later tick cannot click the buttons again
						// while the dialog closes.
						timer.Stop();
						Func<string, Control> find = name => FormScript.Find<Control>(dialog, name);
						shown = new[] { ((CheckBox)find("smtpEnabled")).Checked.ToString(), find("serverAddress").Text, find("serverPort").Text, find("replyToAddress").Text };
						if (phase == "save")
						{
							((CheckBox)find("smtpEnabled")).Checked = true;
							find("serverAddress").Text = "mail.example.test";
							((NumericUpDown)find("serverPort")).Value = 2525;
							find("replyToAddress").Text = "dba@example.test";
							((Button)find("okButton")).PerformClick();
						}
						else
						{
							((Button)find("cancelButton")).PerformClick();
						}
					};
					timer.Start();
					form.DispatchController.GetCommand(MainForm.Dispid_EmailNotificationSettings).Execute();
				}

				Assert.NotNull(shown);
				if (phase == "save")
				{
					// In the save phase the dialog first showed SMTP off, and after OK the
					// console's cached config already holds it on.
					Assert.Equal("False", shown[0]);
					Assert.True(model.ManagementService.CachedConfig.SmtpSettings.SmtpEnabled);
				}
				else
				{
					// In the restart phase a fresh console shows all four values the save phase
					// stored, read back from the service.
					Assert.Equal(new[] { "True", "mail.example.test", "2525", "dba@example.test" }, shown);
				}
			}
			model.Shutdown();
		}
	}
}
