/*
 * Tests the management service running as its own mono-service process through
 * ManagementServiceHost. It is called over remoting as the console and the backup agent call it,
 * and the results are read back from the test repository with its stored procedures.
 * RunningManagementService is the class fixture that starts one host for all tests here and kills
 * it on Dispose. Tests that point the service at another repository server set it back in finally
 * blocks, because the following tests need the working connection. Statuses are built for a unique
 * server name by StartStatus and EndStatus and found again by StatusRow, with WaitFor polling
 * until they reach the repository.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using Melretro.SQLsafe.Tests.BackupAgent;
using Xunit;

namespace Melretro.SQLsafe.Tests.ManagementService
{
	/// <summary>
	/// One management service, pointed at the test repository, for every test: a machine runs one
	/// (its IPC channel name is fixed). Tests that change its repository connection set it back.
	/// </summary>
	public sealed class RunningManagementService : IDisposable
	{
		/// <summary>
		/// Built once for the fixture, with the service's repository connection set to the test
		/// repository database.
		/// </summary>
		internal readonly ManagementServiceHost Host = new ManagementServiceHost(TestDatabase.Repository);

		public void Dispose()
		{
			Host.Dispose();
		}
	}

	/// <summary>
	/// The management service under mono-service, called as the console (ManagementServiceHelper)
	/// and the backup agent (IStatusReceiver) call it; results read back from the repository.
	/// </summary>
	[Collection(Melretro.SQLsafe.Tests.Console.ManagementServiceCollection.Name)]
	public sealed class ManagementServiceTests : IClassFixture<RunningManagementService>
	{
		/// <summary>
		/// Upper bound for a status sent to the service to reach the repository, used by the
		/// WaitFor polls.
		/// </summary>
		private static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(40);
		private readonly ManagementServiceHost host;

		public ManagementServiceTests(RunningManagementService service)
		{
			host = service.Host;
		}

		[Fact]
		public void IsReady_ReturnsVersionRepositoryConnectionAndMetrics()
		{
			Version version;
			ManagementServiceConfig config;
			ManagementServiceSystemMetrics metrics;
			// One call returns version, configuration and metrics; the config's password must
			// equal the plain test password, although the host wrote it to the registry encrypted.
			Assert.True(ManagementServiceHelper.IsReady("127.0.0.1", host.Port, out version, out config, out metrics));

			Assert.Equal(SQLsafeVersion.Current, version);
			SqlServerConnectionInfo info;
			Assert.True(config.TryGetRepositoryConnectionInfo(out info));
			Assert.Equal(TestDatabase.Repository, info.DatabaseName);
			Assert.Equal(TestDatabase.Password, config.SqlPassword);
			Assert.True(metrics.IsRepositoryAvailable);
			Assert.False(metrics.IsMaintenanceRunning);
		}

		[Fact]
		public void ManagerCalls_PingRepositoryAvailabilityAndConnectionTests()
		{
			IManagementServiceManager manager = host.Manager;
			Assert.True(manager.Ping());
			Assert.True(manager.RepositoryAvailable());

			// A correct token at the current repository version passes without an exception, while
			// a wrong password surfaces the server's login SqlException.
			manager.TestRepositoryConnection(Token(TestDatabase.Repository, TestDatabase.Password), SQLsafeVersion.CurrentRepository);
			Assert.Contains("Login failed", Assert.ThrowsAny<SqlException>(
				() => manager.TestRepositoryConnection(Token(TestDatabase.Repository, "not-the-password"), SQLsafeVersion.CurrentRepository)).Message);
			// (a name never used: the stand-in creates a database on the first login to it)
			Assert.Throws<RepositoryNotFoundException>(
				() => manager.TestRepositoryConnection(Token("SQLsafeMissing" + Guid.NewGuid().ToString("N"), TestDatabase.Password), SQLsafeVersion.CurrentRepository));
			// An older repository version, 6.0.0 here, is refused with NotSupportedException even
			// with valid credentials.
			Assert.Throws<NotSupportedException>(
				() => manager.TestRepositoryConnection(Token(TestDatabase.Repository, TestDatabase.Password), new Version(6, 0, 0)));
		}

		[Fact]
		public void Licences_UnreadableKeyIsRefusedAndNotHandedOutAndRemoveDeletesIt()
		{
			// A fresh instance name per run keeps this test's licence row apart from others.
			ILicenseManager licences = ManagementServiceHelper.GetLicenseManagerRemotableObject("127.0.0.1", host.Port);
			string instance = "MGMTLIC-" + Guid.NewGuid().ToString("N").Substring(0, 8);

			// PutLicense throws on a key it cannot read, and nothing is stored for the instance.
			Assert.Throws<ArgumentException>(() => licences.PutLicense(instance, "AAAA-BBBB-CCCC-DDDD"));
			Assert.Null(StoredLicense(instance));

			// A key in the repository that the licence library cannot read is not handed out.
			using (SqlConnection connection = TestDatabase.OpenRepository())
				Procedure(connection, "ms_AddLicense", "@server_instance", instance, "@license_key", "AAAA-BBBB-CCCC-DDDD").ExecuteNonQuery();
			// Written straight through ms_AddLicense, the key sits in the repository, yet
			// GetLicense returns null for it.
			Assert.Equal("AAAA-BBBB-CCCC-DDDD", StoredLicense(instance));
			Assert.Null(licences.GetLicense(instance));

			// RemoveLicense deletes the stored row even though the key was never readable.
			licences.RemoveLicense(instance);
			Assert.Null(StoredLicense(instance));
		}

		[Fact]
		public void AgentStatuses_ArriveInRepository()
		{
			// A unique server name lets StatusRow pick this operation's row out of today's list,
			// which holds other tests' rows too.
			string server = "MGMTTEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Guid operation = Guid.NewGuid();
			// Start and end statuses share the operation GUID, and each is sent through a newly
			// obtained receiver object.
			ManagementServiceHelper.GetStatusReceiverObject("127.0.0.1", host.Port).ReceiveStatus(StartStatus(server, operation));
			ManagementServiceHelper.GetStatusReceiverObject("127.0.0.1", host.Port).ReceiveStatus(EndStatus(server, operation, "Backed up."));

			DataRow row = null;
			// The row can first appear from the start status alone, so the wait lasts until its
			// status code is Success from the end status.
			Assert.True(ManagementServiceHost.WaitFor(() => (row = StatusRow("Server", server)) != null && (int)row["StatusCode"] == (int)OperationStatusCode.Success, StatusWait));
			Assert.Equal("payroll", row["Database"]);
			// The instance shows as the server name and INST1 joined by a backslash.
			Assert.Equal(server + @"\INST1", row["Instance"]);
			Assert.Equal("Backed up.", OperationResult((int)row["ActionID"]));
		}

		[Fact]
		public void AgentSubmit_ItsStatusesArriveInRepositoryAndNoneIsDiscarded()
		{
			BackupOperationConfig backup = new BackupOperationConfig();
			backup.SqlServerInstanceName = "INST";
			// A GUID-suffixed database name identifies this submission's row in today's list.
			backup.DatabaseName = "submit" + Guid.NewGuid().ToString("N");
			using (RunningBackupAgent agent = new RunningBackupAgent(host.Port))
			{
				backup.BackupServer = "127.0.0.1";
				backup.BackupFilename = System.IO.Path.Combine(agent.Folder, backup.DatabaseName + ".safe");
				SimpleProgressOperationStatus[] submitted;
				// The agent, started against this service's port, runs the one-operation batch and
				// reports its statuses to the service.
				agent.Agent.SubmitOperationBatch(new List<OperationConfig> { backup }, out submitted);

				// the agent ends it at its licence check, which stays in force
				DataRow row = null;
				Assert.True(ManagementServiceHost.WaitFor(() => (row = StatusRow("Database", backup.DatabaseName)) != null && (int)row["StatusCode"] == (int)OperationStatusCode.Error, StatusWait));
				Assert.Contains("No valid license", OperationResult((int)row["ActionID"]));
			}
			// The service log must not record a status it could not write, so no status of the
			// batch was dropped.
			Assert.DoesNotContain("cannot be written to the repository", host.ServiceLog());
		}

		[Fact]
		public void SetManagementServiceConfig_AppliesAndStoresTheRepositoryConnection()
		{
			IManagementServiceManager manager = host.Manager;
			// Kept so the working connection can be applied again after the stopped server has
			// been tried.
			ManagementServiceConfig original = manager.GetManagementServiceConfig();
			string stopped = ManagementServiceHost.StoppedServer();
			try
			{
				// A copy of the current configuration with only the server changed to an address
				// where nothing listens.
				ManagementServiceConfig config = original.Copy();
				config.ServerInstance = stopped;
				string[] errors;
				manager.SetManagementServiceConfig(config, out errors);

				// Saving succeeds without errors although the new server cannot be reached: the
				// service takes it, reports the repository unavailable and stores it as a value in
				// its registry file.
				Assert.Empty(errors);
				Assert.Equal(stopped, manager.GetManagementServiceConfig().ServerInstance);
				Assert.False(manager.RepositoryAvailable());
				Assert.Contains(">" + stopped + "<", host.ReadRegistryFile());

				manager.SetManagementServiceConfig(original, out errors);
				// The GUID of the configuration applied now, to tell when the service replaces it
				// with one read again from the registry.
				Guid applied = manager.GetManagementServiceConfig().Guid;
				Assert.True(manager.RepositoryAvailable());

				// The service then reads its changed registry again (a new configuration object): the
				// stored settings must give the same working connection.
				ManagementServiceHost.WaitFor(() => manager.GetManagementServiceConfig().Guid != applied, TimeSpan.FromSeconds(10));
				// The configuration read from the registry must keep the test server and user
				// security and still reach the repository.
				ManagementServiceConfig reread = manager.GetManagementServiceConfig();
				Assert.Equal(TestDatabase.Server, reread.ServerInstance);
				Assert.Equal(SecurityModel.User, reread.SecurityModel);
				Assert.True(manager.RepositoryAvailable());
			}
			finally
			{
				// Points the service back at the test server and waits until it has taken it, so
				// later tests find the repository even after a failed assertion.
				host.SetRepositoryServer(TestDatabase.Server);
			}
		}

		[Fact]
		public void StatusesSentWhileRepositoryIsDown_ArriveWhenItIsBack()
		{
			try
			{
				// the service follows its registry: pointed at a SQL Server that is not running
				host.SetRepositoryServer(ManagementServiceHost.StoppedServer());
				// With nothing listening at that address, the service reports the repository
				// unavailable.
				Assert.False(host.Manager.RepositoryAvailable());

				string server = "MGMTDOWN-" + Guid.NewGuid().ToString("N").Substring(0, 8);
				Guid operation = Guid.NewGuid();
				ManagementServiceHelper.GetStatusReceiverObject("127.0.0.1", host.Port).ReceiveStatus(StartStatus(server, operation));
				ManagementServiceHelper.GetStatusReceiverObject("127.0.0.1", host.Port).ReceiveStatus(EndStatus(server, operation, "Done."));
				// For three seconds no row may appear, since the statuses cannot be written while
				// the repository is down.
				Assert.False(ManagementServiceHost.WaitFor(() => StatusRow("Server", server) != null, TimeSpan.FromSeconds(3)));

				// Once the service follows its registry back to the test server, the statuses sent
				// meanwhile must arrive, ending in Success.
				host.SetRepositoryServer(TestDatabase.Server);

				DataRow row = null;
				Assert.True(ManagementServiceHost.WaitFor(() => (row = StatusRow("Server", server)) != null && (int)row["StatusCode"] == (int)OperationStatusCode.Success, StatusWait));
			}
			finally
			{
				// Repeats the restore when an assertion failed before it; SetRepositoryServer
				// throws if the service does not take the server within 15 seconds.
				host.SetRepositoryServer(TestDatabase.Server);
			}
		}

		private static SqlServerConnectionToken Token(string database, string password)
		{
			// Pairs the test server with the given database and a SQL login of the test user, so
			// the tests vary only the database name or the password.
			return new SqlServerConnectionToken(new SqlServerDatabaseToken(TestDatabase.Server, database),
				new SqlServerAuthToken(TestDatabase.User, password, SecurityModel.User));
		}

		/// <summary>
		/// A start status as an agent sends it: instance INST1, database payroll, a full backup
		/// started now, with a backup path under the server's name.
		/// </summary>
		internal static StartOperationStatus StartStatus(string server, Guid operation)
		{
			StartOperationStatus status = new StartOperationStatus();
			status.ServerName = server;
			status.ServerOS = "Linux";
			status.ServerNumCPUs = 4;
			status.InstanceName = "INST1";
			status.InstanceVersion = "15.0.2000";
			status.DatabaseName = "payroll";
			status.DatabaseOwner = "sa";
			status.OperationType = OperationType.Backup;
			status.BackupType = BackupType.Full;
			status.BackupSetGuid = Guid.NewGuid();
			status.BackupSetName = "nightly";
			status.BackupFilename = "/backups/" + server + "/payroll.safe";
			status.OperationGuid = operation;
			status.OperationUsername = "sqlsafe";
			status.StartTime = DateTime.UtcNow;
			return status;
		}

		/// <summary>
		/// The matching end status for the same server, instance, database and operation GUID,
		/// ending in Success with the given result text.
		/// </summary>
		internal static EndOperationStatus EndStatus(string server, Guid operation, string resultText)
		{
			EndOperationStatus status = new EndOperationStatus();
			status.ServerName = server;
			status.InstanceName = "INST1";
			status.DatabaseName = "payroll";
			status.OperationType = OperationType.Backup;
			status.BackupType = BackupType.Full;
			status.OperationGuid = operation;
			status.StartTime = DateTime.UtcNow;
			status.EndTime = DateTime.UtcNow;
			status.StatusCode = OperationStatusCode.Success;
			status.ResultText = resultText;
			status.UncompressedKB = 2048;
			status.CompressedKB = 512;
			return status;
		}

		/// <summary>The operation whose column holds value in the console's status list of today (mc_GetServerStatusToday).</summary>
		private static DataRow StatusRow(string column, string value)
		{
			// Calls mc_GetServerStatusToday with @maxCount 0 and @utcOffset 0, then returns the
			// first row whose column matches the value ignoring case, or null if none does.
			using (SqlConnection connection = TestDatabase.OpenRepository())
			using (SqlDataReader reader = Procedure(connection, "mc_GetServerStatusToday", "@maxCount", 0, "@utcOffset", 0).ExecuteReader())
			{
				DataTable table = new DataTable();
				table.Load(reader);
				// row[column] as string gives null for DBNull or a non-string value, and
				// value.Equals(null) is false, so such rows never match.
				foreach (DataRow row in table.Rows)
					if (value.Equals(row[column] as string, StringComparison.OrdinalIgnoreCase))
						return row;
				return null;
			}
		}

		private static string OperationResult(int actionId)
		{
			using (SqlConnection connection = TestDatabase.OpenRepository())
				return Procedure(connection, "mc_GetOperationResult", "@action_id", actionId).ExecuteScalar() as string;
		}

		private static string StoredLicense(string instance)
		{
			using (SqlConnection connection = TestDatabase.OpenRepository())
			{
				SqlCommand command = Procedure(connection, "ms_GetLicense", "@server_instance", instance);
				// ms_GetLicense returns the key through an output parameter of up to 50
				// characters; a DBNull value becomes null through the as cast.
				SqlParameter key = command.Parameters.Add("@license_key", SqlDbType.NVarChar, 50);
				key.Direction = ParameterDirection.Output;
				command.ExecuteNonQuery();
				return key.Value as string;
			}
		}

		private static SqlCommand Procedure(SqlConnection connection, string name, params object[] parameters)
		{
			SqlCommand command = new SqlCommand(name, connection);
			command.CommandType = CommandType.StoredProcedure;
			for (int i = 0; i < parameters.Length; i += 2)
				command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			return command;
		}
	}
}
