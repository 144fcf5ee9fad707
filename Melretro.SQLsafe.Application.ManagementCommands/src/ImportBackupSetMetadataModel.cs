using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Indispensable;
using Indispensable.Threading;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
	
	/// <summary>
	/// Records backup sets read from archives or tape in the repository as completed backup
	/// operations.
	/// </summary>
	public class ImportBackupSetMetadataModel : RepositoryCommandModel
	{
		#region private members
		private readonly Synchronized<ImportBackupSetMetadataModel> sync;
		private readonly Collection<BackupSetHeaderWithArchive> backupSetHeaders;

        #endregion

        #region CTORS
		public ImportBackupSetMetadataModel()
        {
			this.sync = new Synchronized<ImportBackupSetMetadataModel>(this);
            this.backupSetHeaders = new Collection<BackupSetHeaderWithArchive>();
        }
        #endregion

		#region public properties
		public Collection<BackupSetHeaderWithArchive> BackupSetHeaders 
		{
			get 
			{
				// The lock covers only returning the reference; callers that add to the collection
				// are not synchronized by it.
				lock ( this.sync.SyncRoot )
					return this.backupSetHeaders; 
			}
		}

		#endregion

		#region public methods
		/// <summary>
		/// Returns the backup set info for the backup sets contained in the given archive
		/// files.
		/// </summary>
		public static IList<BackupSetHeaderWithArchive> GetBackupSetHeaders(IList<string> archives,bool strict)
	{
		return BackupSetHelper.GetMetadata(archives,strict,false,null,null);
		}

		/// <summary>
		/// Returns the backup set info for the backup sets contained in the given archive files.
		/// Identifies the containing archives remotely from the given backupServiceHostName
		/// machine (running the backup service).  If the backupservice host name is null or empty,
		/// operations will be done locally (same as GetBackupSetHeaders).
		/// 
		/// Throws an exception if the remote call ended in error.
		/// </summary>
		/// <param name="archives">Backup archive files to parse.</param>
		/// <param name="backupServiceHostName">Host name of the Backup Service.</param>
		/// <returns>Header info that specifies the members of the given archives.</returns>
		public static IList<BackupSetHeaderWithArchive> GetBackupSetHeaders(IList<string> archives, string backupServiceHostName,bool strict)
			{
				// A non-empty host goes through the remote overload with no credentials.
				if (!string.IsNullOrEmpty(backupServiceHostName))
	                return GetBackupSetHeaders(archives,backupServiceHostName,null,strict);

				return GetBackupSetHeaders(archives,strict);
			}

		/// <summary>
		/// Returns the backup set info for the backup sets contained in the given archive files.
		/// Identifies the containing archives remotely from the given backupServiceHostName
		/// machine (running the backup service).  If the backupservice host name is null or empty,
		/// operations will be done locally.
		/// 
		/// Throws an exception if the remote call ended in error.
		/// </summary>
		/// <param name="archives">Backup archive files to parse.</param>
		/// <param name="backupServiceHostName">Host name of the Backup Service.</param>
		/// <returns>Header info that specifies the members of the given archives.</returns>
		public static IList<BackupSetHeaderWithArchive> GetBackupSetHeaders(IList<string> archives, string backupServiceHostName, AuthToken authToken,bool strict)
		{
			// Locally, metadata is read with the third flag set to true, unlike the two-argument
			// overload, which passes false.
			if (string.IsNullOrEmpty(backupServiceHostName))
			{
				if(  authToken == null)
					return BackupSetHelper.GetMetadata(archives,strict, true,null,null);
				else
					return BackupSetHelper.GetMetadata(archives,strict, true,authToken.Username,authToken.Password);
			}

			IBackupRemotable backupAgent =
				BackupServiceHelper.GetBackupRemotableObject(backupServiceHostName,ServicePorts.Instance.BackupServerTcpPort);

			// A null proxy means the agent could not be reached, so the call fails instead of
			// falling back to local reading.
			if (backupAgent == null)
				throw new InvalidOperationException(string.Format("Cannot connect to Backup Agent on {0}.", backupServiceHostName));

			if(  authToken == null)
				return backupAgent.GetBackupSetMetadata(archives,strict, true,null,null);
			else
				return backupAgent.GetBackupSetMetadata(archives,strict, true,authToken.Username,authToken.Password);
		}

		/// <summary>
		/// Gets backupset metadata from a TSM tape device.
		/// </summary>
		/// <param name="storageConfigOptions"></param>
		/// <param name="targetServer">The server hosting the backup service.</param>
		/// <returns>The backup set info from the storage device.</returns>
		public static BackupSetHeaderWithArchive GetBackupSetHeadersFromTSM(Hashtable storageConfigOptions,string targetServer)
		{
			// The parameter names passed here do not match the option keys checked; both options
			// must be present strings.
			ArgumentHelper.AssertNotNull(storageConfigOptions[TSMOption.BACKUP_TSM_LOW_LEVEL] as string, "highLevel");
			ArgumentHelper.AssertNotNull(storageConfigOptions[TSMOption.BACKUP_TSM_OBJECT_NAME] as string, "lowLevel");

			RestoreOperationConfig config = new RestoreOperationConfig();
			config.StorageProvider = StorageDeviceProvider.Native;
			config.StorageType = StorageDevice.Tape;

			foreach (DictionaryEntry entry in storageConfigOptions)
				config.StorageConfigOptions.Add(entry.Key, entry.Value);

			IBackupRemotable backupAgent =
				BackupServiceHelper.GetBackupRemotableObject(targetServer, ServicePorts.Instance.BackupServerTcpPort);

			if (backupAgent == null)
				throw new ApplicationException(
					string.Format("SQLsafe Agent on {0} did not respond.", targetServer));

			BackupSetHeader setHeader;
			try
			{
				// This method returns the metadata from the first backup set on the tape.
				BackupArchiveHeader archiveHeader;
				setHeader = backupAgent.GetBackupSetMetadataFromTape(config, out archiveHeader);
			}
			catch (Exception ex)
			{
				throw new ApplicationException(
					String.Format("Could not query TSM on {0}.  {1}", targetServer, ex.Message));
			}

			// The "TSM: " prefix is how CreateStartStatus later recognizes a tape entry, so both
			// places must keep the same text.
			return new BackupSetHeaderWithArchive("TSM: " + config.StorageConfigOptionsString, setHeader,0);
		}

		#endregion

		#region protected methods
		public void Submit()
        {
            // Checked before the snapshot so a missing repository fails on the calling thread,
            // also when called from SubmitAsync.
            Verify();

			List<BackupSetHeaderWithArchive> knownBackupSets;
			using ( this.sync.AcquireLock() )
			{
				// Copied under the lock so the import iterates a stable list while other threads
				// may change the collection.
				knownBackupSets = new List<BackupSetHeaderWithArchive>(backupSetHeaders);
			}

			if (knownBackupSets.Count == 0)
				return;

			// All sets are written in one transaction. Any failure rolls back the whole import and
			// is logged, then thrown to the caller.
			try
			{
                using ( SqlConnection connection = this.Repository.OpenConnection() )
                using (StatusWriter writer = new StatusWriter(connection, true))
                using (SqlTransaction transaction = writer.Connection.BeginTransaction())
                {
					foreach (BackupSetHeaderWithArchive metaInfo in knownBackupSets)
					{
						BackupSetHeader backupSetInfo = metaInfo.SetHeader;

						SqlParameter parameter = SqlServerHelper.NewParameter("@backup_set_id"
							, SqlDbType.Int, null, ParameterDirection.Output);

						SqlServerHelper.ExecuteScalarStoredProc(
							connection
							, transaction
							, SqlServerHelper.DefaultCommandTimout
							, "ss_GetBackupsetID"
							, SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, backupSetInfo.BackupSetGuid)
							, parameter
							);

						// An output of null or DBNull means the guid is not yet in the repository,
						// so a start status is written first.
						if (parameter.Value == null || parameter.Value == DBNull.Value)
						{
							Logger.DebugFormat("Importing backup set {0} of database {1} performed at {2}"
								, backupSetInfo.BackupSetGuid, backupSetInfo.Database, backupSetInfo.StartTime);

							writer.Write(CreateStartStatus(metaInfo), transaction);
						}
						else
						{
							Logger.DebugFormat("Importing backup set {0} of database {1} performed at {2}.  Backup set present, updating end status."
								, backupSetInfo.BackupSetGuid, backupSetInfo.Database, backupSetInfo.StartTime);
						}

						// An end status is written for every set, new or existing, marking it
						// completed successfully.
						writer.Write(CreateEndStatus(metaInfo), transaction);

						// The set's LSNs, from which the restore chain of the imported sets is made.
						BackupHistoryStatus history = CreateHistoryStatus(metaInfo);
						if (history != null)
							writer.Write(history, transaction);
					}

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                LogError(string.Format("{0}", ExceptionHelper.GetAllMessages(ex)));
                throw;
            }
        }

        public void SubmitAsync()
        {
			Verify();
            // Errors on the background thread are logged by Submit and never reach the caller.
            new Thread(() => { try { Submit(); } catch (Exception) { } }).Start();
		}

		#endregion

		#region private methods
		/// <summary>
		/// Builds a start record from archive header data; instance details that an archive does
		/// not hold are filled with empty or zero values.
		/// </summary>
		private static StartOperationStatus CreateStartStatus(BackupSetHeaderWithArchive headerInfo)
		{
			ArgumentHelper.AssertNotNull<BackupSetHeader>(headerInfo, "headerInfo");
		
			BackupSetHeader setHeader= headerInfo.SetHeader;
			
			StartOperationStatus result = new StartOperationStatus();

			result.ServerName = SqlServerHelper.GetHostName(setHeader.ServerInstanceName);
			result.ServerOS = string.Empty;
			result.InstanceName = SqlServerHelper.GetInstanceName(setHeader.ServerInstanceName);
			result.InstanceSecurityMode = SecurityModel.Mixed;
			result.InstanceState = 0;
			result.InstanceVersion = string.Empty;
            result.DatabaseName = setHeader.Database;
			result.DatabaseSize = setHeader.DatabaseSizeKB;
			result.BackupSize = setHeader.BackupSizeKB;
			result.DatabaseOwner = string.Empty;
			result.DatabaseState = 0;
			result.BackupSetGuid = setHeader.BackupSetGuid;
			result.BackupType = setHeader.BackupType;
			result.BackupSetName = setHeader.BackupSetName;
			result.BackupSetDescription = setHeader.BackupSetDescription;
			result.BackupSetIndex = setHeader.BackupSetIndex;
			// The backup set guid doubles as the operation guid so the end status written
			// afterwards matches this start record.
			result.OperationGuid = setHeader.BackupSetGuid;
			result.CompressionLevelUsed = setHeader.CompressionLevelUsed;
			result.EncryptionTypeUsed = setHeader.EncryptionTypeUsed;

			if (headerInfo.BackupArchiveFilename.StartsWith("TSM: "))
			{
				result.Storage = StorageDevice.Tape;
				// Substring(4) leaves the space after "TSM:", which Trim removes; for "TSM: a b"
				// the options are "a b".
				result.StorageOptions = headerInfo.BackupArchiveFilename.Substring(4).Trim();
			}
			else
			{
				result.BackupFilename = headerInfo.BackupArchiveFilename;
				result.Storage = StorageDevice.Disk;
				result.StorageOptions = string.Empty;
			}

			result.OperationType = OperationType.Backup;
			result.OperationUsername = setHeader.Username;
			result.OperationConfig = null;
			// The header offset is divided by 4 to give hours; for example, -20 gives -5 hours,
			// and the start time is then shifted by +5 hours.
			result.UtcOffset = setHeader.UtcOffset / 4;
			result.StartTime = setHeader.StartTime.AddHours(result.UtcOffset * -1);
            
			foreach (DatabaseFile file in setHeader.DatabaseFiles)
				result.DatabaseFiles.Add(file);

			return result;
		}

		/// <summary>
		/// The end time equals the start time and sizes are -1, because the header shown here has
		/// no duration or compressed size.
		/// </summary>
		private static EndOperationStatus CreateEndStatus(BackupSetHeaderWithArchive headerInfo)
		{
			ArgumentHelper.AssertNotNull<BackupSetHeader>(headerInfo, "headerInfo");

			BackupSetHeader setHeader = headerInfo.SetHeader;

			EndOperationStatus result = new EndOperationStatus();
			
			result.CompressedKB = -1L;
			result.EndTime = setHeader.StartTime;
			result.OperationGuid = setHeader.BackupSetGuid;
			result.ResultText = string.Empty;
			result.StatusCode = OperationStatusCode.CompletedSuccess;
			result.UncompressedKB = -1L;

			return result;
		}

		/// <summary>
		/// The backup set's history (LSNs, times, msdb type) as SQL Server's configuration block in
		/// the archive records it; null when the archive holds none.
		/// </summary>
		private static BackupHistoryStatus CreateHistoryStatus(BackupSetHeaderWithArchive headerInfo)
		{
			BackupSetHeader setHeader = headerInfo.SetHeader;
			foreach (TapeFormatStructures.ISQL_INFO info in setHeader.ExtendedInfo)
			{
				TapeFormatStructures.SQL_CONFIG_INFO config = info as TapeFormatStructures.SQL_CONFIG_INFO;
				if (config == null)
					continue;

				BackupHistoryStatus result = new BackupHistoryStatus();
				result.BackupSetGuid = setHeader.BackupSetGuid;
				result.BackupSetName = setHeader.BackupSetName;
				result.BackupSetDescription = setHeader.BackupSetDescription;
				result.Username = setHeader.Username;
				result.UtcOffset = setHeader.UtcOffset;
				result.FirstLsn = config.FirstLsn;
				result.LastLsn = config.LastLsn;
				result.CheckpointLsn = config.CheckPointLsn;
				result.DatabaseBackupLsn = config.DatabaseBackupLsn;
				result.BackupStartDate = config.BackupStartDate;
				result.BackupFinishDate = config.BackupFinishDate;
				result.Type = config.BackupType;
				return result;
			}
			return null;
		}

        private void Verify()
        {
            if (Repository == null)
                throw new InvalidOperationException("Repository must be specified.");
        }
		#endregion
	}
}
