/*
 * Tests log shipping and restore policies by driving the console's wizards against two SQL Server
 * instances. SecondSqlServer starts a second server process on its own port in the test process
 * and publishes that port through an environment variable the child processes inherit. Each test
 * body returns at once in the test process after InChild has run it in a child. In the child, the
 * test builds a FormScript of wizard steps, and Run hands it to PolicyTestConsole with a temporary
 * folder. The task runner's results, the msdb jobs and the repository rows are then checked.
 * Dispose deletes the jobs and policy rows named after the test's random policy name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.UI.Controls;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// A second SQL Server instance: another SQL Server stand-in (the one tests/run built) on its
	/// own port over the same PostgreSQL server, so that its databases and msdb are the first
	/// one's. The child processes find its port in their environment.
	/// </summary>
	public sealed class SecondSqlServer : ServiceProcess
	{
		private const string PortVariable = "SQLSAFE_TEST_SECOND_SQL_PORT";

		public SecondSqlServer()
		{
			// The child skips the start, since the parent already runs the server, and reads its
			// port from the inherited variable.
			if (ConsoleStartupTests.IsChild)
				return;
			// Without SQLSAFE_SQL_STATE, the built server is looked for under a default folder.
			string state = Environment.GetEnvironmentVariable("SQLSAFE_SQL_STATE") ?? "/tmp/sqlserver-standin";
			Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1}", Path.Combine(state, "bin", "SqlServerStandIn.dll"), Port)),
				"The second SQL Server stand-in", () => string.Empty);
			// Set in this process's environment, so child processes started afterwards inherit it
			// and Server resolves there.
			Environment.SetEnvironmentVariable(PortVariable, Port.ToString());
		}

		internal static string Server
		{
			// Gives "host,port"; Port below takes the part after the comma.
			get { return "127.0.0.1," + Environment.GetEnvironmentVariable(PortVariable); }
		}
	}

	/// <summary>
	/// Log shipping and restore policies in the running console (a child process, with the
	/// management service, a backup agent and two SQL Server instances): created with their
	/// wizards and applied by the task runner to the repository and to SQL Server Agent, shown,
	/// edited and deleted.
	/// </summary>
	[Collection(ManagementServiceCollection.Name)]
	public sealed class LogShippingAndRestorePolicyTests : IClassFixture<ConsoleServicesWithAgent>, IClassFixture<SecondSqlServer>, IDisposable
	{
		private const string Primary = "SQLsafeShippedA";
		private const string Secondary = "SQLsafeShippedB";
		private const string Source = "SQLsafeRestoreSource";
		private const string Restored = "SQLsafeRestoredA";
		private const string ConsoleCaption = "SQLsafe Management Console";
		private const string LogShippingCaption = "SQLsafe Log Shipping Policy Wizard";
		private const string RestoreCaption = "SQLsafe Restore Policy Wizard";
		private readonly ConsoleServicesWithAgent services;
		/// <summary>
		/// An eight-character random suffix keeps each test's policy apart. Jobs, Count and Dispose
		/// all select by this name, so leftovers from other tests are not touched.
		/// </summary>
		private readonly string policyName = "Policy " + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly PolicyTestConsole console = new PolicyTestConsole();
		/// <summary>
		/// Created by Run and deleted after it; it serves as the backup location, the undo file
		/// location and the restored files' folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlsafe-policies-" + Guid.NewGuid().ToString("N"));

		public LogShippingAndRestorePolicyTests(ConsoleServicesWithAgent services)
		{
			this.services = services;
		}

		[Fact]
		public void LogShipping_FullInitialization_TheInitialBackupGoesToTheAgentAndEndsAtItsLicenceCheck()
		{
			if (!InChild())
				return;
			// Initialization 0 makes the policy start with a new full backup of the primary.
			Run(CreateLogShippingPolicy(0), Primary, Secondary);

			// Seven tasks: the first two succeed, the third (the full backup) fails at the agent's
			// licence check, and the four after it are cancelled, which leaves no job and no
			// policy row.
			Assert.Equal(new[] { "CompletedSuccess", "CompletedSuccess", "Failed", "Canceled", "Canceled", "Canceled", "Canceled" }, console.Results.Select(r => r[1]));
			Assert.StartsWith("Full backup of " + Primary, console.Results[2][0]);
			Assert.Contains("No valid license is installed", console.Results[2][2]);
			Assert.StartsWith("Full restore of " + Secondary, console.Results[3][0]);
			Assert.Empty(Jobs());
			Assert.Equal(0, Count("SELECT count(*) FROM policies WHERE name = @p"));
		}

		[Fact]
		public void LogShipping_InitializedSecondary_JobsAndRowsOnBothInstances_TheViewShowsPrimaryAndSecondary()
		{
			if (!InChild())
				return;
			// Filled inside a script step and read once Run has returned.
			List<LogShippingPoliciesStatusDatabaseView> tiles = null;
			Run(CreateLogShippingPolicy(1)
				.Step("the policy selected, its databases shown", delegate
				{
					if (!console.SelectPolicy(policyName) || !console.View.LogShippingView.Visible)
						return false;
					tiles = FormScript.All(console.View.LogShippingView).OfType<LogShippingPoliciesStatusDatabaseView>().Where(t => t.Visible).ToList();
					// The step is retried until the view shows two visible tiles, with the primary
					// first.
					return tiles.Count == 2 && tiles[0].GetData(LogShippingDatabaseViewProperty.Name) == Primary;
				}), Primary, Secondary);

			Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
			Assert.Equal(new[] { "SQLsafe LS backup " + Primary + " for policy " + policyName, "SQLsafe LS restore " + Secondary + " for policy " + policyName },
				Jobs().Select(j => (string)j[0]));
			// Both servers run on one host, so each row's instance is matched by the port its name
			// ends with.
			Assert.Equal(1, Count("SELECT count(*) FROM policies p JOIN policies_ls l ON l.policy_id = p.policy_id WHERE p.name = @p AND p.type = 2 AND l.instance_name LIKE '%," + Port(TestDatabase.Server) + "'"));
			Assert.Equal(1, Count("SELECT count(*) FROM policies p JOIN policies_ls_secondaries s ON s.policy_id = p.policy_id WHERE p.name = @p AND s.database_name = '" + Secondary + "' AND s.instance_name LIKE '%," + Port(SecondSqlServer.Server) + "'"));
			Assert.True(tiles[0].IsPrimary);
			Assert.EndsWith("," + Port(TestDatabase.Server), tiles[0].GetData(LogShippingDatabaseViewProperty.Instance));
			Assert.Equal(Secondary, tiles[1].GetData(LogShippingDatabaseViewProperty.Name));
			Assert.EndsWith("," + Port(SecondSqlServer.Server), tiles[1].GetData(LogShippingDatabaseViewProperty.Instance));
			Assert.Equal("Never Restored", tiles[1].GetData(LogShippingDatabaseViewProperty.TimeOfLastOperation));
		}

		[Fact]
		public void LogShipping_AnEditedScheduleUpdatesTheBackupJob_DeleteRemovesTheJobsAndRows()
		{
			if (!InChild())
				return;
			Run(DeletePolicy(CreateLogShippingPolicy(1)
				.Step("the policy selected, Edit Policy", delegate
				{
					if (!console.SelectPolicy(policyName))
						return false;
					console.ClickMenu("&Edit Policy...");
					return true;
				})
				.Step("general", () => PolicyTestConsole.Next<LogShippingWizard>("general"))
				.Step("primary", () => PolicyTestConsole.Next<LogShippingWizard>("database"))
				.Step("location: backups every other day", () => EveryOtherDay<LogShippingWizard>("location"))
				.Step("secondaries", () => PolicyTestConsole.Next<LogShippingWizard>("secondary"))
				.Step("notifications", () => PolicyTestConsole.Next<LogShippingWizard>("notifications"))
				.Step("summary, Finish", () => PolicyTestConsole.Finish<LogShippingWizard>())
				.Step("the tasks run", PolicyTestConsole.StartTasks)
				.Step("the tasks end", console.TasksEnd)
				.Step("the edit applied", delegate
				{
					Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
					Assert.Contains(console.Results, r => r[0].StartsWith("Update log backup job"));
					// Column 6 is the schedule interval: the edited backup job now runs every 2
					// days, and the restore job still runs every day.
					Assert.Equal(new[] { 2, 1 }, Jobs().Select(j => Convert.ToInt32(j[6])));
				})
				, () => ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.GetPolicy(policyName)), Primary, Secondary);

			Assert.Empty(Jobs());
			Assert.Equal(0, Count("SELECT count(*) FROM policies WHERE name = @p"));
			// Counts secondaries rows left without their policy; the @p comparison holds for any
			// non-empty policy name such as this test's.
			Assert.Equal(0, Count("SELECT count(*) FROM policies_ls_secondaries s WHERE NOT EXISTS (SELECT 1 FROM policies p WHERE p.policy_id = s.policy_id) AND @p <> ''"));
		}

		[Fact]
		public void LogShipping_DisableAndEnableFromTheStatusView_ItsJobsFollow_ResyncPutsBackADeletedJob()
		{
			if (!InChild())
				return;
			Func<string, LinkLabel> link = name => FormScript.Find<LinkLabel>(console.View.StatusView, name);
			FormScript script = CreateLogShippingPolicy(1);
			// The same five steps are added twice, first to disable and then to enable; foreach
			// gives each iteration its own enabled, so each lambda keeps its own value.
			foreach (bool enabled in new[] { false, true })
			{
				script.Step(enabled ? "Enable Policy" : "the policy selected, Disable Policy", delegate
					{
						if (!console.SelectPolicy(policyName) || !console.View.StatusView.Visible || !link("linkSettings").Text.Contains(enabled ? "Enable Policy" : "Disable Policy"))
							return false;
						PolicyTestConsole.ClickLink(link("linkSettings"), enabled ? "enable" : "disable");
						return true;
					})
					.Step("confirmed", () => console.Answer(ConsoleCaption, "Yes", policyName))
					.Step("the tasks run", PolicyTestConsole.StartTasks)
					.Step("the tasks end", console.TasksEnd)
					.Step("the jobs follow, and the view", delegate
					{
						Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
						// Column 1 is each job's enabled flag: both jobs are 0 after disabling and
						// 1 after enabling.
						Assert.Equal(new[] { enabled ? 1 : 0, enabled ? 1 : 0 }, Jobs().Select(j => Convert.ToInt32(j[1])));
						// Retried until the "Policy is disabled" label is shown after disabling
						// and gone after enabling.
						return console.SelectPolicy(policyName) && console.View.StatusView.Controls.OfType<Label>().Any(l => l.Text == "Policy is disabled") != enabled;
					});
			}
			Run(script
				.Step("the restore job deleted in msdb, the policies reloaded", delegate
				{
					using (var msdb = new SqlConnection(TestDatabase.ConnectionString("msdb")))
					{
						msdb.Open();
						// Jobs()[1] is the restore job, in the order asserted earlier, and column
						// 5 is its id; deleting it in msdb without the console makes the view
						// offer resync once the policies are reloaded.
						new SqlCommand("EXEC msdb.dbo.sp_delete_job @job_id = '" + Jobs()[1][5] + "'", msdb).ExecuteNonQuery();
					}
					ApplicationModel.Instance.ReloadPolicies();
				})
				.Step("the view says the jobs are out of date", () => console.SelectPolicy(policyName) && link("resync").Visible)
				.Step("resync", () => PolicyTestConsole.ClickLink(link("resync"), null))
				.Step("the tasks run", PolicyTestConsole.StartTasks)
				.Step("the tasks end", console.TasksEnd)
				.Step("the view says no more", () => !link("resync").Visible), Primary, Secondary);

			Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
			Assert.Equal(new[] { "SQLsafe LS backup " + Primary + " for policy " + policyName, "SQLsafe LS restore " + Secondary + " for policy " + policyName },
				Jobs().Select(j => (string)j[0]));
		}

		[Fact]
		public void LogShipping_ASecondaryThatIsThePrimaryDatabaseIsRefused()
		{
			if (!InChild())
				return;
			Run(ToSecondaries()
				.Step("the primary as secondary, Next", delegate
				{
					// The primary instance and database are offered as their own secondary; Next
					// must bring up the wizard's message instead of moving on.
					AddSecondary(PrimaryInstance, Primary, 1);
					FormScript.Click(FormScript.Button(FormScript.Open<LogShippingWizard>(), "Next >"));
				})
				.Step("the secondaries' message", () => console.Answer(LogShippingCaption, "OK", "is the primary database"))
				.Step("the wizard stays on its secondaries, Cancel", delegate
				{
					// Retried until the message box has closed, and only then is the wizard's page
					// checked.
					if (FormScript.MessageBox(LogShippingCaption) != null)
						return false;
					Assert.Equal("secondary", FormScript.Open<LogShippingWizard>().CurrentPageKey);
					FormScript.Click(FormScript.Button(FormScript.Open<LogShippingWizard>(), "Cancel"));
					return true;
				})
				.Step("the wizard closes", () => FormScript.Open<LogShippingWizard>() == null), Primary);
			Assert.Empty(Jobs());
		}

		[Fact]
		public void LogShipping_OneEventTicked_TheSummaryListsJustThatEvent_NoneTickedTheNotificationsAreOff()
		{
			if (!InChild())
				return;
			Run(ToSecondaries()
				.Step("the secondary", delegate
				{
					AddSecondary(SecondaryInstance, Secondary, 1);
					return PolicyTestConsole.Next<LogShippingWizard>("secondary");
				})
				.Step("failures, every time, to one recipient", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "notifications")
						return false;
					FormScript.Find<CheckBox>(wizard, "onError").Checked = true;
					// The frequency list starts on its every-time entry.
					Assert.Equal("Every time an event occurs", FormScript.Find<ComboBox>(wizard, "frequency").Text);
					FormScript.Find<TextBox>(wizard, "recipients").Text = "dba@example.com";
					return PolicyTestConsole.Next<LogShippingWizard>("notifications");
				})
				.Step("the summary lists that event alone, Back", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "summary")
						return false;
					string summary = FormScript.Find<TextBox>(wizard, "summary").Text;
					// The summary lines are joined with "\r\n", so the three lines must appear
					// together and in this order.
					Assert.Contains("Frequency: Every time a selected event occurs\r\nEvents: Backup or restore fails\r\nRecipients: dba@example.com", summary);
					FormScript.Click(FormScript.Button(wizard, "< Back"));
					return true;
				})
				.Step("no event ticked, no recipient", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "notifications")
						return false;
					// With the only event unticked and no recipient, the summary reports
					// notifications off.
					FormScript.Find<CheckBox>(wizard, "onError").Checked = false;
					FormScript.Find<TextBox>(wizard, "recipients").Text = "";
					return PolicyTestConsole.Next<LogShippingWizard>("notifications");
				})
				.Step("the summary: notifications off, Cancel", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "summary")
						return false;
					Assert.Contains("Notifications Enabled: No", FormScript.Find<TextBox>(wizard, "summary").Text);
					FormScript.Click(FormScript.Button(wizard, "Cancel"));
					return true;
				})
				.Step("the wizard closes", () => FormScript.Open<LogShippingWizard>() == null), Primary, Secondary);
		}

		[Fact]
		public void RestorePolicy_SourceFromABackupPolicysLocation_AnEmptyTargetIsRefused_ThePolicyAndItsJobExist()
		{
			if (!InChild())
				return;
			// Filled by the "source chosen" step through the location callback.
			string location = null;
			Run(CreateRestorePolicy(script => script
				.Step("an empty target, Next", delegate
				{
					if (FormScript.Open<RestorePolicyWizard>().CurrentPageKey != "target")
						return false;
					FormScript.Click(FormScript.Button(FormScript.Open<RestorePolicyWizard>(), "Next >"));
					return true;
				})
				.Step("the target's message", () => console.Answer(RestoreCaption, "OK", "Choose the target SQL Server and name the target database.")),
				l => location = l, "DBA <dba@example.com>"), Source);

			Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
			// Jobs matches names ending in "for policy " and this policy's name, so exactly one
			// job, the restore policy's, must match.
			object[] job = Assert.Single(Jobs());
			Assert.Equal("SQLsafe restore " + Restored + " for policy " + policyName, job[0]);
			Assert.Contains(Source, location);
			// The restore policy's e-mail list holds just the one recipient that was given.
			Assert.Equal(1, Count("SELECT count(*) FROM mc_GetRestorePolicyEmailAddresses((SELECT policy_id FROM policies WHERE name = @p))"));
			// The restore policy's row points to the backup policy saved first through its guid;
			// || concatenates strings in the repository's SQL.
			Assert.Equal(1, Count("SELECT count(*) FROM policies p JOIN policies_r r ON r.policy_id = p.policy_id JOIN policies b ON b.policy_guid = r.backup_policy_guid WHERE p.name = @p AND p.type = 3 AND r.database_name = '" + Restored + "' AND r.source_database_name = '" + Source + "' AND b.name = 'Source of ' || @p"));
		}

		[Fact]
		public void RestorePolicy_AnEditedScheduleUpdatesItsJob_DeleteRemovesTheJobAndRows()
		{
			if (!InChild())
				return;
			// script => script adds no steps before the target page, and a null location leaves
			// the location unrecorded.
			Run(DeletePolicy(CreateRestorePolicy(script => script, null)
				.Step("the policy selected, Edit Policy", delegate
				{
					if (!console.SelectPolicy(policyName))
						return false;
					console.ClickMenu("&Edit Policy...");
					return true;
				})
				.Step("general", () => PolicyTestConsole.Next<RestorePolicyWizard>("general"))
				.Step("source", () => PolicyTestConsole.Next<RestorePolicyWizard>("source"))
				.Step("target: restores every other day", () => EveryOtherDay<RestorePolicyWizard>("target"))
				.Step("notifications", () => PolicyTestConsole.Next<RestorePolicyWizard>("notifications"))
				.Step("summary, Finish", () => PolicyTestConsole.Finish<RestorePolicyWizard>())
				.Step("the tasks run", PolicyTestConsole.StartTasks)
				.Step("the tasks end", console.TasksEnd)
				.Step("the edit applied", delegate
				{
					Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
					// The single restore job's interval is now 2 days.
					Assert.Equal(2, Convert.ToInt32(Assert.Single(Jobs())[6]));
				})
				, () => ApplicationModel.Instance.RegistrationModel.RestorePolicyGroup.GetPolicy(policyName)), Source);

			Assert.Empty(Jobs());
			Assert.Equal(0, Count("SELECT count(*) FROM policies WHERE name = @p"));
		}

		/// <summary>
		/// The policies a test leaves go with their jobs: a console would add their instances
		/// (the second one's port) to its registrations.
		/// </summary>
		public void Dispose()
		{
			// Each job is deleted in msdb by its id from column 5, with a new connection per job.
			foreach (object[] job in Jobs())
			{
				using (var msdb = new SqlConnection(TestDatabase.ConnectionString("msdb")))
				{
					msdb.Open();
					new SqlCommand("EXEC msdb.dbo.sp_delete_job @job_id = '" + job[5] + "'", msdb).ExecuteNonQuery();
				}
			}
			// Count runs any statement with @p bound; here it deletes both the test's policy and
			// its source backup policy by name.
			Count("DELETE FROM policies WHERE name IN (@p, 'Source of ' || @p)");
		}

		// ---- the wizards ----

		private bool InChild([System.Runtime.CompilerServices.CallerMemberName] string method = null)
		{
			// A fixture without a service or an agent passes port 0, and agent port 0 leaves the
			// agent's port out of the console's registry; null phases run the test once.
			return ConsoleStartupTests.InChild(GetType(), services.Service == null ? 0 : services.Service.Port, services.Agent == null ? 0 : services.Agent.Port, null, method);
		}

		private void Run(FormScript script, params string[] databases)
		{
			// The folder exists only while the script runs and is removed even when the script
			// fails.
			Directory.CreateDirectory(folder);
			try
			{
				console.Run(script, databases, SecondSqlServer.Server);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		private static string PrimaryInstance
		{
			get { return Instance(TestDatabase.Server).SqlServerName; }
		}

		private static string SecondaryInstance
		{
			get { return Instance(SecondSqlServer.Server).SqlServerName; }
		}

		private static InstanceNode Instance(string server)
		{
			// Both instances share a host, so an instance is picked by its port suffix; Single
			// fails if neither or both match.
			return ApplicationModel.Instance.RegistrationModel.GetAllInstances().Single(i => i.SqlServerName.EndsWith("," + Port(server)));
		}

		/// <summary>True once both instances are read, with the database.</summary>
		private static bool InstancesRead(string database)
		{
			// Both instances must list the database and must have finished refreshing, because the
			// wizards fill their lists from them.
			return new[] { TestDatabase.Server, SecondSqlServer.Server }.Select(Instance).All(i => i.Databases.Any(d => d.DatabaseName == database) && !i.DatabasesRefreshing);
		}

		private static string Port(string server)
		{
			return server.Substring(server.IndexOf(',') + 1);
		}

		/// <summary>
		/// New Log Shipping Policy and the wizard up to its secondaries: both instances read, the
		/// name, the primary database and the location (the test's folder).
		/// </summary>
		private FormScript ToSecondaries()
		{
			return new FormScript()
				.Step("the instances read", () => InstancesRead(Primary))
				.Step("New Log Shipping Policy", () => console.ClickMenu("New &Log Shipping Policy..."))
				.Step("the name", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard == null)
						return false;
					FormScript.Find<TextBox>(wizard, "policyName").Text = policyName;
					return PolicyTestConsole.Next<LogShippingWizard>("general");
				})
				.Step("the primary", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "database")
						return false;
					FormScript.Find<ComboBox>(wizard, "primaryInstance").SelectedItem = PrimaryInstance;
					FormScript.Find<ComboBox>(wizard, "primaryDatabase").SelectedItem = Primary;
					return PolicyTestConsole.Next<LogShippingWizard>("database");
				})
				.Step("the location", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "location")
						return false;
					FormScript.Find<TextBox>(wizard, "location").Text = folder;
					return PolicyTestConsole.Next<LogShippingWizard>("location");
				})
				.Step("secondaries", () => FormScript.Open<LogShippingWizard>().CurrentPageKey == "secondary");
		}

		/// <summary>On the secondaries page, adds a standby database (its undo files in the test's folder).</summary>
		private void AddSecondary(string instance, string database, int initialization)
		{
			var wizard = FormScript.Open<LogShippingWizard>();
			FormScript.Find<ComboBox>(wizard, "secondaryInstance").SelectedItem = instance;
			FormScript.Find<TextBox>(wizard, "secondaryDatabase").Text = database;
			// The selected index is the initialization: 0 takes a new full backup, 1 treats the
			// secondary as already initialized.
			FormScript.Find<ComboBox>(wizard, "initialization").SelectedIndex = initialization;
			FormScript.Find<TextBox>(wizard, "undoLocation").Text = folder;
			// Clicked directly, so the secondary is already in the list when the step moves on to
			// Next.
			FormScript.Find<Button>(wizard, "add").PerformClick();
		}

		/// <summary>
		/// Creates the log shipping policy: the secondary on the second instance, initialized by a
		/// new full backup (0) or already (1); the task runner's results are kept.
		/// </summary>
		private FormScript CreateLogShippingPolicy(int initialization)
		{
			return ToSecondaries()
				.Step("the secondary", delegate
				{
					AddSecondary(SecondaryInstance, Secondary, initialization);
					return PolicyTestConsole.Next<LogShippingWizard>("secondary");
				})
				.Step("notifications", () => PolicyTestConsole.Next<LogShippingWizard>("notifications"))
				.Step("summary, Finish", delegate
				{
					var wizard = FormScript.Open<LogShippingWizard>();
					if (wizard.CurrentPageKey != "summary")
						return false;
					// The summary must name the secondary before Finish is clicked.
					Assert.Contains(Secondary, FormScript.Find<TextBox>(wizard, "summary").Text);
					return PolicyTestConsole.Finish<LogShippingWizard>();
				})
				.Step("the tasks run", PolicyTestConsole.StartTasks)
				.Step("the tasks end", console.TasksEnd)
				.Step("the wizard closes, the policies reloaded", delegate
				{
					if (FormScript.Open<LogShippingWizard>() != null)
						return false;
					PolicyNode node = ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.GetPolicy(policyName);
					// With initialization 0 the tasks fail and no policy is saved, so the step
					// only waits for the wizard to close; otherwise it waits until the reloaded
					// policy has an id.
					return initialization == 0 || node != null && node.PolicyModel != null && node.PolicyModel.PolicyId > 0;
				});
		}

		/// <summary>
		/// Creates the restore policy: a backup policy of the source database saved first; in the
		/// wizard the source database and its backup policy's location (location gets it), then
		/// (after the steps that target adds) the restored database on the second instance, its
		/// files in the test's folder; with a recipient, failures are notified to it.
		/// </summary>
		private FormScript CreateRestorePolicy(Func<FormScript, FormScript> target, Action<string> location, string recipient = null)
		{
			FormScript script = new FormScript()
				.Step("the instances read", () => InstancesRead(Source))
				.Step("the agent's list of its databases in the repository", delegate
				{
					// Matches this machine's name case-insensitively against the server rows, and
					// is retried until the source database appears under it.
					using (SqlConnection repository = TestDatabase.OpenRepository())
						return PolicyTestConsole.Count(repository, "SELECT count(*) FROM databases d JOIN instances i ON i.instance_id = d.instance_id JOIN servers s ON s.server_id = i.server_id WHERE lower(s.name) = lower(@p) AND d.name = '" + Source + "'", Environment.MachineName) > 0;
				})
				.Step("a backup policy of the source database", delegate
				{
					// Saved through the model, without a wizard; the location this saves is what
					// the restore wizard's Choose dialog lists by this name.
					var backup = new PolicyWizardModel { Name = "Source of " + policyName };
					backup.UpdateInstanceMembership(new List<string> { PrimaryInstance }, PolicyMembershipType.Include);
					backup.GetInstance(PrimaryInstance).BackupMode = DatabaseBackupMode.SelectedDatabases;
					backup.GetInstance(PrimaryInstance).UpdateDatabases(new List<string> { Source }, PolicyMembershipType.Include);
					string message;
					Assert.True(backup.Save(out message), message);
				})
				.Step("New Restore Policy", () => console.ClickMenu("New &Restore Policy..."))
				.Step("the name", delegate
				{
					var wizard = FormScript.Open<RestorePolicyWizard>();
					if (wizard == null)
						return false;
					FormScript.Find<TextBox>(wizard, "policyName").Text = policyName;
					return PolicyTestConsole.Next<RestorePolicyWizard>("general");
				})
				.Step("the source database, Choose", delegate
				{
					var wizard = FormScript.Open<RestorePolicyWizard>();
					if (wizard.CurrentPageKey != "source")
						return false;
					FormScript.Find<ComboBox>(wizard, "sourceInstance").SelectedItem = PrimaryInstance;
					var databases = FormScript.Find<ComboBox>(wizard, "sourceDatabase");
					// The list holds BackupPolicyDatabaseInfo items, so the item is picked by its
					// DatabaseName and not by text.
					databases.SelectedItem = databases.Items.Cast<BackupPolicyDatabaseInfo>().Single(d => d.DatabaseName == Source);
					// Posted, because Choose opens a modal dialog that would hold the step up if
					// clicked directly.
					FormScript.Click(FormScript.Button(wizard, "Choose..."));
					return true;
				})
				.Step("the backup policy's location", delegate
				{
					var dialog = FormScript.Open<NetworkPathRepostioryDialog>();
					if (dialog == null)
						return false;
					ListView list = FormScript.Find<ListView>(dialog, "locationsList");
					// The row whose second column holds the backup policy's name; Single fails if
					// it is missing or listed twice.
					ListViewItem item = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "Source of " + policyName);
					item.Selected = true;
					FormScript.Click(FormScript.Button(dialog, "OK"));
					return true;
				})
				.Step("source chosen", delegate
				{
					var wizard = FormScript.Open<RestorePolicyWizard>();
					if (FormScript.Open<NetworkPathRepostioryDialog>() != null)
						return false;
					if (location != null)
						location(FormScript.Find<TextBox>(wizard, "location").Text);
					return PolicyTestConsole.Next<RestorePolicyWizard>("source");
				});
			// target lets a test insert steps before the target page is filled, such as submitting
			// it empty to see its message.
			return target(script)
				.Step("the target", delegate
				{
					var wizard = FormScript.Open<RestorePolicyWizard>();
					// Also waits while a message box about the target is still open.
					if (wizard.CurrentPageKey != "target" || FormScript.MessageBox(RestoreCaption) != null)
						return false;
					FormScript.Find<ComboBox>(wizard, "targetInstance").SelectedItem = SecondaryInstance;
					FormScript.Find<TextBox>(wizard, "targetDatabase").Text = Restored;
					FormScript.Find<TextBox>(wizard, "dataLocation").Text = folder;
					FormScript.Find<TextBox>(wizard, "logLocation").Text = folder;
					return PolicyTestConsole.Next<RestorePolicyWizard>("target");
				})
				.Step("notifications", delegate
				{
					var wizard = FormScript.Open<RestorePolicyWizard>();
					// Without a recipient the notifications page is left as it is.
					if (recipient != null && wizard.CurrentPageKey == "notifications")
					{
						FormScript.Find<CheckBox>(wizard, "onError").Checked = true;
						FormScript.Find<TextBox>(wizard, "recipients").Text = recipient;
					}
					return PolicyTestConsole.Next<RestorePolicyWizard>("notifications");
				})
				.Step("summary, Finish", () => PolicyTestConsole.Finish<RestorePolicyWizard>())
				.Step("the tasks run", PolicyTestConsole.StartTasks)
				.Step("the tasks end", console.TasksEnd)
				.Step("the wizard closes, the policy loaded", delegate
				{
					PolicyNode node = ApplicationModel.Instance.RegistrationModel.RestorePolicyGroup.GetPolicy(policyName);
					return FormScript.Open<RestorePolicyWizard>() == null && node != null && node.PolicyModel != null && node.PolicyModel.PolicyId > 0;
				});
		}

		/// <summary>On the page with the schedule, has it run every other day, then Next.</summary>
		private static bool EveryOtherDay<T>(string page) where T : WizardDialog
		{
			var wizard = FormScript.Open<T>();
			if (wizard == null || wizard.CurrentPageKey != page)
				return false;
			// Setting the schedule's "every" box to 2 makes the job run every other day.
			FormScript.Find<NumericUpDown>(FormScript.Find<Control>(wizard, "schedule"), "every").Value = 2;
			return PolicyTestConsole.Next<T>(page);
		}

		/// <summary>Delete Policy (the policies tree's menu) confirmed and run until the policy leaves the tree.</summary>
		private FormScript DeletePolicy(FormScript script, Func<PolicyNode> node)
		{
			return script
				.Step("the policy reloaded and selected, Delete Policy", delegate
				{
					if (!console.SelectPolicy(policyName))
						return false;
					console.ClickMenu("&Delete Policy");
					return true;
				})
				.Step("confirmed", () => console.Answer(ConsoleCaption, "Yes", policyName))
				.Step("the tasks run", PolicyTestConsole.StartTasks)
				.Step("the tasks end", console.TasksEnd)
				.Step("the policy leaves the view", delegate
				{
					Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
					// Retried until the policy lookup returns null.
					return node() == null;
				});
		}

		/// <summary>The policy's jobs in msdb with their schedules' interval: name, enabled, subsystem, command, frequency type, id, interval.</summary>
		private List<object[]> Jobs()
		{
			// The leading % makes the pattern match job names that end in "for policy " followed
			// by this policy's name.
			return PolicyTestConsole.Jobs("%for policy " + policyName);
		}

		private int Count(string sql)
		{
			using (SqlConnection repository = TestDatabase.OpenRepository())
				return PolicyTestConsole.Count(repository, sql, policyName);
		}
	}
}
