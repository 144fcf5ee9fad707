/*
 * Tests run a live management service host and check how it reacts to what agents and the console
 * would send it. Each test seeds policies, schedules and settings straight into the test
 * repository through SQL. It then reports backup runs to the host's status receiver and polls the
 * local SMTP maildir, the host's event log, the repository or the host's system metrics until the
 * expected effect appears or the wait runs out. A single AlertingManagementService fixture is
 * shared by every test in the class. Tests keep apart by prefixing server names and e-mail
 * addresses with a unique id, and they restore any shared setting they change in a finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Xunit;

namespace Melretro.SQLsafe.Tests.ManagementService
{
	/// <summary>
	/// A management service that checks its policies every 15 seconds and sends its e-mail alerts to
	/// an SMTP server of its own.
	/// </summary>
	public sealed class AlertingManagementService : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the SMTP process is already
		/// started and its Port is known when the host's settings string is built.
		/// </summary>
		internal readonly SmtpServer Smtp = new SmtpServer();
		internal readonly ManagementServiceHost Host;

		public AlertingManagementService()
		{
			try
			{
				// The host receives its settings as a script of key.SetValue calls, with only the
				// SMTP port filled in through {0}; the 15-second refresh is what the 20-second
				// Pass below is sized against.
				Host = new ManagementServiceHost(TestDatabase.Repository, string.Format(
					@"key.SetValue(""PolicyRefreshInterval"", 15); key.SetValue(""SmtpNotify"", 1); key.SetValue(""SmtpServerAddress"", ""127.0.0.1"");
					key.SetValue(""SmtpServerPort"", {0}); key.SetValue(""SmtpServerSSL"", 0); key.SetValue(""SmtpMessageReplyToAddress"", ""sqlsafe@localhost"");",
					Smtp.Port));
			}
			catch
			{
				// If the host cannot be created, the constructor throws and no caller ever gets an
				// object to dispose, so the SMTP process is disposed here before rethrowing.
				Smtp.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			Host.Dispose();
			Smtp.Dispose();
		}
	}

	/// <summary>
	/// The management service's background jobs, fed as the agents and the console feed them: policies
	/// in the repository, runs reported to its status receiver; the alerts read at the SMTP server and
	/// in the service's event log, the grooming and the refresh in the repository and its metrics.
	/// </summary>
	[Collection(Melretro.SQLsafe.Tests.Console.ManagementServiceCollection.Name)]
	public sealed class PolicyAlertTests : IClassFixture<AlertingManagementService>
	{
		/// <summary>
		/// Upper bound for each ServiceProcess.WaitFor poll that waits for the service to act.
		/// </summary>
		private static readonly TimeSpan AlertWait = TimeSpan.FromSeconds(60);
		/// <summary>Longer than a pass of the policy monitor.</summary>
		private static readonly TimeSpan Pass = TimeSpan.FromSeconds(20);
		private readonly ManagementServiceHost host;
		private readonly SmtpServer smtp;

		public PolicyAlertTests(AlertingManagementService service)
		{
			// xUnit passes the one shared fixture to every test instance of this class, so the
			// host and SMTP server live across all the tests here.
			host = service.Host;
			smtp = service.Smtp;
		}

		[Fact]
		public void FailedRun_SendsOneEmailOnce_AndNoneForAPolicyThatDoesNotAskForFailures()
		{
			// The unique prefix keeps server names and addresses apart between tests that share
			// one repository and one SMTP server.
			string id = Unique();
			string asks = id + "-a@example.test", other = id + "-b@example.test";
			// Only this policy alerts on Error, and the other only on Success; both get an Error
			// run, so mail is expected at the first address only.
			Guid failures = CreatePolicy("Failures " + id, asks, OperationStatusCode.Error);
			Guid successes = CreatePolicy("Successes " + id, other, OperationStatusCode.Success);
			ReportRun(id + "A", failures, OperationStatusCode.Error, "The backup disk is full.", DateTime.UtcNow);
			ReportRun(id + "B", successes, OperationStatusCode.Error, "Failed as well.", DateTime.UtcNow);

			string[] mails = null;
			// The lambda stores the messages it read, so the array that satisfied the wait is the
			// one asserted on.
			Assert.True(ServiceProcess.WaitFor(() => (mails = smtp.MessagesTo(asks)).Length > 0, AlertWait));
			Assert.Contains("Failures " + id, mails[0]);
			Assert.Contains("payroll on " + id + @"A\INST1", mails[0]);
			Assert.Contains("The backup disk is full.", mails[0]);

			// Sleeping longer than a policy pass gives any repeated alert time to arrive, so
			// Assert.Single shows the alert was not sent again.
			Thread.Sleep(Pass);
			Assert.Single(smtp.MessagesTo(asks));
			Assert.Empty(smtp.MessagesTo(other));
		}

		[Fact]
		public void MissedScheduledRun_RaisesTheAlert_ARunSinceTheScheduleDoesNot()
		{
			string id = Unique();
			string missedAddress = id + "-m@example.test", ranAddress = id + "-r@example.test";
			// No statuses are passed, so neither policy gets policy_alert_statuses rows; the
			// missed-schedule alert is expected to fire without them.
			Guid missed = CreatePolicy("Missed " + id, missedAddress);
			Guid ran = CreatePolicy("Ran " + id, ranAddress);
			// The Ran policy's run is stored before either schedule exists, and it ends after the
			// schedule's most recent midnight, so it counts as a run since the schedule.
			ReportRun(id + "R", ran, OperationStatusCode.Success, "Backed up.", DateTime.UtcNow);
			Assert.True(ServiceProcess.WaitFor(() => ActionCount(id + "R") == 1, AlertWait));
			// The schedules begin two days back, so at least one daily midnight occurrence has
			// already passed when the monitor looks at them.
			ScheduleDailyAtMidnight(missed, id + "M");
			ScheduleDailyAtMidnight(ran, id + "R");

			string[] mails = null;
			Assert.True(ServiceProcess.WaitFor(() => (mails = smtp.MessagesTo(missedAddress)).Length > 0, AlertWait));
			Assert.Contains("Missed " + id, mails[0]);
			Assert.Contains("payroll on " + id + @"M\INST1", mails[0]);
			Assert.Contains("The scheduled run did not start.", mails[0]);

			Thread.Sleep(Pass);
			Assert.Single(smtp.MessagesTo(missedAddress));
			Assert.Empty(smtp.MessagesTo(ranAddress));
		}

		[Fact]
		public void EventLogTarget_WritesTheAlertToTheEventLog()
		{
			string id = Unique();
			// With a null address no e-mail row is written, so the event log is the only place the
			// alert can show up.
			Guid policy = CreatePolicy("Logged " + id, null, OperationStatusCode.Error);
			// The fixture is shared, so the flag is turned off again in the finally block even if
			// the wait fails.
			ChangeConfiguration(config => config.NotifyWindowsEventLog = true);
			try
			{
				ReportRun(id, policy, OperationStatusCode.Error, "Written to the event log.", DateTime.UtcNow);
				Assert.True(ServiceProcess.WaitFor(() => host.EventLog().Any(entry => entry.Contains("InstanceID: 4500")
					&& entry.Contains("Logged " + id) && entry.Contains("Written to the event log.")), AlertWait));
			}
			finally
			{
				ChangeConfiguration(config => config.NotifyWindowsEventLog = false);
			}
		}

		[Fact]
		public void EmptySmtpSettings_TheAlertStaysQueuedAndTheServiceLogsWhy()
		{
			string id = Unique();
			string address = id + "@example.test";
			Guid policy = CreatePolicy("Unsent " + id, address, OperationStatusCode.Error);
			// The whole configuration is saved first because the step below replaces the
			// SmtpSettings object rather than editing one field of it.
			ManagementServiceConfig original = host.Manager.GetManagementServiceConfig();
			try
			{
				// Only SmtpEnabled is set; the other SMTP fields keep their defaults, and the test
				// expects the send to fail on an empty address.
				ChangeConfiguration(config => config.SmtpSettings = new SmtpNotificationSettings { SmtpEnabled = true });
				ReportRun(id, policy, OperationStatusCode.Error, "Sent later.", DateTime.UtcNow);
				Assert.True(ServiceProcess.WaitFor(() => host.EventLog().Any(entry => entry.Contains("An alert to " + address + " could not be sent")
					&& entry.Contains("The parameter 'address' cannot be an empty string.")), AlertWait));
				// The failed send must leave nothing at the SMTP server.
				Assert.Empty(smtp.MessagesTo(address));
			}
			finally
			{
				string[] errors;
				// Putting back the saved settings also points sending at the fixture's SMTP server
				// again; the errors output is not checked.
				host.Manager.SetManagementServiceConfig(original, out errors);
			}

			// given settings that work, the queued alert is sent
			string[] mails = null;
			// The alert queued during the failure must now arrive without a second run being
			// reported.
			Assert.True(ServiceProcess.WaitFor(() => (mails = smtp.MessagesTo(address)).Length > 0, AlertWait));
			Assert.Contains("Sent later.", mails[0]);
		}

		[Fact]
		public void Grooming_DeletesWhatIsOlderThanTheSettingAndKeepsTheRest()
		{
			string id = Unique();
			// Guid.Empty ties the runs to no policy. With the retention set to 10 days below, the
			// 20-day-old run is due for deletion and the 5-day-old one is not.
			ReportRun(id + "OLD", Guid.Empty, OperationStatusCode.Success, "Old.", DateTime.UtcNow.AddDays(-20));
			ReportRun(id + "NEW", Guid.Empty, OperationStatusCode.Success, "Recent.", DateTime.UtcNow.AddDays(-5));
			// Both runs must be stored before grooming starts; otherwise the later checks could
			// pass only because a row had not been written yet.
			Assert.True(ServiceProcess.WaitFor(() => ActionCount(id + "OLD") == 1 && ActionCount(id + "NEW") == 1, AlertWait));

			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				RepositoryRegistry registry = new RepositoryRegistry(connection);
				try
				{
					// The retention setting is read in days here: 10 keeps the 5-day-old run and
					// drops the 20-day-old one.
					registry.SetValue(SharedConstants.RepositoryGrooming_Retain_Name, 10);
					// a grooming window that opened a minute ago
					registry.SetValue(SharedConstants.RepositoryGrooming_Start_Name, DateTime.Now.AddMinutes(-1).ToString("HHmm"));
					// Grooming is given 30 seconds to remove the old run once its window is open.
					Assert.True(ServiceProcess.WaitFor(() => ActionCount(id + "OLD") == 0, TimeSpan.FromSeconds(30)));
					Assert.Equal(1, ActionCount(id + "NEW"));
				}
				finally
				{
					// Both settings go back to their defaults so the shared repository is not
					// groomed while other tests run.
					registry.SetValue(SharedConstants.RepositoryGrooming_Retain_Name, SharedConstants.RepositoryGrooming_Retain_Default);
					registry.SetValue(SharedConstants.RepositoryGrooming_Start_Name, SharedConstants.RepositoryGrooming_Start_Default);
				}
			}
		}

		[Fact]
		public void Refresh_ReadsTheTotalsOnItsInterval_AndBindsAgainWhenTheRepositorySettingChanges()
		{
			// A unique instance name keeps this licence row apart from every other test's rows.
			string instance = Unique() + @"\LIC";
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				// Adds a licence row that the host is expected to reject once it binds to the
				// repository again.
				SqlServerHelper.ExecuteNonQueryStoredProc(connection, "ms_AddLicense",
					SqlServerHelper.NewParameter("@server_instance", SqlDbType.NVarChar, instance),
					SqlServerHelper.NewParameter("@license_key", SqlDbType.NVarChar, "AAAA-BBBB-CCCC-DDDD"));
				// The host's metrics report this repository flag after it next reads the totals.
				RepositoryRegistry.SetValue(connection, SharedConstants.RepositoryMaintenance_IsMaintenanceRunning_Name, true);
				try
				{
					// within a heartbeat the totals are read again
					Assert.True(ServiceProcess.WaitFor(() => host.Manager.GetSystemMetrics().IsMaintenanceRunning,
						TimeSpan.FromSeconds(SharedConstants.RepositoryMaintenance_Heartbeat_Lifespan + 15)));

					// another repository setting, without a restart: the totals of the repository in force
					host.SetRepositoryServer(ManagementServiceHost.StoppedServer());
					// Once bound to the other server, the metrics stop reporting the flag set in
					// the test repository.
					Assert.True(ServiceProcess.WaitFor(() => !host.Manager.GetSystemMetrics().IsMaintenanceRunning, TimeSpan.FromSeconds(15)));

					// and back: bound again, the licences it holds are refreshed (this one is refused)
					host.SetRepositoryServer(TestDatabase.Server);
					// Binding back refreshes the licences held for each instance, and the one
					// added above is logged as not valid.
					Assert.True(ServiceProcess.WaitFor(() => host.EventLog().Any(entry =>
						entry.Contains("The license that the repository holds for the SQL Server instance " + instance + " is not valid.")), TimeSpan.FromSeconds(30)));
					// Rebinding also reads the totals again, so the flag from the test repository
					// shows once more.
					Assert.True(host.Manager.GetSystemMetrics().IsMaintenanceRunning);
				}
				finally
				{
					// Cleanup clears the flag, removes the licence and rebinds to the test server,
					// so a failure midway leaves no shared state behind.
					RepositoryRegistry.SetValue(connection, SharedConstants.RepositoryMaintenance_IsMaintenanceRunning_Name, false);
					SqlServerHelper.ExecuteNonQueryStoredProc(connection, "ms_RemoveLicense",
						SqlServerHelper.NewParameter("@server_instance", SqlDbType.NVarChar, instance));
					host.SetRepositoryServer(TestDatabase.Server);
				}
			}
		}

		private static string Unique()
		{
			// Eight uppercase hex characters from a new Guid follow the prefix, such as "ALERT" +
			// "1A2B3C4D"; the SQL here matches server names through lower(), so case does not
			// affect lookups.
			return "ALERT" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
		}

		/// <summary>Changes the service's configuration through its remoted call, as the console does.</summary>
		private void ChangeConfiguration(Action<ManagementServiceConfig> change)
		{
			// The remoted call reads and writes the whole configuration, so the change is applied
			// to a fresh copy; the errors output is ignored.
			ManagementServiceConfig config = host.Manager.GetManagementServiceConfig();
			change(config);
			string[] errors;
			host.Manager.SetManagementServiceConfig(config, out errors);
		}

		/// <summary>A backup policy with notification on, its address and the statuses it alerts on.</summary>
		private static Guid CreatePolicy(string name, string address, params OperationStatusCode[] alerts)
		{
			Guid policy = Guid.NewGuid();
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				// The RETURNING clause hands back the new policy_id, which links the e-mail
				// address row to the policy.
				int policyId = Convert.ToInt32(SqlServerHelper.ExecuteScalar(connection,
					"INSERT INTO policies (policy_guid, name, type, notify_enabled) VALUES (@guid, @name, 1, true) RETURNING policy_id",
					SqlServerHelper.NewParameter("@guid", SqlDbType.UniqueIdentifier, policy),
					SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, name)));
				// A null address writes no address row.
				if (address != null)
					SqlServerHelper.ExecuteNonQuery(connection, "INSERT INTO policy_email_addresses (policy_id, email_address) VALUES (@id, @address)",
						SqlServerHelper.NewParameter("@id", SqlDbType.Int, policyId),
						SqlServerHelper.NewParameter("@address", SqlDbType.NVarChar, address));
				// One alert row is written per status passed; an empty params array writes none.
				foreach (OperationStatusCode status in alerts)
					SqlServerHelper.ExecuteNonQuery(connection, "INSERT INTO policy_alert_statuses (policy_guid, status) VALUES (@guid, @status)",
						SqlServerHelper.NewParameter("@guid", SqlDbType.UniqueIdentifier, policy),
						SqlServerHelper.NewParameter("@status", SqlDbType.Int, (int)status));
			}
			return policy;
		}

		/// <summary>
		/// Adds the database payroll of SERVER\INST1 to the policy, with a full backup every day at
		/// midnight since two days ago.
		/// </summary>
		private static void ScheduleDailyAtMidnight(Guid policy, string server)
		{
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				// Each statement gets its own parameter object, because a SqlParameter can belong
				// to only one parameter collection at a time.
				SqlParameter name = SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, server);
				// ON CONFLICT DO NOTHING lets a second call for the same server reuse the rows
				// that already exist.
				SqlServerHelper.ExecuteNonQuery(connection, "INSERT INTO servers (name, utc_offset) VALUES (@server, 0) ON CONFLICT DO NOTHING", name);
				SqlServerHelper.ExecuteNonQuery(connection, "INSERT INTO instances (server_id, name, utc_offset) SELECT server_id, 'INST1', 0 FROM servers WHERE lower(name) = lower(@server) ON CONFLICT DO NOTHING",
					SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, server));
				SqlServerHelper.ExecuteNonQuery(connection, "INSERT INTO databases (instance_id, name) SELECT i.instance_id, 'payroll' FROM instances i JOIN servers s ON s.server_id = i.server_id WHERE lower(s.name) = lower(@server) ON CONFLICT DO NOTHING",
					SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, server));
				// Links the policy to the payroll database of that server; the policies table
				// contributes only the one row matching the guid.
				SqlServerHelper.ExecuteNonQuery(connection, "INSERT INTO policy_databases (policy_id, database_id) SELECT p.policy_id, d.database_id FROM policies p, databases d JOIN instances i ON i.instance_id = d.instance_id JOIN servers s ON s.server_id = i.server_id WHERE p.policy_guid = @guid AND lower(s.name) = lower(@server)",
					SqlServerHelper.NewParameter("@guid", SqlDbType.UniqueIdentifier, policy),
					SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, server));
				// Both ids come back from the insert because schedule.Save needs the operation and
				// its policy.
				DataRow operation = SqlServerHelper.ExecuteQuery(connection, "INSERT INTO policy_operations (policy_id, operation_type) SELECT policy_id, 1 FROM policies WHERE policy_guid = @guid RETURNING policy_id, operation_id",
					SqlServerHelper.NewParameter("@guid", SqlDbType.UniqueIdentifier, policy)).Rows[0];

				PolicySchedule schedule = new PolicySchedule();
				schedule.ActiveStartDate = DateTime.Today.AddDays(-2);
				schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Daily;
				schedule.Occurrence.Every = 1;
				schedule.Frequency.OncePerDay = true;
				// Runs once a day at 00:00, inside a window that ends at 23:59.
				schedule.Frequency.StartTime = new DateTime(2000, 1, 1, 0, 0, 0);
				schedule.Frequency.EndTime = new DateTime(2000, 1, 1, 23, 59, 0);
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					// The schedule is written inside a transaction and committed before the
					// connection closes.
					schedule.Save(connection, transaction, (int)operation["operation_id"], (int)operation["policy_id"]);
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// A full backup of payroll on SERVER\INST1 that ended at the time with the status, reported to
		/// the service as an agent reports it.
		/// </summary>
		private void ReportRun(string server, Guid policy, OperationStatusCode status, string message, DateTime time)
		{
			// Start and end share one operation guid, so the service pairs them into one run.
			Guid operation = Guid.NewGuid();
			StartOperationStatus start = ManagementServiceTests.StartStatus(server, operation);
			start.PolicyGuid = policy;
			start.StartTime = time;
			EndOperationStatus end = ManagementServiceTests.EndStatus(server, operation, message);
			end.PolicyGuid = policy;
			end.StatusCode = status;
			end.StartTime = time;
			// Start and end are the same instant, so the run ends at the time passed in; the
			// grooming test relies on this to backdate runs.
			end.EndTime = time;
			// Both statuses go in one call, with the start ahead of the end.
			ManagementServiceHelper.GetStatusReceiverObject("127.0.0.1", host.Port).ReceiveStatus(new OperationStatus[] { start, end });
		}

		/// <summary>The ended operations of the server in the repository.</summary>
		private static int ActionCount(string server)
		{
			// Only actions with an end_datetime are counted, so a run whose end has not been
			// stored does not count.
			using (SqlConnection connection = TestDatabase.OpenRepository())
				return Convert.ToInt32(SqlServerHelper.ExecuteScalar(connection,
					"SELECT count(*) FROM actions a JOIN databases d ON d.database_id = a.database_id JOIN instances i ON i.instance_id = d.instance_id JOIN servers s ON s.server_id = i.server_id WHERE lower(s.name) = lower(@server) AND a.end_datetime IS NOT NULL",
					SqlServerHelper.NewParameter("@server", SqlDbType.NVarChar, server)));
		}
	}
}
