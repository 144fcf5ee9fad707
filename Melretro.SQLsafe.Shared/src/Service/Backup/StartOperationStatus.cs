/*
 * Holds the record an operation reports when it starts, and the base that QueueOperationStatus
 * extends. Nearly every member is a field with a plain getter and setter, so a producer fills the
 * record field by field before it is queued or sent. The three lists are made with the record and
 * offer only getters, so callers add to them in place and they are never null. IsSystemDatabase is
 * the one member that computes anything: it tests the distribution flag first, then compares the
 * database name with each name in SharedConstants.SqlServerSystemDatabases.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Record written when an operation starts: the machine, instance, database, backup set and
	/// storage it works on.
	/// </summary>
	[Serializable]
	public class StartOperationStatus : OperationStatus
	{
		private string serverName;
		private string serverOS;
		private int serverNumCPUs;
		private long serverMemoryAmount;
		private string instanceName;
		private SecurityModel instanceSecurityMode;
		private SqlServerState instanceState;
		private string instanceVersion;
		private string databaseName;
		private long databaseSize;
		private bool isDistributionDatabase;
		private long backupSize;
		/// <summary>
		/// The packed format gives the minor number the low four bits of the byte, so archive
		/// format 6.2 is stored as 6 * 16 + 2 = 98; a byte can hold majors up to 15 this way.
		/// </summary>
		private byte backupVersion;
		private int threadCount;
		private string databaseOwner;
		private DatabaseState databaseState;
		/// <summary>
		/// The file, stripe and mirror lists are readonly and created here, so serialization
		/// carries their contents and a reader can enumerate them without a null check.
		/// </summary>
		private readonly List<DatabaseFile> databaseFiles = new List<DatabaseFile>();
		private string backupFilename;
		private readonly List<string> stripedBackupFiles = new List<string>();
		private readonly List<string> mirroredBackupFiles = new List<string>();
		private string script;
		private Guid backupSetGuid;
		private BackupType backupType;
		private string backupSetName;
		private string backupSetDescription;
		private int backupSetIndex;
		private Guid operationGuid;
		private CompressionLevel compressionLevelUsed;
		private EncryptionType encryptionTypeUsed;
		private StorageDevice storage;
		private string storageOptions;
		private OperationType operationType;
		private string operationUsername;
		/// <summary>
		/// Because the class is [Serializable], whatever object is assigned here is serialized with
		/// the record, so it must be serializable as well.
		/// </summary>
		private OperationConfig operationConfig;
		/// <summary>
		/// This value counts whole hours as an int, unlike the nullable TimeSpan that
		/// InstanceDatabaseListStatus carries for the same idea.
		/// </summary>
		private int utcOffset;
		private bool crossbladeEnabled;
		private Guid policyGuid;
		/// <summary>
		/// A new record starts with the default retry settings rather than an empty value, so a
		/// producer that never sets them still reports the defaults.
		/// </summary>
		private IoErrorRetrySettings retrySettings = IoErrorRetrySettings.Default;
		private bool includeLogins;
		/// <summary>
		/// This stays DateTime.MinValue until a producer sets it.
		/// </summary>
		private DateTime startTime;

		public string ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

		public string ServerOS
		{
			get { return serverOS; }
			set { serverOS = value; }
		}

		public int ServerNumCPUs
		{
			get { return serverNumCPUs; }
			set { serverNumCPUs = value; }
		}

		/// <summary>Physical memory of the agent machine in bytes.</summary>
		public long ServerMemoryAmount
		{
			get { return serverMemoryAmount; }
			set { serverMemoryAmount = value; }
		}

		public string InstanceName
		{
			get { return instanceName; }
			set { instanceName = value; }
		}

		public SecurityModel InstanceSecurityMode
		{
			get { return instanceSecurityMode; }
			set { instanceSecurityMode = value; }
		}

		public SqlServerState InstanceState
		{
			get { return instanceState; }
			set { instanceState = value; }
		}

		public string InstanceVersion
		{
			get { return instanceVersion; }
			set { instanceVersion = value; }
		}

		public string DatabaseName
		{
			get { return databaseName; }
			set { databaseName = value; }
		}

		/// <summary>Database size in KB.</summary>
		public long DatabaseSize
		{
			get { return databaseSize; }
			set { databaseSize = value; }
		}

		public bool IsDistributionDatabase
		{
			get { return isDistributionDatabase; }
			set { isDistributionDatabase = value; }
		}

		/// <summary>Backup size in KB.</summary>
		public long BackupSize
		{
			get { return backupSize; }
			set { backupSize = value; }
		}

		/// <summary>Archive format version (major * 16 + minor).</summary>
		public byte BackupVersion
		{
			get { return backupVersion; }
			set { backupVersion = value; }
		}

		public int ThreadCount
		{
			get { return threadCount; }
			set { threadCount = value; }
		}

		public string DatabaseOwner
		{
			get { return databaseOwner; }
			set { databaseOwner = value; }
		}

		public DatabaseState DatabaseState
		{
			get { return databaseState; }
			set { databaseState = value; }
		}

		public List<DatabaseFile> DatabaseFiles
		{
			get { return databaseFiles; }
		}

		public string BackupFilename
		{
			get { return backupFilename; }
			set { backupFilename = value; }
		}

		public List<string> StripedBackupFiles
		{
			get { return stripedBackupFiles; }
		}

		public List<string> MirroredBackupFiles
		{
			get { return mirroredBackupFiles; }
		}

		/// <summary>Command line that runs the operation.</summary>
		public string Script
		{
			get { return script; }
			set { script = value; }
		}

		public Guid BackupSetGuid
		{
			get { return backupSetGuid; }
			set { backupSetGuid = value; }
		}

		public BackupType BackupType
		{
			get { return backupType; }
			set { backupType = value; }
		}

		public string BackupSetName
		{
			get { return backupSetName; }
			set { backupSetName = value; }
		}

		public string BackupSetDescription
		{
			get { return backupSetDescription; }
			set { backupSetDescription = value; }
		}

		public int BackupSetIndex
		{
			get { return backupSetIndex; }
			set { backupSetIndex = value; }
		}

		public Guid OperationGuid
		{
			get { return operationGuid; }
			set { operationGuid = value; }
		}

		public CompressionLevel CompressionLevelUsed
		{
			get { return compressionLevelUsed; }
			set { compressionLevelUsed = value; }
		}

		public EncryptionType EncryptionTypeUsed
		{
			get { return encryptionTypeUsed; }
			set { encryptionTypeUsed = value; }
		}

		public StorageDevice Storage
		{
			get { return storage; }
			set { storage = value; }
		}

		public string StorageOptions
		{
			get { return storageOptions; }
			set { storageOptions = value; }
		}

		public OperationType OperationType
		{
			get { return operationType; }
			set { operationType = value; }
		}

		public string OperationUsername
		{
			get { return operationUsername; }
			set { operationUsername = value; }
		}

		public OperationConfig OperationConfig
		{
			get { return operationConfig; }
			set { operationConfig = value; }
		}

		/// <summary>Local offset from UTC in hours.</summary>
		public int UtcOffset
		{
			get { return utcOffset; }
			set { utcOffset = value; }
		}

		public bool CrossbladeEnabled
		{
			get { return crossbladeEnabled; }
			set { crossbladeEnabled = value; }
		}

		public Guid PolicyGuid
		{
			get { return policyGuid; }
			set { policyGuid = value; }
		}

		public IoErrorRetrySettings RetrySettings
		{
			get { return retrySettings; }
			set { retrySettings = value; }
		}

		public bool IncludeLogins
		{
			get { return includeLogins; }
			set { includeLogins = value; }
		}

		/// <summary>Start time in UTC.</summary>
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		/// <summary>
		/// True for the SQL Server system databases and for a distribution database.
		/// </summary>
		public bool IsSystemDatabase()
		{
			// The flag is tested before any name, because a distribution database can carry any
			// name and still counts as a system database here.
			if (isDistributionDatabase)
			{
				return true;
			}
			foreach (string systemDatabase in SharedConstants.SqlServerSystemDatabases)
			{
				// The ordinal, case-insensitive comparison lets a name that differs from a list
				// entry only in case still match. If databaseName is null, it matches no entry
				// that holds text.
				if (String.Equals(systemDatabase, databaseName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			// This is reached when no entry matches, and also when the list of system database
			// names is empty.
			return false;
		}
	}
}
