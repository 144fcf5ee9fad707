/*
 * Checks that OperationStatusFactory builds the right record type, with fields copied from an
 * engine operation, for each status type, and that StatusManager keeps queued records on disk
 * across Shutdown and Initialize. The queue test runs in a child process with the shared path in a
 * private folder, and each Initialize there is paired with a Shutdown before the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Microsoft.Win32;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Status records built by OperationStatusFactory and queued by StatusManager.</summary>
	public class StatusTests
	{
		/// <summary>
		/// A full backup with one extra striped file, a padded CLI script and an end time three
		/// minutes after the start.
		/// </summary>
		static EngineOperationConfig NewOperation()
		{
			var backup = new BackupOperationConfig { BackupServer = "DBHOST", SqlServerInstanceName = "SALES", DatabaseName = "Sales",
				BackupFilename = @"C:\bk\sales.safe", BackupType = BackupType.Full, BackupSetName = "Nightly" };
			backup.StripedBackupFiles.Add(@"D:\bk\sales-2.safe");
			var engine = new EngineOperationConfig(backup, new BackupServiceConfig());
			// The spaces and CRLF around the script are trimmed in the Start record.
			engine.CliScript = " Backup Sales C:\\bk\\sales.safe \r\n";
			engine.EndTime = engine.StartTime.AddMinutes(3);
			return engine;
		}

		[Fact]
		public void RecordsAreBuiltForEachStatusTheEngineReports()
		{
			EngineOperationConfig engine = NewOperation();

			var start = Assert.IsType<StartOperationStatus>(OperationStatusFactory.Create(OperationStatusType.Start, engine));
			Assert.Equal("Sales", start.DatabaseName);
			Assert.Equal(@"C:\bk\sales.safe", start.BackupFilename);
			Assert.Equal(new[] { @"D:\bk\sales-2.safe" }, start.StripedBackupFiles);
			Assert.Equal("Backup Sales C:\\bk\\sales.safe", start.Script);
			Assert.Equal("Nightly", start.BackupSetName);
			Assert.Equal(engine.OperationGuid, start.OperationGuid);
			// The Start record holds the start time in UTC.
			Assert.Equal(engine.StartTime.ToUniversalTime(), start.StartTime);

			var end = Assert.IsType<EndOperationStatus>(OperationStatusFactory.Create(OperationStatusType.End, engine));
			Assert.Equal(engine.OperationGuid, end.OperationGuid);
			// The three-minute duration carries over to the End record.
			Assert.Equal(TimeSpan.FromMinutes(3), end.EndTime - end.StartTime);
			Assert.Equal(OperationType.Backup, end.OperationType);

			// The agent's immediate status of a submitted operation.
			var check = Assert.IsType<QueueOperationStatus>(OperationStatusFactory.Create(OperationStatusType.StatusCheck, engine));
			// A status check produces a QueueOperationStatus for the same operation.
			Assert.Equal(engine.OperationGuid, check.OperationGuid);
			// A Queue record leaves BackupFilename null.
			Assert.Null(Assert.IsType<QueueOperationStatus>(OperationStatusFactory.Create(OperationStatusType.Queue, engine)).BackupFilename);

			// Every status type yields a record for a backup operation.
			foreach (OperationStatusType type in Enum.GetValues(typeof(OperationStatusType)))
				Assert.NotNull(OperationStatusFactory.Create(type, engine));
			var restore = new EngineOperationConfig(new RestoreOperationConfig { DatabaseName = "Sales" }, new BackupServiceConfig());
			// DeleteBackupArchives is refused for a restore, and a null operation is refused for
			// any type.
			Assert.Throws<SQLsafeException>(() => OperationStatusFactory.Create(OperationStatusType.DeleteBackupArchives, restore));
			Assert.Throws<SQLsafeException>(() => OperationStatusFactory.Create(OperationStatusType.Start, null));
		}

		[Fact]
		public void DurableQueueSurvivesARestart()
		{
			// Outside the child process the test returns at once.
			if (!ChildProcess.InChild(GetType())) return;
			using (RegistryKey root = Registry.LocalMachine.CreateSubKey(@"Software\Melretro\SQLsafe"))
				root.SetValue("Shared Path", ChildProcess.RegistryFolder);
			Logger.Initialize(Logger.EventApplication.BackupService, "SQLsafeBackupService", false, false, false);
			var config = new BackupServiceConfig();
			EngineOperationConfig engine = NewOperation();

			StatusManager.Initialize(config, true);
			StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.Start, engine));
			// The list overload queues records as well.
			StatusManager.EnqueueStatus(new List<OperationStatus> { OperationStatusFactory.Create(OperationStatusType.End, engine) });
			StatusManager.Shutdown();
			// Shutdown leaves the status cache folder in place.
			Assert.True(Directory.Exists(config.StatusCacheDir));

			StatusManager.Initialize(config, true);
			// After a restart both records are loaded again from the cache.
			Assert.Equal(2, StatusManager.Count());
			// Records come back in the order they were queued, Start first.
			var start = Assert.IsType<StartOperationStatus>(StatusManager.DequeueStatus());
			Assert.Equal(engine.OperationGuid, start.OperationGuid);
			// The batch holds only the remaining End record.
			Assert.IsType<EndOperationStatus>(Assert.Single(StatusManager.DequeueStatusBatch()));
			Assert.True(StatusManager.QueueEmpty());
			// Dequeuing from an empty queue throws.
			Assert.Throws<SQLsafeException>(() => StatusManager.DequeueStatus());
			StatusManager.Shutdown();

			StatusManager.Initialize(config, true);
			// Dequeued records do not come back after a restart.
			Assert.Equal(0, StatusManager.Count());
			StatusManager.Shutdown();
		}
	}
}
