using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BackupTasks;
using CompressionFilters;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Tape;
using Melretro.SQLsafe.Shared.Tape.TSM;
using VirtualDisks;

namespace Backup {
	internal sealed partial class BackupOperation {
		internal override string GetOperationType() {
			return "Backup";
		}

		internal override BackupTasks.EngineOperation CloneOperation() {
			return new BackupOperation(EngineConfig);
		}

		/// <summary>Sector size the archives are aligned to (archive readers read 4 KB sectors).</summary>
		private const int ArchiveBytesPerSector = 4096;

		/// <summary>
		/// The backup data path: names the archives, checks the instance and the database, creates
		/// the virtual device set, runs the BACKUP statement on its own connection and serves its
		/// devices, each device's data going through its compression filter into the archive
		/// writer of its file; then completes the archive headers, updates msdb's media set and
		/// deletes old archives where the configuration asks for it. An abort or a failure takes
		/// back the archives this backup started.
		/// </summary>
		internal override void RunOperation() {
			Reporting.OperationQueue.ResolveFileNames(this);
			CheckDestinations();
			DateTime started = DateTime.Now;
			DatabaseInfo database;
			using(SqlConnection connection = SqlServerHelper.OpenConnection(GetConnectionInfo())) {
				database = CheckDatabase(connection);
			}
			List<string> files = new List<string>();
			files.Add(backupConfig.BackupFilename);
			files.AddRange(backupConfig.StripedBackupFiles);
			PrepareEngine(files.Count);
			Logger.InfoFormat(Streams.ServiceConstants.BackupStartedFormat + Streams.ServiceConstants.BackupArchiveSuffixFormat, backupConfig.BackupType, backupConfig.DatabaseName, started, backupConfig.BackupFilename);

			string setName = EngineConfig.OperationGuid.ToString();
			MultiThreadedWriteStream[] streams = new MultiThreadedWriteStream[files.Count];
			VirtualDevice[] devices = new VirtualDevice[EngineConfig.NumberOfVirtualDevices];
			bool completed = false;
			try {
				OpenArchives(files, database, started);
				for(int i = 0; i < files.Count; i++) {
					streams[i] = new MultiThreadedWriteStream(EngineConfig, ArchiveWriters[i].GetStream(), new VirtualDevice[CountDevices(i, files.Count)], this, 0);
					streams[i].SetArchiveFile(ArchiveWriters[i]);
				}
				Filters = new FilterOperation[devices.Length];
				for(int d = 0; d < devices.Length; d++) {
					MultiThreadedWriteStream stream = streams[d % files.Count];
					CompressionOperation filter = new CompressionOperation(this, EngineConfig, null, stream, null, 0);
					filter.DeviceNumber = d;
					Filters[d] = filter;
					filter.SetStack(new StreamHolder(new CompressionOutputStream(EngineConfig, filter, stream, ArchiveWriters)));
					devices[d] = new VirtualDevice(d, filter);
				}
				RunStatement(setName, devices, c => BuildStatement(c, setName, devices.Length));
				CompleteArchives(setName, database);
				completed = true;
			} finally {
				foreach(FilterOperation filter in Filters ?? new FilterOperation[0]) {
					if(filter != null) {
						filter.Dispose();
					}
				}
				foreach(MultiThreadedWriteStream stream in streams) {
					if(stream != null) {
						stream.Dispose();
					}
				}
				foreach(ArchiveWriter archive in ArchiveWriters ?? new ArchiveWriter[0]) {
					if(archive != null && completed) {
						archive.Close();
					} else if(archive != null) {
						archive.Discard();
					}
				}
			}
			if(backupConfig.DeleteOldArchives && !backupConfig.IsLogShippingOperation) {
				DeleteOldArchives(started);
			}
		}

		/// <summary>Virtual devices writing into file index of fileCount (device d writes into file d % fileCount).</summary>
		private int CountDevices(int index, int fileCount) {
			int count = 0;
			for(int d = index; d < EngineConfig.NumberOfVirtualDevices; d += fileCount) {
				count++;
			}
			return count;
		}

		/// <summary>The destinations the configuration allows: disk files or one tape object, not both stripes and mirrors.</summary>
		private void CheckDestinations() {
			if(string.IsNullOrEmpty(backupConfig.DatabaseName)) {
				throw new SQLsafeException(Streams.ServiceConstants.VirtualDeviceNameMessage);
			}
			if(backupConfig.StripedBackupFiles.Count > 0 && backupConfig.MirrorBackupFiles.Count > 0) {
				throw new SQLsafeException(Streams.ServiceConstants.StripeMirrorCombineMessage);
			}
			if(backupConfig.StorageType != StorageDevice.Disk) {
				if(backupConfig.StripedBackupFiles.Count > 0) {
					throw new SQLsafeException(Streams.ServiceConstants.StripedNonDiskMessage);
				}
				if(backupConfig.MirrorBackupFiles.Count > 0) {
					throw new SQLsafeException(Streams.ServiceConstants.MirrorNonDiskMessage);
				}
				// The archive is the tape object that the storage options name; it goes by that name.
				using(TapeStream tape = new TapeStream(backupConfig.StorageProvider, backupConfig.StorageConfigOptions, FileAccess.Write, backupConfig.BackupSetDescription)) {
					backupConfig.BackupFilename = tape.StorageIdentifier;
				}
			}
			if(backupConfig.EncryptionType != EncryptionType.None && string.IsNullOrEmpty(backupConfig.EncryptionPrivateKey)) {
				throw new SQLsafeException(Streams.ServiceConstants.EncryptionPasswordMissingMessage);
			}
			List<string> names = new List<string>();
			names.Add(backupConfig.BackupFilename);
			names.AddRange(backupConfig.StripedBackupFiles);
			names.AddRange(backupConfig.MirrorBackupFiles);
			for(int i = 0; i < names.Count; i++) {
				Devices.DirectoryChecker.ValidateArchiveDestination(names[i], backupConfig.StorageType, true);
				if(names.FindIndex(n => string.Equals(n, names[i], StringComparison.OrdinalIgnoreCase)) != i) {
					throw new SQLsafeException(Streams.ServiceConstants.DuplicateArchiveNamesMessage);
				}
			}
		}

		/// <summary>What the backup needs to know of the database and its instance.</summary>
		private sealed class DatabaseInfo {
			internal string ServerName;
			internal Version ServerVersion;
			internal DateTime CreationDate;
			internal byte CompatibilityLevel;
		}

		/// <summary>
		/// Checks that the database can be backed up as configured (it exists and is online; a log
		/// backup needs the full or bulk-logged recovery model; master takes only full backups)
		/// and reads its size and its instance's name and version.
		/// </summary>
		private DatabaseInfo CheckDatabase(SqlConnection connection) {
			string name = backupConfig.DatabaseName;
			DatabaseInfo info = new DatabaseInfo();
			string state, recovery;
			using(SqlCommand command = new SqlCommand("SELECT state_desc, recovery_model_desc, create_date, compatibility_level FROM master.sys.databases WHERE name = @name", connection)) {
				command.Parameters.AddWithValue("@name", name);
				using(SqlDataReader reader = command.ExecuteReader()) {
					if(!reader.Read()) {
						throw new SQLsafeException(string.Format(Streams.ServiceConstants.DatabaseNotFoundFormat, name, backupConfig.CompleteServerInstanceName));
					}
					state = reader.GetString(0);
					recovery = reader.GetString(1);
					info.CreationDate = reader.GetDateTime(2);
					info.CompatibilityLevel = Convert.ToByte(reader.GetValue(3));
				}
			}
			if(!string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase)) {
				throw new SQLsafeException(string.Format(Streams.ServiceConstants.DatabaseStateFormat, name, state));
			}
			if(backupConfig.BackupType == BackupType.Log && string.Equals(recovery, "SIMPLE", StringComparison.OrdinalIgnoreCase)) {
				throw new SQLsafeException(string.Format(Streams.ServiceConstants.SimpleRecoveryLogBackupMessage, name));
			}
			if(backupConfig.BackupType != BackupType.Full && string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)) {
				throw new SQLsafeException(string.Format(Streams.ServiceConstants.MasterBackupUnsupportedFormat, backupConfig.BackupType));
			}
			object size = SqlServerHelper.ExecuteScalar(connection, "SELECT SUM(CAST(size AS bigint)) * 8 FROM master.sys.master_files WHERE database_id = DB_ID(@name) AND type = 0", new SqlParameter("@name", name));
			EngineConfig.DatabaseSizeKB = size is DBNull ? 0 : Convert.ToInt64(size);
			info.ServerName = SqlServerHelper.GetSqlServerName(connection);
			info.ServerVersion = new Version((string)SqlServerHelper.ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))"));
			EngineConfig.SqlServerVersionMajor = (SqlServerVersionMajor)info.ServerVersion.Major;
			EngineConfig.IsDistributionDatabase = string.Equals(name, "distribution", StringComparison.OrdinalIgnoreCase);
			return info;
		}

		/// <summary>Device count, sector size and the like, chosen where the configuration leaves them open.</summary>
		private void PrepareEngine(int fileCount) {
			if(EngineConfig.BytesPerSector == 0) {
				EngineConfig.BytesPerSector = ArchiveBytesPerSector;
			}
			if(EngineConfig.NumberOfVirtualDevices <= 0) {
				EngineConfig.NumberOfVirtualDevices = Melretro.SQLsafe.IO.SQLsafeOptimizer.GetRecommendedVDIDeviceCount();
			}
			EngineConfig.NumberOfVirtualDevices = Math.Max(EngineConfig.NumberOfVirtualDevices, fileCount);
			EngineConfig.MultipleVirtualDevicesSingleBackupArchive = EngineConfig.NumberOfVirtualDevices > fileCount;
			if(EngineConfig.NumberOfWorkerThreads <= 0) {
				EngineConfig.NumberOfWorkerThreads = EngineConfig.NumberOfVirtualDevices;
			}
		}

		/// <summary>
		/// Opens the archive files (the primary file with its mirrors, and the stripes) and writes
		/// their headers for the new backup set.
		/// </summary>
		private void OpenArchives(List<string> files, DatabaseInfo database, DateTime started) {
			Guid stripeSet = Guid.NewGuid();
			ArchiveWriters = new ArchiveWriter[files.Count];
			for(int i = 0; i < files.Count; i++) {
				BackupArchiveHeader.BackupArchiveType type = files.Count == 1 ? BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat
					: i == 0 ? BackupArchiveHeader.BackupArchiveType.StripeMaster : BackupArchiveHeader.BackupArchiveType.StripeChild;
				ArchiveWriters[i] = ArchiveWriter.Open(files[i], i == 0 ? backupConfig.MirrorBackupFiles : null, i, type, files.Count - 1, stripeSet,
					backupConfig.InitBackupArchive, EngineConfig, Messages, backupConfig.FailOnMirrorError);
				if(i == 0) {
					EngineConfig.BackupSetIndex = ArchiveWriters[0].BackupSetIndex;
				}
				BackupSetHeader header = new BackupSetHeader();
				header.BackupType = backupConfig.BackupType;
				header.CompressionLevelUsed = EngineConfig.CompressionLevel;
				header.EncryptionTypeUsed = EngineConfig.EncryptionType;
				header.BytesPerSector = EngineConfig.BytesPerSector;
				header.NumberOfVirtualDevices = EngineConfig.NumberOfVirtualDevices;
				header.VdiTransferBlockSize = backupConfig.VdiTransferBlockSize > 0 ? backupConfig.VdiTransferBlockSize : EngineConfig.ServiceConfig.DefaultVdiTransferBlockSize;
				header.VdiMaxTransferSize = EngineConfig.VdiMaxTransferSize;
				header.WriteBlockSize = CacheSize;
				header.BackupSetIndex = EngineConfig.BackupSetIndex;
				header.BackupSetGuid = EngineConfig.BackupSetGuid;
				header.BackupSetName = backupConfig.BackupSetName;
				header.BackupSetDescription = backupConfig.BackupSetDescription;
				header.Username = EngineConfig.OperationUsername;
				header.DatabaseSizeKB = EngineConfig.DatabaseSizeKB;
				if(i == 0) {
					header.StripedBackupFiles.AddRange(backupConfig.StripedBackupFiles);
				}
				ArchiveWriters[i].WriteBackupSetHeader(header, BuildHeaderData(database, started, started, 0m, 0m, 0m, 0m));
			}
		}

		/// <summary>
		/// The information blocks of the backup set header: SQL Server's configuration block of the
		/// backup (LSNs, times and type; from msdb's history once the backup is complete) and, for
		/// an encrypted backup, the block that checks its password.
		/// </summary>
		private byte[] BuildHeaderData(DatabaseInfo database, DateTime started, DateTime finished, decimal firstLsn, decimal lastLsn, decimal checkpointLsn, decimal databaseBackupLsn) {
			using(MemoryStream data = new MemoryStream())
			using(BinaryWriter writer = new BinaryWriter(data)) {
				new TapeFormatStructures.SQL_CONFIG_INFO(backupConfig.DatabaseName, database.ServerName, database.ServerVersion, GetHistoryType()[0], firstLsn, lastLsn, checkpointLsn, databaseBackupLsn,
					database.CreationDate, started, finished, (ulong)EngineConfig.DatabaseSizeKB * 1024, database.CompatibilityLevel).Write(writer);
				writer.Flush();
				if(EngineConfig.EncryptionType != EncryptionType.None) {
					BackupArchiveScribe.WriteCryptoHack(data, CompressionEngine.CreatePasswordCheck(EngineConfig.BackupSetGuid, EngineConfig.EncryptionType, GetCipherMode(), backupConfig.EncryptionPrivateKey));
				}
				return data.ToArray();
			}
		}

		/// <summary>The backup's type as msdb's history writes it: D database, I differential, L log.</summary>
		private string GetHistoryType() {
			return backupConfig.BackupType == BackupType.Differential ? "I" : backupConfig.BackupType == BackupType.Log ? "L" : "D";
		}

		/// <summary>The cipher mode of the archive's encryption type, as CompressionOutputStream encrypts.</summary>
		internal CipherMode GetCipherMode() {
			return Melretro.SQLsafe.Shared.Encryption.EncryptionHelper.GetCipherMode(EngineConfig.EncryptionType, EngineConfig.BackupSetArchiveVersion, (byte)EngineConfig.BackupSetIndex, null);
		}

		/// <summary>BACKUP DATABASE (or LOG) of the database to the set's devices, every value a parameter.</summary>
		private SqlCommand BuildStatement(SqlConnection connection, string setName, int deviceCount) {
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandTimeout = 0;
			StringBuilder sql = new StringBuilder(backupConfig.BackupType == BackupType.Log ? "BACKUP LOG @database TO " : "BACKUP DATABASE @database TO ");
			command.Parameters.AddWithValue("@database", backupConfig.DatabaseName);
			for(int d = 0; d < deviceCount; d++) {
				sql.AppendFormat(d == 0 ? "VIRTUAL_DEVICE = @device{0}" : ", VIRTUAL_DEVICE = @device{0}", d);
				command.Parameters.AddWithValue("@device" + d, DeviceSet.GetDeviceName(d));
			}
			sql.Append(" WITH BLOCKSIZE = @blocksize, MAXTRANSFERSIZE = @maxtransfersize");
			command.Parameters.AddWithValue("@blocksize", EngineConfig.ServiceConfig.DefaultVdiTransferBlockSize);
			command.Parameters.AddWithValue("@maxtransfersize", EngineConfig.VdiMaxTransferSize);
			int buffers = backupConfig.VdiNumberOfBuffers > 0 ? backupConfig.VdiNumberOfBuffers : EngineConfig.ServiceConfig.DefaultVdiNumberOfBuffers;
			if(buffers > 0) {
				sql.Append(", BUFFERCOUNT = @buffercount");
				command.Parameters.AddWithValue("@buffercount", buffers);
			}
			if(backupConfig.BackupType == BackupType.Differential) {
				sql.Append(", DIFFERENTIAL");
			}
			if(backupConfig.BackupType == BackupType.Log && backupConfig.BackupLogNoTruncate) {
				sql.Append(", NO_TRUNCATE");
			}
			if(backupConfig.SqlCopyOnlyBackup) {
				sql.Append(", COPY_ONLY");
			}
			if(backupConfig.SqlChecksum) {
				sql.Append(backupConfig.SqlContinueAfterError ? ", CHECKSUM, CONTINUE_AFTER_ERROR" : ", CHECKSUM");
			}
			if(!string.IsNullOrEmpty(backupConfig.BackupSetName)) {
				sql.Append(", NAME = @name");
				command.Parameters.AddWithValue("@name", backupConfig.BackupSetName);
			}
			if(!string.IsNullOrEmpty(backupConfig.BackupSetDescription)) {
				sql.Append(", DESCRIPTION = @description");
				command.Parameters.AddWithValue("@description", backupConfig.BackupSetDescription);
			}
			command.CommandText = sql.ToString();
			return command;
		}

		/// <summary>
		/// Completes the backup set: reads the backup's history row from msdb (LSNs, times), writes
		/// the final headers into every archive, marks the media set as this product's and names
		/// its media families after the archive files, and reports the sizes.
		/// </summary>
		private void CompleteArchives(string setName, DatabaseInfo database) {
			decimal firstLsn, lastLsn, checkpointLsn, databaseBackupLsn;
			DateTime started, finished;
			int mediaSetId;
			using(SqlConnection connection = SqlServerHelper.OpenConnection(GetConnectionInfo())) {
				using(SqlCommand command = new SqlCommand(Streams.ServiceConstants.LatestBackupSetQuerySql, connection)) {
					command.Parameters.AddWithValue("@physical_device_name", setName);
					command.Parameters.AddWithValue("@type", GetHistoryType());
					using(SqlDataReader reader = command.ExecuteReader()) {
						if(!reader.Read()) {
							throw new SQLsafeException(string.Format("SQL Server recorded no backup set for the virtual device set {0}.", setName));
						}
						firstLsn = reader.GetDecimal(0);
						lastLsn = reader.GetDecimal(1);
						checkpointLsn = reader.GetDecimal(2);
						databaseBackupLsn = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
						started = reader.GetDateTime(4);
						finished = reader.GetDateTime(5);
						mediaSetId = reader.GetInt32(6);
					}
				}
				byte[] headerData = BuildHeaderData(database, started, finished, firstLsn, lastLsn, checkpointLsn, databaseBackupLsn);
				foreach(ArchiveWriter archive in ArchiveWriters) {
					archive.SetHeaderData(headerData);
					archive.TrueUp();
				}
				SqlServerHelper.ExecuteNonQuery(connection, Streams.ServiceConstants.UpdateMediaSetByIdSql,
					new SqlParameter("@software_name", Streams.ServiceConstants.ProductName),
					new SqlParameter("@name", (object)backupConfig.BackupSetName ?? DBNull.Value),
					new SqlParameter("@description", (object)backupConfig.BackupSetDescription ?? DBNull.Value),
					new SqlParameter("@media_set_id", mediaSetId));
				for(int d = 0; d < EngineConfig.NumberOfVirtualDevices; d++) {
					int file = d % ArchiveWriters.Length;
					SqlServerHelper.ExecuteNonQuery(connection, Streams.ServiceConstants.UpdateMediaFamilyNamesSql,
						new SqlParameter("@new_logical_name", DeviceSet.GetDeviceName(d)),
						new SqlParameter("@new_physical_name", file == 0 ? backupConfig.BackupFilename : backupConfig.StripedBackupFiles[file - 1]),
						new SqlParameter("@old_physical_name", DeviceSet.GetDeviceName(d)),
						new SqlParameter("@seq", d + 1));
				}
			}
			long compressedKB, uncompressedKB;
			GetProcessedKB(out compressedKB, out uncompressedKB);
			EngineConfig.BackupSizeKB = compressedKB;
			double ratio = compressedKB > 0 ? (double)uncompressedKB / compressedKB : 1d;
			string message = string.Format(Streams.ServiceConstants.BackupCompletedFormat, backupConfig.BackupType, backupConfig.DatabaseName, finished, ratio.ToString("0.00"), compressedKB + " KB");
			Logger.Info(message);
			lock(Messages) {
				Messages.Add(message);
			}
			if(OperationConfig.SendStatus) {
				StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.Update, EngineConfig));
				StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.BackupHistory, EngineConfig));
			}
		}

		/// <summary>
		/// Deletes the archives of this database and backup type in the backup file's folder that
		/// are older than the configured retention (DeleteArchiveScalar units of
		/// DeleteArchiveTimeframe before this backup started); each deleted file is reported.
		/// </summary>
		private void DeleteOldArchives(DateTime started) {
			int scalar = backupConfig.DeleteArchiveScalar;
			DateTime pruneDate;
			switch(backupConfig.DeleteArchiveTimeframe) {
				case DeleteArchiveTimeframe.Hours:
					pruneDate = started.AddHours(-scalar);
					break;
				case DeleteArchiveTimeframe.Days:
					pruneDate = started.AddDays(-scalar);
					break;
				case DeleteArchiveTimeframe.Weeks:
					pruneDate = started.AddDays(-7 * scalar);
					break;
				case DeleteArchiveTimeframe.Months:
					pruneDate = started.AddMonths(-scalar);
					break;
				default:
					pruneDate = started.AddMinutes(-scalar);
					break;
			}
			try {
				if(backupConfig.StorageType != StorageDevice.Disk) {
					DeleteOldTapeArchives(pruneDate);
				} else {
					foreach(string file in GetFilesToDelete(backupConfig, null, pruneDate)) {
						if(string.Equals(file, backupConfig.BackupFilename, StringComparison.OrdinalIgnoreCase) || backupConfig.StripedBackupFiles.Contains(file)) {
							continue;
						}
						try {
							File.Delete(file);
							backupConfig.DeletedArchives[file] = DateTime.Now;
							Logger.InfoFormat("Deleted old archive {0}.", file);
						} catch(Exception x) {
							Logger.Warn(string.Format(Streams.ServiceConstants.FileDeleteFailedFormat, file, x.Message));
						}
					}
				}
			} catch(Exception x) {
				Logger.Warn(string.Format(Streams.ServiceConstants.DeleteOldArchivesExceptionFormat, x.GetType().Name, x.Message));
			}
			if(OperationConfig.SendStatus && backupConfig.DeletedArchives.Count > 0) {
				StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.DeleteBackupArchives, EngineConfig));
			}
		}

		/// <summary>
		/// Deletes the older versions of the backup's tape object (not the active one, which this
		/// backup wrote) that the server took in before pruneDate; each is reported.
		/// </summary>
		private void DeleteOldTapeArchives(DateTime pruneDate) {
			using(TsmSessionHandle session = NativeUtilities.StartSession(backupConfig.StorageConfigOptions)) {
				List<QueryResponseBackupData> old = GetTapeArchives(session, backupConfig.StorageConfigOptions, pruneDate).FindAll(o => o.objState != 1);
				Query.DeleteBackupObjects(session, old.ConvertAll(o => o.objId));
				foreach(QueryResponseBackupData archive in old) {
					string name = archive.objName.FileSpace + archive.objName.HighLevel + archive.objName.LowLevel;
					backupConfig.DeletedArchives[name] = DateTime.Now;
					Logger.InfoFormat("Deleted old archive {0} (TSM object {1}).", name, archive.objId);
				}
			}
		}

		/// <summary>The backup objects (every version) that the options name, all when they name none, that the server took in before pruneDate.</summary>
		private static List<QueryResponseBackupData> GetTapeArchives(TsmSessionHandle session, Hashtable options, DateTime pruneDate) {
			return Query.GetBackupObjects(session, options, true).FindAll(o => NativeUtilities.ConvertTsmDate(o.insDate) < pruneDate);
		}

		internal BackupTasks.BackgroundLogWriter GetLogWriter() {
			return logWriter;
		}

		internal int GetCacheBlockSize() {
			return CacheSize;
		}

		internal Melretro.SQLsafe.IO.VrContentMapper GetContentMapper() {
			return contentMapper;
		}

		internal Melretro.SQLsafe.IO.VrContentMapper GetVrMapper() {
			return contentMapper;
		}

		/// <summary>
		/// Archives older than pruneDate. For a disk configuration these are the files named by
		/// the delete-archive pattern (instance_database_type_timestamp.safe) in the backup
		/// file's folder whose timestamp is before pruneDate. Otherwise they are the backup
		/// objects (every version, by their full names) that the server took in before
		/// pruneDate: those a tape configuration names, or all of the node's on the TSM server
		/// whose client options file is serverConfigSection.
		/// </summary>
		internal static List<string> GetFilesToDelete(OperationConfig operationConfig, string serverConfigSection, DateTime pruneDate) {
			if(operationConfig == null || operationConfig.StorageType != StorageDevice.Disk) {
				Hashtable options = operationConfig != null ? operationConfig.StorageConfigOptions : new Hashtable { { TSMOption.ConfigFile, serverConfigSection } };
				using(TsmSessionHandle session = NativeUtilities.StartSession(options)) {
					return GetTapeArchives(session, options, pruneDate).ConvertAll(o => o.objName.FileSpace + o.objName.HighLevel + o.objName.LowLevel);
				}
			}
			List<string> result = new List<string>();
			string directory = Path.GetDirectoryName(operationConfig.BackupFilename);
			if(string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) {
				return result;
			}
			string prefix = Devices.DirectoryChecker.GetArchiveNamePrefix(operationConfig.CompleteServerInstanceName, operationConfig.DatabaseName, operationConfig.BackupType);
			foreach(string file in Directory.GetFiles(directory, prefix + "*.safe")) {
				string stamp = Path.GetFileNameWithoutExtension(file).Substring(prefix.Length);
				if(stamp.Length > SharedConstants.ArchiveTimestampPattern.Length) {
					stamp = stamp.Substring(0, SharedConstants.ArchiveTimestampPattern.Length);
				}
				DateTime created;
				if(DateTime.TryParseExact(stamp, SharedConstants.ArchiveTimestampPattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out created) && created < pruneDate) {
					result.Add(file);
				}
			}
			return result;
		}
	}
}
