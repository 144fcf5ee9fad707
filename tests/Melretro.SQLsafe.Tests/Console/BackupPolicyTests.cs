/*
 * Drives the running console through its controls to create one backup policy and then inspect,
 * edit, disable and enable, run, resync or delete it, and checks the outcome against the task
 * runner's results, the repository's policy tables and the jobs in msdb. Each test starts with
 * InChild and returns at once unless that call returns true, so the body only runs inside the
 * console's process. A test builds a FormScript of named steps and hands it to Run. Assertions
 * that need values captured inside a step, such as a summary text, a job id or a message, are made
 * after Run returns. CreatePolicy extends ToOperations, so every policy-creating test walks the
 * same wizard path with the same per-test policy name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// Backup policies in the running console (a child process, as ConsoleStartupTests run it, with
	/// the management service, a backup agent and the SQL Server stand-in): created with the backup
	/// policy wizard and applied by the task runner to the repository and to SQL Server Agent on
	/// the instance (msdb), then shown, edited, disabled, run, resynced and deleted.
	/// </summary>
	[Collection(ManagementServiceCollection.Name)]
	public sealed class BackupPolicyTests : IClassFixture<ConsoleServicesWithAgent>
	{
		private const string DatabaseA = "SQLsafePolicyTestA";
		private const string DatabaseB = "SQLsafePolicyTestB";
		private const string ConsoleCaption = "SQLsafe Management Console";
		private readonly ConsoleServicesWithAgent services;
		/// <summary>
		/// xUnit makes a new class instance for each test, so every test gets its own name: "Policy
		/// " plus the first 8 of the Guid's 32 hex digits. Jobs() and the SQL counts find the
		/// test's own rows and jobs through this name.
		/// </summary>
		private readonly string policyName = "Policy " + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly PolicyTestConsole console = new PolicyTestConsole();

		public BackupPolicyTests(ConsoleServicesWithAgent services)
		{
			this.services = services;
		}

		[Fact]
		public void NewPolicy_TaskRunnerCreatesItsJobsInMsdbAndSavesIt()
		{
			if (!InChild())
				return;
			Run(CreatePolicy(true));

			// With the log backup on, the task runner lists five tasks. Each one must end
			// CompletedSuccess, and the failure text joins the row's fields, where r[0] is the
			// task's name and r[1] its state.
			Assert.Equal(5, console.Results.Count);
			Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
			using (SqlConnection repository = TestDatabase.OpenRepository())
			{
				// The @p parameter is filled with policyName by Count. The row must have the full
				// and log flags set and the differential flag clear, matching CreatePolicy(true).
				Assert.Equal(1, Count(repository, "SELECT count(*) FROM policies WHERE name = @p AND full_enabled AND log_enabled AND NOT diff_enabled"));
				// One job each for the full and the log backup, and one row for each of the two
				// chosen databases.
				Assert.Equal(2, Count(repository, "SELECT count(*) FROM policy_jobs j JOIN policies p ON p.policy_id = j.policy_id WHERE p.name = @p"));
				Assert.Equal(2, Count(repository, "SELECT count(*) FROM policy_databases d JOIN policies p ON p.policy_id = d.policy_id WHERE p.name = @p"));
			}
			List<object[]> jobs = Jobs();
			Assert.Equal(2, jobs.Count);
			foreach (object[] job in jobs)
			{
				// The columns are those listed on Jobs(). Each job must be enabled, have a CmdExec
				// step whose command names both databases, and have a schedule frequency type of
				// 4.
				Assert.Equal(1, Convert.ToInt32(job[1]));
				Assert.Equal("CmdExec", job[2]);
				Assert.Contains(DatabaseA, (string)job[3]);
				Assert.Contains(DatabaseB, (string)job[3]);
				Assert.Equal(4, Convert.ToInt32(job[4]));
			}
		}

		[Fact]
		public void PoliciesView_ShowsThePolicyItsStatusAndItsSettings()
		{
			if (!InChild())
				return;
			// Filled inside the "the summary" step and checked only after Run returns.
			string summary = null;
			Run(CreatePolicy(true)
				.Step("the policy selected, its status", () => SelectPolicy())
				.Step("View Policy Settings", delegate
				{
					// A newly created policy shows this waiting text, and its operations link
					// offers to start log backups.
					Assert.Contains(Status.Controls.OfType<Label>(), l => l.Text == "Waiting for first backup to start");
					Assert.Contains("Start Log Backups", Link("linkOperations").Text);
					ClickLink(Link("linkSettings"), "view");
				})
				.Step("the summary", delegate
				{
					// This returns false until the summary dialog is open, so the step can be
					// tried again later.
					var dialog = FormScript.Open<PolicySummaryDialog>();
					if (dialog == null)
						return false;
					summary = dialog.SummaryText;
					FormScript.Click(FormScript.Button(dialog, "Close"));
					return true;
				}));
			Assert.Contains(policyName, summary);
			Assert.Contains(DatabaseA, summary);
			Assert.Contains(DatabaseB, summary);
		}

		[Fact]
		public void EditPolicy_DeletesTheDroppedOperationsJobAndUpdatesTheRest_DisableAndEnable()
		{
			if (!InChild())
				return;
			// Read at the Edit step, before the edit, and compared with the one job left
			// afterwards. An equal id means the full backup job was updated in place and not
			// replaced by a new one.
			Guid fullJob = Guid.Empty;
			FormScript script = CreatePolicy(true)
				.Step("the policy selected", () => SelectPolicy())
				.Step("Edit Policy", delegate
				{
					fullJob = (Guid)Jobs().Single(j => ((string)j[0]).Contains("Full"))[5];
					ClickLink(Link("linkSettings"), "edit");
				})
				.Step("the wizard", () => Next("general"))
				.Step("databases", () => Next("databases"))
				.Step("operations: no log backups", delegate
				{
					if (Wizard.CurrentPageKey != "operations")
						return false;
					// Clearing the log operation is what leads the task runner to delete the log
					// job and update the full job.
					OperationCheck("operationLog").Checked = false;
					return Next("operations");
				})
				.Step("locations", () => Next("locations"))
				.Step("schedules", () => Next("schedules"))
				.Step("notifications", () => Next("notifications"))
				.Step("summary, Finish", () => Finish())
				.Step("the tasks run", StartTasks)
				.Step("the tasks end", TasksEnd)
				.Step("the edit applied", delegate
				{
					Assert.Contains(console.Results, r => r[0].StartsWith("Delete log backup job") && r[1] == "CompletedSuccess");
					Assert.Contains(console.Results, r => r[0].StartsWith("Update full backup job") && r[1] == "CompletedSuccess");
					Assert.Equal(fullJob, Assert.Single(Jobs())[5]);
				})
				.Step("the edited policy loaded", () => !SelectedModel().LogBackupOperation.Enabled);
			// Adds the disable steps first and the enable steps second, so the policy ends enabled
			// again. Each pass checks the single job's enabled flag after the tasks run.
			foreach (bool enabled in new[] { false, true })
			{
				script.Step(enabled ? "Enable Policy" : "Disable Policy", delegate
					{
						// Returns false until the settings link offers the action this pass
						// expects, so the step does not click while the link still shows the
						// previous state.
						if (!Link("linkSettings").Text.Contains(enabled ? "Enable Policy" : "Disable Policy"))
							return false;
						ClickLink(Link("linkSettings"), enabled ? "enable" : "disable");
						return true;
					})
					.Step("confirmed", () => Answer(ConsoleCaption, "Yes"))
					.Step("the tasks run", StartTasks)
					.Step("the tasks end", TasksEnd)
					.Step("the job follows", delegate
					{
						Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
						// After disabling, the msdb job's enabled column must be 0, and after
						// enabling it must be 1.
						Assert.Equal(enabled ? 1 : 0, Convert.ToInt32(Assert.Single(Jobs())[1]));
					})
					.Step("the policy reloaded", () => SelectedModel().Enabled == enabled);
			}
			Run(script);
		}

		[Fact]
		public void RunJobsNow_RecordsTheJobsStartInItsHistory()
		{
			if (!InChild())
				return;
			// Without a log backup the policy has a single job, so the run produces exactly one
			// task result.
			Run(CreatePolicy(false)
				.Step("the policy selected", () => SelectPolicy())
				.Step("Start Full Backups", () => ClickLink(Link("linkOperations"), BackupType.Full))
				.Step("the task runs", StartTasks)
				.Step("the task ends", TasksEnd));

			Assert.Equal("CompletedSuccess", Assert.Single(console.Results)[1]);
			using (var msdb = new SqlConnection(TestDatabase.ConnectionString("msdb")))
			{
				msdb.Open();
				// The job name replaces the policy name as @p. The job's history must hold exactly
				// one row with run_status 4.
				Assert.Equal(1, Count(msdb, "SELECT count(*) FROM sysjobhistory h JOIN sysjobs j ON j.job_id = h.job_id WHERE j.name = @p AND h.run_status = 4",
					(string)Assert.Single(Jobs())[0]));
			}
		}

		[Fact]
		public void JobDeletedInMsdb_ViewSaysSoAndResyncPutsItBack()
		{
			if (!InChild())
				return;
			string jobName = null;
			Run(CreatePolicy(false)
				.Step("the policy selected", () => SelectPolicy())
				.Step("its job deleted in msdb, the policy checked", delegate
				{
					// The job is deleted directly in msdb, outside the console. ReloadPolicies
					// then makes the console read the policy again, so the status view can see the
					// job is missing.
					jobName = (string)Assert.Single(Jobs())[0];
					using (var msdb = new SqlConnection(TestDatabase.ConnectionString("msdb")))
					{
						msdb.Open();
						new SqlCommand("EXEC msdb.dbo.sp_delete_job @job_name = N'" + jobName + "'", msdb).ExecuteNonQuery();
					}
					ApplicationModel.Instance.ReloadPolicies();
				})
				.Step("the view says the jobs are out of date", () => Link("resync").Visible && Link("resync").Text.Contains("jobs for this policy are out of date"))
				.Step("resync", () => ClickLink(Link("resync"), null))
				.Step("the tasks run", StartTasks)
				.Step("the tasks end", TasksEnd)
				.Step("the view says no more", () => !Link("resync").Visible));

			Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
			// Resync recreates the job under the same name it had before deletion.
			Assert.Equal(jobName, Assert.Single(Jobs())[0]);
		}

		[Fact]
		public void DeletePolicy_RemovesItsJobsAndRows()
		{
			if (!InChild())
				return;
			string question = null;
			Run(CreatePolicy(true)
				.Step("the policy selected", () => SelectPolicy())
				.Step("Delete Policy", () => console.ClickMenu("&Delete Policy"))
				.Step("confirmed", delegate
				{
					// The message box text is captured, when the box is open, before Answer
					// presses Yes. It is checked after Run to confirm the question names the
					// policy.
					Form box = FormScript.MessageBox(ConsoleCaption);
					if (box != null)
						question = FormScript.MessageText(box);
					return Answer(ConsoleCaption, "Yes");
				})
				.Step("the tasks run", StartTasks)
				.Step("the tasks end", TasksEnd)
				.Step("the policy leaves the view", () => ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.GetPolicy(policyName) == null));

			Assert.Contains(policyName, question);
			Assert.All(console.Results, r => Assert.True(r[1] == "CompletedSuccess", string.Join(" | ", r)));
			Assert.Empty(Jobs());
			using (SqlConnection repository = TestDatabase.OpenRepository())
				Assert.Equal(0, Count(repository, "SELECT count(*) FROM policies WHERE name = @p"));
		}

		[Fact]
		public void NewPolicy_AgentDoesNotAnswer_AWindowsAccountIsAskedForAndCancellingStopsTheTasks()
		{
			// Where InChild passes the agent's port, this passes ServiceProcess.FreePortPair().
			// Because CallerMemberName is not used here, the method name is given literally and
			// must match the test's own name.
			if (!ConsoleStartupTests.InChild(GetType(), services.Service == null ? 0 : services.Service.Port, ServiceProcess.FreePortPair(), null, "NewPolicy_AgentDoesNotAnswer_AWindowsAccountIsAskedForAndCancellingStopsTheTasks"))
				return;
			string message = null;
			// The step labels name the page each Next reaches; each Next call names the page it
			// leaves. No log backup or schedule is changed here.
			Run(ToOperations()
				.Step("locations", () => Next("operations"))
				.Step("schedules", () => Next("locations"))
				.Step("notifications", () => Next("schedules"))
				.Step("summary", () => Next("notifications"))
				.Step("Finish", () => Finish())
				.Step("the tasks run", StartTasks)
				.Step("a Windows account of the agent's host asked for, Cancel", delegate
				{
					var dialog = FormScript.Open<WindowsAuthDialog>();
					if (dialog == null)
						return false;
					message = dialog.Message;
					FormScript.Click(FormScript.Button(dialog, "Cancel"));
					return true;
				})
				.Step("the tasks end", TasksEnd));

			Assert.Contains("does not answer", message);
			// Only the first task succeeds. Cancelling the Windows account dialog cancels every
			// later task, so no job reaches msdb.
			Assert.Equal("CompletedSuccess", console.Results[0][1]);
			Assert.All(console.Results.Skip(1), r => Assert.Equal("Canceled", r[1]));
			Assert.Empty(Jobs());
		}

		[Fact]
		public void Wizard_StopsWithoutAnOperationOrWithAnEmptyLocation()
		{
			if (!InChild())
				return;
			string wizardText = "SQLsafe Backup Policy Wizard";
			Run(ToOperations()
				.Step("no operation, Next", delegate
				{
					// With the full backup unchecked no operation is left, so Next must be refused
					// with the message awaited in the next step.
					OperationCheck("operationFull").Checked = false;
					FormScript.Click(FormScript.Button(Wizard, "Next >"));
				})
				.Step("the operations' message", () => Answer(wizardText, "OK", "Must select at least one backup operation to perform."))
				.Step("the full backup again, Next", delegate
				{
					// Waits until the message box is gone and the wizard is still on the
					// operations page before checking the full backup again.
					if (FormScript.MessageBox(wizardText) != null || Wizard.CurrentPageKey != "operations")
						return false;
					OperationCheck("operationFull").Checked = true;
					return Next("operations");
				})
				.Step("an empty location, Next", delegate
				{
					if (Wizard.CurrentPageKey != "locations")
						return false;
					// Clears the archive location inside the full backup's location control, which
					// the wizard rejects as an invalid file name.
					FormScript.Find<Control>(FormScript.Find<Control>(Wizard, "locationFull"), "txtArchiveLocation").Text = string.Empty;
					FormScript.Click(FormScript.Button(Wizard, "Next >"));
					return true;
				})
				.Step("the location's message", () => Answer(wizardText, "OK", "Invalid filename specified for Backup Archive."))
				.Step("the wizard stays on the locations, Cancel", delegate
				{
					if (FormScript.MessageBox(wizardText) != null)
						return false;
					Assert.Equal("locations", Wizard.CurrentPageKey);
					FormScript.Click(FormScript.Button(Wizard, "Cancel"));
					return true;
				})
				.Step("the wizard closes", () => FormScript.Open<BackupPolicyWizard>() == null));
			// The wizard was cancelled before Finish, so no job exists for the policy.
			Assert.Empty(Jobs());
		}

		// ---- the running console ----

		private bool InChild([CallerMemberName] string method = null)
		{
			// In the console's process the fixture created no services, so both ports are passed
			// as 0.
			return ConsoleStartupTests.InChild(GetType(), services.Service == null ? 0 : services.Service.Port, services.Agent == null ? 0 : services.Agent.Port, null, method);
		}

		/// <summary>
		/// Starts the console with the stand-in's instance (and the policy's two databases on it)
		/// registered, in Policies mode, and runs the script.
		/// </summary>
		private void Run(FormScript script)
		{
			console.Run(script, new[] { DatabaseA, DatabaseB });
		}

		/// <summary>
		/// Looks the wizard up on each use and returns null once it closes. Steps test for null or
		/// for the current page before using it.
		/// </summary>
		private static BackupPolicyWizard Wizard
		{
			get { return FormScript.Open<BackupPolicyWizard>(); }
		}

		private PoliciesStatusView View
		{
			get { return console.View; }
		}

		private PolicyCurrentStatusView Status
		{
			get { return View.StatusView; }
		}

		/// <summary>
		/// New Backup Policy (the policies tree's menu) and the wizard up to its operations page:
		/// the instance read with its databases, the name, and the two databases of the instance.
		/// </summary>
		private FormScript ToOperations()
		{
			// Set by the first step and read later for the instance's SQL Server name.
			InstanceNode instance = null;
			return new FormScript()
				.Step("the instance read", delegate
				{
					// Single throws unless exactly one instance is registered. The step waits
					// until DatabaseB is listed and the databases are no longer refreshing.
					instance = ApplicationModel.Instance.RegistrationModel.GetAllInstances().Single();
					return instance.Databases.Any(d => d.DatabaseName == DatabaseB) && !instance.DatabasesRefreshing;
				})
				.Step("New Backup Policy", () => console.ClickMenu("&New Backup Policy..."))
				.Step("the name", delegate
				{
					if (Wizard == null)
						return false;
					FormScript.Find<TextBox>(Wizard, "policyName").Text = policyName;
					return Next("general");
				})
				.Step("the instance's two databases", delegate
				{
					if (Wizard.CurrentPageKey != "databases")
						return false;
					var instances = FormScript.Find<CheckedListBox>(Wizard, "instances");
					// Checks the instance by its SQL Server name, which must match an item of the
					// instances list.
					instances.SetItemChecked(instances.Items.IndexOf(instance.SqlServerName), true);
					return true;
				})
				.Step("listed", delegate
				{
					// Sets the mode to index 3, then waits until DatabaseB appears in the
					// databases list before checking both databases and moving on.
					FormScript.Find<ComboBox>(Wizard, "mode").SelectedIndex = 3;
					var databases = FormScript.Find<CheckedListBox>(Wizard, "databases");
					if (!databases.Items.Contains(DatabaseB))
						return false;
					databases.SetItemChecked(databases.Items.IndexOf(DatabaseA), true);
					databases.SetItemChecked(databases.Items.IndexOf(DatabaseB), true);
					return Next("databases");
				})
				.Step("operations", () => Wizard.CurrentPageKey == "operations");
		}

		/// <summary>
		/// Creates the policy with the wizard: both databases, the full backup and, when asked, the
		/// log backup (every 15 minutes), at the locations and on the schedules the wizard proposes;
		/// the task runner's results are kept.
		/// </summary>
		private FormScript CreatePolicy(bool withLog)
		{
			return ToOperations()
				.Step("the operations", delegate
				{
					// Only the log check is set; the full backup keeps the state the wizard gives
					// it.
					OperationCheck("operationLog").Checked = withLog;
					return Next("operations");
				})
				.Step("locations", () => Next("locations"))
				.Step("schedules", delegate
				{
					if (Wizard.CurrentPageKey != "schedules")
						return false;
					if (withLog)
					{
						// The log schedule is set to repeat with a count of 15 and timeframe index
						// 0. The full schedule keeps the wizard's proposal.
						Control log = FormScript.Find<Control>(Wizard, "scheduleLog");
						FormScript.Find<RadioButton>(log, "repeated").Checked = true;
						FormScript.Find<NumericUpDown>(log, "timesPerDay").Value = 15;
						FormScript.Find<ComboBox>(log, "timeframe").SelectedIndex = 0;
					}
					return Next("schedules");
				})
				.Step("notifications", () => Next("notifications"))
				.Step("summary, Finish", delegate
				{
					if (Wizard.CurrentPageKey != "summary")
						return false;
					Assert.Contains(policyName, FormScript.Find<TextBox>(Wizard, "summary").Text);
					return Finish();
				})
				.Step("the tasks run", StartTasks)
				.Step("the tasks end", TasksEnd)
				.Step("the wizard closes, the policy loaded", delegate
				{
					PolicyNode node = ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.GetPolicy(policyName);
					// Waits until the wizard has closed and the policy node carries a saved model
					// whose PolicyId is above 0.
					return Wizard == null && node != null && node.PolicyModel != null && node.PolicyModel.PolicyId > 0;
				});
		}

		private static bool Next(string page)
		{
			return PolicyTestConsole.Next<BackupPolicyWizard>(page);
		}

		private static bool Finish()
		{
			return PolicyTestConsole.Finish<BackupPolicyWizard>();
		}

		private static bool StartTasks()
		{
			return PolicyTestConsole.StartTasks();
		}

		private bool TasksEnd()
		{
			return console.TasksEnd();
		}

		private bool Answer(string caption, string button, string expected = null)
		{
			return console.Answer(caption, button, expected);
		}

		private bool SelectPolicy()
		{
			// Selecting the policy is not enough on its own. The step also waits for the status
			// view and its settings link to become visible.
			return console.SelectPolicy(policyName) && Status.Visible && Link("linkSettings").Visible;
		}

		private static PolicyWizardModel SelectedModel()
		{
			return (PolicyWizardModel)PolicyModelHelper.GetSelectedPolicyModel();
		}

		private static CheckBox OperationCheck(string operation)
		{
			// Each operation has its own control, named as passed here, and holds an enabledCheck
			// checkbox.
			return FormScript.Find<CheckBox>(FormScript.Find<Control>(Wizard, operation), "enabledCheck");
		}

		private LinkLabel Link(string name)
		{
			return FormScript.Find<LinkLabel>(Status, name);
		}

		private static void ClickLink(LinkLabel label, object data)
		{
			PolicyTestConsole.ClickLink(label, data);
		}

		/// <summary>The policy's jobs in msdb: name, enabled, step subsystem, command, schedule frequency type, id.</summary>
		private List<object[]> Jobs()
		{
			return PolicyTestConsole.Jobs("%for policy " + policyName);
		}

		private int Count(SqlConnection connection, string sql, string parameter = null)
		{
			// When no parameter is given, @p is bound to this test's policy name.
			return PolicyTestConsole.Count(connection, sql, parameter ?? policyName);
		}
	}
}
