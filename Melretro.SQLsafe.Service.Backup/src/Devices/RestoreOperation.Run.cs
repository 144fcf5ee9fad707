using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Backup;
using BackupTasks;
using CompressionFilters;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Tape;
using PassthroughFilters;
using VirtualDisks;

namespace Devices {
	internal sealed partial class RestoreOperation {
		/// <summary>Sector size the archives' headers are read with.</summary>
		private const int ArchiveBytesPerSector = 4096;

		internal override string GetOperationType() {
			return "Restore";
		}

		internal override BackupTasks.EngineOperation CloneOperation() {
			return new RestoreOperation(EngineConfig);
		}

		private bool IsVerify {
			get { return restoreConfig.OperationType == OperationType.Verify; }
		}

		/// <summary>
		/// The restore (or verify) data path: reads the archive's headers (one file, or the stripes
		/// in their order) and its backup set's header, checks the password, then creates the
		/// virtual device set, runs RESTORE (or RESTORE VERIFYONLY) on its own connection with the
		/// options of the configuration, and serves the devices' reads: each file's blocks are
		/// sorted by device, decrypted and decompressed, and handed to SQL Server.
		/// </summary>
		internal override void RunOperation() {
			Reporting.OperationQueue.ResolveFileNames(this);
			List<string> files = new List<string>();
			files.Add(restoreConfig.BackupFilename);
			files.AddRange(restoreConfig.StripedBackupFiles);
			long[] dataStart;
			BackupSetHeader header = restoreConfig.StorageType == StorageDevice.Disk ? ReadHeaders(files, out dataStart) : ReadTapeHeaders(out dataStart);
			PrepareEngine(header);
			CompressionEngine.CheckPassword(header, GetCipherMode(), restoreConfig.EncryptionPrivateKey);
			DateTime started = DateTime.Now;
			Logger.InfoFormat((IsVerify ? Streams.ServiceConstants.VerifyStartedFormat : Streams.ServiceConstants.RestoreStartedFormat) + Streams.ServiceConstants.BackupSetSuffixFormat,
				header.BackupType, restoreConfig.DatabaseName, started, EngineConfig.BackupSetIndex, restoreConfig.BackupFilename);

			string setName = EngineConfig.OperationGuid.ToString();
			DeviceStream[] inputs = new DeviceStream[files.Count];
			MultiThreadedReadStream<CompressionOperation>[] streams = new MultiThreadedReadStream<CompressionOperation>[files.Count];
			VirtualDevice[] devices = new VirtualDevice[EngineConfig.NumberOfVirtualDevices];
			Filters = new FilterOperation[devices.Length];
			try {
				for(int i = 0; i < files.Count; i++) {
					inputs[i] = new DeviceStream(OpenArchive(files[i], i, dataStart[i]), i);
					streams[i] = new MultiThreadedReadStream<CompressionOperation>(EngineConfig, inputs[i], this, 0);
				}
				for(int d = 0; d < devices.Length; d++) {
					MultiThreadedReadStream<CompressionOperation> stream = streams[d % files.Count];
					CompressionOperation filter = new CompressionOperation(this, EngineConfig, null, stream, null, 0);
					filter.DeviceNumber = d;
					Filters[d] = filter;
					filter.SetStack(new StreamHolder(new DecryptingReadStream(EngineConfig, filter, stream)));
					devices[d] = new VirtualDevice(d, filter);
				}
				RunStatement(setName, devices, c => BuildStatement(c, header, devices.Length));
			} catch(SQLsafeException x) {
				if(IsVerify) {
					throw new SQLsafeException(string.Format(Streams.ServiceConstants.VerifyFailedDetailFormat, x.Message), x);
				}
				throw;
			} finally {
				// The devices of one file share its read stream: the first of them to close closes
				// it, and the others find it closed.
				foreach(FilterOperation filter in Filters) {
					try {
						if(filter != null) {
							filter.Dispose();
						}
					} catch(ObjectDisposedException) {
					}
				}
				foreach(DeviceStream input in inputs) {
					if(input != null) {
						input.Dispose();
					}
				}
			}
			CompleteOperation(header);
		}

		/// <summary>The cipher mode of the archive's encryption, as its backup chose it.</summary>
		internal CipherMode GetCipherMode() {
			return Melretro.SQLsafe.Shared.Encryption.EncryptionHelper.GetCipherMode(EngineConfig.EncryptionType, EngineConfig.BackupSetArchiveVersion, Context.GetBackupSetIndex(), Context.GetSqlServerVersion(null));
		}

		/// <summary>
		/// Reads the archive header of each file and the header of the backup set to restore (by
		/// its id when the configuration names one, else by its index): the files must be the
		/// archive's stripes, all of them, in their order. dataStart is where the set's blocks
		/// start in each file. Returns the set's header (the first file's).
		/// </summary>
		private BackupSetHeader ReadHeaders(List<string> files, out long[] dataStart) {
			dataStart = new long[files.Count];
			BackupSetHeader result = null;
			BackupArchiveHeader master = null;
			for(int i = 0; i < files.Count; i++) {
				using(FileStream file = new FileStream(files[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					BackupArchiveHeader archive;
					try {
						archive = BackupArchiveScribe.ReadArchiveHeader(file, null, ArchiveBytesPerSector);
					} catch(Exception x) {
						throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.", x);
					}
					if(i == 0) {
						master = archive;
						if(archive.BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeChild) {
							throw new SQLsafeException(string.Format(Streams.ServiceConstants.NotFirstStripeFileMessage, files[i]));
						}
						if(files.Count > 1 && archive.BackupArchiveTypeUsed != BackupArchiveHeader.BackupArchiveType.StripeMaster) {
							throw new SQLsafeException(string.Format(Streams.ServiceConstants.NotStripedArchiveMessage, files[i]));
						}
						if(archive.NumberOfStripeChildren + 1 != files.Count) {
							throw new SQLsafeException(string.Format(Streams.ServiceConstants.IncorrectFileCountMessage, archive.NumberOfStripeChildren + 1, files.Count));
						}
					} else if(archive.StripeSet != master.StripeSet) {
						throw new SQLsafeException(string.Format(Streams.ServiceConstants.NotStripedArchiveMessage, files[i]));
					} else if(archive.StripeFileNumber != i) {
						throw new SQLsafeException(Streams.ServiceConstants.StripeOrderMessage);
					}
					BackupSetHeader set = FindBackupSet(file, archive, i == 0 ? null : result);
					if(set == null) {
						throw new SQLsafeException(string.Format(Streams.ServiceConstants.BackupSetNotFoundMessage, files[i]));
					}
					dataStart[i] = set.DataStartPosition;
					if(i == 0) {
						result = set;
					}
				}
			}
			EngineConfig.BackupSetAssemblyVersion = master.AssemblyVersion;
			EngineConfig.BackupSetArchiveVersion = master.AssemblyVersion;
			return result;
		}

		/// <summary>
		/// The header of the backup set in the tape object that the storage options name (a tape
		/// object holds one archive of one set), which must be the configured set when one is
		/// named; dataStart is where its blocks start.
		/// </summary>
		private BackupSetHeader ReadTapeHeaders(out long[] dataStart) {
			BackupArchiveHeader archive;
			BackupSetHeader header = BackupSetHelper.GetMetadataFromTape(restoreConfig, out archive);
			if(restoreConfig.BackupSetGuid != Guid.Empty && header.BackupSetGuid != restoreConfig.BackupSetGuid) {
				throw new SQLsafeException(string.Format(Streams.ServiceConstants.BackupSetNotFoundMessage, restoreConfig.StorageConfigOptionsString));
			}
			dataStart = new long[] { header.DataStartPosition };
			EngineConfig.BackupSetAssemblyVersion = archive.AssemblyVersion;
			EngineConfig.BackupSetArchiveVersion = archive.AssemblyVersion;
			return header;
		}

		/// <summary>The set's blocks in archive file (stream index of the archive), or in the tape object, from dataStart on.</summary>
		private Stream OpenArchive(string file, int index, long dataStart) {
			if(restoreConfig.StorageType != StorageDevice.Disk) {
				TapeStream tape = new TapeStream(restoreConfig.StorageProvider, restoreConfig.StorageConfigOptions, FileAccess.Read, null);
				try {
					tape.Open(dataStart, 0);
				} catch {
					tape.Dispose();
					throw;
				}
				return tape;
			}
			CompressedBlockFileStream stream = new CompressedBlockFileStream(file, index, null, restoreConfig.WindowsUsername,
				restoreConfig.IoRetrySettings ?? IoErrorRetrySettings.Disabled, EngineConfig.ServiceConfig.RestoreCacheSize);
			stream.Seek(dataStart, SeekOrigin.Begin);
			return stream;
		}

		/// <summary>
		/// The header of the set to restore in one archive file: the set with the configured id
		/// (or, in a stripe, the id of the first file's set), else the set at the configured index.
		/// </summary>
		private BackupSetHeader FindBackupSet(FileStream file, BackupArchiveHeader archive, BackupSetHeader first) {
			Guid id = first != null ? first.BackupSetGuid : restoreConfig.BackupSetGuid;
			for(int index = 1; index <= archive.BackupSetPositions.Count; index++) {
				if(id == Guid.Empty && index != restoreConfig.BackupSetIndex) {
					continue;
				}
				file.Seek(Convert.ToInt64(archive.BackupSetPositions[index - 1]), SeekOrigin.Begin);
				BackupSetHeader set;
				try {
					set = BackupArchiveScribe.ReadBackupSetHeader(archive.AssemblyVersion, file, null, ArchiveBytesPerSector, archive.StripeSet);
				} catch(Exception x) {
					throw new SQLsafeException("The backup set header cannot be read.", x);
				}
				if(id == Guid.Empty || set.BackupSetGuid == id) {
					return set;
				}
			}
			return null;
		}

		/// <summary>The archive's settings, which the restore reads its blocks with.</summary>
		private void PrepareEngine(BackupSetHeader header) {
			EngineConfig.CompressionLevel = header.CompressionLevelUsed;
			EngineConfig.EncryptionType = header.EncryptionTypeUsed;
			restoreConfig.EncryptionType = header.EncryptionTypeUsed;
			EngineConfig.VdiMaxTransferSize = header.VdiMaxTransferSize;
			EngineConfig.NumberOfVirtualDevices = header.NumberOfVirtualDevices;
			EngineConfig.BytesPerSector = header.BytesPerSector;
			EngineConfig.BackupSetGuid = header.BackupSetGuid;
			EngineConfig.BackupSetIndex = header.BackupSetIndex;
			EngineConfig.DatabaseSizeKB = header.DatabaseSizeKB;
			EngineConfig.SqlServerVersionMajor = header.SqlServerVersionMajor;
			EngineConfig.MultipleVirtualDevicesSingleBackupArchive = header.NumberOfVirtualDevices > 1 + restoreConfig.StripedBackupFiles.Count;
		}

		/// <summary>
		/// RESTORE DATABASE (LOG for a log backup, VERIFYONLY for a verify) from the set's devices,
		/// with the configuration's options: the target name, file moves, REPLACE, NORECOVERY or
		/// STANDBY, and the point in time (STOPAT); every value a parameter.
		/// </summary>
		private SqlCommand BuildStatement(SqlConnection connection, BackupSetHeader header, int deviceCount) {
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandTimeout = 0;
			StringBuilder sql = new StringBuilder();
			if(IsVerify) {
				sql.Append("RESTORE VERIFYONLY FROM ");
			} else {
				sql.Append(header.BackupType == BackupType.Log ? "RESTORE LOG @database FROM " : "RESTORE DATABASE @database FROM ");
				command.Parameters.AddWithValue("@database", restoreConfig.DatabaseName);
			}
			for(int d = 0; d < deviceCount; d++) {
				sql.AppendFormat(d == 0 ? "VIRTUAL_DEVICE = @device{0}" : ", VIRTUAL_DEVICE = @device{0}", d);
				command.Parameters.AddWithValue("@device" + d, DeviceSet.GetDeviceName(d));
			}
			sql.Append(" WITH BLOCKSIZE = @blocksize, MAXTRANSFERSIZE = @maxtransfersize");
			command.Parameters.AddWithValue("@blocksize", header.VdiTransferBlockSize > 0 ? header.VdiTransferBlockSize : EngineConfig.ServiceConfig.DefaultVdiTransferBlockSize);
			command.Parameters.AddWithValue("@maxtransfersize", EngineConfig.VdiMaxTransferSize);
			if(!IsVerify) {
				if(restoreConfig.RestoreReplace) {
					sql.Append(", REPLACE");
				}
				if(restoreConfig.RecoveryMode == RecoveryMode.NoRecovery) {
					sql.Append(", NORECOVERY");
				} else if(restoreConfig.RecoveryMode == RecoveryMode.Standby) {
					sql.Append(", STANDBY = @standby");
					command.Parameters.AddWithValue("@standby", restoreConfig.UndoFilename);
				} else {
					sql.Append(", RECOVERY");
				}
				if(restoreConfig.RestoreStopAt != DateTime.MinValue) {
					sql.Append(", STOPAT = @stopat");
					command.Parameters.AddWithValue("@stopat", restoreConfig.RestoreStopAt);
				}
				int move = 0;
				foreach(DatabaseFile file in restoreConfig.DatabaseFiles) {
					if(file.IsMoving) {
						sql.AppendFormat(", MOVE @logical{0} TO @physical{0}", move);
						command.Parameters.AddWithValue("@logical" + move, file.LogicalFilename);
						command.Parameters.AddWithValue("@physical" + move, file.MovePhysicalFilename);
						move++;
					}
				}
			}
			command.CommandText = sql.ToString();
			return command;
		}

		/// <summary>Reports the restore (or verify) as completed: its message, and its update status.</summary>
		private void CompleteOperation(BackupSetHeader header) {
			string message = string.Format(IsVerify ? Streams.ServiceConstants.VerifyCompletedFormat : Streams.ServiceConstants.RestoreCompletedFormat, header.BackupType, restoreConfig.DatabaseName, DateTime.Now);
			Logger.Info(message);
			lock(Messages) {
				Messages.Add(message);
			}
			if(OperationConfig.SendStatus) {
				StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.Update, EngineConfig));
			}
		}
	}
}
