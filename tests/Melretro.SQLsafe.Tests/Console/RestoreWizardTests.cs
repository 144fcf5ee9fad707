/*
 * Writes backup archives of a test database and imports some of their backup sets, then drives the
 * console's Import Backup Sets and Restore commands and the restore wizard through its controls.
 * RestoreArchives runs once in the test process. It makes the source database, writes five
 * archives through the agent's backup operation and imports the first three into the repository.
 * It passes the database name and folder on to the child as environment variables. Each test body
 * runs only where InChild returns true. It chains FormScript steps built by OpenWizard, ToSource,
 * OnTarget and Summary through the wizard's pages in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Tests.BackupAgent;
using Melretro.SQLsafe.Tests.ManagementCommands;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// Archives of a database on the SQL Server stand-in that the agent's backup operation wrote, in
	/// the test process only: a full and two log backups whose backup sets are imported into the
	/// repository, then a full and a log backup left for the import dialog.
	/// </summary>
	public sealed class RestoreArchives : IDisposable
	{
		/// <summary>
		/// Names of the environment variables that carry the source database's name and the
		/// archives' folder into the child; Database and File read them back there.
		/// </summary>
		private const string DatabaseVariable = "SQLSAFE_RESTORE_TEST_DATABASE";
		private const string FolderVariable = "SQLSAFE_RESTORE_TEST_FOLDER";
		/// <summary>
		/// Null in the child, where the constructor returns early; Variables and Dispose check for
		/// that.
		/// </summary>
		private readonly SourceDatabase source;

		public RestoreArchives()
		{
			// The child needs no archives of its own: it reads the test process's archives through
			// the variables.
			if (ConsoleStartupTests.IsChild)
				return;
			source = new SourceDatabase();
			try
			{
				// Files named with "full" get a full backup and the rest a log backup. The order
				// gives one chain of full, log1 and log2, then a second full and log for the
				// import test.
				foreach (string file in new[] { "full.safe", "log1.safe", "log2.safe", "import-full.safe", "import-log.safe" })
				{
					// Start times (whole seconds) two seconds apart or more, so that a point in time lies between two.
					Thread.Sleep(2000);
					BackupOperationTests.Run(source.BackupConfig(file.Contains("full") ? BackupType.Full : BackupType.Log, file));
				}
				var import = new ImportBackupSetMetaDataCommand { Repository = new CommandsRepository() };
				// Only the first three archives are imported here; import-full and import-log stay
				// out of the repository, so the Import test can add them through the dialog.
				foreach (BackupSetHeaderWithArchive header in ImportBackupSetMetadataModel.GetBackupSetHeaders(new[] { "full.safe", "log1.safe", "log2.safe" }.Select(f => Path.Combine(source.Folder, f)).ToList(), null, true))
					import.BackupSetHeaders.Add(header);
				import.Execute();
			}
			catch
			{
				// A fixture that fails halfway drops its database before the exception goes on to
				// xUnit.
				source.Dispose();
				throw;
			}
		}

		/// <summary>The source database (in the child, as the test process named it).</summary>
		internal static string Database
		{
			get { return Environment.GetEnvironmentVariable(DatabaseVariable); }
		}

		/// <summary>An archive's path (in the child, in the test process's folder).</summary>
		internal static string File(string name)
		{
			// With the variable unset, Path.Combine gets null and throws ArgumentNullException.
			return Path.Combine(Environment.GetEnvironmentVariable(FolderVariable), name);
		}

		internal IDictionary<string, string> Variables
		{
			// Null in the child; in the test process this dictionary is handed to InChild for the
			// child's environment.
			get { return source == null ? null : new Dictionary<string, string> { { DatabaseVariable, source.Name }, { FolderVariable, source.Folder } }; }
		}

		public void Dispose()
		{
			if (source != null)
				source.Dispose();
		}
	}

	/// <summary>
	/// The main window's Import Backup Sets and Restore commands and the restore wizard, driven
	/// through their controls in a console started in a child process against the management
	/// service, the backup agent and the SQL Server stand-in; the backup sets restored are those of
	/// the agent's archives imported into the repository.
	/// </summary>
	[Collection(ManagementServiceCollection.Name)]
	public sealed class RestoreWizardTests : IClassFixture<ConsoleServicesWithAgent>, IClassFixture<RestoreArchives>
	{
		/// <summary>
		/// The wizard's caption, which Acknowledge uses to find its message box.
		/// </summary>
		private const string Wizard = "Restore Wizard";
		private readonly ConsoleServicesWithAgent services;
		private readonly RestoreArchives archives;

		public RestoreWizardTests(ConsoleServicesWithAgent services, RestoreArchives archives)
		{
			this.services = services;
			this.archives = archives;
		}

		[Fact]
		public void Import_TwoArchivesChosenInTheDialog_TheirBackupSetsAreOfferedByTheRestoreWizard()
		{
			if (!InChild())
				return;
			string[] files = { RestoreArchives.File("import-full.safe"), RestoreArchives.File("import-log.safe") };
			BackupWizardTests.RunInConsole(true, (form, model) => BackupWizardTests.SelectInstance(form)
				.Step("File, Import Backup Sets", () => FormScript.Click(form, BackupWizardTests.FileMenuItem(form, "Import Backup Sets...")))
				.Step("Browse Remotely", delegate
				{
					var dialog = FormScript.Open<ImportArchiveDialog>();
					if (dialog == null)
						return false;
					FormScript.Click(FormScript.Button(dialog, "Browse Remotely..."));
					return true;
				})
				.Step("the two archives on the agent's server", delegate
				{
					var browser = FormScript.Open<RemoteFileBrowserDialog>();
					if (browser == null)
						return false;
					// The remote browser is expected to suggest the host of the one registered
					// instance; Assert.Single fails if more are registered.
					Assert.Equal(Assert.Single(model.RegistrationModel.InstanceGroup.Instances).HostName, browser.PreferredServer);
					// The multiline text box takes one archive path per line.
					browser.Controls.OfType<TextBox>().Single(t => t.Multiline).Text = string.Join(Environment.NewLine, files);
					FormScript.Click(FormScript.Button(browser, "OK"));
					return true;
				})
				.Step("their backup sets listed, OK", delegate
				{
					var dialog = FormScript.Open<ImportArchiveDialog>();
					ListView list = FormScript.Find<ListView>(dialog, "list");
					// Waits until the browser has closed and both archives' rows have been listed.
					if (FormScript.Open<RemoteFileBrowserDialog>() != null || list.Items.Count < files.Length)
						return false;
					// Column 5 holds each row's archive path, in the order the files were given,
					// and column 1 holds its database.
					Assert.Equal(files, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[5].Text).ToArray());
					Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal(RestoreArchives.Database, i.SubItems[1].Text));
					FormScript.Click(FormScript.Button(dialog, "OK"));
					return true;
				})
				.Step("imported, File, Restore", delegate
				{
					// The dialog being gone shows that OK finished the import.
					if (FormScript.Open<ImportArchiveDialog>() != null)
						return false;
					FormScript.Click(form, BackupWizardTests.FileMenuItem(form, "Restore..."));
					return true;
				})
				.Then(ToSource())
				.Step("the archives' backup sets offered", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					string[] offered = BackupSets(wizard).Select(i => ((RestorableDatabaseBackupsetInfo)i.Tag).Filename).ToArray();
					Assert.Contains(files[0], offered);
					Assert.Contains(files[1], offered);
					FormScript.Click(FormScript.Button(wizard, "Cancel"));
				})
				.Step("the wizard closes", () => FormScript.Open<RestoreWizard>() == null));
		}

		[Fact]
		public void Restore_LatestBackupSetAsANewDatabase_TheAgentReceivesTheRestore()
		{
			if (!InChild())
				return;
			string target = RestoreArchives.Database + "_new";
			// Stays MaxValue until the Summary step sets it, two seconds before Finish is clicked,
			// and Ended then compares operations against it.
			DateTime submitted = DateTime.MaxValue;
			BackupWizardTests.RunInConsole(true, (form, model) => OpenWizard(form)
				.Then(ToSource())
				.Step("the latest backup set checked", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					ListViewItem[] sets = BackupSets(wizard);
					// The wizard is expected to check the newest backup set by default.
					Assert.True(sets.Last().Checked);
					FormScript.Click(FormScript.Button(wizard, "Next >"));
				})
				.Then(OnTarget(target))
				.Then(Summary("Finish", () => submitted = DateTime.Now.AddSeconds(-2), "Restored as: " + target))
				.Step("the restore's status in the console", () => BackupWizardTests.Ended(model, target, submitted, OperationType.Restore)));
		}

		[Fact]
		public void ChainLeftReadyToUse_EachSetButTheLastIsRestoredNoRecoveryAndTheDatabaseEndsOnlineWithTheLogsRows()
		{
			if (!InChild())
				return;
			string target = RestoreArchives.Database + "_ready";
			// Filled by the Summary step's callback in the child; it stays null if the run never
			// reaches the Summary page.
			List<RestoreOperationConfig> configs = null;
			BackupWizardTests.RunInConsole(true, (form, model) => OpenWizard(form)
				.Then(ToSource())
				.Step("Next", () => FormScript.Click(FormScript.Button(FormScript.Open<RestoreWizard>(), "Next >")))
				.Then(OnTarget(target))
				.Then(Summary("Cancel", delegate
				{
					// The private wizardModel field is read through reflection before Cancel is
					// clicked, so the configs are taken and nothing is submitted.
					var wizardModel = (RestoreWizardModel)typeof(RestoreWizard).GetField("wizardModel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(FormScript.Open<RestoreWizard>());
					configs = wizardModel.GetConfigs();
				}, "Restored as: " + target)));

			Assert.True(configs.Count > 1 && configs.Last().BackupType == BackupType.Log);
			// Only the last config recovers: with full, log1 and log2 the modes are NoRecovery,
			// NoRecovery, Recovery.
			Assert.Equal(configs.Select(c => c == configs.Last() ? RecoveryMode.Recovery : RecoveryMode.NoRecovery), configs.Select(c => c.RecoveryMode));
			try
			{
				// As the agent runs them once its licence check has passed (statuses aside: no agent here to send them).
				foreach (RestoreOperationConfig config in configs)
				{
					// No agent receives statuses in this run, so sending them is turned off.
					config.SendStatus = false;
					RestoreOperationTests.Run(config);
				}
				Assert.Equal("ONLINE", RestoreOperationTests.State(target));
				// A database that ends ONLINE with the source's row count shows that the logs were
				// applied after the full backup.
				Assert.Equal(RestoreOperationTests.Rows(RestoreArchives.Database), RestoreOperationTests.Rows(target));
			}
			finally
			{
				// Dropped even when an assert fails, so that the next run can reuse the target
				// name.
				SourceDatabase.Drop(target);
			}
		}

		[Fact]
		public void PointInTime_BetweenTwoLogBackups_SelectsTheFullBackupAndTheLogsUpToTheLaterOne()
		{
			if (!InChild())
				return;
			BackupWizardTests.RunInConsole(true, (form, model) => OpenWizard(form)
				.Then(ToSource())
				.Step("a point in time between the log backups", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					// Start times are whole seconds at least two seconds apart. If log1 starts at
					// 10:00:04, log2 starts at 10:00:06 or later, so 10:00:05 lies strictly
					// between them.
					DateTime log1 = BackupSets(wizard).Select(i => (RestorableDatabaseBackupsetInfo)i.Tag).Single(b => b.Filename == RestoreArchives.File("log1.safe")).StartTime;
					FormScript.Find<CheckBox>(wizard, "pointInTime").Checked = true;
					FormScript.Find<DateTimePicker>(wizard, "pointInTimeValue").Value = log1.AddSeconds(1);
				})
				.Step("the chain to the later log checked", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					string[] chain = BackupSets(wizard).Where(i => i.Checked).Select(i => ((RestorableDatabaseBackupsetInfo)i.Tag).Filename).ToArray();
					// Covering a point after log1 needs log2 as well, so the whole imported chain
					// is expected, in order.
					Assert.Equal(new[] { "full.safe", "log1.safe", "log2.safe" }.Select(RestoreArchives.File), chain);
					FormScript.Click(FormScript.Button(wizard, "Next >"));
				})
				.Then(OnTarget(RestoreArchives.Database + "_at"))
				.Then(Summary("Cancel", delegate { }, "Point in time: ", RestoreArchives.File("log2.safe"))));
		}

		[Fact]
		public void ExistingTargetName_WithoutReplace_TheWizardSaysSoAndStaysOnTarget()
		{
			if (!InChild())
				return;
			BackupWizardTests.RunInConsole(true, (form, model) => OpenWizard(form)
				.Then(ToSource())
				.Step("Next", () => FormScript.Click(FormScript.Button(FormScript.Open<RestoreWizard>(), "Next >")))
				.Step("the name of a database the instance has", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					if (BackupWizardTests.CurrentPage(wizard).Title != "Target")
						return false;
					// The repository database already exists on the instance, so this name has to
					// clash.
					FormScript.Find<TextBox>(wizard, "databaseName").Text = TestDatabase.Repository;
					FormScript.Click(FormScript.Button(wizard, "Next >"));
					return true;
				})
				.Step("the page's message", () => FormScript.Acknowledge(Wizard, "The database \"" + TestDatabase.Repository + "\" already exists"))
				.Step("the wizard stays on Target", () => BackupWizardTests.StaysOn<RestoreWizard>("Target"))
				.Step("cancel", () => FormScript.Click(FormScript.Button(FormScript.Open<RestoreWizard>(), "Cancel")))
				.Step("the wizard closes", () => FormScript.Open<RestoreWizard>() == null));
		}

		[Fact]
		public void VerifyOnly_SubmitsAVerifyOperation()
		{
			if (!InChild())
				return;
			DateTime submitted = DateTime.MaxValue;
			BackupWizardTests.RunInConsole(true, (form, model) => OpenWizard(form)
				.Step("verify only", () => FormScript.Find<CheckBox>(FormScript.Open<RestoreWizard>(), "cbVerifyOnly").Checked = true)
				.Then(ToSource())
				.Step("Next", () => FormScript.Click(FormScript.Button(FormScript.Open<RestoreWizard>(), "Next >")))
				.Step("target", () => BackupWizardTests.NextFrom<RestoreWizard>("Target"))
				.Then(Summary("Finish", () => submitted = DateTime.Now.AddSeconds(-2), "Operation: verify"))
				.Step("the verify's status in the console", () => BackupWizardTests.Ended(model, RestoreArchives.Database, submitted, OperationType.Verify)));
		}

		/// <summary>Opens the wizard for the selected instance.</summary>
		private static FormScript OpenWizard(MainForm form)
		{
			return BackupWizardTests.SelectInstance(form)
				.Step("File, Restore", () => FormScript.Click(form, BackupWizardTests.FileMenuItem(form, "Restore...")))
				.Step("the wizard's first page", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					// False until the wizard is open on its first page.
					return wizard != null && BackupWizardTests.CurrentPage(wizard).Title == "Restore Action";
				});
		}

		/// <summary>Goes on to the Source page and checks the archives' database there.</summary>
		private static FormScript ToSource()
		{
			return new FormScript()
				.Step("Next", () => FormScript.Click(FormScript.Button(FormScript.Open<RestoreWizard>(), "Next >")))
				.Step("the source database checked", delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					if (wizard == null || BackupWizardTests.CurrentPage(wizard).Title != "Source")
						return false;
					// Single fails unless the source database is listed exactly once.
					ListViewItem database = FormScript.Find<ListView>(wizard, "databaseList").Items.Cast<ListViewItem>().Single(i => i.Text == RestoreArchives.Database);
					database.Checked = true;
					// False until checking the database has also checked at least one backup set.
					return BackupSets(wizard).Any(i => i.Checked);
				});
		}

		/// <summary>On the Target page, restores as the name given and goes on.</summary>
		private static FormScript OnTarget(string name)
		{
			return new FormScript().Step("restore as " + name, delegate
			{
				RestoreWizard wizard = FormScript.Open<RestoreWizard>();
				if (BackupWizardTests.CurrentPage(wizard).Title != "Target")
					return false;
				// The target instance is expected to default to the normalized name of the test
				// server.
				Assert.Equal(SqlServerHelper.NormalizeSqlServerInstanceName(TestDatabase.Server, false), FormScript.Find<ComboBox>(wizard, "targetInstanceList").Text);
				FormScript.Find<TextBox>(wizard, "databaseName").Text = name;
				FormScript.Click(FormScript.Button(wizard, "Next >"));
				return true;
			});
		}

		/// <summary>
		/// Goes on from Notifications to the Summary page, checks that it holds the texts and leaves
		/// the wizard with the button (clicked is called just before).
		/// </summary>
		private static FormScript Summary(string button, Action clicked, params string[] texts)
		{
			return new FormScript()
				.Step("notifications", () => BackupWizardTests.NextFrom<RestoreWizard>("Notifications"))
				.Step("the summary, " + button, delegate
				{
					RestoreWizard wizard = FormScript.Open<RestoreWizard>();
					if (BackupWizardTests.CurrentPage(wizard).Title != "Summary")
						return false;
					string summary = FormScript.Find<TextBox>(wizard, "summary").Text;
					foreach (string text in texts)
						Assert.Contains(text, summary);
					// Runs while the wizard is still open, so a callback can read its model or
					// record the time before the click.
					clicked();
					FormScript.Click(FormScript.Button(wizard, button));
					return true;
				})
				.Step("the wizard closes", () => FormScript.Open<RestoreWizard>() == null);
		}

		private static ListViewItem[] BackupSets(RestoreWizard wizard)
		{
			return FormScript.Find<ListView>(wizard, "backupSetList").Items.Cast<ListViewItem>().ToArray();
		}

		private bool InChild([CallerMemberName] string method = null)
		{
			// A port of 0 is passed for a service or agent that the fixture has not started.
			return ConsoleStartupTests.InChild(GetType(), services.Service == null ? 0 : services.Service.Port, services.Agent == null ? 0 : services.Agent.Port, null, method, archives.Variables);
		}
	}
}
