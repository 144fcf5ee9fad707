using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Backup;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Service.Backup;
using Reporting;
using VirtualDisks;
using Xunit;

namespace Melretro.SQLsafe.Tests.BackupAgent
{
	/// <summary>
	/// A database on the SQL Server stand-in, filled with rows, and a folder for its archives;
	/// both are removed at the end.
	/// </summary>
	public sealed class SourceDatabase : IDisposable
	{
		/// <summary>
		/// Eight hex characters of a fresh GUID give each fixture its own database name, so
		/// concurrent or leftover runs do not collide.
		/// </summary>
		public readonly string Name = "sqlsafe_backup_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "sqlsafe-backups-" + Guid.NewGuid().ToString("N"));

		public SourceDatabase()
		{
			Logger.Initialize(Logger.EventApplication.BackupService, "SQLsafeBackupService", false, false, false);
			Directory.CreateDirectory(Folder);
			Execute("master", "CREATE DATABASE [" + Name + "]");
			Execute(Name, "CREATE TABLE orders (id int PRIMARY KEY, customer varchar(40), note varchar(200))");
			// Fills ids 1 to 200,000 with repetitive text; e.g. g = 1234 gives customer 'customer
			// 234' and note 'order 1234 of the month, shipped and paid'. This gives the
			// compression test data to shrink.
			Execute(Name, "INSERT INTO orders SELECT g, 'customer ' || (g % 500), 'order ' || g || ' of the month, shipped and paid' FROM generate_series(1, 200000) g");
		}

		/// <summary>An operation on the stand-in's instance with the test login, sending no statuses.</summary>
		public void Connect(OperationConfig config)
		{
			config.BackupServer = "127.0.0.1";
			// The instance is named by its port alone, after a comma, taken from
			// TestDatabase.Server the same way the agent fixture takes it.
			config.SqlServerInstanceName = "," + TestDatabase.Server.Split(',')[1];
			config.SecurityModel = SecurityModel.User;
			config.SqlServerUsername = TestDatabase.User;
			config.SqlServerPassword = TestDatabase.Password;
			// No statuses are sent, so these runs need no management service.
			config.SendStatus = false;
		}

		/// <summary>A backup of this database into file of its folder.</summary>
		public BackupOperationConfig BackupConfig(BackupType type, string file)
		{
			BackupOperationConfig config = new BackupOperationConfig();
			Connect(config);
			config.DatabaseName = Name;
			config.BackupType = type;
			config.BackupFilename = Path.Combine(Folder, file);
			return config;
		}

		public static void Execute(string database, string sql)
		{
			using (SqlConnection connection = new SqlConnection(TestDatabase.ConnectionString(database)))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				connection.Open();
				// Above the 30-second default, for the CREATE, the 200,000-row INSERT and the
				// forced DROP.
				command.CommandTimeout = 120;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Drops a database with its connections.
		/// </summary>
		public static void Drop(string database)
		{
			Execute("master", "DROP DATABASE IF EXISTS [" + database + "] WITH (FORCE)");
		}

		public void Dispose()
		{
			Drop(Name);
			// Recursive, so every archive the tests wrote goes with the folder.
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Backups run as the agent runs them once its licence check has passed: the operation is
	/// built as BackupRemotable.SubmitOperationBatch builds it and its RunOperation runs, against
	/// the SQL Server stand-in through the virtual device stand-in.
	/// </summary>
	public sealed class BackupOperationTests : IClassFixture<SourceDatabase>
	{
		private readonly SourceDatabase database;

		public BackupOperationTests(SourceDatabase database)
		{
			this.database = database;
		}

		private BackupOperationConfig NewConfig(BackupType type, string file)
		{
			return database.BackupConfig(type, file);
		}

		private static BackupOperation NewOperation(BackupOperationConfig config)
		{
			// Pairs this operation's config with the backup service's config, and gives each
			// operation a fresh archive context.
			EngineOperationConfig engineConfig = new EngineOperationConfig(config, ConfigProvider.GetInstance().GetBackupServiceConfig());
			engineConfig.ArchiveContext = new EngineOperationConfig.BackupArchiveContext();
			return new BackupOperation(engineConfig);
		}

		internal static BackupOperation Run(BackupOperationConfig config)
		{
			BackupOperation operation = NewOperation(config);
			// RunOperation blocks the calling thread, so its exceptions reach the caller; the
			// missing-database test relies on this.
			operation.RunOperation();
			return operation;
		}

		internal static BackupSetHeader ReadHeader(string file)
		{
			// Assert.Single fails unless the archive holds exactly one backup set.
			return Assert.Single(new BackupRemotable().GetBackupSetMetadata(file, true, null, null));
		}

		internal static TapeFormatStructures.SQL_CONFIG_INFO ConfigInfo(BackupSetHeader header)
		{
			// Single throws unless the header carries exactly one SQL_CONFIG_INFO among its
			// extended info.
			return (TapeFormatStructures.SQL_CONFIG_INFO)header.ExtendedInfo.Single(i => i is TapeFormatStructures.SQL_CONFIG_INFO);
		}

		[Fact]
		public void FullDifferentialAndLogBackupsWriteArchivesWhoseHeadersShowTheirLsns()
		{
			DateTime before = DateTime.Now.AddSeconds(-1);
			Run(NewConfig(BackupType.Full, "full.safe"));
			// Rows changed after the full backup give the differential something to hold.
			SourceDatabase.Execute(database.Name, "UPDATE orders SET note = 'returned' WHERE id <= 100");
			Run(NewConfig(BackupType.Differential, "diff.safe"));
			Run(NewConfig(BackupType.Log, "log.safe"));

			BackupSetHeader full = ReadHeader(Path.Combine(database.Folder, "full.safe"));
			BackupSetHeader diff = ReadHeader(Path.Combine(database.Folder, "diff.safe"));
			BackupSetHeader log = ReadHeader(Path.Combine(database.Folder, "log.safe"));
			Assert.Equal(new[] { BackupType.Full, BackupType.Differential, BackupType.Log }, new[] { full.BackupType, diff.BackupType, log.BackupType });
			Assert.Equal(new[] { 'D', 'I', 'L' }, new[] { ConfigInfo(full).BackupType, ConfigInfo(diff).BackupType, ConfigInfo(log).BackupType });
			Assert.All(new[] { full, diff, log }, h => Assert.Equal(database.Name, h.Database));
			Assert.InRange(full.StartTime, before, DateTime.Now);
			Assert.True(full.DatabaseSizeKB > 0);
			Assert.True(ConfigInfo(full).FirstLsn > 0 && ConfigInfo(full).LastLsn > ConfigInfo(full).FirstLsn);
			// The differential's base is the full backup's checkpoint LSN.
			Assert.Equal(ConfigInfo(full).CheckPointLsn, ConfigInfo(diff).DatabaseBackupLsn);
			// The log backup holds the log since the full backup, past the differential's end.
			Assert.InRange(ConfigInfo(diff).LastLsn, ConfigInfo(log).FirstLsn, ConfigInfo(log).LastLsn - 1);

			// msdb's history names the archive as the backup's media and this product as its writer.
			string archive = Path.Combine(database.Folder, "log.safe");
			// The archive path is bound as @p and matched against the media family's physical
			// device name.
			Assert.Equal("L", RestoreOperationTests.Query("master", "SELECT bs.type FROM msdb.dbo.backupset bs JOIN msdb.dbo.backupmediafamily f ON f.media_set_id = bs.media_set_id WHERE f.physical_device_name = @p", archive));
			Assert.Equal("SQLsafe", RestoreOperationTests.Query("master", "SELECT s.software_name FROM msdb.dbo.backupmediaset s JOIN msdb.dbo.backupmediafamily f ON f.media_set_id = s.media_set_id WHERE f.physical_device_name = @p", archive));
		}

		[Fact]
		public void StripedBackupWritesOneArchivePerFile()
		{
			BackupOperationConfig config = NewConfig(BackupType.Full, "striped-1.safe");
			config.StripedBackupFiles.Add(Path.Combine(database.Folder, "striped-2.safe"));
			config.StripedBackupFiles.Add(Path.Combine(database.Folder, "striped-3.safe"));
			// The primary file plus the two stripe files, three archives in all.
			Run(config);

			List<string> files = new List<string> { config.BackupFilename };
			files.AddRange(config.StripedBackupFiles);
			IList<BackupSetHeaderWithArchive> sets = new BackupRemotable().GetBackupSetMetadata(files, true, true, null, null);
			BackupSetHeaderWithArchive set = Assert.Single(sets);
			// Read together, the files are reported as one set from the primary file: stripe
			// number 0 with two stripe children.
			Assert.Equal(0, set.StripeFileNumber);
			Assert.Equal(2, set.NumberOfStripeChildren);
			Assert.Equal(config.StripedBackupFiles, set.SetHeader.StripedBackupFiles.Cast<string>());
			// Each file is over 64 KiB, so the data did go to all three.
			Assert.All(files, f => Assert.True(new FileInfo(f).Length > 64 * 1024, f));
		}

		[Fact]
		public void MirroredBackupWritesTheSameArchiveTwice()
		{
			BackupOperationConfig config = NewConfig(BackupType.Full, "mirrored.safe");
			config.MirrorBackupFiles.Add(Path.Combine(database.Folder, "mirror.safe"));
			Run(config);

			// The mirror must be byte-for-byte equal to the primary archive.
			Assert.Equal(File.ReadAllBytes(config.BackupFilename), File.ReadAllBytes(config.MirrorBackupFiles[0]));
			Assert.Equal(ReadHeader(config.BackupFilename).BackupSetGuid, ReadHeader(config.MirrorBackupFiles[0]).BackupSetGuid);
		}

		[Fact]
		public void CompressedAndEncryptedArchivesAreSmallerThanTheDumpAndRefuseTheWrongPassword()
		{
			BackupOperationConfig fast = NewConfig(BackupType.Full, "lzo.safe");
			fast.CompressionLevel = CompressionLevel.AdaptivePID_1;
			Run(fast);
			BackupOperationConfig small = NewConfig(BackupType.Full, "zlib-aes.safe");
			small.CompressionLevel = CompressionLevel.Vendor_2_9;
			small.EncryptionType = EncryptionType.AES_256_CAPI;
			small.EncryptionPrivateKey = "correct horse";
			BackupOperation encrypted = Run(small);

			foreach (BackupOperationConfig config in new[] { fast, small })
			{
				// backup_size is the uncompressed size msdb records for that archive; the cast to
				// decimal matches how the query returns it.
				decimal dump = (decimal)RestoreOperationTests.Query("master", "SELECT bs.backup_size FROM msdb.dbo.backupset bs JOIN msdb.dbo.backupmediafamily f ON f.media_set_id = bs.media_set_id WHERE f.physical_device_name = @p", config.BackupFilename);
				Assert.True(new FileInfo(config.BackupFilename).Length < dump, config.CompressionLevel + ": archive is not smaller than the dump");
			}
			// The second level, with AES on top, must compress further than the first.
			Assert.True(new FileInfo(small.BackupFilename).Length < new FileInfo(fast.BackupFilename).Length);

			BackupSetHeader header = ReadHeader(small.BackupFilename);
			Assert.Equal(EncryptionType.AES_256_CAPI, header.EncryptionTypeUsed);
			Assert.Equal(CompressionLevel.Vendor_2_9, header.CompressionLevelUsed);
			// Returns normally for the right password; for a wrong one it throws with the
			// incorrect-password message.
			CompressionEngine.CheckPassword(header, encrypted.GetCipherMode(), "correct horse");
			SQLsafeException refused = Assert.Throws<SQLsafeException>(() => CompressionEngine.CheckPassword(header, encrypted.GetCipherMode(), "wrong horse"));
			Assert.Equal(Streams.ServiceConstants.IncorrectPasswordMessage, refused.Message);
		}

		[Fact]
		public void BackupThatDeletesOldArchivesNamesItsArchiveByTimeAndDeletesTheOlderOnes()
		{
			string folder = Path.Combine(database.Folder, "rotating") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(folder);
			BackupOperationConfig config = NewConfig(BackupType.Full, "unused.safe");
			// A folder path ending in a separator makes the operation choose the archive's name
			// itself; afterwards BackupFilename holds the name it chose.
			config.BackupFilename = folder;
			config.DeleteOldArchives = true;
			config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Days;
			config.DeleteArchiveScalar = 1;
			// Both decoy archives are named by the agent's own naming rule. At a one-day
			// retention, the one dated two days back is deleted and the one dated two hours back
			// is kept.
			string old = Devices.DirectoryChecker.GetArchiveFileName(folder, config.CompleteServerInstanceName, database.Name, BackupType.Full, DateTime.Now.AddDays(-2), 0, 0);
			string recent = Devices.DirectoryChecker.GetArchiveFileName(folder, config.CompleteServerInstanceName, database.Name, BackupType.Full, DateTime.Now.AddHours(-2), 0, 0);
			File.WriteAllText(old, "old");
			File.WriteAllText(recent, "recent");

			Run(config);

			Assert.False(File.Exists(old));
			Assert.True(File.Exists(recent));
			// DeletedArchives must list exactly the one old archive.
			Assert.Equal(new[] { old }, config.DeletedArchives.Keys);
			// Besides the kept recent file, exactly one file must exist: the new archive.
			string written = Assert.Single(Directory.GetFiles(folder), f => f != recent);
			Assert.Equal(config.BackupFilename, written);
			Assert.Equal(database.Name, ReadHeader(written).Database);
		}

		[Fact]
		public void BackupOfAMissingDatabaseFailsWithTheDatabaseNotFoundMessage()
		{
			BackupOperationConfig config = NewConfig(BackupType.Full, "missing.safe");
			config.DatabaseName = "no_such_database_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			SQLsafeException error = Assert.Throws<SQLsafeException>(() => Run(config));
			// The message names the database and the complete server instance name.
			Assert.Equal(string.Format("Database {0} not found in SQL Server instance {1}.", config.DatabaseName, config.CompleteServerInstanceName), error.Message);
			// The failure must come before any archive is created.
			Assert.False(File.Exists(config.BackupFilename));
		}

		[Fact]
		public void AbortDuringABackupLeavesNoArchive()
		{
			BackupOperationConfig config = NewConfig(BackupType.Full, "aborted.safe");
			config.CompressionLevel = CompressionLevel.Vendor_4_9;
			BackupOperation operation = NewOperation(config);
			AbortWhileRunning(operation);
			Assert.False(File.Exists(config.BackupFilename));
		}

		/// <summary>
		/// Runs the operation on a thread of its own and aborts it once data has gone through it:
		/// it ends with the cancellation, and its status is aborted.
		/// </summary>
		internal static void AbortWhileRunning(BackupTasks.EngineOperation operation)
		{
			Exception error = null;
			Thread running = new Thread(() =>
			{
				try
				{
					operation.RunOperation();
				}
				catch (Exception x)
				{
					// Captured here, because an exception left unhandled on a separate thread
					// would end the test process.
					error = x;
				}
			});
			running.Start();
			// Waits up to 60 seconds until some uncompressed data has been processed or the thread
			// has ended. An early end shows up in the assertions below rather than as a hang.
			Assert.True(ServiceProcess.WaitFor(delegate
			{
				long compressed, uncompressed;
				operation.GetProcessedKB(out compressed, out uncompressed);
				return uncompressed > 0 || !running.IsAlive;
			}, TimeSpan.FromSeconds(60)));
			operation.Abort();
			// The abort must end the run within 60 seconds.
			Assert.True(running.Join(TimeSpan.FromSeconds(60)));

			// IsType demands exactly OperationCanceledException, not a type derived from it.
			Assert.IsType<OperationCanceledException>(error);
			Assert.Equal(OperationStatusCode.OperationAborted, operation.GetSimpleProgressStatus().StatusCode);
		}
	}
}
