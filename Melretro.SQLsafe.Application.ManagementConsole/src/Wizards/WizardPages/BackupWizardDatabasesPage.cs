/*
 * Lets the user pick a registered SQL Server instance and the databases to back up, storing the
 * result in the shared BackupWizardModel's Databases and DatabaseFiles collections. Database lists
 * are refreshed asynchronously through RegistrationHelper, and results return through
 * RefreshInstanceComplete, either from the refresh callback or from the registration model's
 * DescendantChanged event, always re-dispatched to the UI thread. The selection mode (All, System,
 * User or Explicit) decides which databases UpdateDatabaseSelection adds, and PopulateDatabaseList
 * then rebuilds the list view from the model. Radio buttons and buttons are bound to dispatch
 * commands on page enter and unbound on exit, so QueryStatus and Execute drive them. Validation
 * needs at least one selected database and, once per chosen instance, pings SQL Server, diagnoses
 * the backup agent and records the host's FIPS state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;

using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Indispensable;
using Indispensable.Mvc;
using Indispensable.Threading;

using DatabaseNode = Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration.DatabaseNode;
using InstanceNode = Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration.InstanceNode;
using Melretro.SQLsafe.Shared;

using Melretro.SQLsafe.Application.ManagementConsole.Properties;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    /// <summary>
    /// Wizard page whose only output is the database selection written into the wizard model; the
    /// list view is rebuilt from that model and not the other way round.
    /// </summary>
    internal class BackupWizardDatabasesPage : WizardPage
    {
        /// <summary>
        /// Each value is cast to int and used as an index into the databaseIcons image list, so the
        /// order must match the SetKeyName order in InitializeComponent (Default is 0,
        /// database.png; SingleUser is 8, database_singleuser.png).
        /// </summary>
        public enum DatabaseIcon
        {
            Default,
            Unknown,
            Offline,
            Restoring,
            Readonly,
            Refreshing,
            Error,
            Info,
            SingleUser
        }

        #region Command Dispatch Constants

        /// <summary>
        /// Command IDs shared by PageEnter/PageExited binding, QueryStatus and Execute; the same
        /// string must be used in all four places for a control to work.
        /// </summary>
        private const string Dispid_SelectAllDatabases = "BackupWizardDatabasesPage_SelectAllDatabases";
        private const string Dispid_SelectAllSystemDatabases = "BackupWizardDatabasesPage_SelectSystemDatabases";
        private const string Dispid_SelectAllUserDatabases = "BackupWizardDatabasesPage_SelectUserDatabases";
        private const string Dispid_SelectSpecificDatabases = "BackupWizardDatabasesPage_SelectSpecificDatabases";
        private const string Dispid_RegisterInstance = "BackupWizardDatabasesPage_RegisterInstance";
        private const string Dispid_RefreshDatabaseList = "BackupWizardDatabasesPage_RefreshDatabaseList";
        private const string Dispid_CheckAll = "BackupWizardDatabasesPage_CheckAll";

        #endregion

        #region Private Fields

        /// <summary>
        /// Shared with the other wizard pages; its Instance, SelectionMode, Databases and
        /// DatabaseFiles are read and written throughout this page.
        /// </summary>
        private readonly BackupWizardModel wizardModel;
        /// <summary>
        /// True while PopulateDatabaseList rebuilds the list, so the Checked values it sets are not
        /// treated as user clicks by databaseList_ItemChecked.
        /// </summary>
        bool updatingDatabaseList;

        /// <summary>
        /// Installed as the list view's item sorter; databaseList_ColumnClick changes its column
        /// and direction.
        /// </summary>
        ListViewColumnSorter columnSorter;

        /// <summary>
        /// False until the first PageEnter, which applies the selection mode once; later entries
        /// keep whatever the user already chose.
        /// </summary>
        bool firstEnter;

        /// <summary>
        /// Set only after the backup agent diagnosis succeeds during validation and cleared
        /// whenever the instance changes, so repeated Next clicks on the same instance skip the
        /// network check.
        /// </summary>
        bool serversValidated;

        /// <summary>
        /// Images swapped onto the Check All button by QueryStatus; created in GetCheckImages and
        /// disposed in Dispose.
        /// </summary>
        private Bitmap checkBoxUnchecked;
        private Bitmap checkBoxChecked;

        /// <summary>
        /// Volatile because RefreshInstanceComplete reads it first, possibly on the background
        /// thread of an asynchronous refresh, before any marshalling to the UI thread.
        /// </summary>
        private volatile bool disposed;

        private readonly Synchronized<RegistrationModelNode> refreshingNode;

        private IContainer components;
        private ComboBox instanceList;
        private RadioButton selectAllDatabases;
        private RadioButton selectAllUserDatabases;
        private RadioButton selectAllSystemDatabases;
        private RadioButton selectSpecificDatabases;
        private ListView databaseList;
        private Button registerInstance;
        private ColumnHeader databaseSize;
        private Button refreshList;
        private Button checkAllList;
        private ImageList checkBoxes;

        #endregion

        #region Public Constructor

        public BackupWizardDatabasesPage(BackupWizardModel wizardModel)
        {
            InitializeComponent();

            // Sorting starts on the first column (database name); Sorting itself is left at its
            // default of None, which Compare treats as ascending.
            columnSorter = new ListViewColumnSorter();
            columnSorter.SortColumn = databaseList.Columns[0];
            databaseList.ListViewItemSorter = columnSorter;

            refreshingNode = new Synchronized<RegistrationModelNode>();

            // create window handle before AddDatabase is called  on background thread or bad things happen
            IntPtr handle = databaseList.Handle;

            // The check-box bitmaps must exist before QueryStatus runs for the Check All command,
            // because it assigns one of them to the button's Image.
            GetCheckImages();

            this.wizardModel = wizardModel;
            firstEnter = false;

            // This subscription is removed in Dispose; without that the registration model would
            // keep calling into a disposed page.
            model.RegistrationModel.DescendantChanged += RegistrationModel_DescendantChanged;
        }

        #endregion

        #region Private Event Handlers

        /// <summary>
        /// Reacts only to NodeStatus changes on the currently selected instance. Example: a refresh
        /// fails, so RequestState becomes Error and DatabasesRefreshing is false; both branches
        /// run, showing "not available" and then RefreshInstanceComplete clearing the selection.
        /// </summary>
        private void RegistrationModel_DescendantChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == wizardModel.Instance && e.PropertyName == "NodeStatus")
            {
                // While the instance is still being queried, or its databases are still loading,
                // the list shows a status message instead of databases.
                if((wizardModel.Instance.NodeStatus.RequestState != RequestState.Completed)
                    || wizardModel.Instance.DatabasesRefreshing
                    )
                {
                    UpdateListMessage();
                }
                // DescendantChanged is guaranteed to be called on the main thread.  RefreshInstanceComplete
                // will handle case where RefreshComplete is called from background thread.
                if(!wizardModel.Instance.DatabasesRefreshing)
                {
                    Console.WriteLine("DescendantChanged: RefreshInstanceComplete");
                    RefreshInstanceComplete(wizardModel.Instance);
                }

            }
        }

        /// <summary>
        /// Fills the instance combo once the page is loaded; selecting the model's instance there
        /// drives the first database list.
        /// </summary>
        private void BackupWizardDatabasesPage_PageLoaded(object sender, EventArgs e)
        {
            LoadInstances();
        }

        private void BackupWizardDatabasesPage_PageEnter(object sender, EventArgs e)
        {
            // Each command is bound to its control with the label shown on it; QueryStatus then
            // sets the initial enabled and checked state of every bound control.
            WizardDispatchController.BindCommand(Dispid_SelectAllDatabases, "All Databases", selectAllDatabases);
            WizardDispatchController.BindCommand(Dispid_SelectAllSystemDatabases, "All System Databases", selectAllSystemDatabases);
            WizardDispatchController.BindCommand(Dispid_SelectAllUserDatabases, "All User Databases", selectAllUserDatabases);
            WizardDispatchController.BindCommand(Dispid_SelectSpecificDatabases, "Specific Databases:", selectSpecificDatabases);
            WizardDispatchController.BindCommand(Dispid_RegisterInstance, "Register...", registerInstance);
            WizardDispatchController.BindCommand(Dispid_RefreshDatabaseList, "Refresh List", refreshList);
            WizardDispatchController.BindCommand(Dispid_CheckAll, "Check All", checkAllList);
            WizardDispatchController.QueryStatus();

            // On the first entry only, the current selection mode is applied to the preselected
            // instance and the page reports its change to the wizard.
            if (!firstEnter)
            {
                UpdateDatabaseSelection();
                OnPageChanged();
                firstEnter = true;
            }
        }

        /// <summary>
        /// Unbinds with the same IDs, labels and controls that PageEnter bound, so another page can
        /// bind its own commands.
        /// </summary>
        private void BackupWizardDatabasesPage_PageExited(object sender, EventArgs e)
        {
            WizardDispatchController.UnbindCommand(Dispid_SelectAllDatabases, "All Databases", selectAllDatabases);
            WizardDispatchController.UnbindCommand(Dispid_SelectAllSystemDatabases, "All System Databases", selectAllSystemDatabases);
            WizardDispatchController.UnbindCommand(Dispid_SelectAllUserDatabases, "All User Databases", selectAllUserDatabases);
            WizardDispatchController.UnbindCommand(Dispid_SelectSpecificDatabases, "Specific Databases:", selectSpecificDatabases);
            WizardDispatchController.UnbindCommand(Dispid_RegisterInstance, "Register...", registerInstance);
            WizardDispatchController.UnbindCommand(Dispid_RefreshDatabaseList, "Refresh List", refreshList);
            WizardDispatchController.UnbindCommand(Dispid_CheckAll, "Check All", checkAllList);
        }

        private void BackupWizardDatabasesPage_PageValidating(object sender, PageValidatingEventArgs e)
        {
            // An empty selection always blocks navigation, whatever the instance state.
            if (wizardModel.Databases.Count == 0)
            {
                e.Cancel = true;
                e.CriticalMessages.Add(new ValidationMessage("At least one database must be selected for backup."));
                return;
            }

            // The network check runs once per chosen instance; instanceList_SelectedValueChanged
            // clears serversValidated so a new choice is checked again.
            if (wizardModel.Instance != null && !serversValidated)
            {
                // The check is shown in a wait dialog; in silent validation there is no dialog, so
                // the page cancels instead of validating unchecked.
                if (!e.Silent)
                {
                    var diagnoseSqlAndBackupService = WaitDialog.ShowDialog(
                        this,
                        5,
                        String.Format("Connecting to SQLsafe Backup Agent on {0}...",
                                           wizardModel.Instance.HostName),
                        "SQLsafe is attempting to communicate with the Backup Agent.  " +
                            "Depending on network conditions, this might take a few moments.\n" +
                            "\n" +
                            "If you wish to cancel at any time, click Cancel.",
                        () =>
                            {
                                // The SQL Server ping comes first; the backup agent diagnosis runs
                                // only when SQL Server answers, otherwise one connection message
                                // is reported.
                                if (SqlServerHelper.Ping(new SqlServerConnectionInfo(wizardModel.Instance.SqlServerName, wizardModel.Instance.AuthToken)))
                                {
                                    ServerDiagnostic diagnostic = new ServerDiagnostic(wizardModel.Instance.Server, this);
                                    if (diagnostic.DiagnoseBackupService(wizardModel.Instance))
                                    {
                                        serversValidated = true;
                                        // The FIPS flag is reset before the lookup, then replaced
                                        // by the value ProcessFips returns for the same host name
                                        // that was passed to it.
                                        wizardModel.TargetIsFipsEnabled = false;
                                        Dictionary<string, bool> fipsEnabled = ProcessFips(new string[] { wizardModel.Instance.HostName },e.CriticalMessages);
                                        wizardModel.TargetIsFipsEnabled = fipsEnabled[wizardModel.Instance.HostName];
                                        // Returning without touching e.Cancel lets the page
                                        // advance; every failing path below sets e.Cancel and adds
                                        // messages.
                                        return;
                                    }
                                    e.Cancel = true;
                                    foreach (string message in diagnostic.Messages)
                                    {
                                        e.CriticalMessages.Add(new ValidationMessage(message));
                                    }
                                }
                                else
                                {
                                    e.Cancel = true;
                                    e.CriticalMessages.Add(new ValidationMessage(String.Format("Could not connect to SQL Server \"{0}.\"", wizardModel.Instance.SqlServerName)));
                                }
                            });

                    // Cancelling the wait dialog blocks navigation even if the work inside it had
                    // not finished.
                    if (diagnoseSqlAndBackupService == DialogResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void instanceList_SelectedValueChanged(object sender, EventArgs e)
        {
            // The &= means BackupDestinationsVerified can only stay true, never become true here.
            // Example: true, then the user picks an instance on the same Server, so it stays true;
            // picking another server or clearing the selection makes it false.
            wizardModel.BackupDestinationsVerified &= instanceList.SelectedItem != null && wizardModel.Instance != null && ((InstanceNode)instanceList.SelectedItem).Server == wizardModel.Instance.Server;
            wizardModel.Instance = instanceList.SelectedItem as InstanceNode;
            serversValidated = false; // need to reverify
            System.Windows.Forms.Application.DoEvents(); // make sure instance is perssit

            // if the last refresh failed, try it again now
            if(wizardModel.Instance != null && wizardModel.Instance.NodeStatus.RequestState == RequestState.Error)
            {
                RefreshInstance();
            }
            else
            {
                // For an instance that is already loaded, the current selection mode is applied to
                // its databases straight away.
                UpdateDatabaseSelection();

                OnPageChanged();
            }
        }

        /// <summary>
        /// When the combo loses focus, its free text is reconciled with the registered instances so
        /// the text never stays out of step with the selection.
        /// </summary>
        private void instanceList_Leave(object sender, EventArgs e)
        {
            if (instanceList.SelectedItem != null)
            {
                // user changed text in combobox to match instance
                instanceList.Text = ((InstanceNode)instanceList.SelectedItem).SqlServerName;
            }
            else
            {
                // first check to see if what they typed matches an existing item
                foreach (InstanceNode instance in instanceList.Items)
                {
                    // Case-insensitive match on the SQL Server name. Example: typed "srv01\sql"
                    // matches an item named "SRV01\SQL".
                    if (String.Compare(instanceList.Text, instance.SqlServerName, true) == 0)
                    {
                        instanceList.SelectedItem = instance;
                        break;
                    }
                }

                // still no match, then user put in something bogus, so clear out anything there now
                if(!Disposing && instanceList.SelectedItem == null)
                {
                    wizardModel.Instance = null;
                    UpdateDatabaseSelection();
                    OnPageChanged();
                }
            }
        }

        /// <summary>
        /// ItemCheck fires before the check state changes; setting NewValue back to CurrentValue
        /// cancels the user's click.
        /// </summary>
        private void databaseList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            DatabaseNode database = (DatabaseNode)databaseList.Items[e.Index].Tag;

            // A database whose status request is not completed cannot be toggled; its first
            // critical message is shown, or a generic offline text if there are none.
            if (database.NodeStatus.RequestState != RequestState.Completed)
            {
                if (database.NodeStatus.CriticalMessages.Count > 0)
                {
                    MessageDialog.Show(database.NodeStatus.CriticalMessages[0].Text, Title);
                }
                else
                {
                    MessageDialog.Show("Database is offline.", Title);                    
                }
                
                e.NewValue = e.CurrentValue;
            }
            else
            {
                // Restoring, offline and recovering databases are also removed from the model,
                // because a selection mode may have added them earlier; restoring is tested first,
                // so a database that is both restoring and offline reports restoring.
                if (database.IsLoading)
                {
                    RemoveDatabase(database);
                    MessageDialog.Show(this, String.Format("Database \"{0}\" is restoring.  It cannot be backed up at this time.", database.DatabaseName), Title);
                    e.NewValue = e.CurrentValue;
                }
                else if (database.IsOffline)
                {
                    RemoveDatabase(database);
                    MessageDialog.Show(this, String.Format("Database \"{0}\" is offline.  It cannot be backed up at this time.", database.DatabaseName), Title);
                    e.NewValue = e.CurrentValue;
                }
                else if (database.IsRecovering)
                {
                    RemoveDatabase(database);
                    MessageDialog.Show(this, String.Format("Database \"{0}\" is recovering.  It cannot be backed up at this time.", database.DatabaseName), Title);
                    e.NewValue = e.CurrentValue;
                }
            }
        }

        /// <summary>
        /// Runs after the check state has changed and mirrors it into the model, unless the change
        /// came from PopulateDatabaseList.
        /// </summary>
        private void databaseList_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (!updatingDatabaseList)
            {
                DatabaseNode database = (DatabaseNode)e.Item.Tag;

                // Any hand check or uncheck switches the mode to Explicit through the command, so
                // a later UpdateDatabaseSelection does not add databases back by mode.
                if (wizardModel.SelectionMode != BackupWizardModel.DatabaseSelectionMode.Explicit
                    && !updatingDatabaseList)
                {
                    WizardDispatchController.GetCommand(Dispid_SelectSpecificDatabases).Execute();
                }

                if (e.Item.Checked)
                {
                    AddDatabase(database);
                }
                else
                {
                    RemoveDatabase(database);
                }

                if (!updatingDatabaseList)
                {
                    OnPageChanged();
                }
            }
        }

        /// <summary>
        /// Clicking the current sort column flips its direction; clicking another column sorts it
        /// ascending. Example: first click on the name column turns None into Ascending, a second
        /// turns it Descending.
        /// </summary>
        private void databaseList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            ColumnHeader current = databaseList.Columns[e.Column];

            if (columnSorter.SortColumn == current)
            {
                columnSorter.Sorting = (columnSorter.Sorting == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                columnSorter.SortColumn = current;
                columnSorter.Sorting = SortOrder.Ascending;
            }

            if (Environment.OSVersion.Version.Major < 6)
            {
                // XP will not sort Groups - have to turn off
                databaseList.ShowGroups = false;
            }
            databaseList.Sort();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds the combo from every registered instance, then selects the model's current
        /// instance if it is among the items.
        /// </summary>
        private void LoadInstances()
        {
            instanceList.Items.Clear();

            foreach (InstanceNode instance in ApplicationModel.Instance.RegistrationModel.GetAllInstances())
            {
                instanceList.Items.Add(instance);
            }

            instanceList.SelectedItem = wizardModel.Instance;
        }

        /// <summary>
        /// Builds every row first and adds them in one AddRange inside the finally block, so the
        /// list is either filled or replaced by a status message.
        /// </summary>
        private void PopulateDatabaseList()
        {
            List<ListViewItem> items = new List<ListViewItem>();
            try
            {
                updatingDatabaseList = true;

                databaseList.BeginUpdate();
                databaseList.Items.Clear();
                if (wizardModel.Instance != null)
                {
                    // A sorted copy is used, so the instance's own Databases collection keeps its
                    // order.
                    List<DatabaseNode> databases = new List<DatabaseNode>(wizardModel.Instance.Databases);
                    databases.Sort();
                    for (int i = 0; i < databases.Count; i++)
                    {
                        DatabaseNode database = databases[i];

                        // The group is chosen by name, using the names given to the two groups in
                        // InitializeComponent; image 0 is replaced below as the state requires.
                        ListViewItem lvi = new ListViewItem(database.Text, 0, database.IsSystemDatabase ? databaseList.Groups["systemGroup"] : databaseList.Groups["userGroup"]);

                        // Only the first matching state sets the icon and suffix. Example: a
                        // database that is standby and read-only shows " (Standby / Read-Only)",
                        // and one that is read-only and restoring shows only " (Read-Only)".
                        if (database.IsStandby && database.IsReadOnly)
                        {
                            lvi.ImageIndex = (int)DatabaseIcon.Readonly;
                            lvi.Text += " (Standby / Read-Only)";
                        }
                        else if (database.IsStandby)
                        {
                            lvi.ImageIndex = (int)DatabaseIcon.Readonly;
                            lvi.Text += " (Standby)";
                        }
                        else if (database.IsReadOnly)
                        {
                            lvi.ImageIndex = (int)DatabaseIcon.Readonly;
                            lvi.Text += " (Read-Only)";
                        }
                        else if (database.IsLoading)
                        {
                            lvi.ForeColor = SystemColors.GrayText;
                            lvi.ImageIndex = (int)DatabaseIcon.Restoring;
                            lvi.Text += " (Restoring...)";
                        }
                        else if (database.IsOffline)
                        {
                            lvi.ForeColor = SystemColors.GrayText;
                            lvi.ImageIndex = (int)DatabaseIcon.Offline;
                            lvi.Text += " (Offline)";
                        }
                        else if(database.IsSingleUser)
                        {
                            lvi.ImageIndex = (int)DatabaseIcon.SingleUser;
                            lvi.Text += " (Single User)";
                        }
                        else if(database.NodeStatus.RequestState == RequestState.Completed)
                        {
                            lvi.ImageIndex = (int)DatabaseIcon.Default;
                        }
                        else
                        {
                            lvi.ForeColor = SystemColors.GrayText;
                            lvi.ImageIndex = (int)DatabaseIcon.Unknown;
                        }

                        // DateTime.MinValue means no backup is recorded, shown as "Never"; any
                        // other date is shown in local time and the current culture.
                        lvi.SubItems.Add(database.LastBackupDate == DateTime.MinValue ? "Never" : database.LastBackupDate.ToLocalTimeCurrentCultureString());
                        // Space used is shown in mebibytes with one decimal and thousand
                        // separators.
                        lvi.SubItems.Add(database.SpaceUsed.ToMebibyte().ToString("#,##0.0", ByteSizeStringSuffix.MiB, true));
                        lvi.Tag = database;

                        items.Add(lvi);

                        // The check box reflects membership in the model, so the list always shows
                        // the model's selection after a rebuild.
                        lvi.Checked = wizardModel.Databases.Contains(database);
                    }
                }
            }
            finally // make sure user can see list
            {
                // ShowMessage may have switched the list into a plain icon view; a real list
                // restores check boxes, groups and details, while an empty one shows a status
                // message instead.
                if (items.Count > 0)
                {
                    databaseList.CheckBoxes = true;
                    databaseList.ShowGroups = true;
                    databaseList.View = View.Details;
                    databaseList.Items.AddRange(items.ToArray());                    
                }
                else
                {
                    UpdateListMessage();
                }
                updatingDatabaseList = false;
                databaseList.EndUpdate();
            }
        }

        /// <summary>
        /// Clears databases and files, then reapplies the mode; in Explicit mode this leaves
        /// nothing selected.
        /// </summary>
        private void ResetDatabaseSelection()
        {
            wizardModel.Databases.Clear();
            wizardModel.DatabaseFiles.Clear();
            UpdateDatabaseSelection();
        }

        /// <summary>
        /// Adds databases matching the mode but never removes any except unavailable ones dropped
        /// inside AddDatabase; Explicit leaves the model unchanged. The list is rebuilt in every
        /// case, even with no instance.
        /// </summary>
        private void UpdateDatabaseSelection()
        {
            if (wizardModel.Instance != null)
            {
                IList<DatabaseNode> databases = wizardModel.Instance.Databases;

                for (int i = 0; i < databases.Count; i++)
                {
                    DatabaseNode database = databases[i];

                    switch (wizardModel.SelectionMode)
                    {
                        case BackupWizardModel.DatabaseSelectionMode.Explicit:
                            continue;
                        case BackupWizardModel.DatabaseSelectionMode.All:
                            AddDatabase(database);
                            continue;
                        case BackupWizardModel.DatabaseSelectionMode.System:
                            if (database.IsSystemDatabase)
                                AddDatabase(database);
                            continue;
                        case BackupWizardModel.DatabaseSelectionMode.User:
                            if (!database.IsSystemDatabase)
                                AddDatabase(database);
                            continue;
                    }
                }
            }

            PopulateDatabaseList();
        }

        /// <summary>
        /// Registers a new instance in the chosen group from the dialog's values, refreshes it and
        /// makes it the wizard's instance.
        /// </summary>
        private void RegisterInstance()
        {
            using (InstancePropertiesDialog dialog = new InstancePropertiesDialog())
            {
                dialog.Text = Resources.Verb_RegisterSqlServer;
                dialog.ShowGroups = true;
                dialog.SelectedGroup = ApplicationModel.Instance.RegistrationModel.InstanceGroup;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    InstanceNode node = dialog.SelectedGroup.AddInstance(dialog.InstanceServerName, dialog.NetworkName);

                    node.FriendlyName = dialog.FriendlyName;
                    node.AuthToken = dialog.AuthToken;
                    System.Windows.Forms.Application.DoEvents(); // make sure instance is persisted before we try to read from sqlsafedb
                    RegistrationHelper.RefreshInstanceNode(node, true);
                    // The model's instance is set before LoadInstances, so the reloaded combo
                    // includes the new node and selects it.
                    wizardModel.Instance = node;
                    LoadInstances();
                }
            }
        }
        
        /// <summary>
        /// Adds the database to the selected databases collection in the model
        /// </summary>
        /// <param name="database">The database to add</param>
        private void AddDatabase(DatabaseNode database)
        {
            // An unavailable database is never added; if it is already selected it is removed, so
            // reapplying a mode drops it. Contains checks keep both collections free of
            // duplicates.
            if (!database.IsAvailable)
            {
                // remove if not available, needed for user sending database to restore process  to standby state
                if (wizardModel.Databases.Contains(database))
                {
                    RemoveDatabase(database);
                }
            }
            else
            {
                if (!wizardModel.Databases.Contains(database))
                {
                    wizardModel.Databases.Add(database);
                }

                foreach (DatabaseFileNode dataFile in database.DataFiles)
                {
                    if (!wizardModel.DatabaseFiles.Contains(dataFile))
                    {
                        wizardModel.DatabaseFiles.Add(dataFile);
                    }
                }
            }
        }

        /// <summary>
        ///     Removes the database from the selected databases collection in the model
        /// </summary>
        /// <param name="database">The database to remove</param>
        /// <remarks>
        ///     This method does not determine whether or not the user is deselecting a database
        ///     when in specific database selection mode.
        /// </remarks>
        private void RemoveDatabase(DatabaseNode database)
        {
            // Each of the database's data files is removed as well, keeping DatabaseFiles in step
            // with Databases.
            wizardModel.Databases.Remove(database);

            foreach (DatabaseFileNode dataFile in database.DataFiles)
            {
                wizardModel.DatabaseFiles.Remove(dataFile);
            }
        }

        /// <summary>
        /// The wait cursor only covers starting the asynchronous refresh; the result arrives later
        /// in RefreshInstanceComplete, possibly on another thread.
        /// </summary>
        private void RefreshInstance()
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                if (wizardModel.Instance != null)
                {
                    RegistrationHelper.RefreshInstanceNodeAsync(wizardModel.Instance, true, RefreshInstanceComplete);
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Reached from the refresh callback and from DescendantChanged, so it may run more than
        /// once for the same refresh; every run just rebuilds the selection from the current
        /// status.
        /// </summary>
        private void RefreshInstanceComplete(RegistrationModelNode node)
        {
            // Returns early once the page is disposed, so a late callback never touches released
            // controls.
            if (disposed) { return; }

            // Re-invokes itself on the UI thread, because the list view and dialogs can only be
            // used there.
            if(InvokeRequired)
            {
                Invoke(new MethodInvoker(() => RefreshInstanceComplete(node)));
                return;
            }

            InstanceNode instance = (InstanceNode)node;
            // On an error the critical messages are shown, if any, and the selection is cleared;
            // otherwise the mode is applied to the refreshed databases.
            if (instance.NodeStatus.RequestState == RequestState.Error)
            {
                if (instance.NodeStatus.CriticalMessages.Count > 0)
                {
                    MessageDialog.Show(this, new ListHtmlMessageFormatter<RequestStatusMessage>("Error", instance.NodeStatus.CriticalMessages),
                                       String.Format("Could Not Connect to {0}", instance.SqlServerName), MessageBoxType.Error);
                }
                ResetDatabaseSelection();
            }
            else
            {
                UpdateDatabaseSelection();
            }

            OnPageChanged();
        }

        /// <summary>
        /// Shows a status message only while the instance is missing, failed, or still requested or
        /// open; a completed instance whose databases are still loading gets no new message.
        /// </summary>
        private void UpdateListMessage()
        {
            if (wizardModel.Instance == null || (wizardModel.Instance.NodeStatus.RequestState != RequestState.Completed || wizardModel.Instance.DatabasesRefreshing))
            {
                if (wizardModel.Instance == null)
                {
                    ShowMessage(DatabaseIcon.Info, "Choose a SQL Server instance to continue.");
                }
                else if (wizardModel.Instance.NodeStatus.RequestState == RequestState.Error)
                {
                    ShowMessage(DatabaseIcon.Error, string.Format("SQL Server {0} is not available.", wizardModel.Instance.SqlServerName));
                }
                else if (wizardModel.Instance.NodeStatus.RequestState == RequestState.Requested ||
                    wizardModel.Instance.NodeStatus.RequestState == RequestState.Open)
                {
                    ShowMessage(DatabaseIcon.Refreshing, string.Format("Waiting for {0} to respond...", wizardModel.Instance.SqlServerName));
                }
            }

            // Command states are refreshed through Invoke so they are updated on the UI thread,
            // since this method can be reached during a background refresh.
            Invoke(new MethodInvoker(WizardDispatchController.QueryStatus));
        }

        /// <summary>
        /// Replaces the list with a single icon-and-text row; clearing CheckBoxes also disables the
        /// selection and Check All commands in QueryStatus.
        /// </summary>
        private void ShowMessage(DatabaseIcon icon, string message)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => ShowMessage(icon, message)));
                return;
            }

            databaseList.Items.Clear();
            databaseList.CheckBoxes = false;
            databaseList.ShowGroups = false;
            databaseList.View = View.SmallIcon;
            databaseList.Items.Add(new ListViewItem(message, (int)icon));
        }

        /// <summary>
        /// Copies the resource bitmaps so they can be drawn on; when visual styles are supported,
        /// the themed check box is drawn over the top-left 16 by 16 pixels of each copy.
        /// </summary>
        private void GetCheckImages()
        {
            checkBoxUnchecked = new Bitmap(Resources.checkbox_unchecked);
            checkBoxChecked = new Bitmap(Resources.checkbox_checked);
            //Get the visual style to color checkbox images
            if (VisualStyleRenderer.IsSupported)
            {
                using (Graphics unchecked_graphics = Graphics.FromImage(checkBoxUnchecked))
                {
                    VisualStyleRenderer renderer = new VisualStyleRenderer(VisualStyleElement.Button.CheckBox.UncheckedNormal);
                    renderer.DrawBackground(unchecked_graphics, new Rectangle(0, 0, 16, 16));
                }

                using (Graphics checked_graphics = Graphics.FromImage(checkBoxChecked))
                {
                    VisualStyleRenderer renderer = new VisualStyleRenderer(VisualStyleElement.Button.CheckBox.CheckedNormal);
                    renderer.DrawBackground(checked_graphics, new Rectangle(0, 0, 16, 16));
                }
            }
        }

        /// <summary>
        /// Toggles the whole list. If every available database is checked, Explicit mode with a
        /// reset clears all. Otherwise All mode is set so the reset adds every available database,
        /// then the mode returns to Explicit so the result counts as a hand-picked selection.
        /// </summary>
        private void CheckAllDatabases()
        {
            try
            {
                databaseList.BeginUpdate();

                if (IsAllChecked())
                {
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.Explicit;
                    ResetDatabaseSelection();
                }
                else
                {
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.All;
                    ResetDatabaseSelection();
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.Explicit;
                }

                OnPageChanged();

            }
            finally
            {
                databaseList.EndUpdate();
            }
        }

        /// <summary>
        /// Counts available databases and checked rows over the whole list. Example: five rows with
        /// one offline and four checked gives 4 == 4, so the result is true.
        /// </summary>
        private bool IsAllChecked()
        {
            int checkedCount = 0;
            int availableCount = 0;
            for (int i = 0; i < databaseList.Items.Count; i++)
            {
                ListViewItem item = databaseList.Items[i];
                DatabaseNode node = (DatabaseNode)item.Tag;
                availableCount += node.IsAvailable ? 1 : 0;
                checkedCount += databaseList.Items[i].Checked ? 1 : 0;
            }
            return availableCount == checkedCount;
        }

        #endregion

        #region Command Dispatch Methods

        /// <summary>
        /// Returns true for each command this page owns after setting its state; anything else goes
        /// to the base page.
        /// </summary>
        public override bool QueryStatus(DispatchCommand<string> command)
        {
            switch (command.ID)
            {
                case Dispid_RefreshDatabaseList:
                    command.Enabled = wizardModel.Instance != null && !wizardModel.Instance.DatabasesRefreshing;
                    return true;

                case Dispid_RegisterInstance:
                    return true;

                case Dispid_SelectAllDatabases:
                    // The mode options need an instance and a real database list; while a status
                    // message is shown, CheckBoxes is false and these are disabled.
                    command.Enabled = wizardModel.Instance != null && databaseList.CheckBoxes;
                    command.Checked = wizardModel.SelectionMode == BackupWizardModel.DatabaseSelectionMode.All;
                    return true;

                case Dispid_SelectAllSystemDatabases:
                    command.Enabled = wizardModel.Instance != null && databaseList.CheckBoxes;
                    command.Checked = wizardModel.SelectionMode == BackupWizardModel.DatabaseSelectionMode.System;
                    return true;

                case Dispid_SelectAllUserDatabases:
                    command.Enabled = wizardModel.Instance != null && databaseList.CheckBoxes;
                    command.Checked = wizardModel.SelectionMode == BackupWizardModel.DatabaseSelectionMode.User;
                    return true;

                case Dispid_SelectSpecificDatabases:
                    command.Enabled = wizardModel.Instance != null && databaseList.CheckBoxes;
                    command.Checked = wizardModel.SelectionMode == BackupWizardModel.DatabaseSelectionMode.Explicit;
                    return true;

                case Dispid_CheckAll:
                    {
                        command.Enabled = databaseList.CheckBoxes && databaseList.Items.Count > 0;
                        command.Checked = (command.Enabled) && IsAllChecked();
                        // The leading spaces leave room for the check-box image, which sits at the
                        // left of the button.
                        command.Text = "      Check All";
                        checkAllList.Image = command.Checked ? checkBoxChecked : checkBoxUnchecked;
                        return true;
                    }
            }

            return base.QueryStatus(command);
        }

        /// <summary>
        /// Runs the page's commands; choosing a mode other than Explicit replaces the current
        /// selection with that mode's databases.
        /// </summary>
        public override bool Execute(DispatchCommand<string> command)
        {
            switch (command.ID)
            {
                case Dispid_RefreshDatabaseList:
                    RefreshInstance();
                    return true;

                case Dispid_RegisterInstance:
                    RegisterInstance();
                    return true;

                case Dispid_SelectAllDatabases:
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.All;
                    ResetDatabaseSelection();
                    return true;

                case Dispid_SelectAllSystemDatabases:
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.System;
                    ResetDatabaseSelection();
                    return true;

                case Dispid_SelectAllUserDatabases:
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.User;
                    ResetDatabaseSelection();
                    return true;

                case Dispid_SelectSpecificDatabases:
                    wizardModel.SelectionMode = BackupWizardModel.DatabaseSelectionMode.Explicit;
                    // Explicit keeps the current selection unchanged so the user can adjust it by
                    // hand.
                    return true;

                case Dispid_CheckAll:
                    CheckAllDatabases();
                    return true;
            }

            return base.Execute(command);
        }

        #endregion

        #region Disposal

        /// <summary>
        /// The subscription is removed and disposed is set before the components are disposed, so a
        /// late refresh callback returns early instead of using released controls. Nothing here
        /// runs when components is null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    model.RegistrationModel.DescendantChanged -= RegistrationModel_DescendantChanged;
                    disposed = true;
                    components.Dispose();

                    if (checkBoxChecked != null)
                    {
                        checkBoxChecked.Dispose();
                        checkBoxChecked = null;
                    }

                    if (checkBoxUnchecked != null)
                    {
                        checkBoxUnchecked.Dispose();
                        checkBoxUnchecked = null;
                    }  
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer layout. The databaseIcons key order must match DatabaseIcon, and the group
        /// names "systemGroup" and "userGroup" are the ones PopulateDatabaseList looks up.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            Label label1;
            Label label2;
            ColumnHeader databaseName;
            ColumnHeader lastBackup;
            ImageList databaseIcons;
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BackupWizardDatabasesPage));
            ListViewGroup systemGroup = new ListViewGroup("System Databases", HorizontalAlignment.Left);
            ListViewGroup userGroup = new ListViewGroup("User Databases", HorizontalAlignment.Left);
            this.instanceList = new ComboBox();
            this.selectAllDatabases = new RadioButton();
            this.selectAllUserDatabases = new RadioButton();
            this.selectAllSystemDatabases = new RadioButton();
            this.selectSpecificDatabases = new RadioButton();
            this.databaseList = new ListView();
            this.databaseSize = new ColumnHeader();
            this.registerInstance = new Button();
            this.refreshList = new Button();
            this.checkAllList = new Button();
            this.checkBoxes = new ImageList(this.components);
            label1 = new Label();
            label2 = new Label();
            databaseName = new ColumnHeader();
            lastBackup = new ColumnHeader();
            databaseIcons = new ImageList(this.components);
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.FlatStyle = FlatStyle.System;
            label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            label1.Location = new Point(15, 18);
            label1.Margin = new Padding(0);
            label1.Name = "label1";
            label1.Size = new Size(72, 13);
            label1.TabIndex = 0;
            label1.Text = "&SQL Server:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.FlatStyle = FlatStyle.System;
            label2.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            label2.Location = new Point(15, 49);
            label2.Margin = new Padding(0);
            label2.Name = "label2";
            label2.Size = new Size(70, 13);
            label2.TabIndex = 3;
            label2.Text = "&Databases:";
            // 
            // databaseName
            // 
            databaseName.Text = "Database Name";
            databaseName.Width = 200;
            // 
            // lastBackup
            // 
            lastBackup.Text = "Last Backup";
            lastBackup.Width = 150;
            // 
            // databaseIcons
            // 
            databaseIcons.ImageStream = ((ImageListStreamer)(resources.GetObject("databaseIcons.ImageStream")));
            databaseIcons.TransparentColor = Color.Transparent;
            databaseIcons.Images.SetKeyName(0, "database.png");
            databaseIcons.Images.SetKeyName(1, "database_error.png");
            databaseIcons.Images.SetKeyName(2, "database_down.png");
            databaseIcons.Images.SetKeyName(3, "database_restoring.png");
            databaseIcons.Images.SetKeyName(4, "database_readonly.png");
            databaseIcons.Images.SetKeyName(5, "refresh.png");
            databaseIcons.Images.SetKeyName(6, "error.png");
            databaseIcons.Images.SetKeyName(7, "info_16x16.png");
            databaseIcons.Images.SetKeyName(8, "database_singleuser.png");
            // 
            // instanceList
            // 
            this.instanceList.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.instanceList.AutoCompleteSource = AutoCompleteSource.ListItems;
            this.instanceList.DisplayMember = "Text";
            this.instanceList.FlatStyle = FlatStyle.System;
            this.instanceList.FormattingEnabled = true;
            this.instanceList.Location = new Point(95, 15);
            this.instanceList.Margin = new Padding(0);
            this.instanceList.Name = "instanceList";
            this.instanceList.Size = new Size(280, 21);
            this.instanceList.Sorted = true;
            this.instanceList.TabIndex = 1;
            this.instanceList.Leave += new EventHandler(this.instanceList_Leave);
            this.instanceList.SelectedValueChanged += new EventHandler(this.instanceList_SelectedValueChanged);
            // 
            // selectAllDatabases
            // 
            this.selectAllDatabases.AutoSize = true;
            this.selectAllDatabases.FlatStyle = FlatStyle.System;
            this.selectAllDatabases.Location = new Point(95, 47);
            this.selectAllDatabases.Margin = new Padding(0);
            this.selectAllDatabases.Name = "selectAllDatabases";
            this.selectAllDatabases.Size = new Size(96, 18);
            this.selectAllDatabases.TabIndex = 4;
            this.selectAllDatabases.TabStop = true;
            this.selectAllDatabases.Text = "All Databases";
            this.selectAllDatabases.UseVisualStyleBackColor = true;
            // 
            // selectAllUserDatabases
            // 
            this.selectAllUserDatabases.AutoSize = true;
            this.selectAllUserDatabases.FlatStyle = FlatStyle.System;
            this.selectAllUserDatabases.Location = new Point(95, 68);
            this.selectAllUserDatabases.Margin = new Padding(0);
            this.selectAllUserDatabases.Name = "selectAllUserDatabases";
            this.selectAllUserDatabases.Size = new Size(121, 18);
            this.selectAllUserDatabases.TabIndex = 5;
            this.selectAllUserDatabases.TabStop = true;
            this.selectAllUserDatabases.Text = "All User Databases";
            this.selectAllUserDatabases.UseVisualStyleBackColor = true;
            // 
            // selectAllSystemDatabases
            // 
            this.selectAllSystemDatabases.AutoSize = true;
            this.selectAllSystemDatabases.FlatStyle = FlatStyle.System;
            this.selectAllSystemDatabases.Location = new Point(95, 89);
            this.selectAllSystemDatabases.Margin = new Padding(0);
            this.selectAllSystemDatabases.Name = "selectAllSystemDatabases";
            this.selectAllSystemDatabases.Size = new Size(134, 18);
            this.selectAllSystemDatabases.TabIndex = 6;
            this.selectAllSystemDatabases.TabStop = true;
            this.selectAllSystemDatabases.Text = "All System Databases";
            this.selectAllSystemDatabases.UseVisualStyleBackColor = true;
            // 
            // selectSpecificDatabases
            // 
            this.selectSpecificDatabases.AutoSize = true;
            this.selectSpecificDatabases.FlatStyle = FlatStyle.System;
            this.selectSpecificDatabases.Location = new Point(95, 110);
            this.selectSpecificDatabases.Margin = new Padding(0);
            this.selectSpecificDatabases.Name = "selectSpecificDatabases";
            this.selectSpecificDatabases.Size = new Size(125, 18);
            this.selectSpecificDatabases.TabIndex = 7;
            this.selectSpecificDatabases.TabStop = true;
            this.selectSpecificDatabases.Text = "Specific Databases:";
            this.selectSpecificDatabases.UseVisualStyleBackColor = true;
            // 
            // databaseList
            // 
            this.databaseList.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.databaseList.CheckBoxes = true;
            this.databaseList.Columns.AddRange(new ColumnHeader[] {
            databaseName,
            lastBackup,
            this.databaseSize});
            this.databaseList.FullRowSelect = true;
            systemGroup.Header = "System Databases";
            systemGroup.Name = "systemGroup";
            userGroup.Header = "User Databases";
            userGroup.Name = "userGroup";
            this.databaseList.Groups.AddRange(new ListViewGroup[] {
            systemGroup,
            userGroup});
            this.databaseList.Location = new Point(95, 131);
            this.databaseList.MultiSelect = false;
            this.databaseList.Name = "databaseList";
            this.databaseList.Size = new Size(490, 254);
            this.databaseList.SmallImageList = databaseIcons;
            this.databaseList.Sorting = SortOrder.Ascending;
            this.databaseList.TabIndex = 10;
            this.databaseList.UseCompatibleStateImageBehavior = false;
            this.databaseList.View = View.Details;
            this.databaseList.ItemChecked += new ItemCheckedEventHandler(this.databaseList_ItemChecked);
            this.databaseList.ItemCheck += new ItemCheckEventHandler(this.databaseList_ItemCheck);
            this.databaseList.ColumnClick += new ColumnClickEventHandler(this.databaseList_ColumnClick);
            // 
            // databaseSize
            // 
            this.databaseSize.Text = "Space Used";
            this.databaseSize.TextAlign = HorizontalAlignment.Right;
            this.databaseSize.Width = 100;
            // 
            // registerInstance
            // 
            this.registerInstance.BackColor = SystemColors.Control;
            this.registerInstance.FlatStyle = FlatStyle.System;
            this.registerInstance.Location = new Point(380, 14);
            this.registerInstance.Name = "registerInstance";
            this.registerInstance.Size = new Size(130, 23);
            this.registerInstance.TabIndex = 2;
            this.registerInstance.Text = "Register SQL Server...";
            this.registerInstance.UseVisualStyleBackColor = false;
            // 
            // refreshList
            // 
            this.refreshList.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.refreshList.BackColor = SystemColors.Control;
            this.refreshList.Image = Resources.Refresh_16x16;
            this.refreshList.ImageAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.refreshList.Location = new Point(505, 105);
            this.refreshList.Margin = new Padding(0);
            this.refreshList.Name = "refreshList";
            this.refreshList.Size = new Size(80, 23);
            this.refreshList.TabIndex = 9;
            this.refreshList.Text = "      Refresh";
            this.refreshList.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.refreshList.UseVisualStyleBackColor = true;
            // 
            // checkAllList
            // 
            this.checkAllList.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.checkAllList.BackColor = SystemColors.Control;
            this.checkAllList.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.checkAllList.ImageIndex = 0;
            this.checkAllList.ImageList = this.checkBoxes;
            this.checkAllList.Location = new Point(422, 105);
            this.checkAllList.Margin = new Padding(0);
            this.checkAllList.Name = "checkAllList";
            this.checkAllList.Size = new Size(80, 23);
            this.checkAllList.TabIndex = 8;
            this.checkAllList.Text = "      Check All";
            this.checkAllList.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.checkAllList.UseVisualStyleBackColor = true;
            // 
            // checkBoxes
            // 
            this.checkBoxes.ImageStream = ((ImageListStreamer)(resources.GetObject("checkBoxes.ImageStream")));
            this.checkBoxes.TransparentColor = Color.Transparent;
            this.checkBoxes.Images.SetKeyName(0, "checkbox_unchecked.png");
            this.checkBoxes.Images.SetKeyName(1, "checkbox_checked2.png");
            // 
            // BackupWizardDatabasesPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.Controls.Add(this.refreshList);
            this.Controls.Add(this.checkAllList);
            this.Controls.Add(this.registerInstance);
            this.Controls.Add(this.selectSpecificDatabases);
            this.Controls.Add(this.selectAllSystemDatabases);
            this.Controls.Add(this.selectAllUserDatabases);
            this.Controls.Add(this.selectAllDatabases);
            this.Controls.Add(label2);
            this.Controls.Add(label1);
            this.Controls.Add(this.instanceList);
            this.Controls.Add(this.databaseList);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Instructions = "Select the databases you want to back up";
            this.Instructions2 = resources.GetString("$this.Instructions2");
            this.Margin = new Padding(15);
            this.Name = "BackupWizardDatabasesPage";
            this.Size = new Size(600, 400);
            this.Title = "Databases";
            this.PageLoaded += new EventHandler(this.BackupWizardDatabasesPage_PageLoaded);
            this.PageValidating += new EventHandler<PageValidatingEventArgs>(this.BackupWizardDatabasesPage_PageValidating);
            this.PageExited += new EventHandler(this.BackupWizardDatabasesPage_PageExited);
            this.PageEnter += new EventHandler(this.BackupWizardDatabasesPage_PageEnter);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region ListViewItemComparer

        /// <summary>
        /// Orders list rows by the DatabaseNode in each Tag according to SortColumn, then reverses
        /// the result for a descending sort.
        /// </summary>
        private class ListViewColumnSorter : IComparer
        {
            #region Constructor

            public ListViewColumnSorter()
            {
            }

            #endregion

            #region IComparer Members

            public SortOrder Sorting
            {
                get;
                set;
            }
            /// <summary>
            /// This method is inherited from the IComparer interface.  It compares the two objects passed by the current sort column.
            /// </summary>
            /// <param name="x">First object to be compared</param>
            /// <param name="y">Second object to be compared</param>
            /// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
            int IComparer.Compare(Object x, Object y)
            {
                int compareResult = 0;
                ListViewItem listviewX, listviewY;

                // cast the objects to be compared to ListViewItem objects
                listviewX = (ListViewItem)x;
                listviewY = (ListViewItem)y;

                // With a sort column set, rows are compared by their database nodes; without one,
                // by their display text.
                if (SortColumn != null)
                {
                    DatabaseNode databaseX = (DatabaseNode)listviewX.Tag;
                    DatabaseNode databaseY = (DatabaseNode)listviewY.Tag;

                    if (databaseX != null && databaseY != null)
                    {
                        // Column 1 sorts by last backup date, column 2 by space used, and any
                        // other index by database name in the current culture.
                        switch (SortColumn.Index)
                        {
                            case 1:
                                compareResult = databaseX.LastBackupDate.CompareTo(databaseY.LastBackupDate);
                                break;
                            
                            case 2:
                                compareResult = databaseX.SpaceUsed.CompareTo(databaseY.SpaceUsed);
                                break;
                            
                            default:
                                compareResult = StringComparer.CurrentCulture.Compare(databaseX.DatabaseName, databaseY.DatabaseName);
                                break;
                        }
                    }
                    else if (databaseX == null)
                    {
                        compareResult = -1;
                    }
                    else if (databaseY == null)
                    {
                        compareResult = 1;
                    }
                    else
                    {
                        compareResult = 0;
                    }
                }
                else if (listviewX != null && listviewY != null)
                {
                    compareResult = StringComparer.CurrentCulture.Compare(listviewX.Text, listviewY.Text);
                }
                else if (listviewX == null)
                {
                    compareResult = -1;
                }
                else if (listviewY == null)
                {
                    compareResult = 1;
                }
                else
                {
                    compareResult = 0;
                }

                // Only Descending reverses the order; Ascending and None both keep it.
                if (Sorting == SortOrder.Descending)
                {
                    compareResult *= -1;
                }

                // return the result of the comparison
                return compareResult;
            }

            public ColumnHeader SortColumn { get; set; }

            #endregion
        }

        #endregion
    }
}
