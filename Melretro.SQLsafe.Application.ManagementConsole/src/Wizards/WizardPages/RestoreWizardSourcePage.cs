/*
 * Drives the restore wizard's source selection against the repository. Page load reads the
 * instances through a command. Choosing an instance or a since-date reloads its databases and each
 * database's backup sets. Checking databases sets the model's SourceDatabases. Selecting a
 * database shows its backup sets with their Enabled state. Checking a set, or choosing a point in
 * time, asks the model to pick the chain, and the list is then redrawn from the model. The
 * updating flag keeps the handlers from treating rebuilds as user choices. Validation requires at
 * least one database, and an enabled backup set for each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
	/// <summary>
	/// The restore wizard's source: an instance whose backups the repository holds, the databases
	/// to restore and, for the database selected, the backup sets restored (the restore chain the
	/// model selects for the latest backup set, for a backup set checked, or for a point in time).
	/// </summary>
	internal class RestoreWizardSourcePage : WizardPage
	{
		private readonly RestoreWizardModel wizardModel;
		private readonly ComboBox instanceList;
		private readonly DateTimePicker fromDate;
		private readonly ListView databaseList;
		private readonly ListView backupSetList;
		private readonly CheckBox pointInTime;
		private readonly DateTimePicker pointInTimeValue;
		/// <summary>
		/// Raised while lists are rebuilt or checks are set in code, so the ItemChecked and
		/// point-in-time handlers return at once instead of changing the model.
		/// </summary>
		private bool updating;

		public RestoreWizardSourcePage(RestoreWizardModel wizardModel)
		{
			this.wizardModel = wizardModel;
			Title = "Source";
			Instructions = "Choose the databases and backup sets to restore";
			Instructions2 = "The backup sets are those the repository holds; checking one selects the backup sets restored with it.";
			Font = new Font("Tahoma", 8.25F);
			Size = new Size(600, 400);

			Controls.Add(new Label { Text = "&Instance:", AutoSize = true, Location = new Point(10, 13) });
			instanceList = new ComboBox { Name = "instanceList", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "InstanceName", Location = new Point(110, 10), Size = new Size(250, 21) };
			Controls.Add(new Label { Text = "Backups &since:", AutoSize = true, Location = new Point(375, 13) });
			fromDate = new DateTimePicker { Name = "fromDate", Format = DateTimePickerFormat.Short, Location = new Point(470, 10), Size = new Size(110, 21) };
			databaseList = NewList("databaseList", new Point(10, 40), new Size(170, 290));
			databaseList.Columns.Add("Database", 145);
			backupSetList = NewList("backupSetList", new Point(190, 40), new Size(520, 260));
			backupSetList.Columns.Add("Type", 110);
			backupSetList.Columns.Add("Start time", 130);
			backupSetList.Columns.Add("Name", 100);
			backupSetList.Columns.Add("Archive", 155);
			pointInTime = new CheckBox { Name = "pointInTime", Text = "Restore to a &point in time:", AutoSize = true, Location = new Point(190, 310) };
			pointInTimeValue = new DateTimePicker { Name = "pointInTimeValue", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss", Location = new Point(390, 308), Size = new Size(190, 21) };
			Controls.AddRange(new Control[] { instanceList, fromDate, pointInTime, pointInTimeValue });

			instanceList.SelectedIndexChanged += delegate { LoadDatabases(); };
			fromDate.ValueChanged += delegate
			{
				wizardModel.BackupSetsFromDate = fromDate.Value.Date;
				LoadDatabases();
			};
			databaseList.ItemChecked += databaseList_ItemChecked;
			databaseList.SelectedIndexChanged += delegate { ShowBackupSets(); };
			backupSetList.ItemChecked += backupSetList_ItemChecked;
			pointInTime.CheckedChanged += delegate { SelectPointInTime(); };
			pointInTimeValue.ValueChanged += delegate { SelectPointInTime(); };
			PageLoaded += RestoreWizardSourcePage_PageLoaded;
			PageValidating += RestoreWizardSourcePage_PageValidating;
		}

		/// <summary>The database whose backup sets are shown, as the model indexes it; -1 when none.</summary>
		private int CurrentDatabase
		{
			get
			{
				if (databaseList.SelectedItems.Count == 0)
				{
					return -1;
				}
				// The row's Tag is the database object, so its position in SourceDatabases is the
				// model index; a selected but unchecked database gives -1, because only checked
				// ones are in that array.
				return Array.IndexOf(wizardModel.SourceDatabases, databaseList.SelectedItems[0].Tag);
			}
		}

		private void RestoreWizardSourcePage_PageLoaded(object sender, EventArgs e)
		{
			// When the value changes, the picker raises ValueChanged, which stores the date and
			// calls LoadDatabases; with no instance selected yet, that call returns at once.
			fromDate.Value = wizardModel.BackupSetsFromDate;
			var command = new GetRestorableInstancesCommand(RepositoryConnectionManager.RepositoryProvider);
			command.Execute();
			// A failure is reported to the user, and the page then goes on to list the command's
			// instances.
			if (command.State.Category == CommandStateCategory.Failed)
			{
				MessageDialog.Show(this, "The instances could not be read from the repository.", Title, MessageBoxType.Error);
			}
			RestorableInstanceInfo suggested = null;
			foreach (RestorableInstanceInfo instance in command.Instances)
			{
				instanceList.Items.Add(instance);
				// The instance chosen earlier wins over the suggested one, and names match
				// ignoring case.
				if (string.Equals(instance.InstanceName, wizardModel.SourceInstanceName ?? wizardModel.SuggestedInstance, StringComparison.OrdinalIgnoreCase))
				{
					suggested = instance;
				}
			}
			// Selecting raises SelectedIndexChanged, which loads that instance's databases.
			if (suggested != null)
			{
				instanceList.SelectedItem = suggested;
			}
			else if (instanceList.Items.Count > 0)
			{
				instanceList.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Lists the instance's restorable databases, each with its backup sets since the date
		/// chosen; the suggested databases are checked.
		/// </summary>
		private void LoadDatabases()
		{
			var instance = instanceList.SelectedItem as RestorableInstanceInfo;
			if (instance == null)
			{
				return;
			}
			wizardModel.SourceInstanceName = instance.InstanceName;
			// Only databases restorable as whole-database restores are requested.
			var command = new GetRestorableDatabasesCommand(RepositoryConnectionManager.RepositoryProvider, instance.InstanceId, RestoreType.Database);
			RestorableDatabaseInfo[] databases;
			command.Execute(out databases);
			// The suggested names and the databases checked earlier are remembered here, because
			// SourceDatabases is emptied below before the list is rebuilt.
			var checkedNames = new List<string>(wizardModel.SuggestedDatabases);
			foreach (RestorableDatabaseInfo database in wizardModel.SourceDatabases)
			{
				checkedNames.Add(database.Name);
			}
			try
			{
				// A failure for any database empties the whole list, so no database is shown with
				// missing backup sets.
				foreach (RestorableDatabaseInfo database in databases)
				{
					var backupSets = new GetRestorableBackupSetsCommand(RepositoryConnectionManager.RepositoryProvider) { DatabaseId = database.DatabaseId, From = wizardModel.BackupSetsFromDate };
					backupSets.Execute();
					if (backupSets.State.Category == CommandStateCategory.Failed)
					{
						throw new ApplicationException(backupSets.State.Message);
					}
					// Each database gets its backup sets, filled with extended information and
					// sorted for a database restore, before it is listed.
					database.BackupSets = backupSets.Backupsets;
					new RestorableBackupsetsModel(RepositoryConnectionManager.RepositoryProvider).PopulateExtendedInformation(database.BackupSets);
					database.SortBackupSets((int)RestoreType.Database);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("The backup sets could not be read from the repository: " + ex.Message, ex);
				MessageDialog.Show(this, "The backup sets could not be read from the repository.<br><br>" + ex.Message, Title, MessageBoxType.Error);
				databases = new RestorableDatabaseInfo[0];
			}

			// The flag is up while the model's databases are emptied and the rows are re-added, so
			// the rebuild runs no ItemChecked handling.
			updating = true;
			wizardModel.SourceDatabases = new RestorableDatabaseInfo[0];
			databaseList.Items.Clear();
			foreach (RestorableDatabaseInfo database in databases)
			{
				databaseList.Items.Add(new ListViewItem(database.Name) { Tag = database });
			}
			updating = false;
			// The flag is down here, so each check runs databaseList_ItemChecked, which adds the
			// database to the model with its default backup sets.
			foreach (ListViewItem item in databaseList.Items)
			{
				// For a multiple-database restore every remembered name is checked. For a
				// single-database restore only the first match is checked: if "A" and "B" are
				// remembered, only whichever is listed first gets checked.
				if (checkedNames.Exists(n => string.Equals(n, item.Text, StringComparison.OrdinalIgnoreCase)) && (wizardModel.RestoreAction == RestoreAction.MultipleDatabases || databaseList.CheckedItems.Count == 0))
				{
					item.Checked = true;
				}
			}
			// Selecting the first checked database makes its backup sets the ones shown.
			if (databaseList.CheckedItems.Count > 0)
			{
				databaseList.CheckedItems[0].Selected = true;
			}
			ShowBackupSets();
		}

		/// <summary>
		/// The checked databases are the ones restored, each from its latest backup set at first;
		/// restoring a single database leaves one checked.
		/// </summary>
		private void databaseList_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if (updating)
			{
				return;
			}
			updating = true;
			// For a single-database restore, checking one row unchecks the others; the flag is up,
			// so those unchecks do not re-enter this handler.
			if (e.Item.Checked && wizardModel.RestoreAction == RestoreAction.SingleDatabase)
			{
				foreach (ListViewItem other in databaseList.CheckedItems)
				{
					if (other != e.Item)
					{
						other.Checked = false;
					}
				}
			}
			// The model's array is rebuilt from the checked rows in list order, so a database's
			// index can shift when another is checked or unchecked.
			var databases = new List<RestorableDatabaseInfo>();
			foreach (ListViewItem item in databaseList.CheckedItems)
			{
				databases.Add((RestorableDatabaseInfo)item.Tag);
			}
			updating = false;
			wizardModel.SourceDatabases = databases.ToArray();
			var database = (RestorableDatabaseInfo)e.Item.Tag;
			// A newly checked database drops any point in time and gets the model's default
			// selection, looked up by its new index in the rebuilt array.
			if (e.Item.Checked)
			{
				database.UsePointInTime = false;
				wizardModel.ClearBackupsetSelections(Array.IndexOf(wizardModel.SourceDatabases, database));
				wizardModel.SetDefaultBackupSetSelection(Array.IndexOf(wizardModel.SourceDatabases, database));
				// Selecting the row makes the backup set list show this database.
				e.Item.Selected = true;
			}
			ShowBackupSets();
			OnPageChanged();
		}

		/// <summary>
		/// Lists the backup sets of the database selected, checked as the model selects them.
		/// </summary>
		private void ShowBackupSets()
		{
			updating = true;
			backupSetList.Items.Clear();
			int index = CurrentDatabase;
			foreach (RestorableDatabaseBackupsetInfo backupSet in wizardModel.GetBackupSets(index))
			{
				// Checks are set as rows are added with the flag up, so they do not reach
				// backupSetList_ItemChecked.
				var item = new ListViewItem(new[]
				{
					BackupTypeDescriptor.ToString(backupSet.BackupType),
					backupSet.StartTime.ToString("yyyy-MM-dd HH:mm:ss"),
					backupSet.BackupSetName,
					backupSet.FilenamesString
				}) { Tag = backupSet, Checked = backupSet.Enabled };
				backupSetList.Items.Add(item);
			}
			// Without a checked, selected database, the set list and the point-in-time box are
			// disabled.
			bool selected = index >= 0;
			backupSetList.Enabled = pointInTime.Enabled = selected;
			// The && keeps SourceDatabases from being indexed with -1.
			pointInTime.Checked = selected && wizardModel.SourceDatabases[index].UsePointInTime;
			pointInTimeValue.Enabled = pointInTime.Checked;
			if (pointInTime.Checked)
			{
				// The picker is set only when a point in time is used; otherwise it keeps its last
				// value.
				pointInTimeValue.Value = wizardModel.SourceDatabases[index].PointInTime;
			}
			updating = false;
		}

		/// <summary>
		/// Checking a backup set selects it with the backup sets it is restored after; unchecking
		/// leaves the others.
		/// </summary>
		private void backupSetList_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if (updating)
			{
				return;
			}
			int database = CurrentDatabase;
			// The set's position is found from its Tag in the model's array for the current
			// database.
			wizardModel.UpdateBackupSetAutoSelection(database, Array.IndexOf(wizardModel.GetBackupSets(database), e.Item.Tag), e.Item.Checked, false);
			// Posted so the list is rebuilt after this ItemChecked event finishes rather than
			// inside it; the rebuild shows the sets the model added or removed.
			BeginInvoke((MethodInvoker)ShowBackupSets);
			OnPageChanged();
		}

		/// <summary>
		/// With a point in time, the model selects the log backup that reaches it and the chain it is
		/// restored after; without, the latest backup set's chain.
		/// </summary>
		private void SelectPointInTime()
		{
			int index = CurrentDatabase;
			// Ignored during rebuilds, while ShowBackupSets sets the check box and picker, and
			// when no checked database is selected.
			if (updating || index < 0)
			{
				return;
			}
			RestorableDatabaseInfo database = wizardModel.SourceDatabases[index];
			database.UsePointInTime = pointInTime.Checked;
			pointInTimeValue.Enabled = pointInTime.Checked;
			if (pointInTime.Checked)
			{
				// To the second, as the picker shows it.
				DateTime value = pointInTimeValue.Value;
				// Drops the fraction of a second: 10:15:30.750 becomes 10:15:30.000, because Ticks
				// % TicksPerSecond is the 0.75-second remainder.
				database.PointInTime = value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
				wizardModel.SelectPointInTimeBackupsets(index);
			}
			else
			{
				// Turning the point in time off returns the database to its default chain.
				wizardModel.ClearBackupsetSelections(index);
				wizardModel.SetDefaultBackupSetSelection(index);
			}
			ShowBackupSets();
			OnPageChanged();
		}

		private void RestoreWizardSourcePage_PageValidating(object sender, PageValidatingEventArgs e)
		{
			if (wizardModel.SourceDatabases.Length == 0)
			{
				e.CriticalMessages.Add(new ValidationMessage("At least one database must be selected for restore.", databaseList));
				return;
			}
			for (int i = 0; i < wizardModel.SourceDatabases.Length; i++)
			{
				RestorableDatabaseInfo database = wizardModel.SourceDatabases[i];
				// Each database is reported separately, so two databases without an enabled set
				// give two messages, each worded for its reason.
				if (!Array.Exists(wizardModel.GetBackupSets(i), b => b.Enabled))
				{
					e.CriticalMessages.Add(new ValidationMessage(database.UsePointInTime
						? string.Format("No log backup of \"{0}\" reaches the point in time chosen.", database.Name)
						: string.Format("No backup set of \"{0}\" is selected.", database.Name), backupSetList));
				}
			}
		}

		private ListView NewList(string name, Point location, Size size)
		{
			// The lists have single selection and check boxes: the selected row decides what is
			// shown, and the checked rows decide what is restored.
			var list = new ListView { Name = name, Location = location, Size = size, View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, MultiSelect = false };
			Controls.Add(list);
			return list;
		}
	}
}
