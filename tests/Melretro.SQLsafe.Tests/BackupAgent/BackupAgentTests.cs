/*
 * Starts the backup agent as a separate process through its start script and runs xUnit tests
 * against it over .NET remoting. Environment variables point the agent at a state folder, a port,
 * the test SQL server and a management endpoint. When no management port is given, this test
 * process hosts a Receiver under the status receiver's well-known name, so statuses the agent
 * forwards land in an in-memory list the tests query by type. The class fixture shares one agent
 * process among all tests of BackupAgentTests, so a test must tolerate what earlier tests left,
 * such as statuses already received.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Tests.ManagementCommands;
using Xunit;

namespace Melretro.SQLsafe.Tests.BackupAgent
{
	/// <summary>
	/// The backup agent started with Melretro.SQLsafe.Service.Backup/start.sh (mono-service in the foreground) on its own
	/// registry folder and free ports, its management service being this process: a status
	/// receiver the agent forwards its statuses to (or a management service that runs). Disposing
	/// kills the agent.
	/// </summary>
	public sealed class RunningBackupAgent : ServiceProcess
	{
		/// <summary>
		/// Created even when a management port is given; in that case it is never marshalled and so
		/// receives nothing.
		/// </summary>
		public readonly Receiver Statuses = new Receiver();
		private readonly int receiverPort = FreePortPair();
		/// <summary>
		/// Stays null when a management port is given; Dispose uses that to know whether there is a
		/// channel to tear down.
		/// </summary>
		private readonly TcpServerChannel receiverChannel;

		public RunningBackupAgent() : this(0)
		{
		}

		/// <summary>
		/// The agent forwarding its statuses to the management service on managementPort, or (0) to
		/// this process's receiver.
		/// </summary>
		internal RunningBackupAgent(int managementPort)
		{
			// Port 0 means this process stands in for the management service; any other port sends
			// the agent's statuses elsewhere.
			if (managementPort == 0)
			{
				// The Full filter level lifts the binary formatter's default (Low) restrictions on
				// what remote callers may pass in.
				BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full };
				// The channel name carries the port because remoting refuses a second channel
				// registered under the same name.
				receiverChannel = new TcpServerChannel(new Hashtable { { "name", "agent-test-" + receiverPort }, { "port", receiverPort } }, provider);
				ChannelServices.RegisterChannel(receiverChannel, false);
				// Publishes Statuses under the well-known name the agent connects to, on
				// receiverPort of this host.
				RemotingServices.Marshal(Statuses, SharedConstants.StatusReceiverWellKnownName);
				managementPort = receiverPort;
			}

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start = new ProcessStartInfo("bash", string.Format("\"{0}\" run", Path.Combine(bin, "SQLsafeBackupService.start.sh")));
			start.EnvironmentVariables["SQLSAFE_AGENT_STATE"] = Folder;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
			start.EnvironmentVariables["SQLSAFE_AGENT_PORT"] = Port.ToString();
			start.EnvironmentVariables["SQLSAFE_AGENT_BIN"] = bin;
			start.EnvironmentVariables["SQLSAFE_MANAGEMENT_SERVER"] = "127.0.0.1";
			start.EnvironmentVariables["SQLSAFE_MANAGEMENT_PORT"] = managementPort.ToString();
			start.EnvironmentVariables["SQLSAFE_SQL_PORT"] = TestDatabase.Server.Split(',')[1];
			start.EnvironmentVariables["SQLSAFE_SQL_USER"] = TestDatabase.User;
			start.EnvironmentVariables["SQLSAFE_SQL_PASSWORD"] = TestDatabase.Password;
			try
			{
				Start(start, "The backup agent", () => string.Empty);
				// Registers a client channel in this process so the Agent and Manager proxies
				// below can make calls.
				BackupServiceHelper.RegisterClientRemotingChannel();
			}
			catch
			{
				// A constructor that throws hands no object to anyone, so no one could dispose it
				// later; killing the agent and freeing the channel must happen here.
				Dispose();
				throw;
			}
		}

		public IBackupRemotable Agent
		{
			// Each read asks the helper for a proxy to the agent's remoting endpoint on the
			// loopback address and Port.
			get { return BackupServiceHelper.GetBackupRemotableObject("127.0.0.1", Port); }
		}

		public IBackupServiceManager Manager
		{
			get { return BackupServiceHelper.GetBackupServiceManagerObject("127.0.0.1", Port); }
		}

		public override void Dispose()
		{
			// The agent process is stopped first; the receiver is then disconnected and its
			// channel unregistered, which frees receiverPort and the channel name.
			base.Dispose();
			if (receiverChannel != null)
			{
				RemotingServices.Disconnect(Statuses);
				ChannelServices.UnregisterChannel(receiverChannel);
			}
		}

		/// <summary>The management service's status receiver, as the agent sees it.</summary>
		public sealed class Receiver : MarshalByRefObject, IStatusReceiver
		{
			private readonly List<OperationStatus> received = new List<OperationStatus>();

			/// <summary>
			/// The agent may call in on several remoting threads, so every access to the list is
			/// locked.
			/// </summary>
			public void ReceiveStatus(OperationStatus status)
			{
				lock (received)
					received.Add(status);
			}

			public void ReceiveStatus(IList<OperationStatus> statuses)
			{
				lock (received)
					received.AddRange(statuses);
			}

			/// <summary>
			/// Returns a new list of only the statuses of type T, in order of arrival. A caller can
			/// therefore index it by a count taken earlier.
			/// </summary>
			public List<T> Received<T>() where T : OperationStatus
			{
				lock (received)
					return received.FindAll(s => s is T).ConvertAll(s => (T) s);
			}

			/// <summary>
			/// A null lease keeps the marshalled receiver alive for the process's lifetime; under
			/// the default lease remoting would disconnect it once it had been idle.
			/// </summary>
			public override object InitializeLifetimeService()
			{
				return null;
			}
		}
	}

	/// <summary>
	/// The backup agent's remoted calls, made as the console makes them (BackupServiceHelper).
	/// </summary>
	public sealed class BackupAgentTests : IClassFixture<RunningBackupAgent>
	{
		private readonly RunningBackupAgent agent;

		public BackupAgentTests(RunningBackupAgent agent)
		{
			this.agent = agent;
		}

		[Fact]
		public void IsReadyReturnsVersionConfigurationAndMetrics()
		{
			Version version;
			BackupServiceConfig config;
			BackupServiceSystemMetrics metrics;
			Assert.True(BackupServiceHelper.IsReady("127.0.0.1", agent.Port, out version, out config, out metrics));
			// The agent must report the assembly version of the SQLsafeBackupService.exe found
			// next to the tests.
			Assert.Equal(System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLsafeBackupService.exe")).Version, version);
			Assert.Equal(SQLsafeProductType.Lite, config.ProductType);
			Assert.Equal(Environment.MachineName, metrics.MachineName);
		}

		[Fact]
		public void TestsFileAccessAndExistence()
		{
			string existing = Path.Combine(agent.Folder, "existing.safe");
			File.WriteAllText(existing, "x");
			string missing = Path.Combine(agent.Folder, "nowhere", "missing.safe");
			IBackupRemotable remote = agent.Agent;

			// A backup to a file not yet present in an existing folder is accepted.
			Assert.Equal(TestFileAccessResult.Success, remote.TestFileAccess(OperationType.Backup, Path.Combine(agent.Folder, "new.safe"), StorageDevice.Disk, null, null, 1, "srv", "inst"));
			Assert.Equal(TestFileAccessResult.Success, remote.TestFileAccess(OperationType.Restore, existing, StorageDevice.Disk, null, null, 1, "srv", "inst"));
			Assert.Equal(TestFileAccessResult.FailedFileNotFound, remote.TestFileAccess(OperationType.Backup, missing, StorageDevice.Disk, null, null, 1, "srv", "inst"));
			Assert.Equal(TestFileAccessResult.FailedFileNotFound, remote.TestFileAccess(OperationType.Restore, missing, StorageDevice.Disk, null, null, 1, "srv", "inst"));
			// A folder given as the archive path is told apart from a missing file.
			Assert.Equal(TestFileAccessResult.FailedIsDirectory, remote.TestFileAccess(OperationType.Backup, agent.Folder, StorageDevice.Disk, null, null, 1, "srv", "inst"));
			// An empty path makes the remote call throw, and the exception reaches the caller
			// through remoting.
			Assert.ThrowsAny<Exception>(() => remote.TestFileAccess(OperationType.Restore, "", StorageDevice.Disk, null, null, 1, "srv", "inst"));
			// Testing access for a backup must leave no temporary file behind.
			Assert.False(File.Exists(Path.Combine(agent.Folder, "new.safe.tmp")));

			// One answer per path, the single path first and then the list in order: existing,
			// missing and empty give true, false, false.
			Assert.Equal(new List<bool> { true, false, false }, remote.TestFileExists(existing, new List<string> { missing, "" }, null, null));
		}

		[Fact]
		public void ReadsBackupSetMetadataFromArchives()
		{
			string path = Path.Combine(agent.Folder, "set.safe");
			Guid set = Guid.NewGuid();
			TestArchive.Write(path, @"SRV\INST", "Sales", BackupType.Full, set, "nightly", new DateTime(2024, 5, 6, 7, 8, 9), 0);

			// The single-file overload yields exactly one header for an archive holding one set.
			IList<BackupSetHeader> headers = agent.Agent.GetBackupSetMetadata(path, true, null, null);
			Assert.Equal(set, Assert.Single(headers).BackupSetGuid);
			Assert.Equal("nightly", headers[0].BackupSetName);
			// The list overload also reports which archive each set came from.
			IList<BackupSetHeaderWithArchive> withArchives = agent.Agent.GetBackupSetMetadata(new List<string> { path }, true, true, null, null);
			Assert.Equal(set, Assert.Single(withArchives).SetHeader.BackupSetGuid);
			Assert.Equal(path, withArchives[0].BackupArchiveFilename);
			// No test shown creates this path, so the call meets a missing file and is expected to
			// throw.
			Assert.ThrowsAny<Exception>(() => agent.Agent.GetBackupSetMetadata(Path.Combine(agent.Folder, "existing-not-an-archive"), true, null, null));
		}

		[Fact]
		public void RefusesLicenseKeysAndExpiredTrial()
		{
			string message;
			// A key of this form is refused, with the invalid-or-expired wording in the message.
			Assert.False(agent.Agent.License(@"SRV\INST", "AAAA-BBBB-CCCC-DDDD", out message));
			Assert.Contains("License is invalid or expired", message);
			// Lite may take an enterprise trial, but no trial key can be made here (the licence
			// library reads and makes no key), so the trial is refused too.
			Assert.False(agent.Agent.License(@"SRV\INST", "trial", out message));
			Assert.StartsWith(@"Failed to update backup agent on SRV\INST with license key trial.", message);
			// After both refusals the manager holds no licence data for the instance.
			Assert.Null(agent.Manager.GetLicenseData(@"SRV\INST"));
		}

		[Fact]
		public void QueuedOperationEndsUnlicensedAndAbortOfUnknownOperationIsHarmless()
		{
			BackupOperationConfig config = new BackupOperationConfig();
			config.BackupServer = "SRV";
			config.SqlServerInstanceName = "INST";
			config.DatabaseName = "Sales";
			config.BackupFilename = Path.Combine(agent.Folder, "sales.safe");
			SimpleProgressOperationStatus[] submitted;
			// The batch returns one submitted status per config, carrying the operation's guid.
			agent.Agent.SubmitOperationBatch(new List<OperationConfig> { config }, out submitted);
			Guid id = Assert.Single(submitted).OperationGuid;

			SimpleProgressOperationStatus status = null;
			// Polls for up to 20 seconds until the operation has left both the queued and the
			// running state.
			Assert.True(RunningBackupAgent.WaitFor(delegate
			{
				status = Assert.Single(agent.Agent.QueryOperationStatus(new[] { id }, TimeSpan.Zero));
				return status.StatusCode != OperationStatusCode.OperationQueued && status.StatusCode != OperationStatusCode.OperationRunning;
			}, TimeSpan.FromSeconds(20)));
			Assert.Equal(OperationStatusCode.OperationErrored, status.StatusCode);
			Assert.Contains("No valid license", status.ResultText);
			// The listing of all operations must also contain the finished one.
			Assert.Contains(agent.Agent.QueryOperationStatus(TimeSpan.Zero), s => s.OperationGuid == id);

			// Aborting an operation that has already ended, and one that never existed, must not
			// throw. The ended operation's status must also stay errored.
			agent.Agent.AbortOperation(id);
			agent.Agent.AbortOperation(Guid.NewGuid());
			Assert.Equal(OperationStatusCode.OperationErrored, agent.Agent.QueryOperationStatus(new[] { id }, TimeSpan.Zero)[0].StatusCode);
		}

		[Fact]
		public void UpdateInstanceDatabaseListsSendsTheInstanceDatabases()
		{
			// The fixture is shared, so statuses from earlier calls may already be there; counting
			// first lets the test pick the first new one at index before.
			int before = agent.Statuses.Received<InstanceDatabaseListStatus>().Count;
			agent.Agent.UpdateInstanceDatabaseLists();
			Assert.True(RunningBackupAgent.WaitFor(() => agent.Statuses.Received<InstanceDatabaseListStatus>().Count > before, TimeSpan.FromSeconds(30)));
			InstanceDatabaseListStatus status = agent.Statuses.Received<InstanceDatabaseListStatus>()[before];
			List<string> databases = Assert.Single(status.InstanceDatabaseLists).Value;
			Assert.Contains("master", databases);
			Assert.Contains(TestDatabase.Repository, databases);
		}

		[Fact]
		public void AnswersFipsAndDeleteList()
		{
			Assert.False(agent.Agent.IsFipsEnabled());
			List<string> files;
			// With a null target the agent answers false and gives no file list.
			Assert.False(agent.Agent.GetDeleteList(null, DateTime.Now, out files));
			Assert.Null(files);
		}
	}
}
