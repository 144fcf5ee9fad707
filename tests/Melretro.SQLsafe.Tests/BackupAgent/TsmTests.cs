/*
 * The agent's TSM paths run against a local server that keeps its objects in a folder named after
 * its address and port. TsmServer, the class fixture, writes a client options file for that port,
 * creates a source database and starts the agent. It makes one full backup lazily in
 * NightlyBackup, and every test that needs it shares it. Tests call the agent's remoted methods
 * through server.Agent.Agent and reuse RestoreOperationTests for restores and row digests. Some
 * tests add more objects under "weekly" and "rotating", so listing assertions look for particular
 * entries rather than exact lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Backup;
using Devices;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Reporting;
using Xunit;

namespace Melretro.SQLsafe.Tests.BackupAgent
{
	/// <summary>
	/// A TSM server of the stand-in (stubs/Tsm: a folder named after its address and port in
	/// $SQLSAFE_TSM_FOLDER or the temp folder), a client options file that points at it with a
	/// node and its password, a filled database, the running agent, and one backup of the database
	/// to the server, made when a test first needs it. All are removed at the end.
	/// </summary>
	public sealed class TsmServer : IDisposable
	{
		public const string Node = "SQLSAFETEST";
		/// <summary>
		/// Also names the server folder and goes into the options file's TCPPORT line.
		/// </summary>
		public readonly int Port = ServiceProcess.FreePortPair();
		public readonly string Folder;
		public readonly string OptionsFile;
		public readonly SourceDatabase Database = new SourceDatabase();
		public readonly RunningBackupAgent Agent;
		private BackupOperationConfig backup;

		public TsmServer()
		{
			string root = Environment.GetEnvironmentVariable("SQLSAFE_TSM_FOLDER");
			Folder = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "sqlsafe-tsm") : root, "127.0.0.1_" + Port);
			Directory.CreateDirectory(Folder);
			OptionsFile = Path.Combine(Database.Folder, "dsm.opt");
			// These are the node, address, port and password mode that
			// GetTsmConfigFileOptionsReadsNodeAddressPortAndPasswordMode reads back;
			// PASSWORDACCESS GENERATE comes back as true.
			File.WriteAllLines(OptionsFile, new[] { "* the stand-in's server", "NODENAME " + Node, "TCPSERVERADDRESS 127.0.0.1", "TCPPORT " + Port, "PASSWORD tsm-secret", "PASSWORDACCESS GENERATE" });
			// The agent starts only after the server folder and options file exist.
			Agent = new RunningBackupAgent();
		}

		/// <summary>Options of the object highLevel\lowLevel on this server, as the console sets them.</summary>
		public Hashtable Options(string highLevel, string lowLevel)
		{
			// ConfigFile is always present. A null level leaves its key out rather than storing
			// null, and "*" is passed through as given.
			Hashtable options = new Hashtable { { TSMOption.ConfigFile, OptionsFile } };
			if (highLevel != null)
				options[TSMOption.HighLevel] = highLevel;
			if (lowLevel != null)
				options[TSMOption.LowLevel] = lowLevel;
			return options;
		}

		/// <summary>A backup of the database to the object highLevel\lowLevel, as the agent runs it behind its licence check.</summary>
		public BackupOperationConfig Backup(string highLevel, string lowLevel, bool deleteOldArchives = false)
		{
			BackupOperationConfig config = Database.BackupConfig(BackupType.Full, string.Empty);
			// For a tape backup the name starts null and the backup fills it, for example
			// \SQLsafeFilespace\nightly\<database>_full.safe.
			config.BackupFilename = null;
			UseTape(config, highLevel, lowLevel);
			// When true, older versions of the same object are removed and listed in
			// DeletedArchives.
			config.DeleteOldArchives = deleteOldArchives;
			BackupOperationTests.Run(config);
			return config;
		}

		/// <summary>Points an operation at the object highLevel\lowLevel on this server.</summary>
		public void UseTape(OperationConfig config, string highLevel, string lowLevel)
		{
			config.StorageType = StorageDevice.Tape;
			config.StorageProvider = StorageDeviceProvider.TSM;
			// Every option, the config file included, is copied, so the operation reaches this
			// server through the options file.
			foreach (DictionaryEntry option in Options(highLevel, lowLevel))
				config.StorageConfigOptions.Add(option.Key, option.Value);
		}

		/// <summary>The backup of the database to \nightly\(database)_full.safe.</summary>
		public BackupOperationConfig NightlyBackup
		{
			get
			{
				// The lock makes the first backup happen once even if two threads read it at once;
				// later reads return the cached config. FilenameMacro.Database becomes the
				// database's name.
				lock (this)
					return backup ?? (backup = Backup("nightly", FilenameMacro.Database + "_full.safe"));
			}
		}

		public void Dispose()
		{
			// Teardown order: the agent stops first, then the database goes, then the server
			// folder is deleted.
			Agent.Dispose();
			Database.Dispose();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Tape (TSM) jobs of the agent against the TSM server stand-in: the console's remoted calls
	/// to the running agent, and backups run behind the licence check as the data path tests run them.
	/// </summary>
	public sealed class TsmTests : IClassFixture<TsmServer>
	{
		private readonly TsmServer server;

		public TsmTests(TsmServer server)
		{
			this.server = server;
		}

		[Fact]
		public void GetTsmConfigFileOptionsReadsNodeAddressPortAndPasswordMode()
		{
			Hashtable options;
			// Returns true and fills options for a readable file; a missing file gives false
			// (checked below).
			Assert.True(server.Agent.Agent.GetTsmConfigFileOptions(server.OptionsFile, out options));
			Assert.Equal(TsmServer.Node, options[TSMOption.NodeName]);
			Assert.Equal("127.0.0.1", options[TSMOption.TcpServerAddress]);
			Assert.Equal(server.Port.ToString(), options[TSMOption.TcpPort]);
			Assert.Equal(true, options[TSMOption.PasswordAccess]);
			Assert.False(server.Agent.Agent.GetTsmConfigFileOptions(Path.Combine(server.Folder, "missing.opt"), out options));
		}

		[Fact]
		public void BackupToTsmIsFoundOnTapeAndBrowsedWithItsHeaders()
		{
			BackupOperationConfig backup = server.NightlyBackup;
			string objectName = server.Database.Name + "_full.safe";
			// The macro is expanded and the object sits in filespace SQLsafeFilespace under high
			// level \nightly.
			Assert.Equal(@"\SQLsafeFilespace\nightly\" + objectName, backup.BackupFilename);
			IBackupRemotable agent = server.Agent.Agent;

			Hashtable options = server.Options("nightly", null);
			options[TSMOption.ObjectName] = objectName;
			// Looked up by high level plus object name; an unknown name gives false rather than an
			// exception.
			Assert.True(agent.TestFileExistsOnTape(options));
			options[TSMOption.ObjectName] = "other.safe";
			Assert.False(agent.TestFileExistsOnTape(options));

			TapeBrowseResult browsed;
			// Low level "*" lists every object under nightly, so the archive is picked out by its
			// database name.
			Assert.True(agent.BrowseTape(StorageDeviceProvider.TSM, server.Options("nightly", "*"), out browsed));
			BackupSetHeaderWithArchive archive = Assert.Single(browsed.Results.Cast<BackupSetHeaderWithArchive>(), a => a.SetHeader.Database == server.Database.Name);
			Assert.Equal(BackupType.Full, archive.SetHeader.BackupType);
			Assert.StartsWith("TSM: ", archive.BackupArchiveFilename);
			Assert.Contains(@"=\" + objectName, archive.BackupArchiveFilename);
			// The header's extended info records the low-level name with its leading backslash.
			Assert.Contains(archive.SetHeader.ExtendedInfo.OfType<SQLSAFE_ATTRIBUTE_INFO>(), i => i.Name == "TSM Low Level" && i.Value == @"\" + objectName);
		}

		[Fact]
		public void GetBackupSetMetadataFromTapeReturnsTheBackupSetHeaders()
		{
			BackupOperationConfig backup = server.NightlyBackup;
			// As the console's archive import asks for it (ImportBackupSetMetadataModel).
			RestoreOperationConfig config = new RestoreOperationConfig();
			// Provider Native with type Tape, as the console's import sends it; the object is
			// chosen by the TSM options below.
			config.StorageProvider = StorageDeviceProvider.Native;
			config.StorageType = StorageDevice.Tape;
			foreach (DictionaryEntry option in server.Options("nightly", server.Database.Name + "_full.safe"))
				config.StorageConfigOptions.Add(option.Key, option.Value);
			BackupArchiveHeader archiveHeader;
			BackupSetHeader header = server.Agent.Agent.GetBackupSetMetadataFromTape(config, out archiveHeader);

			Assert.Equal(server.Database.Name, header.Database);
			Assert.Equal(BackupType.Full, header.BackupType);
			// The archive holds one set, and this header is its first.
			Assert.Equal(1, header.BackupSetIndex);
			TapeFormatStructures.SQL_CONFIG_INFO info = BackupOperationTests.ConfigInfo(header);
			// A backup with data has a non-empty, positive LSN range.
			Assert.True(info.LastLsn > info.FirstLsn && info.FirstLsn > 0);
			Assert.Equal(1, archiveHeader.BackupSetPositions.Count);
		}

		[Fact]
		public void RestoreFromTheTsmObjectLoadsTheBackedUpRows()
		{
			BackupOperationConfig backup = server.NightlyBackup;
			// The fixed name is dropped in finally, even when the restore or comparison fails.
			string target = server.Database.Name + "_from_tsm";
			RestoreOperationConfig config = new RestoreOperationConfig();
			server.Database.Connect(config);
			config.DatabaseName = target;
			server.UseTape(config, "nightly", server.Database.Name + "_full.safe");
			try
			{
				RestoreOperationTests.Run(config);
				Assert.Equal(RestoreOperationTests.Rows(server.Database.Name), RestoreOperationTests.Rows(target));
			}
			finally
			{
				SourceDatabase.Drop(target);
			}
		}

		[Fact]
		public void GetDeleteListListsTheObjectsOlderThanTheDateOnly()
		{
			string older = server.NightlyBackup.BackupFilename;
			DateTime now = DateTime.Now;
			// This is now truncated to whole seconds plus one, for example 10:15:42.300 becomes
			// 10:15:43. The loop waits past it so the nightly object is older than the date and
			// the weekly one is newer.
			DateTime pruneDate = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddSeconds(1);
			while (DateTime.Now < pruneDate)
				Thread.Sleep(100);
			string newer = server.Backup("weekly", "full.safe").BackupFilename;

			List<string> objects;
			Assert.True(server.Agent.Agent.GetDeleteList(server.OptionsFile, pruneDate, out objects));
			Assert.Contains(older, objects);
			Assert.DoesNotContain(newer, objects);
			// A date 2 s ahead makes the weekly object old enough to be listed too.
			Assert.True(server.Agent.Agent.GetDeleteList(server.OptionsFile, DateTime.Now.AddSeconds(2), out objects));
			Assert.Contains(newer, objects);
		}

		[Fact]
		public void BackupThatDeletesOldArchivesDeletesTheOlderVersionsOfItsObject()
		{
			string first = server.Backup("rotating", "sales.safe").BackupFilename;
			// Same object name twice; only the second run deletes old archives.
			BackupOperationConfig second = server.Backup("rotating", "sales.safe", true);

			// Only the first backup's name was deleted.
			Assert.Equal(new[] { first }, second.DeletedArchives.Keys);
			List<string> objects;
			Assert.True(server.Agent.Agent.GetDeleteList(server.OptionsFile, DateTime.Now.AddSeconds(2), out objects));
			// Of the remaining objects, exactly one carries the second backup's name.
			Assert.Single(objects, o => o == second.BackupFilename);
			Hashtable options = server.Options("rotating", null);
			options[TSMOption.ObjectName] = "sales.safe";
			// The object name still resolves, through the second version.
			Assert.True(server.Agent.Agent.TestFileExistsOnTape(options));
		}

		[Fact]
		public void WrongPasswordOrUnreachableServerEndInTheSessionError()
		{
			Hashtable options = server.Options("nightly", null);
			options[TSMOption.ObjectName] = "any.safe";
			options[TSMOption.ClientNode] = TsmServer.Node;
			// The owner password is wrong for the node, so the session is refused with a
			// TsmSessionInitException whose message carries RC137.
			options[TSMOption.ClientOwnerPassword] = "wrong";
			TsmSessionInitException refused = Assert.Throws<TsmSessionInitException>(() => server.Agent.Agent.TestFileExistsOnTape(options));
			Assert.Contains("RC137", refused.Message);

			Hashtable elsewhere = server.Options("*", "*");
			// Another free port with nothing listening: BrowseTape returns false and reports the
			// session exception in its result instead of throwing.
			elsewhere[TSMOption.TcpPort] = ServiceProcess.FreePortPair().ToString();
			TapeBrowseResult browsed;
			Assert.False(server.Agent.Agent.BrowseTape(StorageDeviceProvider.TSM, elsewhere, out browsed));
			Assert.IsType<TsmSessionInitException>(browsed.Exception);
			Assert.Contains("RC-50", browsed.Exception.Message);
		}
	}
}
