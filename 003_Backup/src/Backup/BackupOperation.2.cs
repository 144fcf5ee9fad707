using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Backup {
	internal sealed partial class BackupOperation {
		internal override string GetOperationType() {
			return "Backup";
		}

		internal override BackupTasks.EngineOperation CloneOperation() {
			return new BackupOperation(EngineConfig);
		}

		/// <summary>
		/// The backup data path: SQL Server's virtual device set feeding the compression filters and
		/// the archive writer. The device set is a COM object on Windows, and no COM object may be
		/// created here, so the operation ends with this error.
		/// </summary>
		internal override void RunOperation() {
			throw new NotSupportedException("The backup data path (SQL Server virtual device interface) is not available on this platform.");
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
		/// file's folder whose timestamp is before pruneDate. Without a disk configuration the
		/// archives are objects on the TSM server named by serverConfigSection, which needs the
		/// TSM client API.
		/// </summary>
		internal static List<string> GetFilesToDelete(OperationConfig operationConfig, string serverConfigSection, DateTime pruneDate) {
			if(operationConfig == null || operationConfig.StorageType != StorageDevice.Disk) {
				throw new NotSupportedException(string.Format("Listing archives on the TSM server{0} needs the TSM client API, which is not available on this platform.",
					string.IsNullOrEmpty(serverConfigSection) ? string.Empty : " \"" + serverConfigSection + "\""));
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
