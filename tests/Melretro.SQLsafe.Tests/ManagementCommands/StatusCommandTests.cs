/*
 * Tests GetOperationStatusCommand over operations stored directly with the status writer, and the
 * details of one of its rows. Each test writes operations for instances SQL1 and SQL2 under its
 * own repository's server name, then queries through Run. Run builds a ServerStatusFilter, lets
 * the test adjust it, runs the command, checks that it went Executing and then Succeeded, and
 * keeps only this server's rows. The filter's IdClass picks the view the tests use: 'T' for today,
 * 'D' for databases, 'I' for instances and 'P' for a policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>
	/// The status list (GetOperationStatusCommand) and a row's details, over operations the status
	/// writer stored, run as the console runs them.
	/// </summary>
	public class StatusCommandTests
	{
		private readonly CommandsRepository repository = new CommandsRepository();

		[Fact]
		public void StatusListShowsTheOperationsOfTodayADatabaseAnInstanceAndAPolicy()
		{
			// Ten minutes back keeps the operations in today's list, and their two-minute end
			// times still lie before now.
			DateTime now = DateTime.UtcNow.AddMinutes(-10);
			Guid policyGuid;
			int policyId = repository.AddPolicy(out policyGuid);
			// Only this operation carries the new policy's GUID, so the 'P' query below returns
			// sales alone.
			repository.Write("SQL1", "sales", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, now, s => s.PolicyGuid = policyGuid);
			// Three days old, this log backup is missing from today's list but still shows under
			// the database and instance views.
			repository.Write("SQL1", "sales", OperationType.Backup, BackupType.Log, OperationStatusCode.Error, now.AddDays(-3));
			// Executing is a pending code, so only a start status is written and the row is still
			// active.
			repository.Write("SQL1", "hr", OperationType.Restore, BackupType.Full, OperationStatusCode.Executing, now);
			repository.Write("SQL2", "stock", OperationType.Backup, BackupType.Differential, OperationStatusCode.Success, now);

			// Today's list holds hr, the recent sales full backup and stock from both instances,
			// but not the old log backup.
			ServerStatusItem[] today = Run('T', null, 0);
			Assert.Equal(new[] { "hr", "sales", "stock" }, today.Select(i => i.Database).OrderBy(d => d).ToArray());
			ServerStatusItem sales = today.Single(i => i.Database == "sales");
			// The instance column shows the server and instance joined by a backslash.
			Assert.Equal(repository.ServerName + @"\SQL1", sales.Instance);
			Assert.Equal(BackupType.Full, sales.BackupType);
			Assert.Same(SpecialProgressValue.Success, sales.Progress);
			Assert.True(today.Single(i => i.Database == "hr").IsActive());

			int salesId = repository.DatabaseId("SQL1", "sales");
			// The database view holds both sales operations, the newer full backup before the
			// older log backup.
			Assert.Equal(new[] { BackupType.Full, BackupType.Log },
				Run('D', new[] { salesId }, 0).Select(i => i.BackupType).ToArray());
			// The instance view covers SQL1 only: hr and both sales rows, but not stock on SQL2.
			Assert.Equal(new[] { "hr", "sales", "sales" },
				Run('I', new[] { repository.InstanceId("SQL1") }, 0).Select(i => i.Database).OrderBy(d => d).ToArray());
			Assert.Equal(new[] { "sales" }, Run('P', null, policyId).Select(i => i.Database).ToArray());
		}

		[Fact]
		public void StatusFilterHidesUncheckedStatusesBackupTypesAndDeletedArchives()
		{
			DateTime now = DateTime.UtcNow.AddMinutes(-10);
			repository.Write("SQL1", "failed", OperationType.Backup, BackupType.Full, OperationStatusCode.Error, now);
			repository.Write("SQL1", "log", OperationType.Backup, BackupType.Log, OperationStatusCode.Success, now);
			// Write returns the start status, whose file name is the one DeleteArchive then
			// records as deleted.
			string archive = repository.Write("SQL1", "gone", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, now).BackupFilename;
			repository.DeleteArchive(archive);
			int[] instance = { repository.InstanceId("SQL1") };

			ServerStatusItem[] all = Run('I', instance, 0);
			Assert.Equal(3, all.Length);
			// The deleted archive's operation still appears, with its progress marked Deleted.
			Assert.Same(SpecialProgressValue.Deleted, all.Single(i => i.Database == "gone").Progress);

			// Each of the three rows is hidden by one flag: the failed backup by ShowError, the
			// log backup by ShowLogBackup and the deleted archive by ShowDeleted.
			ServerStatusItem[] shown = Run('I', instance, 0, f =>
			{
				f.ShowError = false;
				f.ShowLogBackup = false;
				f.ShowDeleted = false;
			});
			Assert.Empty(shown);

			// MaxItemsReturned caps the row count: set to 1, only one of the three rows comes
			// back.
			Assert.Single(Run('I', instance, 0, f => f.MaxItemsReturned = 1));
		}

		[Fact]
		public void RowDetailsReadTheArchivesBackupSetAndResultOfAnOperation()
		{
			// The operation ends with Error and result text "disk full"; the callback adds
			// storage, set name, description and extra striped and mirrored files.
			StartOperationStatus start = repository.Write("SQL1", "sales", OperationType.Backup, BackupType.Full, OperationStatusCode.Error,
				DateTime.UtcNow.AddMinutes(-10), s =>
				{
					s.Storage = StorageDevice.ClassicServer;
					// Pipe-separated name=value pairs, which the details expose as a dictionary
					// keyed by name.
					s.StorageOptions = "server=vault|port=5166";
					s.BackupSetName = "nightly";
					s.BackupSetDescription = "sales full";
					s.StripedBackupFiles.Add(@"D:\Backups\sales.2.safe");
					s.MirroredBackupFiles.Add(@"E:\Mirror\sales.safe");
				}, "disk full");

			ServerStatusItem item = Run('I', new[] { repository.InstanceId("SQL1") }, 0).Single();
			Assert.Equal(StorageDevice.ClassicServer, item.Details.StorageDevice);
			// The storage device is already in the row; the files, name and description are
			// checked after RefreshDetails reads them from the repository.
			item.Details.RefreshDetails(repository);

			// The main backup file comes first, then the striped file and then the mirrored file.
			Assert.Equal(new[] { start.BackupFilename, @"D:\Backups\sales.2.safe", @"E:\Mirror\sales.safe" }, item.Details.Files);
			Assert.Equal("nightly", item.Details.Name);
			Assert.Equal("sales full", item.Details.Description);
			Assert.Equal("vault", item.Details.StorageOptions["server"]);
			Assert.Equal("5166", item.Details.StorageOptions["port"]);
			Assert.Equal("disk full", item.ResultText);
		}

		/// <summary>Runs the command as the console's status views do, and checks its states.</summary>
		private ServerStatusItem[] Run(char idClass, int[] ids, int policyId, Action<ServerStatusFilter> setUp = null)
		{
			ServerStatusFilter filter = new ServerStatusFilter();
			// Starts from the largest row count, so every row is returned unless the test's setUp
			// lowers it.
			filter.MaxItemsReturned = ServerStatusFilter.MaxNumRows;
			filter.IdClass = idClass;
			// A null id list becomes an empty array, as the 'T' and 'P' views pass none.
			filter.Ids = ids ?? new int[0];
			filter.PolicyUID = policyId;
			if (setUp != null)
			{
				setUp(filter);
			}

			GetOperationStatusCommand command = new GetOperationStatusCommand();
			StateRecorder recorder = new StateRecorder();
			command.StateChanged += recorder.OnStateChanged;
			command.Repository = repository;
			command.Filter = filter;
			command.Execute();

			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Succeeded }, recorder.Categories);
			// The today list holds every server's operations: keep this test's own.
			return command.StatusItems.Where(i => i.Server == repository.ServerName).ToArray();
		}
	}
}
