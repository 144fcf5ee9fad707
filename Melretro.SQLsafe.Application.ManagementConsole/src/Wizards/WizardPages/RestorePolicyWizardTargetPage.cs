/*
 * Edits the restore policy's target. The instance and the database name become the model's
 * Connection, and the folders, recovery state and option flags go into RestoreTarget. On load the
 * controls are filled from the model with the loading flag raised, so their change events write
 * nothing back. After that, every control change runs Settings_Changed, which rebuilds the whole
 * target from the controls. The schedule control works on a clone of the model's schedule and
 * writes a clone back on each change. Validation needs an instance, a database name and both
 * folders before the schedule validates itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore policy wizard's target: the registered SQL Server instance and the database the
	/// latest backup is restored as, the folders of its data and log files, its state after the
	/// restore, the restore's options and its schedule.
	/// </summary>
	internal class RestorePolicyWizardTargetPage : WizardPage
	{
		/// <summary>
		/// Indexed in step with the recovery state combo's three texts, so combo index 1 maps to
		/// NoRecovery.
		/// </summary>
		private static readonly RecoveryMode[] RecoveryModes = { RecoveryMode.Recovery, RecoveryMode.NoRecovery, RecoveryMode.Standby };
		/// <summary>
		/// Indexed in step with optionChecks and the option texts in the constructor; each flag is
		/// OR-ed into RestoreOptions when its box is checked.
		/// </summary>
		private static readonly RestorePolicyDatabaseOptions[] Options =
		{
			RestorePolicyDatabaseOptions.DisconnectUsers, RestorePolicyDatabaseOptions.RestoreLogins,
			RestorePolicyDatabaseOptions.PreserveRepSettings, RestorePolicyDatabaseOptions.ContinueAfterErrors
		};

		private readonly RestorePolicyWizardModel wizardModel;
		private readonly ComboBox instance;
		private readonly TextBox database;
		private readonly TextBox dataLocation;
		private readonly TextBox logLocation;
		private readonly ComboBox recoveryState;
		private readonly CheckBox[] optionChecks = new CheckBox[Options.Length];
		private readonly DatabasePolicyScheduleSettingsControl schedule;
		/// <summary>
		/// True while TargetPage_PageLoaded fills the controls, so Settings_Changed ignores the
		/// change events that filling raises.
		/// </summary>
		private bool loading;

		public RestorePolicyWizardTargetPage(RestorePolicyWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Target Database";
			Instructions = "Choose the database the backups are restored as, and when they are restored.";
			instance = new ComboBox { Name = "targetInstance", Location = new Point(130, 6), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, Sorted = true };
			database = new TextBox { Name = "targetDatabase", Location = new Point(130, 32), Width = 250 };
			dataLocation = new TextBox { Name = "dataLocation", Location = new Point(130, 58), Width = 380 };
			logLocation = new TextBox { Name = "logLocation", Location = new Point(130, 84), Width = 380 };
			recoveryState = new ComboBox { Name = "recoveryState", Location = new Point(130, 110), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			recoveryState.Items.AddRange(new object[] { "Recovered (operational)", "No recovery", "Standby (read-only)" });
			string[] optionTexts = { "Disconnect users", "Restore logins", "Preserve replication settings", "Continue after errors" };
			for (int i = 0; i < Options.Length; i++)
			{
				// The boxes sit two per row: for i = 3, x = 130 + 200 * 1 = 330 and y = 136 + 22 *
				// 1 = 158.
				optionChecks[i] = new CheckBox { Name = "option" + Options[i], Text = optionTexts[i], Location = new Point(130 + 200 * (i % 2), 136 + 22 * (i / 2)), Width = 195 };
				optionChecks[i].CheckedChanged += Settings_Changed;
				Controls.Add(optionChecks[i]);
			}
			schedule = new DatabasePolicyScheduleSettingsControl { Name = "schedule", Location = new Point(0, 182), HeaderText = "restore" };
			Controls.AddRange(new Control[]
			{
				new Label { Text = "SQL Server:", Location = new Point(6, 9), Width = 120 }, instance,
				new Label { Text = "Database:", Location = new Point(6, 35), Width = 120 }, database,
				new Label { Text = "Data file folder:", Location = new Point(6, 61), Width = 120 }, dataLocation,
				new Label { Text = "Log file folder:", Location = new Point(6, 87), Width = 120 }, logLocation,
				new Label { Text = "Database state:", Location = new Point(6, 113), Width = 120 }, recoveryState,
				new Label { Text = "Options:", Location = new Point(6, 139), Width = 120 }, schedule
			});
			instance.SelectedIndexChanged += Settings_Changed;
			database.TextChanged += Settings_Changed;
			dataLocation.TextChanged += Settings_Changed;
			logLocation.TextChanged += Settings_Changed;
			recoveryState.SelectedIndexChanged += Settings_Changed;
			schedule.ScheduleChanged += delegate
			{
				// Cloning in both directions keeps the control and the model from sharing one
				// schedule object.
				wizardModel.RestoreSchedule = schedule.Schedule.Clone();
				OnPageChanged();
			};
			PageLoaded += TargetPage_PageLoaded;
			PageValidating += TargetPage_PageValidating;
		}

		private void TargetPage_PageLoaded(object sender, EventArgs e)
		{
			loading = true;
			SqlServerConnectionToken connection = wizardModel.Connection;
			// Fills the instance combo through the log shipping page's helper, passing the current
			// connection.
			LogShippingPrimaryDatabasePage.ShowInstances(instance, connection);
			database.Text = connection == null ? string.Empty : connection.DatabaseName;
			RestorePolicyTarget target = wizardModel.RestoreTarget;
			dataLocation.Text = target.DataFileLocation;
			logLocation.Text = target.LogFileLocation;
			// A state missing from RecoveryModes gives IndexOf -1, which Math.Max turns into 0, so
			// Recovery is shown.
			recoveryState.SelectedIndex = Math.Max(0, Array.IndexOf(RecoveryModes, target.DBState));
			for (int i = 0; i < Options.Length; i++)
			{
				// A box is checked when its bit is set; for example, DisconnectUsers |
				// RestoreLogins checks the first two boxes.
				optionChecks[i].Checked = (target.RestoreOptions & Options[i]) != 0;
			}
			schedule.Schedule = wizardModel.RestoreSchedule.Clone();
			loading = false;
		}

		private void Settings_Changed(object sender, EventArgs e)
		{
			if (loading)
			{
				return;
			}
			// Without a registered instance node for the selection, or with a blank database name,
			// the previous Connection is kept.
			InstanceNode node = instance.SelectedItem == null ? null : model.RegistrationModel.GetInstanceByName((string)instance.SelectedItem);
			if (node != null && database.Text.Trim().Length > 0)
			{
				wizardModel.Connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(node.SqlServerName, database.Text.Trim()), node.AuthToken);
			}
			RestorePolicyTarget target = wizardModel.RestoreTarget;
			target.DataFileLocation = dataLocation.Text.Trim();
			target.LogFileLocation = logLocation.Text.Trim();
			// With no selection the index is -1, and Math.Max maps it to Recovery.
			target.DBState = RecoveryModes[Math.Max(0, recoveryState.SelectedIndex)];
			// Rebuilt from None each time, so unchecked options are cleared as well as checked
			// ones added.
			RestorePolicyDatabaseOptions options = RestorePolicyDatabaseOptions.None;
			for (int i = 0; i < Options.Length; i++)
			{
				if (optionChecks[i].Checked)
				{
					options |= Options[i];
				}
			}
			target.RestoreOptions = options;
			OnPageChanged();
		}

		/// <summary>
		/// The target instance, database and file folders are needed; the schedule checks itself.
		/// </summary>
		private void TargetPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			if (instance.SelectedItem == null || database.Text.Trim().Length == 0)
			{
				// The message points at the instance combo when it is empty, and otherwise at the
				// database box.
				e.CriticalMessages.Add(new ValidationMessage("Choose the target SQL Server and name the target database.", instance.SelectedItem == null ? (Control)instance : database));
				return;
			}
			if (dataLocation.Text.Trim().Length == 0 || logLocation.Text.Trim().Length == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Enter the folders of the target database's data and log files.", dataLocation.Text.Trim().Length == 0 ? dataLocation : logLocation));
				return;
			}
			// Reached only when the fields above are filled, so schedule messages never mix with
			// them.
			schedule.Validate(e);
		}
	}
}
