/*
 * Drives the main window's Register SQL Server and Backup commands and the backup wizard in a
 * console, and also runs two tests that need no console process. ConsoleServicesWithAgent starts
 * the management service and a backup agent in the parent process only. Tests guarded by InChild
 * pass those ports on and run their bodies only when InChild returns true. RunInConsole builds the
 * main form, starts the console, optionally registers the test SQL Server, and runs a FormScript
 * built from SelectInstance, OpenWizard, ToLocations and the page helpers. Several helpers are
 * internal and reused by other console tests. Step delegates return false while the window, page
 * or result they need is not there yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Tests.BackupAgent;
using Melretro.SQLsafe.Tests.ManagementService;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// The management service and a backup agent that forwards its statuses to it, in the test
	/// process only.
	/// </summary>
	public sealed class ConsoleServicesWithAgent : IDisposable
	{
		internal readonly ManagementServiceHost Service;
		internal readonly RunningBackupAgent Agent;

		public ConsoleServicesWithAgent()
		{
			// In the console's process both fields stay null. Callers turn a null into port 0.
			if (ConsoleStartupTests.IsChild)
				return;
			Service = new ManagementServiceHost(TestDatabase.Repository);
			// If the agent fails to start, the service is disposed before the exception is
			// rethrown. A constructor that throws leaves no fixture object whose Dispose could
			// release it.
			try
			{
				Agent = new RunningBackupAgent(Service.Port);
			}
			catch
			{
				Service.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			// The agent is disposed before the service it reports to. Both checks cover the null
			// fields in the console's process.
			if (Agent != null)
				Agent.Dispose();
			if (Service != null)
				Service.Dispose();
		}
	}

	/// <summary>
	/// The main window's Register SQL Server and Backup commands and the backup wizard, driven
	/// through their controls in a console started in a child process (its own registry and
	/// settings) against the management service, the backup agent and the SQL Server stand-in.
	/// </summary>
	[Collection(ManagementServiceCollection.Name)]
	public sealed class BackupWizardTests : IClassFixture<ConsoleServicesWithAgent>
	{
		/// <summary>
		/// Used as the caption of the wizard's message boxes and as the WaitDialog title.
		/// </summary>
		private const string Wizard = "Backup Wizard";
		private readonly ConsoleServicesWithAgent services;

		public BackupWizardTests(ConsoleServicesWithAgent services)
		{
			this.services = services;
		}

		[Fact]
		public void RegisterSqlServer_TheInstanceAppearsInTheTreeWithItsDatabases()
		{
			if (!InChild())
				return;
			// Runs with false, so the script registers the instance through the dialog itself.
			RunInConsole(false, (form, model) => new FormScript()
				.Step("File, Register SQL Server", () => FormScript.Click(form, FileMenuItem(form, "Register SQL Server...")))
				.Step("the instance's properties", delegate
				{
					var dialog = FormScript.Open<InstancePropertiesDialog>();
					if (dialog == null)
						return false;
					FormScript.Find<TextBox>(dialog, "serverName").Text = TestDatabase.Server;
					// Choosing SQL authentication is what makes the username and password boxes
					// count; the assertions after Run check the login was saved.
					FormScript.Find<RadioButton>(dialog, "sqlAuthentication").Checked = true;
					FormScript.Find<TextBox>(dialog, "userName").Text = TestDatabase.User;
					FormScript.Find<TextBox>(dialog, "password").Text = TestDatabase.Password;
					FormScript.Click(FormScript.Find<Button>(dialog, "okButton"));
					return true;
				})
				.Step("the instance and its databases in the tree", delegate
				{
					TreeNode instance = InstanceTreeNode(form);
					// Waits until the tree shows the instance with a child node named after the
					// repository database.
					return instance != null && instance.Nodes.Cast<TreeNode>().Any(n => n.Text == TestDatabase.Repository);
				}));

			InstanceNode registered = Assert.Single(ApplicationModel.Instance.RegistrationModel.InstanceGroup.Instances);
			Assert.Equal(SecurityModel.User, registered.AuthToken.SecurityModel);
			Assert.Equal(TestDatabase.User, registered.AuthToken.Username);
		}

		/// <summary>
		/// A policy's instance is discovered just as the same instance is registered (while the
		/// Discovered Instances group is added and the model saved): the registration stays in
		/// its group with its login.
		/// </summary>
		[Fact]
		public void DiscoveredWhileRegistered_TheRegistrationStaysWithItsLogin()
		{
			// Needs no console, so there is no InChild guard. The handler registers the same
			// server with a login when the instance group node is added during
			// TryAddUnknownInstance. The null check on registered keeps it from registering twice.
			var registrations = new RegistrationModel();
			InstanceNode registered = null;
			registrations.DescendantAdded += delegate(object sender, RegistrationModelNodeEventArgs e)
			{
				if (registered != null || !(e.Node is InstanceGroupNode))
					return;
				registered = registrations.InstanceGroup.AddInstance(TestDatabase.Server, null);
				registered.AuthToken = new SqlServerAuthToken(TestDatabase.User, TestDatabase.Password, SecurityModel.User);
			};

			InstanceNode discovered;
			// False means the server was not added as a discovered instance. The group still holds
			// only the registered node, and that node keeps its login.
			Assert.False(registrations.TryAddUnknownInstance(TestDatabase.Server, out discovered));
			Assert.Same(registered, Assert.Single(registrations.InstanceGroup.Instances));
			Assert.Equal(TestDatabase.User, registered.AuthToken.Username);
		}

		[Fact]
		public void Wizard_BacksUpTwoDatabasesThroughTheAgentAndTheirStatusesReachTheConsole()
		{
			if (!InChild())
				return;
			string folder = Path.Combine(ConsoleStartupTests.ChildFolder, "backups");
			Directory.CreateDirectory(folder);
			// MaxValue makes Ended unable to match any operation until the Finish step sets the
			// real time.
			DateTime submitted = DateTime.MaxValue;
			RunInConsole(true, (form, model) =>
				ToLocations(form, new[] { TestDatabase.Repository, "master" })
				.Step("a disk destination", () => SetDestination(Path.Combine(folder, "wizard.safe")))
				.Step("its access test passes", () => AccessTest("Access verified"))
				.Step("options", () => NextFrom<BackupWizard>("Options"))
				.Step("notifications", () => NextFrom<BackupWizard>("Notifications"))
				.Step("summary", delegate
				{
					BackupWizard wizard = FormScript.Open<BackupWizard>();
					if (CurrentPage(wizard).Title != "Summary")
						return false;
					string summary = FormScript.Find<TextBox>(wizard, "summary").Text;
					Assert.Contains(TestDatabase.Repository, summary);
					Assert.Contains(Path.Combine(folder, "wizard.safe"), summary);
					// Set two seconds before Finish is clicked, so an operation whose start time
					// is stamped slightly earlier still passes the StartTime >= since check.
					submitted = DateTime.Now.AddSeconds(-2);
					FormScript.Click(FormScript.Button(wizard, "Finish"));
					return true;
				})
				.Step("the wizard closes", () => FormScript.Open<BackupWizard>() == null)
				.Step("the operations' statuses in the console", () => Ended(model, TestDatabase.Repository, submitted) && Ended(model, "master", submitted)));
		}

		[Fact]
		public void Wizard_MissingDestinationFolder_TheAccessTestSaysSoAndTheWizardStaysOnThePage()
		{
			if (!InChild())
				return;
			RunInConsole(true, (form, model) =>
				ToLocations(form, new[] { TestDatabase.Repository })
				.Step("a destination in a missing folder", () => SetDestination(Path.Combine(ConsoleStartupTests.ChildFolder, "nowhere", "wizard.safe")))
				.Step("its access test fails", () => AccessTest("The folder does not exist"))
				.Step("the wizard stays on Locations", () => StaysOn<BackupWizard>("Locations"))
				.Step("cancel", () => FormScript.Click(FormScript.Button(FormScript.Open<BackupWizard>(), "Cancel")))
				.Step("the wizard closes", () => FormScript.Open<BackupWizard>() == null));
		}

		/// <summary>An action that fails inside the wait dialog fails its caller instead of the console.</summary>
		[Fact]
		public void WaitDialog_AFailingActionFailsItsCaller()
		{
			// The action throws inside the dialog, and Assert.Throws requires the same exception
			// type to reach this call.
			Assert.Throws<InvalidOperationException>(() => WaitDialog.ShowDialog(null, 5, Wizard, "Connecting", () => { throw new InvalidOperationException("no agent"); }));
		}

		[Fact]
		public void Wizard_TsmWithoutLevels_ThePageSaysSoAndTheWizardStays()
		{
			if (!InChild())
				return;
			RunInConsole(true, (form, model) =>
				ToLocations(form, new[] { TestDatabase.Repository })
				.Step("no file name, Next", () => SetDestination(""))
				.Step("its access test, OK", delegate
				{
					var dialog = FormScript.Open<FileAccessTesterDialog>();
					if (dialog == null || !FormScript.Find<Button>(dialog, "okButton").Enabled)
						return false;
					FormScript.Click(FormScript.Find<Button>(dialog, "okButton"));
					return true;
				})
				.Step("the file name's message", () => FormScript.Acknowledge(Wizard, "Invalid filename specified for Backup Archive."))
				.Step("TSM, its levels empty, Next", delegate
				{
					if (!StaysOn<BackupWizard>("Locations"))
						return false;
					BackupWizard wizard = FormScript.Open<BackupWizard>();
					FormScript.Find<ComboBox>(wizard, "locationType").SelectedItem = BackupDestinationTypeDescriptor.Tsm;
					// The TSM high level box must start empty, so Next must report an invalid
					// high-level path.
					Assert.Equal("", FormScript.Find<TextBox>(wizard, "tsmHighLevel").Text);
					FormScript.Click(FormScript.Button(wizard, "Next >"));
					return true;
				})
				.Step("the default options file is not on this machine", () => FormScript.Acknowledge("Locations", "unable to load the TSM client options file"))
				.Step("the page's message", () => FormScript.Acknowledge(Wizard, "Invalid path given for TSM High Level."))
				.Step("the wizard stays on Locations", () => StaysOn<BackupWizard>("Locations"))
				.Step("cancel", () => FormScript.Click(FormScript.Button(FormScript.Open<BackupWizard>(), "Cancel")))
				.Step("the wizard closes", () => FormScript.Open<BackupWizard>() == null));
		}

		[Fact]
		public void Wizard_NoDatabaseChosen_ThePageSaysSoAndTheWizardStays()
		{
			if (!InChild())
				return;
			RunInConsole(true, (form, model) =>
				OpenWizard(form)
				.Step("Next without a database", () => FormScript.Click(FormScript.Button(FormScript.Open<BackupWizard>(), "Next >")))
				.Step("the page's message", () => FormScript.Acknowledge(Wizard, "At least one database must be selected for backup."))
				.Step("the wizard stays on Databases", () => StaysOn<BackupWizard>("Databases"))
				.Step("cancel", () => FormScript.Click(FormScript.Button(FormScript.Open<BackupWizard>(), "Cancel")))
				.Step("the wizard closes", () => FormScript.Open<BackupWizard>() == null));
		}

		[Fact]
		public void Wizard_ScriptButton_ShowsTheCommandLineScriptOfTheChoices()
		{
			if (!InChild())
				return;
			string archive = Path.Combine(ConsoleStartupTests.ChildFolder, "script.safe");
			RunInConsole(true, (form, model) =>
				ToLocations(form, new[] { TestDatabase.Repository, "master" })
				.Step("a disk destination", () => SetDestination(archive))
				.Step("its access test passes", () => AccessTest("Access verified"))
				.Step("Script", delegate
				{
					BackupWizard wizard = FormScript.Open<BackupWizard>();
					if (CurrentPage(wizard).Title != "Options")
						return false;
					FormScript.Click(FormScript.Find<Button>(wizard, "scriptButton"));
					return true;
				})
				.Step("the command-line script", delegate
				{
					var dialog = FormScript.Open<GenerateScriptDialog>();
					if (dialog == null)
						return false;
					string script = FormScript.Find<TextBox>(dialog, "txtScript").Text;
					// The script must mention backup in any letter case, both chosen databases and
					// the archive path typed on Locations.
					Assert.Contains("backup", script, StringComparison.OrdinalIgnoreCase);
					Assert.Contains(TestDatabase.Repository, script);
					Assert.Contains("master", script);
					Assert.Contains(archive, script);
					FormScript.Click(FormScript.Find<Button>(dialog, "btnClose"));
					return true;
				})
				.Step("cancel", delegate
				{
					// Waits for the script dialog to close before cancelling the wizard.
					if (FormScript.Open<GenerateScriptDialog>() != null)
						return false;
					FormScript.Click(FormScript.Button(FormScript.Open<BackupWizard>(), "Cancel"));
					return true;
				})
				.Step("the wizard closes", () => FormScript.Open<BackupWizard>() == null));
		}

		/// <summary>
		/// Starts the console with its main window on the Servers view and runs the script; with
		/// registered, the stand-in's instance is registered first and read.
		/// </summary>
		internal static void RunInConsole(bool registered, Func<MainForm, ApplicationModel, FormScript> script)
		{
			ApplicationModel model = ApplicationModel.Instance;
			using (var form = new MainForm())
			{
				// The model must know its main form before the console starts. The instance is
				// added with its SQL login before the mode is set and initialization completes.
				model.MainForm = form;
				ConsoleStartupTests.Start();
				if (registered)
				{
					InstanceNode instance = model.RegistrationModel.InstanceGroup.AddInstance(TestDatabase.Server, null);
					instance.AuthToken = new SqlServerAuthToken(TestDatabase.User, TestDatabase.Password, SecurityModel.User);
				}
				model.ApplicationMode = ApplicationMode.Servers;
				model.OnApplicationInitializationComplete();
				form.Show();
				// The form is disposed when the script ends; Shutdown runs only after that. If the
				// script throws, Shutdown is not reached.
				script(form, model).Run();
			}
			model.Shutdown();
		}

		/// <summary>Selects the registered instance in the tree, once read with its databases and agent.</summary>
		internal static FormScript SelectInstance(MainForm form)
		{
			return new FormScript().Step("the instance read, with its databases and agent", delegate
			{
				TreeNode node = InstanceTreeNode(form);
				// Waits until the instance node has child nodes and its backup service status
				// request has succeeded, then selects it so File, Backup applies to it.
				if (node == null || node.Nodes.Count == 0 || ((InstanceNode)node.Tag).Server.BackupServiceStatus.RequestState != RequestState.Success)
					return false;
				node.TreeView.SelectedNode = node;
				return true;
			});
		}

		/// <summary>Selects the registered instance in the tree and opens the wizard for it.</summary>
		private static FormScript OpenWizard(MainForm form)
		{
			return SelectInstance(form)
				.Step("File, Backup", () => FormScript.Click(form, FileMenuItem(form, "Backup...")))
				.Step("the wizard lists the instance's databases", delegate
				{
					BackupWizard wizard = FormScript.Open<BackupWizard>();
					if (wizard == null)
						return false;
					Assert.Equal("Databases", CurrentPage(wizard).Title);
					// The instance list shows the server name in its normalized form.
					Assert.Equal(SqlServerHelper.NormalizeSqlServerInstanceName(TestDatabase.Server, false), FormScript.Find<ComboBox>(wizard, "instanceList").Text);
					var list = FormScript.Find<ListView>(wizard, "databaseList");
					// The databases list must use checkboxes and hold an item tagged with the
					// repository database's node.
					return list.CheckBoxes && list.Items.Cast<ListViewItem>().Any(i => i.Tag is DatabaseNode && ((DatabaseNode)i.Tag).DatabaseName == TestDatabase.Repository);
				});
		}

		/// <summary>Opens the wizard, checks the databases and goes on to the Locations page.</summary>
		private static FormScript ToLocations(MainForm form, string[] databases)
		{
			return OpenWizard(form)
				.Step("check the databases and Next", delegate
				{
					BackupWizard wizard = FormScript.Open<BackupWizard>();
					foreach (ListViewItem item in FormScript.Find<ListView>(wizard, "databaseList").Items)
						item.Checked = databases.Contains(((DatabaseNode)item.Tag).DatabaseName);
					FormScript.Click(FormScript.Button(wizard, "Next >"));
				})
				.Step("Locations, after the server checks", () => CurrentPage(FormScript.Open<BackupWizard>()).Title == "Locations");
		}

		private static void SetDestination(string archive)
		{
			BackupWizard wizard = FormScript.Open<BackupWizard>();
			FormScript.Find<TextBox>(wizard, "singleFilename").Text = archive;
			// Clicking Next with a file name leads to the file access test dialog that AccessTest
			// waits for.
			FormScript.Click(FormScript.Button(wizard, "Next >"));
		}

		/// <summary>Waits for the access test's result, checks it and closes the test with OK.</summary>
		private static bool AccessTest(string expected)
		{
			var dialog = FormScript.Open<FileAccessTesterDialog>();
			// The OK button is enabled only once the test has a result. The single result row's
			// third column holds the text compared with expected.
			if (dialog == null || !FormScript.Find<Button>(dialog, "okButton").Enabled)
				return false;
			ListViewItem row = Assert.Single(FormScript.Find<ListView>(dialog, "results").Items.Cast<ListViewItem>());
			Assert.Equal(expected, row.SubItems[2].Text);
			FormScript.Click(FormScript.Find<Button>(dialog, "okButton"));
			return true;
		}

		internal static bool NextFrom<T>(string page) where T : WizardDialog
		{
			T wizard = FormScript.Open<T>();
			// Clicks only when the wizard is on the named page, so trying the step again cannot
			// skip past the next page.
			if (CurrentPage(wizard).Title != page)
				return false;
			FormScript.Click(FormScript.Button(wizard, "Next >"));
			return true;
		}

		/// <summary>Once the dialogs are closed, the wizard shows the page still.</summary>
		internal static bool StaysOn<T>(string page) where T : WizardDialog
		{
			T wizard = FormScript.Open<T>();
			// Returns false while any other visible modal form, such as a message box, is open.
			// Then the page title must match.
			if (System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Modal && f != wizard))
				return false;
			Assert.Equal(page, CurrentPage(wizard).Title);
			return true;
		}

		internal static WizardPage CurrentPage(WizardDialog wizard)
		{
			// Exactly one page is visible at a time; Single throws otherwise.
			return wizard.Pages.Single(p => p.Visible);
		}

		/// <summary>
		/// Whether the console's Today status lists an operation of the type on the database started
		/// since then that ended in error (at the agent's licence check: no licence key can be had here).
		/// </summary>
		internal static bool Ended(ApplicationModel model, string database, DateTime since, OperationType type = OperationType.Backup)
		{
			// Refreshes the Today status before searching, so operations that ended since the last
			// refresh are included.
			model.TodayStatusModel.RefreshStatus();
			return model.TodayStatusModel.ServerStatusItems.Any(i => i.Database == database && i.OperationType == type
				&& i.StartTime >= since && i.Progress == SpecialProgressValue.Error);
		}

		internal static ToolStripMenuItem FileMenuItem(MainForm form, string text)
		{
			// The File menu is the first menu strip item. Texts are compared with the & mnemonic
			// markers removed.
			var file = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
			return file.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text.Replace("&", "") == text);
		}

		internal static TreeNode InstanceTreeNode(MainForm form)
		{
			// The selected view of the content pane's view manager must be the ServerView. The
			// first tree node tagged with an InstanceNode is returned, or null before any instance
			// appears.
			var view = (ServerView)form.ContentPane.Controls.OfType<ViewManagerControl<ApplicationMode>>().Single().SelectedViewItem.Control;
			return ConsoleWindowTests.AllNodes(view.Tree.Nodes).FirstOrDefault(n => n.Tag is InstanceNode);
		}

		private bool InChild([CallerMemberName] string method = null)
		{
			return ConsoleStartupTests.InChild(GetType(), services.Service == null ? 0 : services.Service.Port, services.Agent == null ? 0 : services.Agent.Port, null, method);
		}
	}
}
