/*
 * Restores and verifies are checked end to end against the shared fixture database. Each test
 * first writes archives through BackupOperationTests.Run. It then builds a RestoreOperationConfig
 * that points at one archive and at a newly named target, runs the operation synchronously, and
 * compares the target's row digest and sys.databases state with the source. NewTarget records
 * every target so Dispose can drop them after each test. The fixture is shared by all tests in the
 * class, so each test writes its own archive file names. Run, Query, Rows and State are internal
 * static so the TSM tests can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Devices;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Reporting;
using VirtualDisks;
using Xunit;

namespace Melretro.SQLsafe.Tests.BackupAgent
{
	/// <summary>
	/// Restores and verifies run as the agent runs them once its licence check has passed: the
	/// operation is built as BackupRemotable.SubmitOperationBatch builds it and its RunOperation
	/// runs, reading archives that the backup operation wrote of the fixture's database.
	/// </summary>
	public sealed class RestoreOperationTests : IClassFixture<SourceDatabase>, IDisposable
	{
		/// <summary>
		/// Shared by every test in the class, and tests change its rows (the chain test updates
		/// notes), so expected digests are read right after the backup they must match.
		/// </summary>
		private readonly SourceDatabase database;
		/// <summary>
		/// Filled by NewTarget and emptied by nothing; Dispose drops every entry, including targets
		/// whose restore a test expects to fail.
		/// </summary>
		private readonly List<string> targets = new List<string>();

		public RestoreOperationTests(SourceDatabase database)
		{
			this.database = database;
		}

		public void Dispose()
		{
			foreach (string target in targets)
			{
				SourceDatabase.Drop(target);
			}
		}

		/// <summary>A database name for a restore; the database is dropped after the test.</summary>
		private string NewTarget()
		{
			// The suffix is the first six hex digits of a new GUID, for example "Sales_to_3f9a1c"
			// for a fixture named "Sales", so one test can make several targets without
			// collisions.
			string target = database.Name + "_to_" + Guid.NewGuid().ToString("N").Substring(0, 6);
			targets.Add(target);
			return target;
		}

		private RestoreOperationConfig NewConfig(string file, string target)
		{
			RestoreOperationConfig config = new RestoreOperationConfig();
			// DatabaseName is set after Connect, so the target name is the one kept whatever
			// Connect fills in.
			database.Connect(config);
			config.DatabaseName = target;
			// Path.Combine returns a rooted second argument unchanged, so the chain test can pass
			// the full paths it built.
			config.BackupFilename = Path.Combine(database.Folder, file);
			return config;
		}

		private static RestoreOperation NewOperation(RestoreOperationConfig config)
		{
			// The restore config is paired with the agent's backup service config from
			// ConfigProvider before the operation is built.
			return new RestoreOperation(new EngineOperationConfig(config, ConfigProvider.GetInstance().GetBackupServiceConfig()));
		}

		internal static RestoreOperation Run(RestoreOperationConfig config)
		{
			RestoreOperation operation = NewOperation(config);
			// Runs on the test thread; a failure reaches the caller as the SQLsafeException that
			// the tests catch with Assert.Throws.
			operation.RunOperation();
			return operation;
		}

		private BackupOperationConfig Backup(BackupType type, string file)
		{
			BackupOperationConfig config = database.BackupConfig(type, file);
			BackupOperationTests.Run(config);
			return config;
		}

		internal static object Query(string db, string sql, string parameter)
		{
			using (SqlConnection connection = new SqlConnection(TestDatabase.ConnectionString(db)))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				connection.Open();
				// Every query binds @p. A null parameter is bound as an empty string, so Rows can
				// pass null for SQL that never reads it.
				command.Parameters.AddWithValue("@p", parameter ?? "");
				// ExecuteScalar yields null when there is no row, which is what Exists tests for.
				return command.ExecuteScalar();
			}
		}

		/// <summary>The rows of a database's table: their count and a digest of their values.</summary>
		internal static string Rows(string db)
		{
			// The result is the count, a colon, then a digest of id, customer and note in id
			// order, so two databases compare equal only with the same rows and values.
			return (string)Query(db, "SELECT count(*) || ':' || md5(string_agg(id || customer || note, ',' ORDER BY id)) FROM orders", null);
		}

		internal static string State(string db)
		{
			// Yields "ONLINE", "RESTORING" or "ONLINE read-only" after a STANDBY restore; a
			// missing database gives null.
			return (string)Query("master", "SELECT state_desc || CASE WHEN is_read_only THEN ' read-only' ELSE '' END FROM sys.databases WHERE name = @p", db);
		}

		private static bool Exists(string db)
		{
			return Query("master", "SELECT name FROM sys.databases WHERE name = @p", db) != null;
		}

		/// <summary>
		/// Restores a full archive under a new name, then shows that a second restore onto that
		/// name needs RestoreReplace.
		/// </summary>
		[Fact]
		public void FullBackupRestoresAsANewDatabaseWithTheSourceRows()
		{
			Backup(BackupType.Full, "restore-full.safe");
			string target = NewTarget();
			RestoreOperationConfig config = NewConfig("restore-full.safe", target);
			// The logical names are the source's, and the physical files move to target-based
			// names, so the restore does not collide with the source's own files.
			config.DatabaseFiles.Add(new DatabaseFile("PRIMARY", database.Name, database.Name + ".mdf", DatabaseFileType.Data) { MovePhysicalFilename = target + ".mdf" });
			config.DatabaseFiles.Add(new DatabaseFile(null, database.Name + "_log", database.Name + "_log.ldf", DatabaseFileType.Log) { MovePhysicalFilename = target + "_log.ldf" });
			Run(config);

			Assert.Equal(Rows(database.Name), Rows(target));
			Assert.Equal("ONLINE", State(target));

			// An existing database is overwritten only with REPLACE.
			SourceDatabase.Execute(target, "DELETE FROM orders WHERE id <= 10");
			// The delete just before this makes the target differ from the archive, so the digest
			// match after the REPLACE run proves that the restore rewrote it.
			SQLsafeException refused = Assert.Throws<SQLsafeException>(() => Run(NewConfig("restore-full.safe", target)));
			Assert.Contains("specify WITH REPLACE", refused.Message);
			RestoreOperationConfig replace = NewConfig("restore-full.safe", target);
			replace.RestoreReplace = true;
			Run(replace);
			Assert.Equal(Rows(database.Name), Rows(target));
		}

		[Fact]
		public void ChainOfFullDifferentialAndLogsRestoresAsTheRestoreChainFindsItAndAPointInTimeStopsAtTheLogAfterIt()
		{
			// Builds a full, differential and two log archives around data changes, restores them
			// in sequence, then restores to a point between the two logs.
			Backup(BackupType.Full, "chain-full.safe");
			SourceDatabase.Execute(database.Name, "UPDATE orders SET note = 'changed before the differential' WHERE id <= 1000");
			Backup(BackupType.Differential, "chain-diff.safe");
			SourceDatabase.Execute(database.Name, "UPDATE orders SET note = 'changed before the first log' WHERE id BETWEEN 1001 AND 2000");
			Backup(BackupType.Log, "chain-log1.safe");
			string atFirstLog = Rows(database.Name);
			// The pauses on each side put pointInTime after the first log and before the update of
			// ids 2001 to 3000, with a margin of 1.5 s either way.
			Thread.Sleep(1500);
			DateTime pointInTime = DateTime.Now;
			Thread.Sleep(1500);
			SourceDatabase.Execute(database.Name, "UPDATE orders SET note = 'changed after the point in time' WHERE id BETWEEN 2001 AND 3000");
			Backup(BackupType.Log, "chain-log2.safe");
			string atSecondLog = Rows(database.Name);

			List<RestorableDatabaseBackupsetInfo> sets = new[] { "chain-full.safe", "chain-diff.safe", "chain-log1.safe", "chain-log2.safe" }
				.Select(f => Path.Combine(database.Folder, f))
				.Select(f => new RestorableDatabaseBackupsetInfo(f, BackupOperationTests.ReadHeader(f))).ToList();
			// Over the four headers, the enumerator must return all four in the order they were
			// taken.
			List<RestorableDatabaseBackupsetInfo> chain = new RestoreChainEnumerator<RestorableDatabaseBackupsetInfo>(sets, true).ToList();
			Assert.Equal(sets, chain);

			// Restoring (NORECOVERY), then readable and read-only (STANDBY), then online.
			string target = NewTarget();
			// One mode per chain index: full and differential leave RESTORING, the first log is
			// STANDBY (readable, equal to atFirstLog), and the second log brings the database
			// online.
			RecoveryMode[] modes = { RecoveryMode.NoRecovery, RecoveryMode.NoRecovery, RecoveryMode.Standby, RecoveryMode.Recovery };
			for (int i = 0; i < chain.Count; i++)
			{
				RestoreOperationConfig config = NewConfig(chain[i].Filename, target);
				config.RecoveryMode = modes[i];
				// The same undo file is given at every step, including the STANDBY step at index
				// 2.
				config.UndoFilename = Path.Combine(database.Folder, "undo.dat");
				Run(config);
				if (i == 0)
				{
					Assert.Equal("RESTORING", State(target));
				}
				if (i == 2)
				{
					Assert.Equal("ONLINE read-only", State(target));
					Assert.Equal(atFirstLog, Rows(target));
				}
			}
			Assert.Equal("ONLINE", State(target));
			Assert.Equal(atSecondLog, Rows(target));

			// To a point in time the chain leaves out the differential, and it ends with the first log
			// taken after that time (as the restore wizard selects it), which restores with STOPAT.
			List<RestorableDatabaseBackupsetInfo> toPointInTime = new RestoreChainEnumerator<RestorableDatabaseBackupsetInfo>(sets, true, pointInTime).ToList();
			// The differential (sets[1]) is dropped: full, first log, second log.
			Assert.Equal(new[] { sets[0], sets[2], sets[3] }, toPointInTime);
			// The first log is taken before pointInTime and the second after it, so last is 2. If
			// no log qualifies, FindIndex gives -1 and the loop below runs no steps.
			int last = toPointInTime.FindIndex(s => s.BackupType == BackupType.Log && s.Timestamp >= pointInTime);
			string pointInTimeTarget = NewTarget();
			for (int i = 0; i <= last; i++)
			{
				RestoreOperationConfig config = NewConfig(toPointInTime[i].Filename, pointInTimeTarget);
				// Only the final step recovers, and only it carries STOPAT; earlier steps leave
				// the database restoring.
				config.RecoveryMode = i == last ? RecoveryMode.Recovery : RecoveryMode.NoRecovery;
				if (i == last)
				{
					config.RestoreStopAt = pointInTime;
				}
				Run(config);
			}
			Assert.Equal("ONLINE", State(pointInTimeTarget));
			// The update of ids 2001 to 3000 came after the stop time, so the rows match the first
			// log's state.
			Assert.Equal(atFirstLog, Rows(pointInTimeTarget));
		}

		/// <summary>
		/// Writes a full backup striped over three files, restores it, then shows that a missing
		/// stripe and a wrong stripe order are both refused.
		/// </summary>
		[Fact]
		public void StripedArchiveRestoresFromAllItsFilesInTheirOrder()
		{
			BackupOperationConfig backup = database.BackupConfig(BackupType.Full, "restore-stripe-1.safe");
			backup.StripedBackupFiles.Add(Path.Combine(database.Folder, "restore-stripe-2.safe"));
			backup.StripedBackupFiles.Add(Path.Combine(database.Folder, "restore-stripe-3.safe"));
			BackupOperationTests.Run(backup);
			string rows = Rows(database.Name);

			string target = NewTarget();
			RestoreOperationConfig config = NewConfig("restore-stripe-1.safe", target);
			// BackupFilename already names stripe 1, and this list adds stripes 2 and 3 in the
			// order the backup wrote them.
			config.StripedBackupFiles.AddRange(backup.StripedBackupFiles);
			Run(config);
			Assert.Equal(rows, Rows(target));

			RestoreOperationConfig missing = NewConfig("restore-stripe-1.safe", NewTarget());
			missing.StripedBackupFiles.Add(backup.StripedBackupFiles[0]);
			// Only stripe 2 is listed, so the archive expects 3 files and the config supplies 2.
			Assert.Equal(string.Format(Streams.ServiceConstants.IncorrectFileCountMessage, 3, 2), Assert.Throws<SQLsafeException>(() => Run(missing)).Message);
			RestoreOperationConfig reordered = NewConfig("restore-stripe-1.safe", NewTarget());
			// All files are present but in the order 3 then 2, which fails with the stripe-order
			// message instead of the count message.
			reordered.StripedBackupFiles.AddRange(backup.StripedBackupFiles.AsEnumerable().Reverse());
			Assert.Equal(Streams.ServiceConstants.StripeOrderMessage, Assert.Throws<SQLsafeException>(() => Run(reordered)).Message);
		}

		/// <summary>
		/// Writes a compressed, 3DES-encrypted archive, checks its first block by hand, then
		/// restores it with the wrong password, no password and the right one.
		/// </summary>
		[Fact]
		public void CompressedTripleDesArchiveRestoresWithItsPasswordAndRefusesAWrongOne()
		{
			BackupOperationConfig backup = database.BackupConfig(BackupType.Full, "restore-3des.safe");
			backup.CompressionLevel = CompressionLevel.Vendor_2_6;
			backup.EncryptionType = EncryptionType.TripleDES_CAPI;
			backup.EncryptionPrivateKey = "correct horse";
			BackupOperationTests.Run(backup);
			string rows = Rows(database.Name);

			// The blocks are encrypted: the first one decompresses only once it is decrypted.
			BackupSetHeader header = BackupOperationTests.ReadHeader(backup.BackupFilename);
			using (FileStream archive = File.OpenRead(backup.BackupFilename))
			{
				// The first block's header begins at DataStartPosition, right after the set
				// header.
				archive.Position = header.DataStartPosition;
				bool lastBlock;
				int device, uncompressed, compressed, encrypted, deviceBlock;
				CompressionLevel level;
				// Of the outputs only level, uncompressed and compressed are checked; compressed
				// is the byte count stored for this block.
				BackupArchiveScribe.ReadCompressedBlockHeader(archive, SQLsafeVersion.Current, header.VdiMaxTransferSize, out lastBlock, out device, out level, out uncompressed, out compressed, out encrypted, out deviceBlock);
				byte[] block = new byte[compressed];
				Assert.Equal(compressed, archive.Read(block, 0, compressed));
				Assert.Equal(CompressionLevel.Vendor_2_6, level);
				byte[] data = new byte[uncompressed * 2];
				using (CompressionEngine plain = new CompressionEngine(level, null, EncryptionType.None, CipherMode.CBC, null, null))
				{
					// Without a key the engine sees ciphertext, so decompression must fail; any
					// exception type passes.
					Assert.ThrowsAny<Exception>(() => plain.Decompress(level, block, 0, compressed, data, 0));
				}
				byte[] key, iv;
				// Key and IV are derived from the password, so an engine given them must
				// decompress the block to exactly uncompressed bytes.
				Melretro.SQLsafe.IO.SQLsafeOptimizer.GetKey(false, "correct horse", EncryptionType.TripleDES_CAPI, out key, out iv);
				using (CompressionEngine keyed = new CompressionEngine(level, null, EncryptionType.TripleDES_CAPI, CipherMode.CBC, key, iv))
				{
					Assert.Equal(uncompressed, keyed.Decompress(level, block, 0, compressed, data, 0));
				}
			}

			RestoreOperationConfig wrong = NewConfig("restore-3des.safe", NewTarget());
			wrong.EncryptionPrivateKey = "wrong horse";
			Assert.Equal(Streams.ServiceConstants.IncorrectPasswordMessage, Assert.Throws<SQLsafeException>(() => Run(wrong)).Message);
			// A wrong password fails before the target database is created.
			Assert.False(Exists(wrong.DatabaseName));
			RestoreOperationConfig none = NewConfig("restore-3des.safe", NewTarget());
			// With no password the restore fails with a message of its own, distinct from the
			// wrong-password one.
			Assert.Equal(Streams.ServiceConstants.EncryptedBackupSetMessage, Assert.Throws<SQLsafeException>(() => Run(none)).Message);

			RestoreOperationConfig config = NewConfig("restore-3des.safe", NewTarget());
			config.EncryptionPrivateKey = "correct horse";
			Run(config);
			Assert.Equal(rows, Rows(config.DatabaseName));
		}

		/// <summary>
		/// Verifies an intact compressed archive, then a copy with one byte flipped in its data.
		/// </summary>
		[Fact]
		public void VerifyPassesAnIntactArchiveAndFailsADamagedOne()
		{
			BackupOperationConfig backup = database.BackupConfig(BackupType.Full, "verify.safe");
			backup.CompressionLevel = CompressionLevel.Vendor_2_1;
			BackupOperationTests.Run(backup);
			VerifyOperationConfig verify = new VerifyOperationConfig();
			database.Connect(verify);
			verify.DatabaseName = database.Name;
			verify.BackupFilename = backup.BackupFilename;
			Run(verify);

			// A changed byte inside the first block.
			string damaged = Path.Combine(database.Folder, "damaged.safe");
			File.Copy(backup.BackupFilename, damaged);
			using (FileStream archive = new FileStream(damaged, FileMode.Open, FileAccess.ReadWrite))
			{
				// The flipped byte lies 4096 bytes past the start of the data.
				archive.Position = BackupOperationTests.ReadHeader(damaged).DataStartPosition + 4096;
				int value = archive.ReadByte();
				// ReadByte advanced the position by one; stepping back makes the write replace the
				// byte just read.
				archive.Position--;
				// XOR with a non-zero mask always changes the byte.
				archive.WriteByte((byte)(value ^ 0x5A));
			}
			verify.BackupFilename = damaged;
			SQLsafeException error = Assert.Throws<SQLsafeException>(() => Run(verify));
			// Formatting with an empty detail gives the fixed start of the message; the detail
			// that follows it varies.
			Assert.StartsWith(string.Format(Streams.ServiceConstants.VerifyFailedDetailFormat, ""), error.Message);
		}

		[Fact]
		public void AbortDuringARestoreEndsItAborted()
		{
			BackupOperationConfig backup = database.BackupConfig(BackupType.Full, "restore-abort.safe");
			backup.CompressionLevel = CompressionLevel.Vendor_4_9;
			BackupOperationTests.Run(backup);
			RestoreOperationConfig config = NewConfig("restore-abort.safe", NewTarget());
			BackupOperationTests.AbortWhileRunning(NewOperation(config));
			// An aborted restore must leave no target database behind.
			Assert.False(Exists(config.DatabaseName));
		}
	}
}
