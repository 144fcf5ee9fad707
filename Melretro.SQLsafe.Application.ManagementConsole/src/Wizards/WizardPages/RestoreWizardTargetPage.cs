/*
 * Collects where and how each chosen source database is restored. Entering the page refills the
 * registered instances and the source databases. Selecting a database shows its options through
 * ShowDatabase. Each edit goes through Commit, which writes the options into that database's model
 * object and redirects file paths when the name changes. The updating flag stops the handlers from
 * writing while code fills the controls. Validation checks names, duplicates, existing databases
 * and undo files, then checks the instance's agent and FIPS mode. The result is kept in
 * serverValidated until the instance changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore wizard's target: the instance restored to and, for each database restored, its
	/// name there, where its files go, the state it is left in and whether an existing database of
	/// that name is replaced. Instant Restore is offered where the model finds it supported.
	/// </summary>
	internal class RestoreWizardTargetPage : WizardPage
	{
		private readonly RestoreWizardModel wizardModel;
		private readonly ComboBox instanceList;
		private readonly ComboBox databaseList;
		private readonly TextBox databaseName;
		private readonly ListView fileList;
		private readonly TextBox fileName;
		private readonly RadioButton recovery;
		private readonly RadioButton noRecovery;
		private readonly RadioButton standby;
		private readonly TextBox undoFile;
		private readonly CheckBox replace;
		private readonly CheckBox disconnectUsers;
		private readonly CheckBox instantRestore;
		/// <summary>
		/// Raised while code fills the controls, so their change events neither commit nor move
		/// files.
		/// </summary>
		private bool updating;
		/// <summary>
		/// True after the instance has passed the agent and FIPS check; cleared when another
		/// instance is picked, so the check runs again.
		/// </summary>
		private bool serverValidated;

		public RestoreWizardTargetPage(RestoreWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Target";
			Instructions = "Choose where the databases are restored";
			Instructions2 = "Choose the instance, each database's name and files there, and the state it is left in.";
			Font = new Font("Tahoma", 8.25F);
			Size = new Size(600, 400);

			instanceList = AddCombo("targetInstanceList", "&Instance:", 10);
			databaseList = AddCombo("targetDatabaseList", "&Database:", 40);
			databaseList.DisplayMember = "Name";
			Controls.Add(new Label { Text = "Restore &as:", AutoSize = true, Location = new Point(10, 73) });
			databaseName = new TextBox { Name = "databaseName", Location = new Point(120, 70), Size = new Size(250, 21) };
			fileList = new ListView { Name = "fileList", Location = new Point(10, 100), Size = new Size(700, 100), View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
			fileList.Columns.Add("Logical name", 150);
			fileList.Columns.Add("Restore as", 525);
			Controls.Add(new Label { Text = "&File:", AutoSize = true, Location = new Point(10, 213) });
			fileName = new TextBox { Name = "fileName", Location = new Point(120, 210), Size = new Size(590, 21), Enabled = false };
			recovery = AddRadio("recovery", "Leave the database &ready to use (RECOVERY)", 240);
			noRecovery = AddRadio("noRecovery", "Leave it restoring, for further &log restores (NORECOVERY)", 262);
			standby = AddRadio("standby", "Leave it read-&only between log restores (STANDBY), undo file:", 284);
			undoFile = new TextBox { Name = "undoFile", Location = new Point(380, 283), Size = new Size(200, 21) };
			replace = AddCheck("replace", "Re&place the database if it exists", 10, 315);
			disconnectUsers = AddCheck("disconnectUsers", "Dis&connect its users first", 300, 315);
			instantRestore = AddCheck("instantRestore", "Instant Res&tore", 10, 340);
			Controls.AddRange(new Control[] { databaseName, fileList, fileName, undoFile });

			instanceList.SelectedIndexChanged += delegate
			{
				if (updating)
				{
					return;
				}
				// A selected item that is not an InstanceNode leaves the target null, which
				// validation rejects.
				wizardModel.TargetInstance = instanceList.SelectedItem as InstanceNode;
				serverValidated = false;
				UpdateInstantRestore();
				OnPageChanged();
			};
			databaseList.SelectedIndexChanged += delegate { ShowDatabase(); };
			databaseName.TextChanged += delegate { Commit(); };
			fileList.SelectedIndexChanged += delegate
			{
				// The file box shows the selected row's target path, and the flag keeps that fill
				// from moving the file.
				updating = true;
				fileName.Enabled = fileList.SelectedItems.Count > 0;
				fileName.Text = fileName.Enabled ? fileList.SelectedItems[0].SubItems[1].Text : string.Empty;
				updating = false;
			};
			fileName.TextChanged += delegate { MoveFile(); };
			undoFile.TextChanged += delegate { Commit(); };
			// Disconnect users is not committed here; it is copied into the model just before
			// validation.
			foreach (CheckBox control in new[] { replace, instantRestore })
			{
				control.CheckedChanged += delegate { Commit(); };
			}
			foreach (RadioButton control in new[] { recovery, noRecovery, standby })
			{
				control.CheckedChanged += delegate { Commit(); };
			}
			// The model can change Instant Restore support on its own, so the check box is
			// re-evaluated whenever the model raises this event.
			wizardModel.InstantRestoreChanged += delegate { UpdateInstantRestore(); };
			PageEnter += RestoreWizardTargetPage_PageEnter;
			PageBeforeValidating += delegate { wizardModel.DisconnectUsers = disconnectUsers.Checked; };
			PageValidating += RestoreWizardTargetPage_PageValidating;
		}

		private void RestoreWizardTargetPage_PageEnter(object sender, EventArgs e)
		{
			InstanceNode target = wizardModel.TargetInstance;
			updating = true;
			// Refilled on each entry; the flag keeps the clearing from resetting the model's
			// target.
			instanceList.Items.Clear();
			foreach (InstanceNode instance in model.RegistrationModel.GetAllInstances())
			{
				instanceList.Items.Add(instance);
			}
			instanceList.DisplayMember = "SqlServerName";
			updating = false;
			// The earlier target is kept while it is still registered, and otherwise the first
			// instance is taken; either selection runs the handler that resets serverValidated.
			if (target != null && instanceList.Items.Contains(target))
			{
				instanceList.SelectedItem = target;
			}
			else if (instanceList.Items.Count > 0)
			{
				instanceList.SelectedIndex = 0;
			}
			disconnectUsers.Checked = wizardModel.DisconnectUsers;
			databaseList.Items.Clear();
			// Rows follow SourceDatabases order, so the combo index is the model index; selecting
			// row 0 shows its options.
			databaseList.Items.AddRange(wizardModel.SourceDatabases);
			if (databaseList.Items.Count > 0)
			{
				databaseList.SelectedIndex = 0;
			}
			// For a verify-only run only the instance list, the database chooser and Instant
			// Restore stay enabled, and UpdateInstantRestore disables Instant Restore.
			foreach (Control control in new Control[] { databaseName, fileList, fileName, recovery, noRecovery, standby, undoFile, replace, disconnectUsers })
			{
				control.Enabled = !wizardModel.VerifyOnly;
			}
		}

		private int CurrentDatabase
		{
			get { return databaseList.SelectedIndex; }
		}

		/// <summary>Shows the options of the database chosen.</summary>
		private void ShowDatabase()
		{
			int index = CurrentDatabase;
			if (index < 0)
			{
				return;
			}
			RestorableDatabaseInfo database = wizardModel.SourceDatabases[index];
			updating = true;
			// Filling with the flag up keeps these setters' events from calling Commit with
			// half-shown values.
			databaseName.Text = database.RestoreAsName;
			recovery.Checked = database.RecoveryState == RestorableDatabaseRecoveryState.Operational;
			noRecovery.Checked = database.RecoveryState == RestorableDatabaseRecoveryState.NonOperational;
			standby.Checked = database.RecoveryState == RestorableDatabaseRecoveryState.ReadOnly;
			undoFile.Text = database.UndoFile;
			replace.Checked = database.RestoreReplace;
			instantRestore.Checked = database.InstantRestoreEnabled;
			updating = false;
			ShowFiles();
			UpdateInstantRestore();
		}

		/// <summary>Lists the files of the database's backup sets restored, with where they go.</summary>
		private void ShowFiles()
		{
			fileList.Items.Clear();
			int index = CurrentDatabase;
			if (index < 0)
			{
				return;
			}
			foreach (RestorableDatabaseFileInfo file in wizardModel.SourceDatabases[index].GetFiles(RestoreType.Database))
			{
				// The Tag holds the logical name, which MoveFile uses to find the file in each
				// backup set.
				fileList.Items.Add(new ListViewItem(new[] { file.LogicalFilename, file.PhysicalFilenameRestoreAs }) { Tag = file.LogicalFilename });
			}
		}

		/// <summary>
		/// Writes the options of the database shown into the model. A new name moves the files of
		/// its backup sets to names made from it, in their folders; the original name puts them back.
		/// </summary>
		private void Commit()
		{
			int index = CurrentDatabase;
			if (updating || index < 0)
			{
				return;
			}
			RestorableDatabaseInfo database = wizardModel.SourceDatabases[index];
			string name = databaseName.Text.Trim();
			// Only a changed name rewrites file paths, so an edit to one file's path survives
			// later option changes.
			if (!string.Equals(name, database.RestoreAsName, StringComparison.Ordinal))
			{
				database.RestoreAsName = name;
				foreach (RestorableDatabaseBackupsetInfo backupSet in wizardModel.GetBackupSets(index))
				{
					// An empty name or the source name (ignoring case) restores each file to its
					// original path; any other name has the transformer derive new paths from it.
					if (name.Length == 0 || string.Equals(name, database.Name, StringComparison.OrdinalIgnoreCase))
					{
						foreach (RestorableDatabaseFileInfo file in backupSet.Files)
						{
							file.PhysicalFilenameRestoreAs = file.PhysicalFilename;
						}
					}
					else
					{
						new DatabaseFilenameTransformer(name).Transform(backupSet);
					}
				}
				// Redrawn because any file path may have changed.
				ShowFiles();
			}
			// Standby wins over NoRecovery, and with neither checked the state is Operational.
			database.RecoveryState = standby.Checked ? RestorableDatabaseRecoveryState.ReadOnly
				: noRecovery.Checked ? RestorableDatabaseRecoveryState.NonOperational
				: RestorableDatabaseRecoveryState.Operational;
			database.UndoFile = undoFile.Text.Trim();
			database.RestoreReplace = replace.Checked;
			// A disabled check box counts as off even when checked.
			database.InstantRestoreEnabled = instantRestore.Enabled && instantRestore.Checked;
			// The undo file is needed only for standby, and never for a verify-only run.
			undoFile.Enabled = standby.Checked && !wizardModel.VerifyOnly;
			UpdateInstantRestore();
			OnPageChanged();
		}

		/// <summary>The file chosen goes where its text says, in every backup set restored.</summary>
		private void MoveFile()
		{
			int index = CurrentDatabase;
			if (updating || index < 0 || fileList.SelectedItems.Count == 0)
			{
				return;
			}
			ListViewItem item = fileList.SelectedItems[0];
			foreach (RestorableDatabaseBackupsetInfo backupSet in wizardModel.GetBackupSets(index))
			{
				foreach (RestorableDatabaseFileInfo file in backupSet.Files)
				{
					// The logical name is matched in every backup set, so the path is set for the
					// whole chain at once.
					if (string.Equals(file.LogicalFilename, (string)item.Tag, StringComparison.OrdinalIgnoreCase))
					{
						file.PhysicalFilenameRestoreAs = fileName.Text.Trim();
					}
				}
			}
			// Only this row's text is updated, so the selection and the file box stay as they are.
			item.SubItems[1].Text = fileName.Text.Trim();
		}

		/// <summary>Instant Restore can be chosen only where the model finds it supported.</summary>
		private void UpdateInstantRestore()
		{
			int index = CurrentDatabase;
			InstantRestoreFeatureStatus status = wizardModel.GetInstantRestoreFeatureStatus(index);
			// Support needs a database shown, a real restore and a Supported status from the
			// model; otherwise the box is disabled and its text says it is not available.
			bool supported = index >= 0 && !wizardModel.VerifyOnly && status == InstantRestoreFeatureStatus.Supported;
			instantRestore.Enabled = supported;
			instantRestore.Text = supported ? "Instant Res&tore" : "Instant Res&tore (not available for these backup sets on this instance)";
			if (!supported && instantRestore.Checked)
			{
				instantRestore.Checked = false;
			}
		}

		private void RestoreWizardTargetPage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			InstanceNode instance = wizardModel.TargetInstance;
			if (instance == null)
			{
				e.CriticalMessages.Add(new ValidationMessage("An instance to restore to must be chosen.", instanceList));
				return;
			}
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// A verify-only run stops the loop before its first pass, so no name or undo file
			// checks are made.
			for (int i = 0; i < wizardModel.SourceDatabases.Length && !wizardModel.VerifyOnly; i++)
			{
				RestorableDatabaseInfo database = wizardModel.SourceDatabases[i];
				// At most one name problem is reported for each database, and the undo file check
				// below runs either way.
				if (string.IsNullOrEmpty(database.RestoreAsName))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("A name must be given to restore \"{0}\" as.", database.Name), databaseName));
				}
				else if (!names.Add(database.RestoreAsName))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("More than one database is restored as \"{0}\".", database.RestoreAsName), databaseName));
				}
				else if (instance.HasDatabase(database.RestoreAsName) && !database.RestoreReplace)
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("The database \"{0}\" already exists on {1}.  Choose another name, or choose to replace it.", database.RestoreAsName, instance.SqlServerName), databaseName));
				}
				if (database.RecoveryState == RestorableDatabaseRecoveryState.ReadOnly && string.IsNullOrEmpty(database.UndoFile))
				{
					e.CriticalMessages.Add(new ValidationMessage(string.Format("An undo file must be given to leave \"{0}\" read-only.", database.RestoreAsName), undoFile));
				}
			}
			// The server check runs only when everything else has passed and this instance has not
			// passed it before.
			if (e.CriticalMessages.Count > 0 || serverValidated)
			{
				return;
			}
			// A silent validation cannot query the server, so it cancels instead of passing
			// unchecked.
			if (e.Silent)
			{
				e.Cancel = true;
				return;
			}
			// The agent that restores is asked for its version and FIPS mode once per instance.
			Cursor = Cursors.WaitCursor;
			try
			{
				var diagnostic = new ServerDiagnostic(instance.Server, this);
				// A failed diagnosis reports each of its messages against the instance list and
				// leaves serverValidated false.
				if (!diagnostic.DiagnoseBackupService(instance))
				{
					foreach (string message in diagnostic.Messages)
					{
						e.CriticalMessages.Add(new ValidationMessage(message, instanceList));
					}
					return;
				}
				// The result is keyed by host name, so the FIPS mode of this host is read back out
				// of it.
				wizardModel.TargetIsFipsEnabled = ProcessFips(new[] { instance.HostName }, e.CriticalMessages)[instance.HostName];
				// Any message from the FIPS step leaves the flag false, so the check runs again on
				// the next validation.
				serverValidated = e.CriticalMessages.Count == 0;
				UpdateInstantRestore();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private ComboBox AddCombo(string name, string text, int top)
		{
			// The combo sits at x 120, beside a label at x 10 placed three pixels lower to line up
			// with the combo's text.
			var combo = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, top), Size = new Size(250, 21) };
			Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(10, top + 3) });
			Controls.Add(combo);
			return combo;
		}

		private RadioButton AddRadio(string name, string text, int top)
		{
			var radio = new RadioButton { Name = name, Text = text, AutoSize = true, Location = new Point(10, top) };
			Controls.Add(radio);
			return radio;
		}

		private CheckBox AddCheck(string name, string text, int left, int top)
		{
			var check = new CheckBox { Name = name, Text = text, AutoSize = true, Location = new Point(left, top) };
			Controls.Add(check);
			return check;
		}
	}
}
