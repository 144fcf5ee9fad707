/*
 * Tests that importing backup archives writes their backup sets to the repository as completed
 * backups, and writes either all of them or none. Each test writes archives into its own temporary
 * folder through TestArchive, naming this test's server, reads their headers with
 * ImportBackupSetMetadataModel and runs ImportBackupSetMetaDataCommand through Import, which
 * checks that the command went Executing and then to the expected final category. Results are read
 * back through the restore commands in turn: the server's instance, then its one database, then
 * that database's backup sets. The folder is created in the constructor and removed with its
 * contents in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.ManagementCommands
{
	/// <summary>
	/// Importing archives into the repository as the console's import dialog does: read the
	/// backup set headers of the chosen files (ImportBackupSetMetadataModel.GetBackupSetHeaders),
	/// then submit them (ImportBackupSetMetaDataCommand).
	/// </summary>
	public class ImportCommandTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new test class instance for each test, so each test has its own server
		/// name and does not see another test's rows.
		/// </summary>
		private readonly CommandsRepository repository = new CommandsRepository();
		private readonly string folder = Path.Combine(Path.GetTempPath(), "cmds-import-" + Guid.NewGuid().ToString("N"));

		public ImportCommandTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void ImportRecordsEachArchivedBackupSetOnceAsACompletedBackup()
		{
			Guid fullGuid = Guid.NewGuid(), logGuid = Guid.NewGuid();
			string full = Archive("sales_full.safe", BackupType.Full, fullGuid, "sales full", new DateTime(2026, 11, 2, 23, 0, 0));
			string log = Archive("sales_log.safe", BackupType.Log, logGuid, "sales log", new DateTime(2026, 11, 3, 1, 0, 0));

			// Headers come back in the order the files were given, so headers[0] belongs to the
			// full backup.
			IList<BackupSetHeaderWithArchive> headers = ImportBackupSetMetadataModel.GetBackupSetHeaders(new[] { full, log }, null, true);
			Assert.Equal(new[] { "sales", "sales" }, headers.Select(h => h.SetHeader.Database).ToArray());
			Assert.Equal(full, headers[0].BackupArchiveFilename);

			Import(headers);
			// Importing the full backup a second time must not add a row: the check below expects
			// exactly the two sets.
			Import(headers.Take(1));

			RestorableDatabaseBackupsetInfo[] sets = RestorableBackupSets();
			Assert.Equal(new[] { fullGuid, logGuid }, sets.Select(s => s.BackupSetGuid).ToArray());
			Assert.Equal("sales full", sets[0].BackupSetName);
			// The archive holds the server's local time, 5 hours behind UTC (-20 quarter hours).
			Assert.Equal(new DateTime(2026, 11, 3, 4, 0, 0), sets[0].StartTime.ToUniversalTime());
			// The set's file names are read after PopulateExtendedInformation fills in its
			// extended information from the repository.
			new RestorableBackupsetsModel(repository).PopulateExtendedInformation(sets[1]);
			Assert.Equal(new[] { log }, sets[1].Filenames.ToArray());
		}

		[Fact]
		public void ReadingHeadersRejectsAFileThatIsNoArchive()
		{
			string notAnArchive = Path.Combine(folder, "notes.txt");
			File.WriteAllText(notAnArchive, "not a backup archive");

			// A text file has no archive header, so reading headers throws with a message saying
			// the file is no valid archive.
			SQLsafeException error = Assert.Throws<SQLsafeException>(() =>
				ImportBackupSetMetadataModel.GetBackupSetHeaders(new[] { notAnArchive }, null, true));
			Assert.Contains("not be a valid SQLsafe backup archive", error.Message);
		}

		[Fact]
		public void ImportWritesAllBackupSetsOrNone()
		{
			string good = Archive("sales.safe", BackupType.Full, Guid.NewGuid(), "sales", new DateTime(2026, 11, 2, 23, 0, 0));
			List<BackupSetHeaderWithArchive> headers = new List<BackupSetHeaderWithArchive>(
				ImportBackupSetMetadataModel.GetBackupSetHeaders(new[] { good }, null, true));
			// A header holding only an instance name and GUID, for a file that does not exist, is
			// added after the good header to make the batch fail.
			BackupSetHeader broken = new BackupSetHeader();
			broken.ServerInstanceName = repository.ServerName + @"\SQL1";
			broken.BackupSetGuid = Guid.NewGuid();
			headers.Add(new BackupSetHeaderWithArchive(Path.Combine(folder, "broken.safe"), broken, 0));

			// The command must end Failed and the good set must not be written either: the check
			// below finds no instance at all for this server.
			Import(headers, CommandStateCategory.Failed);

			GetRestorableInstancesCommand instances = new GetRestorableInstancesCommand(repository);
			instances.Execute();
			Assert.DoesNotContain(instances.Instances, i => i.ServerName == repository.ServerName);
		}

		private string Archive(string name, BackupType type, Guid guid, string setName, DateTime localStart)
		{
			string path = Path.Combine(folder, name);
			// Every archive names instance SQL1 of this test's server and database sales, with a
			// UTC offset of -20 quarter hours, that is 5 hours behind.
			TestArchive.Write(path, repository.ServerName + @"\SQL1", "sales", type, guid, setName, localStart, -20);
			return path;
		}

		private void Import(IEnumerable<BackupSetHeaderWithArchive> headers, CommandStateCategory last = CommandStateCategory.Completed)
		{
			ImportBackupSetMetaDataCommand command = new ImportBackupSetMetaDataCommand();
			StateRecorder recorder = new StateRecorder();
			command.StateChanged += recorder.OnStateChanged;
			command.Repository = repository;
			foreach (BackupSetHeaderWithArchive header in headers)
			{
				command.BackupSetHeaders.Add(header);
			}
			command.Execute();
			// Exactly two states are expected: Executing and then the final category given by the
			// caller.
			Assert.Equal(new[] { CommandStateCategory.Executing, last }, recorder.Categories);
		}

		private RestorableDatabaseBackupsetInfo[] RestorableBackupSets()
		{
			GetRestorableInstancesCommand instances = new GetRestorableInstancesCommand(repository);
			instances.Execute();
			// Single fails the test unless the import created exactly one instance for this
			// server.
			int instanceId = instances.Instances.Single(i => i.ServerName == repository.ServerName).InstanceId;
			GetRestorableDatabasesCommand databases = new GetRestorableDatabasesCommand(repository, instanceId, RestoreType.Database);
			databases.Execute();
			GetRestorableBackupSetsCommand backupSets = new GetRestorableBackupSetsCommand(repository);
			backupSets.DatabaseId = databases.Databases.Single().DatabaseId;
			// From lies before the start times written into the archives, so both imported sets
			// fall within the range.
			backupSets.From = new DateTime(2026, 1, 1);
			backupSets.Execute();
			return backupSets.Backupsets;
		}
	}
}
