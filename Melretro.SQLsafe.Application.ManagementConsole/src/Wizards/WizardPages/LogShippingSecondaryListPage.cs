/*
 * Builds the model's list of secondary databases. The list view is rebuilt from
 * wizardModel.SecondaryDatabases after each add or remove, each row tagged with its model, while
 * the controls below it only feed Add. Add makes a secondary model from the chosen instance, the
 * typed name, the initialization, the recovery mode and the undo folder. Validation stops at the
 * first secondary that matches the primary or is standby without an undo folder; a full validation
 * then asks each secondary host's FIPS state and stores it in the model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using SecondaryDatabaseModel = Melretro.SQLsafe.Application.ManagementConsole.LogShippingWizardModel.SecondaryDatabaseModel;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The log shipping policy wizard's secondaries: the databases (on registered SQL Server
	/// instances) that restore the primary's log backups, each initialized with a new full backup
	/// of the primary or already initialized, and kept in standby (read-only, with an undo file
	/// folder) or without recovery.
	/// </summary>
	internal class LogShippingSecondaryListPage : WizardPage
	{
		/// <summary>
		/// The order matches the recoveryState items: index 0 is Standby, 1 is No recovery. Add
		/// reads it by SelectedIndex and ShowSecondaries by IndexOf.
		/// </summary>
		private static readonly RecoveryMode[] RecoveryModes = { RecoveryMode.Standby, RecoveryMode.NoRecovery };

		private readonly LogShippingWizardModel wizardModel;
		private readonly ListView secondaries;
		private readonly ComboBox instance;
		private readonly TextBox database;
		private readonly ComboBox initialization;
		private readonly ComboBox recoveryState;
		private readonly TextBox undoLocation;

		public LogShippingSecondaryListPage(LogShippingWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Secondary Databases";
			Instructions = "Add the databases that restore the primary's log backups.";
			// Single selection, since Remove acts on the first selected row.
			secondaries = new ListView { Name = "secondaries", Location = new Point(6, 6), Size = new Size(620, 130), View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
			secondaries.Columns.Add("SQL Server", 170);
			secondaries.Columns.Add("Database", 150);
			secondaries.Columns.Add("Initialization", 160);
			secondaries.Columns.Add("State", 120);
			// The selected item is the instance name string that Add looks up.
			instance = new ComboBox { Name = "secondaryInstance", Location = new Point(130, 146), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, Sorted = true };
			database = new TextBox { Name = "secondaryDatabase", Location = new Point(130, 176), Width = 250 };
			initialization = new ComboBox { Name = "initialization", Location = new Point(130, 206), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			// Index 0 means a full initialization in Add and in ShowSecondaries, so the order must
			// stay.
			initialization.Items.AddRange(new object[] { "With a new full backup of the primary", "Already initialized" });
			recoveryState = new ComboBox { Name = "recoveryState", Location = new Point(130, 236), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
			recoveryState.Items.AddRange(new object[] { "Standby (read-only)", "No recovery" });
			undoLocation = new TextBox { Name = "undoLocation", Location = new Point(130, 266), Width = 250 };
			var add = new Button { Name = "add", Text = "Add", Location = new Point(400, 146), Size = new Size(75, 23) };
			var remove = new Button { Name = "remove", Text = "Remove", Location = new Point(400, 176), Size = new Size(75, 23) };
			Controls.AddRange(new Control[]
			{
				secondaries,
				new Label { Text = "SQL Server:", Location = new Point(6, 149), Width = 120 }, instance, add,
				new Label { Text = "Database:", Location = new Point(6, 179), Width = 120 }, database, remove,
				new Label { Text = "Initialize:", Location = new Point(6, 209), Width = 120 }, initialization,
				new Label { Text = "Database state:", Location = new Point(6, 239), Width = 120 }, recoveryState,
				new Label { Text = "Undo file folder:", Location = new Point(6, 269), Width = 120 }, undoLocation
			});
			add.Click += Add_Click;
			remove.Click += Remove_Click;
			PageLoaded += SecondaryListPage_PageLoaded;
			PageValidating += SecondaryListPage_PageValidating;
		}

		private void SecondaryListPage_PageLoaded(object sender, EventArgs e)
		{
			LogShippingPrimaryDatabasePage.ShowInstances(instance, null);
			// Each load resets the choices to a new full backup and standby.
			initialization.SelectedIndex = 0;
			recoveryState.SelectedIndex = 0;
			ShowSecondaries();
		}

		private void ShowSecondaries()
		{
			secondaries.BeginUpdate();
			secondaries.Items.Clear();
			// Rows follow the model's order.
			foreach (SecondaryDatabaseModel secondary in wizardModel.SecondaryDatabases)
			{
				// A secondary opened for edit shows "Initialized"; otherwise Full shows item 0 and
				// any other type item 1. A recovery mode missing from RecoveryModes gives IndexOf
				// -1, which Math.Max turns into 0, shown as standby; NoRecovery gives 1, "No
				// recovery".
				var item = new ListViewItem(new[]
				{
					secondary.Connection.InstanceName, secondary.Connection.DatabaseName,
					secondary.OpenedForEdit ? "Initialized" : initialization.Items[secondary.InitializeDatabase == LogShippingWizardModel.InitializationType.Full ? 0 : 1].ToString(),
					recoveryState.Items[Math.Max(0, Array.IndexOf(RecoveryModes, secondary.RestoreRecoveryState))].ToString()
				});
				// Remove reads the secondary model back from the row's Tag.
				item.Tag = secondary;
				secondaries.Items.Add(item);
			}
			secondaries.EndUpdate();
			// Every rebuild marks the page changed.
			OnPageChanged();
		}

		/// <summary>
		/// Adds the database named on the instance chosen (or replaces the one of that name).
		/// </summary>
		private void Add_Click(object sender, EventArgs e)
		{
			// Null when no instance is chosen or its name finds no registered instance.
			InstanceNode node = instance.SelectedItem == null ? null : model.RegistrationModel.GetInstanceByName((string)instance.SelectedItem);
			if (node == null || database.Text.Trim().Length == 0)
			{
				// The message box is titled with the parent form's text, or with the page title
				// when there is no parent form.
				MessageDialog.Show(this, "Choose the secondary's SQL Server and name its database.", ParentForm == null ? Title : ParentForm.Text, MessageBoxType.Error);
				return;
			}
			SecondaryDatabaseModel secondary = wizardModel.CreateSecondaryDatabaseModel();
			// The connection pairs the instance's server name and the trimmed database name with
			// the instance's authentication.
			secondary.Connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(node.SqlServerName, database.Text.Trim()), node.AuthToken);
			if (initialization.SelectedIndex == 0)
			{
				// The full backup the policy takes first is the one backup set it restores.
				secondary.InitializeDatabase = LogShippingWizardModel.InitializationType.Full;
				secondary.InitializeDatabaseBackupSets = new[] { new RestorableDatabaseBackupsetInfo { BackupType = BackupType.Database, BackupSetIndex = 1 } };
			}
			else
			{
				secondary.InitializeDatabase = LogShippingWizardModel.InitializationType.None;
			}
			// Relies on the combo having a selection, which PageLoaded sets.
			secondary.RestoreRecoveryState = RecoveryModes[recoveryState.SelectedIndex];
			// The undo folder is stored for either mode; validation requires it only for standby.
			secondary.UndoFileLocation = undoLocation.Text.Trim();
			wizardModel.AddSecondaryDatabase(secondary);
			// Only the name is cleared, so the other choices carry over to the next add.
			database.Text = string.Empty;
			ShowSecondaries();
		}

		private void Remove_Click(object sender, EventArgs e)
		{
			if (secondaries.SelectedItems.Count == 0)
			{
				return;
			}
			// The secondary is removed by the database token of the row's tagged model.
			wizardModel.RemoveSecondaryDatabase(((SecondaryDatabaseModel)secondaries.SelectedItems[0].Tag).Connection.DatabaseToken);
			ShowSecondaries();
		}

		/// <summary>
		/// There must be a secondary; none may be the primary itself, and a standby database needs
		/// its undo file folder. Before the page is left, each secondary host's Backup Agent tells
		/// whether it runs in FIPS mode.
		/// </summary>
		private void SecondaryListPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			// The message points to the instance combo, where a new secondary is started.
			if (wizardModel.SecondaryDatabases.Count == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("Add at least one secondary database.", instance));
				return;
			}
			// When no primary connection is set, the primary comparison is skipped.
			SqlServerConnectionToken primary = wizardModel.Connection;
			foreach (SecondaryDatabaseModel secondary in wizardModel.SecondaryDatabases)
			{
				// Names compare ordinally ignoring case, so "SQL01"/"Sales" matches
				// "sql01"/"sales".
				if (primary != null && string.Equals(secondary.Connection.InstanceName, primary.InstanceName, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(secondary.Connection.DatabaseName, primary.DatabaseName, StringComparison.OrdinalIgnoreCase))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("The secondary database {0} on {1} is the primary database. Choose another name or SQL Server.",
						secondary.Connection.DatabaseName, secondary.Connection.InstanceName), database));
					// Returning at the first problem gives at most one message per validation.
					return;
				}
				if (secondary.RestoreRecoveryState == RecoveryMode.Standby && string.IsNullOrEmpty(secondary.UndoFileLocation))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("Enter the undo file folder of the standby database {0}.", secondary.Connection.DatabaseName), undoLocation));
					return;
				}
			}
			// Only a full validation contacts the hosts; the stored states are cleared first, then
			// one is set for each host ProcessFips returns.
			if (!e.Silent)
			{
				wizardModel.ResetFipsStates();
				// Each pair is a host name and its FIPS flag.
				foreach (KeyValuePair<string, bool> host in ProcessFips(wizardModel.SecondaryHostNames, new List<ValidationMessage>()))
				{
					wizardModel.SetHostFipsState(host.Key, host.Value);
				}
			}
		}
	}
}
