using System;
using System.Collections;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup.OLR;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Remoted interface of the backup agent, published under
	/// <see cref="SharedConstants.BackupRemotableWellKnownName"/>.
	/// </summary>
	public interface IBackupRemotable
	{
		/// <summary>Returns the agent's assembly version.</summary>
		Version GetVersion();

		[Obsolete("", true)]
		bool Backup(BackupOperationConfig config, out string resultMsg);

		[Obsolete("", true)]
		bool Restore(RestoreOperationConfig config, out string resultMsg);

		[Obsolete("", true)]
		bool ObjectRestore(ObjectRestoreOperationConfig config, out string resultMsg);

		[Obsolete("", true)]
		bool ObjectRestore(ObjectRestoreOperationConfig config, out string resultMsg, out OperationStatusCode opStatusCode);

		/// <summary>Runs a backup and waits until it finishes.</summary>
		bool Backup(BackupOperationConfig config, out string resultMsg, out OperationStatusCode opStatusCode);

		/// <summary>Runs a restore and waits until it finishes.</summary>
		bool Restore(RestoreOperationConfig config, out string resultMsg, out OperationStatusCode opStatusCode);

		/// <summary>Waits the given interval, then returns the statuses of the given operations.</summary>
		SimpleProgressOperationStatus[] QueryOperationStatus(IEnumerable<Guid> operationGuids, TimeSpan requestedInterval);

		/// <summary>Waits the given interval, then returns the statuses of all known operations.</summary>
		SimpleProgressOperationStatus[] QueryOperationStatus(TimeSpan requestedInterval);

		/// <summary>Submits operations without waiting for them to finish.</summary>
		void SubmitOperationBatch(List<OperationConfig> operationConfigs);

		/// <summary>Submits operations without waiting, returning their first statuses.</summary>
		void SubmitOperationBatch(List<OperationConfig> operationConfigs, out SimpleProgressOperationStatus[] statuses);

		TestFileAccessResult TestFileAccess(OperationType opType, string filename, StorageDevice deviceType,
			string remoteUser, string remotePwd, int position, string targetServer, string targetInstance);

		List<bool> TestFileExists(string mainFile, List<string> filenames, string remoteUser, string remotePwd);

		bool TestFileExistsOnTape(Hashtable configOptions);

		bool GetTsmConfigFileOptions(string configFile, out Hashtable options);

		IList<BackupSetHeader> GetBackupSetMetadata(string tapePath, bool isFile, string remoteUser, string remotePwd);

		IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> tapePaths, bool isFile, bool isSQLsafeType, string remoteUser, string remotePwd);

		BackupSetHeader GetBackupSetMetadataFromTape(OperationConfig opConfig, out BackupArchiveHeader archiveHeader);

		/// <summary>Aborts a running or queued operation.</summary>
		void AbortOperation(Guid opId);

		[Obsolete("Use the updated BrowseTape API.", true)]
		bool BrowseTape(StorageDeviceProvider deviceType, Hashtable storageConfigOptions, out ArrayList result);

		bool BrowseTape(StorageDeviceProvider deviceType, Hashtable storageConfigOptions, out TapeBrowseResult tapeBrowseResult);

		/// <summary>Adds a licence key for an instance ("trial" asks for a trial licence).</summary>
		bool License(string sqlServerInstanceName, string licenseKey, out string resultMessage);

		void UpdateInstanceDatabaseLists();

		bool IsFipsEnabled();

		bool GetDeleteList(string serverConfigSection, DateTime pruneDate, out List<string> deleteFileList);

		bool ListOperationsInProgress();

		[Obsolete("This method is obsolete. Use another GetBackupSetMetadata method instead.", true)]
		IList<BackupSetHeader> GetBackupSetMetadata(string tapePath);

		[Obsolete("This method is obsolete. Use another GetBackupSetMetadata method instead.", true)]
		IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> tapePaths, bool isFile);

		IList<TableMetadataLite> GetObjectList(string backupFile, int position, bool isSqlsafeBackup, string remoteUser, string remotePwd);
	}
}
