/*
 * Builds the main window's menu, tool bar and status bar, binds their items to string command ids
 * on the shared dispatch controller, and registers itself as the controller's target. As target,
 * QueryStatus decides which commands are enabled or checked and Execute runs them. Mode commands
 * set the application model's mode; the others open wizards and dialogs built from the selected
 * registration node. Handlers on the model, the Management Service and the repository connection
 * refresh command states and the status bar on the UI thread, and Dispose releases the target and
 * removes each handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Indispensable.Mvc;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Properties;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The console's main window: a menu and a tool bar that switch the application mode, the
	/// content pane that shows the view of the mode, and a status bar with the state of the
	/// Management Service and the repository. It is the first target of the application-level
	/// dispatch controller, which runs the commands that the screens execute.
	/// </summary>
	internal class MainForm : BaseForm, IDispatchCommandTarget<string>
	{
		/// <summary>
		/// Command ids. Each is both the key the controller uses and the value QueryStatus and
		/// Execute switch on, so a new command needs a case in both.
		/// </summary>
		internal const string Dispid_ModeServers = "Dispid_ModeServers";
		internal const string Dispid_ModePolicies = "Dispid_ModePolicies";
		internal const string Dispid_ModeReports = "Dispid_ModeReports";
		internal const string Dispid_ModeAgents = "Dispid_ModeAgents";
		internal const string Dispid_Exit = "Dispid_Exit";
		internal const string Dispid_BackupPolicy = "Dispid_BackupPolicy";
		internal const string Dispid_LogShippingPolicy = "Dispid_LogShippingPolicy";
		internal const string Dispid_RestorePolicy = "Dispid_RestorePolicy";
		internal const string Dispid_ResyncJobs = "Dispid_ResyncJobs";
		internal const string Dispid_EmailNotificationSettings = "Dispid_EmailNotificationSettings";
		internal const string Dispid_RegisterSqlServer = "Dispid_RegisterSqlServer";
		internal const string Dispid_Backup = "Dispid_Backup";
		internal const string Dispid_Restore = "Dispid_Restore";
		internal const string Dispid_ImportArchive = "Dispid_ImportArchive";

		private readonly ApplicationModel model;
		private readonly ContentPane contentPane;
		private readonly MenuStrip menu;
		private readonly ToolStrip toolbar;
		private readonly StatusStrip statusBar;
		private readonly ToolStripStatusLabel managementServiceStatus;
		private readonly ToolStripStatusLabel repositoryStatus;

		public MainForm()
		{
			// The shared model instance; its events outlive this window, which is why Dispose
			// unsubscribes from them.
			model = ApplicationModel.Instance;

			SuspendLayout();
			Text = "SQLsafe Management Console";
			ClientSize = new Size(900, 600);
			StartPosition = FormStartPosition.CenterScreen;

			contentPane = new ContentPane { Dock = DockStyle.Fill };

			var fileMenu = new ToolStripMenuItem("&File");
			var exitItem = new ToolStripMenuItem("E&xit");
			var registerItem = new ToolStripMenuItem(Resources.Verb_RegisterSqlServer + "...");
			var backupItem = new ToolStripMenuItem("&Backup...");
			var restoreItem = new ToolStripMenuItem("&Restore...");
			var importItem = new ToolStripMenuItem("&Import Backup Sets...");
			fileMenu.DropDownItems.AddRange(new ToolStripItem[] { registerItem, backupItem, restoreItem, importItem, new ToolStripSeparator(), exitItem });
			var viewMenu = new ToolStripMenuItem("&View");
			menu = new MenuStrip();
			menu.Items.AddRange(new ToolStripItem[] { fileMenu, viewMenu });

			toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
			managementServiceStatus = new ToolStripStatusLabel { Spring = false, BorderSides = ToolStripStatusLabelBorderSides.Right, Margin = new Padding(0, 3, 24, 2) };
			repositoryStatus = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
			statusBar = new StatusStrip();
			statusBar.Items.AddRange(new ToolStripItem[] { managementServiceStatus, repositoryStatus });

			// The fill pane is added first so the edge-docked strips, added later, claim their
			// edges first and the pane takes what remains; the menu, added after the tool bar,
			// sits above it.
			Controls.Add(contentPane);
			Controls.Add(toolbar);
			Controls.Add(menu);
			Controls.Add(statusBar);
			MainMenuStrip = menu;

			DispatchController<string> controller = DispatchController;
			controller.CommandDefault.Enabled = true;
			// Each mode gets a View menu item and a tool bar button bound to the same command, so
			// both show the same enabled and checked state.
			foreach (var mode in new[] { Dispid_ModeServers, Dispid_ModePolicies, Dispid_ModeReports, Dispid_ModeAgents })
			{
				var menuItem = new ToolStripMenuItem(GetModeText(mode));
				var button = new ToolStripButton(GetModeText(mode)) { DisplayStyle = ToolStripItemDisplayStyle.Text };
				viewMenu.DropDownItems.Add(menuItem);
				toolbar.Items.Add(button);
				controller.BindCommand(mode, GetModeText(mode), menuItem, button);
			}
			controller.BindCommand(Dispid_Exit, "E&xit", exitItem);
			controller.BindCommand(Dispid_RegisterSqlServer, Resources.Verb_RegisterSqlServer + "...", registerItem);
			controller.BindCommand(Dispid_Backup, "&Backup...", backupItem);
			controller.BindCommand(Dispid_Restore, "&Restore...", restoreItem);
			controller.BindCommand(Dispid_ImportArchive, "&Import Backup Sets...", importItem);
			// The screens run these through the controller; this window is their target.
			controller.GetCommand(Dispid_BackupPolicy);
			controller.GetCommand(Dispid_LogShippingPolicy);
			controller.GetCommand(Dispid_RestorePolicy);
			controller.GetCommand(Dispid_ResyncJobs);
			controller.GetCommand(Dispid_EmailNotificationSettings);
			// From here on the controller asks this window for the state and the execution of
			// these commands; Dispose releases it.
			controller.CaptureTarget(this);

			model.ApplicationModeChanged += Model_ApplicationModeChanged;
			model.SelectedRegistrationNodeChanged += Model_SelectedRegistrationNodeChanged;
			model.ManagementService.ServiceStatusChanged += Model_StatusChanged;
			RepositoryConnectionManager.RepositoryStatusChanged += Model_StatusChanged;
			model.ApplicationInitializationComplete += Model_ApplicationInitializationComplete;
			ResumeLayout(false);
			PerformLayout();
		}

		#region Properties

		/// <summary>
		/// The application-level dispatch controller; the screens run their commands on it.
		/// </summary>
		public DispatchController<string> DispatchController
		{
			// Always the controller's default instance, so the screens that reach it reach the
			// same one this window targets.
			get { return DispatchController<string>.DefaultInstance; }
		}

		internal ContentPane ContentPane
		{
			get { return contentPane; }
		}

		internal ToolStrip Toolbar
		{
			get { return toolbar; }
		}

		internal string ManagementServiceStatusText
		{
			get { return managementServiceStatus.Text; }
		}

		#endregion

		#region Commands

		/// <summary>
		/// Sets the command's state and returns true for each id this window knows, and returns
		/// false for any other id. Mode commands are always enabled, and are checked only for the
		/// current mode.
		/// </summary>
		public bool QueryStatus(DispatchCommand<string> command)
		{
			switch (command.ID)
			{
				case Dispid_ModeServers:
				case Dispid_ModePolicies:
				case Dispid_ModeReports:
				case Dispid_ModeAgents:
					command.Enabled = true;
					command.Checked = model.ApplicationMode == GetMode(command.ID);
					return true;
				case Dispid_Exit:
				case Dispid_BackupPolicy:
				case Dispid_LogShippingPolicy:
				case Dispid_RestorePolicy:
				case Dispid_EmailNotificationSettings:
				case Dispid_RegisterSqlServer:
				case Dispid_ImportArchive:
					command.Enabled = true;
					return true;
				case Dispid_Backup:
				case Dispid_Restore:
					// Backup and Restore need an instance or a database node selected; the wizards
					// below take the instance from it.
					command.Enabled = model.SelectedRegistrationNode is InstanceNode || model.SelectedRegistrationNode is DatabaseNode;
					return true;
				case Dispid_ResyncJobs:
					command.Enabled = model.SelectedRegistrationNode is Models.InstanceRegistration.PolicyNode;
					return true;
			}
			return false;
		}

		public bool Execute(DispatchCommand<string> command)
		{
			switch (command.ID)
			{
				case Dispid_ModeServers:
				case Dispid_ModePolicies:
				case Dispid_ModeReports:
				case Dispid_ModeAgents:
					// Changing the mode raises ApplicationModeChanged, whose handler queries the
					// command states again, so the checked mode follows.
					model.ApplicationMode = GetMode(command.ID);
					return true;
				case Dispid_Exit:
					Close();
					return true;
				case Dispid_BackupPolicy:
					ApplicationMenuController.ShowBackupPolicyWizard(this);
					return true;
				case Dispid_LogShippingPolicy:
					ApplicationMenuController.ShowLogShippingPolicyWizard(this);
					return true;
				case Dispid_RestorePolicy:
					ApplicationMenuController.ShowRestorePolicyWizard(this);
					return true;
				case Dispid_ResyncJobs:
					ApplicationMenuController.ShowResyncJobsDialog(this);
					return true;
				case Dispid_EmailNotificationSettings:
					// The dialog works against the Management Service host that the model holds.
					using (var dialog = new EmailNotificationSettingsDialog(model.ManagementService.Hostname))
						dialog.ShowDialog(this);
					return true;
				case Dispid_RegisterSqlServer:
					RegisterSqlServer();
					return true;
				case Dispid_Backup:
					ShowBackupWizard();
					return true;
				case Dispid_Restore:
					ShowRestoreWizard();
					return true;
				case Dispid_ImportArchive:
					ImportArchives();
					return true;
			}
			return false;
		}

		/// <summary>
		/// Registers a SQL Server instance in the group chosen, then reads its databases.
		/// </summary>
		private void RegisterSqlServer()
		{
			using (var dialog = new InstancePropertiesDialog())
			{
				dialog.Text = Resources.Verb_RegisterSqlServer;
				dialog.ShowGroups = true;
				// Preselects the selected group node, or the registration model's top group when
				// anything else is selected.
				dialog.SelectedGroup = model.SelectedRegistrationNode as InstanceGroupNode ?? model.RegistrationModel.InstanceGroup;
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					// The dialog's OK check has already ensured a server name and a non-null
					// group; a blank network name arrives as null.
					InstanceNode node = dialog.SelectedGroup.AddInstance(dialog.InstanceServerName, dialog.NetworkName);
					node.FriendlyName = dialog.FriendlyName;
					node.AuthToken = dialog.AuthToken;
					RegistrationHelper.RefreshInstanceNodeAsync(node, true);
				}
			}
		}

		/// <summary>
		/// Backs up the selected instance's databases, or the selected database.
		/// </summary>
		private void ShowBackupWizard()
		{
			var wizardModel = new BackupWizardModel();
			var database = model.SelectedRegistrationNode as DatabaseNode;
			// With a database selected, the wizard gets its instance and that database
			// preselected; with an instance selected, it gets the instance and no databases.
			wizardModel.Instance = database != null ? database.Instance : model.SelectedRegistrationNode as InstanceNode;
			if (database != null)
			{
				wizardModel.Databases.Add(database);
			}
			using (var wizard = new BackupWizard(wizardModel))
			{
				wizard.ShowDialog(this);
			}
		}

		/// <summary>
		/// Restores to the selected instance, or the selected database, from the backups of the
		/// instance of that name that the repository holds.
		/// </summary>
		private void ShowRestoreWizard()
		{
			var database = model.SelectedRegistrationNode as DatabaseNode;
			// The cast holds because QueryStatus enables Restore only for an instance or a
			// database node.
			InstanceNode instance = database != null ? database.Instance : (InstanceNode)model.SelectedRegistrationNode;
			var wizardModel = new RestoreWizardModel();
			wizardModel.TargetInstance = instance;
			wizardModel.SuggestedInstance = instance.ReportedSqlServerName;
			if (database != null)
			{
				// A selected database narrows the restore to that single database, by name.
				wizardModel.RestoreAction = RestoreAction.SingleDatabase;
				wizardModel.SuggestedDatabases = new[] { database.DatabaseName };
			}
			using (var wizard = new RestoreWizard(wizardModel))
			{
				wizard.ShowDialog(this);
			}
		}

		/// <summary>
		/// Records the backup sets of the archives chosen in the repository, from where they are
		/// restored.
		/// </summary>
		private void ImportArchives()
		{
			var importModel = new ImportArchiveModel();
			// The import is submitted from importModel, which the dialog was built with, after the
			// dialog is closed and disposed; Cancel or any other result submits nothing.
			using (var dialog = new ImportArchiveDialog(importModel))
			{
				var instance = model.SelectedRegistrationNode as InstanceNode;
				if (instance != null)
				{
					// The host of a selected instance is offered as the default server.
					dialog.PreferredServer = instance.HostName;
				}
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
			}
			// The wait cursor covers the submit, and finally restores it even if SubmitImport
			// throws.
			Cursor = Cursors.WaitCursor;
			try
			{
				importModel.SubmitImport();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Any id other than the three named maps to Servers, including Dispid_ModeServers itself;
		/// GetModeText follows the same pattern.
		/// </summary>
		private static ApplicationMode GetMode(string id)
		{
			switch (id)
			{
				case Dispid_ModePolicies:
					return ApplicationMode.Policies;
				case Dispid_ModeReports:
					return ApplicationMode.Reports;
				case Dispid_ModeAgents:
					return ApplicationMode.Agents;
				default:
					return ApplicationMode.Servers;
			}
		}

		private static string GetModeText(string id)
		{
			switch (id)
			{
				case Dispid_ModePolicies:
					return "&Policies";
				case Dispid_ModeReports:
					return "&Reports";
				case Dispid_ModeAgents:
					return "&Agents";
				default:
					return "&Servers";
			}
		}

		#endregion

		#region Status

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Fills the status bar once on load, before any status event arrives.
			UpdateStatus();
		}

		private void Model_ApplicationModeChanged(object sender, ApplicationModeChangedEventArgs e)
		{
			// Selection and mode changes can change which commands are enabled or checked, so the
			// controller's command states are queried again.
			RunOnUiThread(DispatchController.QueryStatus);
		}

		private void Model_SelectedRegistrationNodeChanged(object sender, RegistrationModelSelectionChangedEventArgs e)
		{
			RunOnUiThread(DispatchController.QueryStatus);
		}

		/// <summary>Once started, the registered instances and the policies are refreshed.</summary>
		private void Model_ApplicationInitializationComplete(object sender, EventArgs e)
		{
			model.OnGlobalRefresh();
		}

		private void Model_StatusChanged(object sender, EventArgs e)
		{
			RunOnUiThread(UpdateStatus);
		}

		/// <summary>
		/// Events may arrive on other threads. Off the UI thread the action is queued with
		/// BeginInvoke; on it, the action runs at once. A disposed form ignores the call, and an
		/// InvalidOperationException from BeginInvoke, as when there is no window handle, drops the
		/// update.
		/// </summary>
		private void RunOnUiThread(MethodInvoker action)
		{
			if (IsDisposed)
			{
				return;
			}
			if (!InvokeRequired)
			{
				action();
				return;
			}
			try
			{
				BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
			}
		}

		/// <summary>
		/// Shows whether the Management Service answers and the repository connection's state.
		/// </summary>
		internal void UpdateStatus()
		{
			ApplicationModel.ManagementServiceStatusManager service = model.ManagementService;
			// An empty host name shows as not configured. An offline service and a repository that
			// is not connected are drawn in red.
			string host = string.IsNullOrEmpty(service.Hostname) ? "(not configured)" : service.Hostname;
			managementServiceStatus.Text = service.ServiceOnline
				? "Management Service: " + host
				: "Management Service on " + host + " is not available";
			managementServiceStatus.ForeColor = service.ServiceOnline ? SystemColors.ControlText : Color.Firebrick;
			RepositoryConnectionStatus repository = RepositoryConnectionManager.RepositoryConnectionStatus;
			// The repository state's enum name is shown as it is.
			repositoryStatus.Text = "Repository: " + repository;
			repositoryStatus.ForeColor = repository == RepositoryConnectionStatus.Connected ? SystemColors.ControlText : Color.Firebrick;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The target is released and every handler removed, so the long-lived model and
				// the static manager no longer reach a disposed form.
				DispatchController.ReleaseTarget(this);
				model.ApplicationModeChanged -= Model_ApplicationModeChanged;
				model.SelectedRegistrationNodeChanged -= Model_SelectedRegistrationNodeChanged;
				model.ManagementService.ServiceStatusChanged -= Model_StatusChanged;
				RepositoryConnectionManager.RepositoryStatusChanged -= Model_StatusChanged;
				model.ApplicationInitializationComplete -= Model_ApplicationInitializationComplete;
			}
			base.Dispose(disposing);
		}

		#endregion
	}
}
