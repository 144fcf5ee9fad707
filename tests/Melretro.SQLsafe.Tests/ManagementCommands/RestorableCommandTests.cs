/*
 * Stores backup and restore statuses through a CommandsRepository and checks what the restore
 * commands build from them. Each test chains the commands in the order a restore takes: instances,
 * then the databases of an instance id, then the backup sets of a database id from a start time,
 * and last the stripes and files of one set. Each row written is either expected in a list or
 * written so that the list must leave it out.
 */
using System;
using System.Linq;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>
	/// What a restore can start from: the GetRestorable*Command lists over backups the status
	/// writer stored.
	/// </summary>
	public class RestorableCommandTests
	{
		/// <summary>
		/// xUnit constructs the class again for each fact, so each test gets its own
		/// CommandsRepository object.
		/// </summary>
		private readonly CommandsRepository repository = new CommandsRepository();

		[Fact]
		public void RestorableListsHoldSuccessfulBackupsWhoseArchivesRemain()
		{
			// Five hours back puts the full backup at start and the log at start plus one hour,
			// both after the From of one day earlier.
			DateTime start = DateTime.UtcNow.AddHours(-5);
			// The callback adds a second stripe and two database files to the full backup's
			// status; PopulateExtendedInformation brings them back below.
			StartOperationStatus full = repository.Write("SQL1", "sales", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, start, s =>
			{
				s.StripedBackupFiles.Add(@"D:\Backups\sales.2.safe");
				s.DatabaseFiles.Add(new DatabaseFile("PRIMARY", "sales", @"C:\Data\sales.mdf", DatabaseFileType.Data));
				s.DatabaseFiles.Add(new DatabaseFile(null, "sales_log", @"C:\Data\sales.ldf", DatabaseFileType.Log));
			});
			StartOperationStatus log = repository.Write("SQL1", "sales", OperationType.Backup, BackupType.Log, OperationStatusCode.Success, start.AddHours(1));
			// Each of these is left out of the lists: a failed backup, a restore, a backup whose
			// archive was deleted, and SQL2, whose only backup failed. That leaves sales on SQL1
			// alone, so Single holds.
			repository.Write("SQL1", "failed", OperationType.Backup, BackupType.Full, OperationStatusCode.Error, start);
			repository.Write("SQL1", "restored", OperationType.Restore, BackupType.Full, OperationStatusCode.Success, start);
			string gone = repository.Write("SQL1", "gone", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, start).BackupFilename;
			repository.DeleteArchive(gone);
			repository.Write("SQL2", "other", OperationType.Backup, BackupType.Full, OperationStatusCode.Error, start);

			GetRestorableInstancesCommand instances = new GetRestorableInstancesCommand(repository);
			StateRecorder recorder = new StateRecorder();
			instances.StateChanged += recorder.OnStateChanged;
			instances.Execute();
			Assert.Equal(new[] { CommandStateCategory.Executing, CommandStateCategory.Completed }, recorder.Categories);
			RestorableInstanceInfo instance = instances.Instances.Single(i => i.ServerName == repository.ServerName);
			// The instance name joins the repository's server name and the instance written, here
			// ServerName\SQL1.
			Assert.Equal(repository.ServerName + @"\SQL1", instance.InstanceName);

			GetRestorableDatabasesCommand databases = new GetRestorableDatabasesCommand(repository, instance.InstanceId, RestoreType.Database);
			databases.Execute();
			Assert.Equal(CommandStateCategory.Completed, databases.State.Category);
			RestorableDatabaseInfo sales = databases.Databases.Single();
			Assert.Equal("sales", sales.Name);

			GetRestorableBackupSetsCommand backupSets = new GetRestorableBackupSetsCommand(repository);
			backupSets.DatabaseId = sales.DatabaseId;
			backupSets.From = start.AddDays(-1);
			backupSets.Execute();
			Assert.Equal(CommandStateCategory.Completed, backupSets.State.Category);
			// The sets come back in start order: the full backup, then the log backup an hour
			// later.
			Assert.Equal(new[] { full.BackupSetGuid, log.BackupSetGuid }, backupSets.Backupsets.Select(b => b.BackupSetGuid).ToArray());
			Assert.Equal(BackupType.Log, backupSets.Backupsets[1].BackupType);

			// The restore wizard then fills in the archive stripes and database files of a set.
			RestorableDatabaseBackupsetInfo fullSet = backupSets.Backupsets[0];
			new RestorableBackupsetsModel(repository).PopulateExtendedInformation(fullSet);
			// The set's own backup file comes first, then the stripe the callback added.
			Assert.Equal(new[] { full.BackupFilename, @"D:\Backups\sales.2.safe" }, fullSet.Filenames.ToArray());
			Assert.Equal(new[] { "sales", "sales_log" }, fullSet.Files.Select(f => f.LogicalFilename).ToArray());

			// Instant restore refuses a set that a TSM server holds, not one on disk.
			sales.AddBackupSetRange(backupSets.Backupsets);
			fullSet.Enabled = true;
			// The mask keeps only the TSM flag, so no other reason the feature may be unavailable
			// changes this check.
			Assert.Equal(InstantRestoreFeatureStatus.Available, sales.GetInstantRestoreFeatureStatus() & InstantRestoreFeatureStatus.NotSupportedTSM);
			fullSet.Storage = StorageDevice.TSM;
			Assert.Equal(InstantRestoreFeatureStatus.NotSupportedTSM, sales.GetInstantRestoreFeatureStatus() & InstantRestoreFeatureStatus.NotSupportedTSM);

			// With From at start plus 30 minutes, the full backup (at start) is too early and the
			// log backup (start plus one hour) is the only set left.
			backupSets.From = start.AddMinutes(30);
			backupSets.Execute();
			Assert.Equal(new[] { log.BackupSetGuid }, backupSets.Backupsets.Select(b => b.BackupSetGuid).ToArray());
		}

		[Fact]
		public void FileRestoreListsTheDatabaseFilesOfEachBackup()
		{
			DateTime start = DateTime.UtcNow.AddHours(-5);
			repository.Write("SQL1", "sales", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, start, s =>
			{
				s.DatabaseFiles.Add(new DatabaseFile("PRIMARY", "sales", @"C:\Data\sales.mdf", DatabaseFileType.Data));
				s.DatabaseFiles.Add(new DatabaseFile("ARCHIVE", "sales_2019", @"C:\Data\sales_2019.ndf", DatabaseFileType.Data));
			});
			// This backup has no database files, so the file restore list leaves it out and sales
			// stays the single database.
			repository.Write("SQL1", "nofiles", OperationType.Backup, BackupType.Full, OperationStatusCode.Success, start);

			GetRestorableDatabasesCommand databases = new GetRestorableDatabasesCommand(repository, repository.InstanceId("SQL1"), RestoreType.File);
			databases.Execute();
			RestorableDatabaseInfo sales = databases.Databases.Single();
			Assert.Equal("sales", sales.Name);

			GetRestorableBackupSetsCommand backupSets = new GetRestorableBackupSetsCommand(repository);
			backupSets.DatabaseId = sales.DatabaseId;
			backupSets.From = start.AddDays(-1);
			backupSets.RestoreType = RestoreType.File;
			backupSets.Execute();
			Assert.Equal(CommandStateCategory.Completed, backupSets.State.Category);
			// In a file restore each set carries a single database file, so the two-file full
			// backup gives two entries; they are sorted because the test does not fix their order.
			Assert.Equal(new[] { "ARCHIVE", "PRIMARY" },
				backupSets.Backupsets.Select(b => b.Files.Single().FileGroupName).OrderBy(g => g).ToArray());
		}
	}
}
