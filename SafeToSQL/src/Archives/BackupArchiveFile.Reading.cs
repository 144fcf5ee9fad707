using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Streams;

namespace Archives
{
	/// <summary>
	/// An archive file (a single file or one stripe) opened to read one of its backup sets: its
	/// archive header, the set's header in this file, and a block stream at the set's data.
	/// </summary>
	public sealed partial class BackupArchiveFile
	{
		/// <summary>Sector size of the archive's headers.</summary>
		private const int HeaderBytesPerSector = 0x1000;

		/// <summary>
		/// Reads the headers of backup set backupSetIndex (1 for the first) of fileName; the set's
		/// data is then read through GetBlockStream.
		/// </summary>
		internal static BackupArchiveFile OpenForRead(string fileName, int backupSetIndex)
		{
			BackupArchiveHeader archiveHeader;
			BackupSetHeader setHeader;
			using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				try
				{
					archiveHeader = BackupArchiveScribe.ReadArchiveHeader(file, null, HeaderBytesPerSector);
				}
				catch (Exception x)
				{
					throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.", x);
				}
				if (backupSetIndex > archiveHeader.BackupSetPositions.Count)
				{
					throw new SQLsafeException(string.Format(ServiceConstants.BackupSetNotFoundMessage, fileName));
				}
				file.Position = Convert.ToInt64(archiveHeader.BackupSetPositions[backupSetIndex - 1]);
				setHeader = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, file, null, HeaderBytesPerSector, archiveHeader.StripeSet);
			}

			// A set that is read is already assembled (backup set id 0).
			BackupArchiveFile archive = new BackupArchiveFile(fileName, 0, archiveHeader.BackupArchiveTypeUsed);
			archive._backupArchiveHeader = archiveHeader;
			archive._backupSetHeader = setHeader;
			return archive;
		}

		internal BackupArchiveHeader GetArchiveHeader()
		{
			return this._backupArchiveHeader;
		}

		internal BackupSetHeader GetBackupSetHeader()
		{
			return this._backupSetHeader;
		}

		/// <summary>
		/// The set's blocks in this file, read ahead in buffers of bufferSize bytes; the stream
		/// starts at the set's data and belongs to this archive file.
		/// </summary>
		internal CompressedBlockStream GetBlockStream(EngineOperationConfig config, int threadNumber, int bufferSize)
		{
			if (this._blockStream == null)
			{
				OperationConfig operation = config.OperationConfig;
				CompressedBlockFileStream file = new CompressedBlockFileStream(this._archiveFileName, threadNumber, this._backupSetHeader.ServerInstanceName, this._backupSetHeader.Database, operation.IoRetrySettings, bufferSize);
				file.Seek(this._backupSetHeader.DataStartPosition, SeekOrigin.Begin);
				this._blockStream = new CompressedBlockStream(this, file, config);
			}
			return this._blockStream;
		}

		/// <summary>Virtual devices (of deviceCount) whose blocks are in this file: device d writes into stripe d % stripes.</summary>
		internal int GetDeviceCount(int deviceCount)
		{
			int stripes = this._backupArchiveHeader.NumberOfStripeChildren + 1;
			int count = 0;
			for (int d = this._backupArchiveHeader.StripeFileNumber; d < deviceCount; d += stripes)
				count++;
			return count;
		}

		/// <summary>The archive's file name.</summary>
		internal string GetArchiveFileName()
		{
			return this._archiveFileName;
		}

		/// <summary>True when the backup set is already assembled (read, not written), so no backup is ended on close.</summary>
		internal bool IsBackupSetAssembled()
		{
			return this._backupSetAssembled;
		}

		/// <summary>True when the archive is a file whose name the writer can open.</summary>
		internal bool IsFileStorage()
		{
			return this._storageType == StorageDevice.File;
		}

		private void Dispose(bool disposing)
		{
			if (this._disposed)
				return;

			this._disposed = true;
			if (disposing && this._blockStream != null)
			{
				this._blockStream.Close();
				this._blockStream = null;
			}
		}
	}
}
