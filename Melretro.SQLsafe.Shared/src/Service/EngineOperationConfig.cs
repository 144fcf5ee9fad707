using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared.Service
{
	/// <summary>
	/// What the agent's engine knows about one running operation: the submitted configuration,
	/// the agent configuration, and the values found or chosen while the operation runs (sizes,
	/// identifiers, archive version, device counts). Status records are built from it.
	/// </summary>
	public sealed class EngineOperationConfig
	{
		/// <summary>
		/// State shared by the operations of one submitted batch, so that backups of one batch
		/// can agree on the archives they write.
		/// </summary>
		public sealed class BackupArchiveContext
		{
			private readonly object syncRoot = new object();

			/// <summary>Lock for the operations that share this context.</summary>
			public object SyncRoot
			{
				get { return syncRoot; }
			}
		}

		private readonly OperationConfig operationConfig;
		private readonly BackupServiceConfig serviceConfig;
		private readonly Guid operationGuid = Guid.NewGuid();
		private readonly List<string> retryMessages = new List<string>();
		private BackupArchiveContext archiveContext;
		private CompressionLevel compressionLevel;
		private EncryptionType encryptionType;
		private Version backupSetAssemblyVersion;
		private Version backupSetArchiveVersion;
		private int vdiMaxTransferSize;
		private int numberOfVirtualDevices;
		private int numberOfWorkerThreads;
		private int bytesPerSector;
		private bool multipleVirtualDevicesSingleBackupArchive;
		private SqlServerVersionMajor sqlServerVersionMajor;
		private Guid backupSetGuid;
		private Guid restoreGuid;
		private int backupSetIndex;
		private string cliScript;
		private DateTime startTime = DateTime.Now;
		private DateTime endTime;
		private long databaseSizeKB;
		private long backupSizeKB;
		private bool isDistributionDatabase;
		private string operationUsername;

		/// <summary>Engine configuration of a backup; the archive is written in this build's format.</summary>
		public EngineOperationConfig(BackupOperationConfig config, BackupServiceConfig serviceConfig)
			: this((OperationConfig)config, serviceConfig)
		{
			this.compressionLevel = config.CompressionLevel;
			this.numberOfVirtualDevices = config.NumberOfVirtualDevices;
			if (config.VdiMaxTransferSize > 0)
			{
				this.vdiMaxTransferSize = config.VdiMaxTransferSize;
			}
			this.backupSetAssemblyVersion = SQLsafeVersion.Current;
			this.backupSetArchiveVersion = BackupArchiveScribe.GetVersion(BackupArchiveScribe.ARCHIVE_CONST.NEW_ARCHIVE_VERSION);
			this.multipleVirtualDevicesSingleBackupArchive = this.numberOfVirtualDevices > 1;
		}

		/// <summary>
		/// Engine configuration of a restore or verify; compression, encryption and versions are
		/// set from the archive once it is read.
		/// </summary>
		public EngineOperationConfig(RestoreOperationConfig config, BackupServiceConfig serviceConfig)
			: this((OperationConfig)config, serviceConfig)
		{
			this.numberOfVirtualDevices = config.NumberOfVirtualDevices;
			this.backupSetIndex = config.BackupSetIndex;
			this.backupSetGuid = config.BackupSetGuid;
		}

		/// <summary>Engine configuration of an instant restore.</summary>
		public EngineOperationConfig(InstantRestoreOperationConfig config, BackupServiceConfig serviceConfig)
			: this((RestoreOperationConfig)config, serviceConfig)
		{
		}

		private EngineOperationConfig(OperationConfig config, BackupServiceConfig serviceConfig)
		{
			ArgumentHelper.AssertNotNull(config, "config");
			ArgumentHelper.AssertNotNull(serviceConfig, "serviceConfig");
			this.operationConfig = config;
			this.serviceConfig = serviceConfig;
			this.encryptionType = config.EncryptionType;
			this.vdiMaxTransferSize = serviceConfig.DefaultVdiMaxTransferSize;
			this.operationUsername = String.IsNullOrEmpty(config.WindowsUsername)
				? Environment.UserDomainName + "\\" + Environment.UserName
				: config.WindowsUsername;
		}

		/// <summary>The configuration the operation was submitted with.</summary>
		public OperationConfig OperationConfig
		{
			get { return operationConfig; }
		}

		/// <summary>The agent configuration the operation runs under.</summary>
		public BackupServiceConfig ServiceConfig
		{
			get { return serviceConfig; }
		}

		public BackupArchiveContext ArchiveContext
		{
			get { return archiveContext; }
			set { archiveContext = value; }
		}

		/// <summary>Identifies this run of the operation.</summary>
		public Guid OperationGuid
		{
			get { return operationGuid; }
		}

		/// <summary>Agent machine name in upper case.</summary>
		public string BackupServerCanonical
		{
			get
			{
				string server = String.IsNullOrEmpty(operationConfig.BackupServer) ? Environment.MachineName : operationConfig.BackupServer;
				return server.ToUpperInvariant();
			}
		}

		/// <summary>Instance name in upper case; empty for the default instance.</summary>
		public string SqlServerInstanceNameCanonical
		{
			get
			{
				string instance = operationConfig.SqlServerInstanceName ?? String.Empty;
				return String.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? String.Empty : instance.ToUpperInvariant();
			}
		}

		/// <summary>"SERVER" or "SERVER\INSTANCE" in upper case.</summary>
		public string CompleteServerInstanceNameCanonical
		{
			get
			{
				string instance = SqlServerInstanceNameCanonical;
				return instance.Length == 0 ? BackupServerCanonical : BackupServerCanonical + "\\" + instance;
			}
		}

		public CompressionLevel CompressionLevel
		{
			get { return compressionLevel; }
			set { compressionLevel = value; }
		}

		public EncryptionType EncryptionType
		{
			get { return encryptionType; }
			set { encryptionType = value; }
		}

		/// <summary>Product version whose format the backup set is written or read in.</summary>
		public Version BackupSetAssemblyVersion
		{
			get { return backupSetAssemblyVersion; }
			set { backupSetAssemblyVersion = value; }
		}

		/// <summary>Version of the archive file format.</summary>
		public Version BackupSetArchiveVersion
		{
			get { return backupSetArchiveVersion; }
			set { backupSetArchiveVersion = value; }
		}

		/// <summary>Largest transfer between SQL Server and a virtual device, in bytes.</summary>
		public int VdiMaxTransferSize
		{
			get { return vdiMaxTransferSize; }
			set { vdiMaxTransferSize = value; }
		}

		public int NumberOfVirtualDevices
		{
			get { return numberOfVirtualDevices; }
			set { numberOfVirtualDevices = value; }
		}

		/// <summary>Compression worker threads; 0 when the engine has not chosen a count.</summary>
		public int NumberOfWorkerThreads
		{
			get { return numberOfWorkerThreads; }
			set { numberOfWorkerThreads = value; }
		}

		/// <summary>Sector size of the archive's disk; 0 when writes need no alignment.</summary>
		public int BytesPerSector
		{
			get { return bytesPerSector; }
			set { bytesPerSector = value; }
		}

		/// <summary>True when several virtual devices write into one archive set.</summary>
		public bool MultipleVirtualDevicesSingleBackupArchive
		{
			get { return multipleVirtualDevicesSingleBackupArchive; }
			set { multipleVirtualDevicesSingleBackupArchive = value; }
		}

		/// <summary>Messages of I/O retries, reported with the result.</summary>
		public List<string> RetryMessages
		{
			get { return retryMessages; }
		}

		public SqlServerVersionMajor SqlServerVersionMajor
		{
			get { return sqlServerVersionMajor; }
			set { sqlServerVersionMajor = value; }
		}

		public Guid BackupSetGuid
		{
			get { return backupSetGuid; }
			set { backupSetGuid = value; }
		}

		public Guid RestoreGuid
		{
			get { return restoreGuid; }
			set { restoreGuid = value; }
		}

		public int BackupSetIndex
		{
			get { return backupSetIndex; }
			set { backupSetIndex = value; }
		}

		/// <summary>Command line equivalent to the operation.</summary>
		public string CliScript
		{
			get { return cliScript; }
			set { cliScript = value; }
		}

		/// <summary>Local time the operation started.</summary>
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		/// <summary>Local time the operation ended.</summary>
		public DateTime EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}

		public long DatabaseSizeKB
		{
			get { return databaseSizeKB; }
			set { databaseSizeKB = value; }
		}

		public long BackupSizeKB
		{
			get { return backupSizeKB; }
			set { backupSizeKB = value; }
		}

		public bool IsDistributionDatabase
		{
			get { return isDistributionDatabase; }
			set { isDistributionDatabase = value; }
		}

		/// <summary>User the operation runs for.</summary>
		public string OperationUsername
		{
			get { return operationUsername; }
			set { operationUsername = value; }
		}
	}
}
