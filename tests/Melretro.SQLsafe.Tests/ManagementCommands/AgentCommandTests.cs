using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Tests.BackupAgent;
using Xunit;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>
	/// The management commands that reach a backup agent, run as the console runs them against
	/// the agent started by <see cref="RunningBackupAgent"/>. Not in parallel with other tests: one
	/// process can publish only one status receiver for its agents at a time.
	/// </summary>
	[Collection(AgentCommandsCollection.Name)]
	public sealed class AgentCommandTests : IClassFixture<RunningBackupAgent>, IDisposable
	{
		private const string AgentHost = "127.0.0.1";
		private readonly RunningBackupAgent agent;
		private readonly int consolePort;

		public AgentCommandTests(RunningBackupAgent agent)
		{
			this.agent = agent;
			// The commands find agents on the port the console's registry names (read once per
			// process into ServicePorts); this test's agent listens on a free port of its own.
			consolePort = ServicePorts.Instance.BackupServerTcpPort;
			SetConsoleAgentPort(agent.Port);
		}

		public void Dispose()
		{
			SetConsoleAgentPort(consolePort);
		}

		[Fact]
		public void BackupAndRestoreCommandsSubmitTheirBatchesToTheAgent()
		{
			BackupOperationConfig backup = Backup(AgentHost);
			RestoreOperationConfig restore = new RestoreOperationConfig();
			restore.BackupServer = AgentHost;
			restore.SqlServerInstanceName = "INST";
			restore.DatabaseName = "restore" + Guid.NewGuid().ToString("N");
			restore.BackupFilename = Path.Combine(agent.Folder, "sales.safe");

			BackupCommand backupCommand = new BackupCommand();
			StateRecorder backupStates = new StateRecorder();
			backupCommand.StateChanged += backupStates.OnStateChanged;
			backupCommand.AddConfig(backup);
			backupCommand.Execute();

			RestoreCommand restoreCommand = new RestoreCommand();
			StateRecorder restoreStates = new StateRecorder();
			restoreCommand.StateChanged += restoreStates.OnStateChanged;
			restoreCommand.AddConfig(restore);
			restoreCommand.ExecuteAsync();

			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Completed }, backupStates.Categories);
			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Completed }, restoreStates.Categories);
			// The agent runs both and reports them (they end unlicensed here, the licence stand-in refusing every key).
			Assert.True(RunningBackupAgent.WaitFor(() => Reported(backup.DatabaseName) && Reported(restore.DatabaseName), TimeSpan.FromSeconds(30)));
		}

		[Fact]
		public void ABackupBatchStopsAtTheFirstAgentThatFailsAndReportsIt_ARestoreBatchReportsItToo()
		{
			BackupOperationConfig unreachable = Backup("no-such-agent.invalid");
			BackupOperationConfig reachable = Backup(AgentHost);
			BackupCommand command = new BackupCommand();
			StateRecorder states = new StateRecorder();
			command.StateChanged += states.OnStateChanged;
			command.AddConfig(unreachable);
			command.AddConfig(reachable);

			command.Execute();

			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Failed }, states.Categories);
			Assert.False(string.IsNullOrEmpty(command.State.Message));
			Assert.False(RunningBackupAgent.WaitFor(() => Reported(reachable.DatabaseName), TimeSpan.FromSeconds(5)));

			// A restore batch that no agent takes ends Failed as well, with the console's log open.
			Logger.Initialize(Logger.EventApplication.ManagementConsole, "SQLsafeTests", false, false, false);
			RestoreOperationConfig restore = new RestoreOperationConfig();
			restore.BackupServer = unreachable.BackupServer;
			RestoreCommand restoreCommand = new RestoreCommand();
			StateRecorder restoreStates = new StateRecorder();
			restoreCommand.StateChanged += restoreStates.OnStateChanged;
			restoreCommand.AddConfig(restore);
			restoreCommand.Execute();
			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Failed }, restoreStates.Categories);
		}

		[Fact]
		public void CancelOperationCommandAbortsOperationsOnTheAgent()
		{
			// The licence stand-in refuses every key, so the agent ends each operation as soon as it
			// is submitted: the abort reaches the agent for an ended operation and an unknown one.
			SimpleProgressOperationStatus[] submitted;
			agent.Agent.SubmitOperationBatch(new List<OperationConfig> { Backup(AgentHost) }, out submitted);
			Guid operation = submitted.Single().OperationGuid;

			CancelOperationCommand command = new CancelOperationCommand(AgentHost);
			StateRecorder states = new StateRecorder();
			command.StateChanged += states.OnStateChanged;
			command.OperationGuids = new[] { operation, Guid.NewGuid() };
			command.Execute();

			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Completed }, states.Categories);
			Assert.Equal(OperationStatusCode.OperationErrored, agent.Agent.QueryOperationStatus(new[] { operation }, TimeSpan.Zero).Single().StatusCode);

			// Without an agent the command reports Failed, and Failed stays its last state.
			CancelOperationCommand nowhere = new CancelOperationCommand("");
			StateRecorder nowhereStates = new StateRecorder();
			nowhere.StateChanged += nowhereStates.OnStateChanged;
			nowhere.OperationGuids = new[] { operation };
			nowhere.Execute();
			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Failed }, nowhereStates.Categories);
		}

		[Fact]
		public void FileAccessAndExistenceAreTestedByTheAgent()
		{
			string existing = Path.Combine(agent.Folder, "existing.safe");
			File.WriteAllText(existing, "x");

			Assert.Equal(TestFileAccessCommandResult.Success, TestAccess(OperationType.Restore, existing));
			Assert.Equal(TestFileAccessCommandResult.FileNotFound, TestAccess(OperationType.Restore, Path.Combine(agent.Folder, "missing.safe")));
			Assert.Equal(TestFileAccessCommandResult.FileNotSpecified, TestAccess(OperationType.Backup, agent.Folder));

			Assert.True(TestExists(existing));
			Assert.False(TestExists(Path.Combine(agent.Folder, "missing.safe")));
		}

		[Fact]
		public void BackupSetHeadersAreReadThroughTheAgent()
		{
			string archive = Path.Combine(agent.Folder, "sales.safe");
			Guid set = Guid.NewGuid();
			TestArchive.Write(archive, @"SRV\INST", "Sales", BackupType.Full, set, "nightly", new DateTime(2026, 11, 2, 23, 0, 0), 0);

			IList<BackupSetHeaderWithArchive> headers = ImportBackupSetMetadataModel.GetBackupSetHeaders(new[] { archive }, AgentHost, true);

			Assert.Equal(set, headers.Single().SetHeader.BackupSetGuid);
			Assert.Equal("Sales", headers[0].SetHeader.Database);
			Assert.Equal(archive, headers[0].BackupArchiveFilename);
		}

		private TestFileAccessCommandResult TestAccess(OperationType operationType, string filename)
		{
			TestFileAccessCommand command = new TestFileAccessCommand(AgentHost);
			command.OperationType = operationType;
			command.Filename = filename;
			command.StorageDevice = StorageDevice.Disk;
			command.Ordinal = 1;
			TestFileAccessCommandResult result;
			command.Execute(out result);
			Assert.Equal(CommandStateCategory.Completed, command.State.Category);
			return result;
		}

		private bool TestExists(string filename)
		{
			TestFileExistsCommand command = new TestFileExistsCommand(AgentHost);
			command.Filename = filename;
			command.StorageDevice = StorageDevice.Disk;
			bool exists;
			command.Execute(out exists);
			Assert.Equal(CommandStateCategory.Completed, command.State.Category);
			return exists;
		}

		private BackupOperationConfig Backup(string server)
		{
			BackupOperationConfig config = new BackupOperationConfig();
			config.BackupServer = server;
			config.SqlServerInstanceName = "INST";
			config.DatabaseName = "backup" + Guid.NewGuid().ToString("N");
			config.BackupFilename = Path.Combine(agent.Folder, config.DatabaseName + ".safe");
			return config;
		}

		/// <summary>Whether the agent has sent a status of an operation on the database.</summary>
		private bool Reported(string database)
		{
			return agent.Statuses.Received<OperationStatus>().Any(s =>
				(s is StartOperationStatus && ((StartOperationStatus) s).DatabaseName == database) ||
				(s is EndOperationStatus && ((EndOperationStatus) s).DatabaseName == database));
		}

		private static void SetConsoleAgentPort(int port)
		{
			typeof(ServicePorts).GetField("backupPort", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ServicePorts.Instance, port);
		}
	}

	[CollectionDefinition(Name, DisableParallelization = true)]
	public sealed class AgentCommandsCollection
	{
		public const string Name = "Management commands against a running backup agent";
	}
}
