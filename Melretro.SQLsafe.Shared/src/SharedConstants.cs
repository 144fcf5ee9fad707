using System;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Summary description for Constants.
	/// </summary>
	public static class SharedConstants
	{
		// basic licensing constants
		internal const string BackupAgentName = "SQLsafe Backup Agent";

		/// <summary>
		/// Status sending defaults to on for every product type except Lite, so a Lite backup agent
		/// starts with status reporting off.
		/// </summary>
		public static bool SendStatusInitial
		{
			get
			{
				// Reading the product type goes through the backup service registry settings,
				// which can throw when they cannot be read.
				try
				{
					// Only an explicit Lite product type turns the initial status off; any other
					// product type returns true.
					return RegistrySettings.BackupService.ProductType != SQLsafeProductType.Lite;
				}
				catch (Exception)
				{
					// If the product type cannot be read, the property falls back to sending
					// status instead of passing the failure to the caller.
					return true;
				}
			}
		}

		/// <summary>
		/// Minimum version of Windows that uses FIPS-compliant encryption
		/// </summary>
		public static readonly Version MinWindowsVersionFips = new Version(5, 1);

		/// <summary>
		/// Names of the SQL Server system databases
		/// </summary>
		public static readonly string[] SqlServerSystemDatabases = new string[] { "master", "model", "msdb", "tempdb" };

		#region Network configuration

		/// <summary>
		/// Default management service TCP port
		/// </summary>
		public const int ManagementServerTcpPortDefault = 5162;

		/// <summary>
		/// Default backup service TCP port
		/// </summary>
		public const int BackupServerTcpPortDefault = 5164;

		/// <summary>
		/// Minimum TCP port number allowed
		/// </summary>
		internal const int UserPortMinimum = 1024;

		/// <summary>
		/// Maximum TCP port number allowed
		/// </summary>
		internal const int UserPortMaximum = 49151;

		/// <summary>
		/// Backup service TCP identifier
		/// </summary>
		public const string BackupServerRemotingName = "SQLsafeBackupServer";

		/// <summary>
		/// Backup client TCP identifier
		/// </summary>
		internal const string BackupClientRemotingName = "SQLsafeBackupClient";

		/// <summary>
		/// Management service TCP identifier
		/// </summary>
		public const string ManagementServerRemotingName = "SQLsafeManagementServer";

		/// <summary>
		/// Management client TCP identifier
		/// </summary>
		internal const string ManagementClientRemotingName = "SQLsafeManagementClient";

		/// <summary>
		/// Filter driver TCP identifier
		/// </summary>
		public const string FilterServerRemotingName = "SQLsafeFilterServer";

		/// <summary>
		/// Filter client TCP identifier
		/// </summary>
		internal const string FilterClientRemotingName = "SQLsafeFilterClient";

		// Backup Service interfaces and the names they're registered under
		/// <summary>
		/// IBackupRemotable remoting interface
		/// </summary>
		public const string BackupRemotableWellKnownName = "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable";
		/// <summary>
		/// IBackupRemotable+Open remoting interface
		/// </summary>
		public const string BackupRemotableWellKnownNameOpen =
			"Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable+Open";
		/// <summary>
		/// IBackupServiceManager remoting interface
		/// </summary>
		public const string BackupServiceManagerWellKnownName =
			"Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager";
		/// <summary>
		/// IBackupServiceManager+Open remoting interface
		/// </summary>
		public const string BackupServiceManagerWellKnownNameOpen =
			"Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager+Open";

		// Management Service interfaces
		/// <summary>
		/// IStatusReceiver remoting interface
		/// </summary>
		public const string StatusReceiverWellKnownName =
			"Melretro.SQLsafe.Shared.Service.Management.Status.IStatusReceiver";
		/// <summary>
		/// IStatusReceiver+Open remoting interface
		/// </summary>
		public const string StatusReceiverWellKnownNameOpen =
			"Melretro.SQLsafe.Shared.Service.Management.Status.IStatusReceiver+Open";
		/// <summary>
		/// IManagementServiceManager remoting interface
		/// </summary>
		public const string ManagementServiceManagerWellKnownName =
			"Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager";
		/// <summary>
		/// IManagementServiceManager+Open remoting interface
		/// </summary>
		public const string ManagementServiceManagerWellKnownNameOpen =
			"Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager+Open";

		// Licensing interfaces
		/// <summary>
		/// LicenseManager remoting interface
		/// </summary>
		public const string LicenseManagerWellKnownName = "LicenseManager";
		/// <summary>
		/// LicenseManager+Open remoting interface
		/// </summary>
		public const string LicenseManagerWellKnownNameOpen = "LicenseManager+Open";

		// Filter Service interfaces
		/// <summary>
		/// IFilterRemoting remoting interface
		/// </summary>
		public const string FilterRemotingWellKnownName = "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting";
		/// <summary>
		/// IFilterRemoting+Open remoting interface
		/// </summary>
		public const string FilterRemotingWellKnownNameOpen =
			"Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting+Open";

		#endregion

		#region Configuration

		// default values if TSM isn't configured properly
		/// <summary>
		/// Default backup location
		/// </summary>
		public const string DefaultBackupLocation = @"C:\Backup";
		/// <summary>
		/// Default backup TSM high-level path
		/// </summary>
		public const string DefaultBackupTsmHighLevel = @"Backup";
		/// <summary>
		/// Default backup TSM low-level path
		/// </summary>
		public const string DefaultBackupTsmLowLevel = "%instance%_%database%_%backuptype%_%timestamp%.safe";
		/// <summary>
		/// Default backup TSM configuration file path
		/// </summary>
		public const string DefaultBackupTsmConfig = @"c:\program files\tivoli\tsm\baclient\dsm.opt";
		/// <summary>
		/// Default value for the SET_NAME variable on backups
		/// </summary>
		public const string DefaultBackupSetName = "%backuptype% backup of %database%";

		/// <summary>
		/// Default prevalence flustAfterCommand setting the first time a given machine
		/// is started.  For performance reasons initially we'll default to false on
		/// all machines.  Once correctness of the shaddow flush logic has been determined
		/// we'll want to set this to true so that we know the order in which our events 
		/// were written to disk.
		/// </summary>
		public const bool PrevalenceFlushAfterCommandInitial = false;

		/// <summary>
		/// The name of the subdirectory in the management package state directory where 
		/// the status and alert cache is kept of the backup service
		/// </summary>
		public const string StatusCacheDirNameBackupService = @"StatusCache\BackupService\";

		#endregion

		#region Parameter Constraints

		// VDI parameters

		/// <summary>
		/// Default VDI configuration timeout
		/// </summary>
		public const int VdiConfigurationTimeoutDefault = 30;
		/// <summary>
		/// Timeout value for various network operations
		/// </summary>
		public const int VdiGetCommandTimeout = 30000;

		/// <summary>
		/// Minimum VDI transfer block size
		/// </summary>
		public const int VdiTransferBlockSizeMinimum = 512;
		/// <summary>
		/// Maximum VDI transfer block size
		/// </summary>
		public const int VdiTransferBlockSizeMaximum = 65536;
		/// <summary>
		/// Default VDI transfer block size
		/// </summary>
		public const int VdiTransferBlockSizeInitial = 65536;

		/// <summary>
		/// Minimum VDI max transfer size
		/// </summary>
		public const int VdiMaxTransferSizeMinimum = 128*VdiTransferBlockSizeMinimum;
		/// <summary>
		/// Maximum VDI max transfer size
		/// </summary>
		public const int VdiMaxTransferSizeMaximum = 64*VdiTransferBlockSizeMaximum;
		/// <summary>
		/// Default VDI max transfer size
		/// </summary>
		public const int VdiMaxTransferSizeInitial = 16*VdiTransferBlockSizeInitial;

		/// <summary>
		/// Minimum VDI number of buffers
		/// </summary>
		public const int VdiNumberOfBuffersMinimum = 0;
		/// <summary>
		/// Maximum VDI number of buffers
		/// </summary>
		public const int VdiNumberOfBuffersMaximum = 256;
		/// <summary>
		/// Default VDI number of buffers
		/// </summary>
		public const int VdiNumberOfBuffersInitial = 0;

		// do not change this unless you carefully consider the affect is will have on backup cache settings
		/// <summary>
		/// Default maximum number of concurrent operations
		/// </summary>
		public const int MaxNumberConcurrentOperationsInitial = 3;

		// backup and restore caching parameters

		/// <summary>
		/// Default backup cache size
		/// </summary>
		public const int BackupCacheSizeInitial = 2097152; // 2 megabytes, evenly divisible by 4K
		/// <summary>
		/// Minimum backup cache size
		/// </summary>
		public const int BackupCacheSizeMinimum = 65536; // 2^16, allow smallest cache size for use by measurement tests
		/// <summary>
		/// Maximum backup cache size
		/// </summary>
		public const int BackupCacheSizeMaximum = 16777216; // 2^24

		/// <summary>
		/// Default backup cache count
		/// </summary>
		public const int BackupCacheCountInitial = (2*MaxNumberConcurrentOperationsInitial) + 3;
		/// <summary>
		/// Minimum backup cache count
		/// </summary>
		public const int BackupCacheCountMinimum = (VdiMaxTransferSizeMinimum/BackupCacheSizeInitial) + 2;
		/// <summary>
		/// Maximum backup cache count
		/// </summary>
		public const int BackupCacheCountMaximum = 64;
		// no good reason, on Win32 the commit value overrides this parameter

		/// <summary>
		/// Default restore cache size
		/// </summary>
		public const int RestoreCacheSizeInitial = 2097152; // 2 megabytes, evenly divisible by 4K
		/// <summary>
		/// Minimum restore cache size
		/// </summary>
		public const int RestoreCacheSizeMinimum = 65536;
		//kind of a magic number, but needs to accommodate minimum overlap size
		/// <summary>
		/// Maximum restore cache size
		/// </summary>
		public const int RestoreCacheSizeMaximum = 16777216; // 2^24

		/// <summary>
		/// Default restore cache count
		/// </summary>
		public const int RestoreCacheCountInitial = BackupCacheCountInitial/4;
		/// <summary>
		/// Minimum restore cache count
		/// </summary>
		public const int RestoreCacheCountMinimum = 1;
		/// <summary>
		/// Maximum restore cache count
		/// </summary>
		public const int RestoreCacheCountMaximum = 64;
		// no good reason. on Win32 the commit value overrides this parameter

		// logging parameters

		/// <summary>
		/// Default log file size
		/// </summary>
		public const int LogfileSizeLimitInitial = 33554432;
		/// <summary>
		/// Minimum log file size
		/// </summary>
		public const int LogfileSizeLimitMinimum = 1048576; // 1 megabyte

		/// <summary>
		/// Default log file count
		/// </summary>
		public const int LogfileRecycleLimitInitial = 6;
		/// <summary>
		/// Minimum log file count
		/// </summary>
		public const int LogfileRecycleLimitMinimum = 0;
		/// <summary>
		/// Maximum log file count
		/// </summary>
		public const int LogfileRecycleLimitMaximum = 99;

		// backup archive parameters

		/// <summary>
		/// Default asynchronous cache flush
		/// </summary>
		public const bool AsyncFlushCacheInitial = true;

		/// <summary>
		/// Size of solid state drive sectors in bytes
		/// </summary>
		public const int SAFE_SECTOR_SIZE_BYTES = 4096; // 4k

		/// <summary>
		/// Default progress message interval, in minutes
		/// </summary>
		public const int ProgressStatusIntervalDefault = 5;

		#endregion

		#region Registry

		/// <summary>
		/// Registry hive for the backup service
		/// </summary>
		public const string RegistryHiveBackupService = @"Backup Agent";

		#endregion

		#region Warning messages

		/// <summary>
		/// Warning message for invalid engine thread priority
		/// </summary>
		public const string Warning_InvalidEngineThreadPriority =
			"Invalid engine thread priority.  The engine thread priority must be Normal, BelowNormal, or Lowest; using default value {0}.";
		/// <summary>
		/// Warning message for invalid VDI transfer block size
		/// </summary>
		public const string Warning_InvalidVDITransferBlockSize =
			"VDI transfer block size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";
		/// <summary>
		/// Warning message for invalid VDI number of buffers size
		/// </summary>
		public const string Warning_InvalidVDINumberOfBuffers =
			"VDI number of buffers must be between {0} and {1}; using default value {2}.";
		/// <summary>
		/// Warning message for invalid VDI max transfer size
		/// </summary>
		public const string Warning_InvalidVDIMaxTransferSize =
			"VDI max transfer size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";
		/// <summary>
		/// Warning message for invalid number of concurrent operations
		/// </summary>
		public const string Warning_InvalidMaxNumberConcurrentOperations =
			"Maximum number of concurrent operations must be equal to or greater than 1; using default value {0}.";

		/// <summary>
		/// Warning message for invalid backup cache size
		/// </summary>
		public const string Warning_InvalidBackupCacheSize =
			"Invalid backup cache size.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

		/// <summary>
		/// Warning message for invalid backup cache size evenly-divisible-by 4-kbytes error;
		/// this is because we don't currently support archives in file systems with
		/// sectors of 8 or 16 KB
		/// </summary>
		public const string Warning_InvalidBackupCacheSizeMisaligned =
			"Invalid backup cache size.  The BackupCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.";

		/// <summary>
		/// Warning message for invalid backup cache count
		/// </summary>
		public const string Warning_InvalidBackupCacheCount =
			"Invalid backup cache count.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

		/// <summary>
		/// Warning message for invalid restore cache size
		/// </summary>
		public const string Warning_InvalidRestoreCacheSize =
			"Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

		/// <summary>
		/// Warning message for invalid restore cache size evenly-divisible-by 4-kbytes error;
		/// this is because we don't currently support archives in file systems with
		/// sectors of 8 or 16 KB
		/// </summary>
		public const string Warning_InvalidRestoreCacheSizeMisaligned =
			"Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.";

		/// <summary>
		/// Warning message for invalid restore cache count
		/// </summary>
		public const string Warning_InvalidRestoreCacheCount =
			"Invalid restore cache count.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

		#endregion

		#region Management service constants

		/// <summary>
		/// The name of the subdirectory in the management package state directory where the service
		/// status and alert cache is kept
		/// </summary>
		internal const string StatusCacheDirNameManagementService = @"StatusCache\ManagementService\";

		/// <summary>
		/// SQLsafe management service name
		/// </summary>
		public const string ManagementServiceName = "SQLsafe Management Service";

		#endregion

		#region Filter constants

		/// <summary>
		/// Maximum number of active hydrations
		/// </summary>
		public const int MaxActiveHydrations = 1000;
		/// <summary>
		/// Number of async callback threads created for incoming requests
		/// </summary>
		public const int NumAsyncDriverThreads = 1;
		/// <summary>
		/// Size of amount of prehydrated data.  Defaulting to user
		/// calculation convenience of 12 = 8(backup cache) + 3(restore threads) + 1
		/// </summary>
		public const int DecompressedCacheSize = 12;
		/// <summary>
		/// Number of I/Os being tracked by the driver.  Defaulting to user
		/// calculation convenience of 40 = 11(restore threads) + 19(backup cache)
		/// + 9(extra buffer)
		/// </summary>
		public const int ActiveIOTrackedByDriver = 40;
		/// <summary>
		/// Number of IO threads the filter driver should use.
		/// Defaulted to 0 meaning there will be no additional io threads created.
		/// </summary>
		public const int NumLiveIOThreads = 0;
		/// <summary>
		/// Subfolder used to save generated metadata for SAFE devices during restore
		/// operations on 32-bit hosts
		/// </summary>
		public const string FilterMetaDataSubFolder = "FilterMetaData";
		/// <summary>
		/// Trace file used by the filter driver to write profiling info
		/// </summary>
		public const string FilterXBladeTraceFile = "SQLsafeFilterService_XBlade.log";
		/// <summary>
		/// Name of the filter driver we monitor for our filter service
		/// </summary>
		public const string FilterDriverName = "SQLsafeFilterDriver";
		#endregion filter constants 

		#region Service name Strings
		/// <summary>
		/// Backup service name
		/// </summary>
		public const string BackupServiceName = "SQLsafe Backup Service";
		/// <summary>
		/// Filter service name
		/// </summary>
		public const string FilterServiceName = "SQLsafe Filter Service";
		#endregion

		#region Miscellaneous parameters

		/// <summary>
		/// Maximum number of service statuses handled in one batch
		/// </summary>
		internal const int ServiceStatusBatchLimit = 10;
		/// <summary>
		/// Maximum number of management statuses handled in one batch
		/// </summary>
		internal const int ManagementStatusBatchLimit = 10;

		/// <summary>
		/// Number of retry attempts for SQL Server Agent job steps
		/// </summary>
		public const int JobStepRetryAttempts = 0;
		/// <summary>
		/// Interval between retry attempts for SQL Server Agent job steps
		/// </summary>
		public const int JobStepRetryInterval = 1; // minutes

		/// <summary>
		/// Minimum service pack needed to run SQL Server 7.0
		/// </summary>
		public const int VersionBuild_SQL70SP3 = 961;
		/// <summary>
		/// Minimum service pack needed to run SQL Server 2000
		/// </summary>
		public const int VersionBuild_SQL2000SP3 = 760;

		/// <summary>
		/// Edition marker for MSDE 2000
		/// </summary>
		internal const string MsdeInstanceName = "MSDE";

		/// <summary>
		/// Prefix used for system full text catalog names
		/// </summary>
		public const string FullTextCatalogNamePrefix = @"sysft_";

		/// <summary>
		/// Minimum password size
		/// </summary>
		public const int EncryptionPasswordMinSize = 8;

		/// <summary>
		/// Maximum password size
		/// </summary>
		public const int EncryptionPasswordMaxSize = 24;

		/// <summary>
		/// String used to perform FIPS compliance check when encrypting/decrypting backups
		/// </summary>
		public const string FipsCheckString = @"MpQNpbBojr";

		/// <summary>
		/// Fixed backup archive header size in bytes; this should match the actual size
		/// of the header but a little buffer is allowed here
		/// </summary>
		public const int BackupArchiveHeaderSize = 32768;

		/// <summary>
		/// Buffer size, in bytes, of the FileStreams used to read and write SAFE archives
		/// </summary>
		/// <seealso cref="SQLsafe.Shared.Service.Backup.BackupArchiveFile.ReadHeader" />
		/// <seealso cref="SQLsafe.Shared.Service.Backup.BackupArchiveFile.Write" />
		public const int BackupArchiveFileStreamBufferSize = 65536; // 64k, same as the default for NTFS sector size

		/// <summary>
		/// Number of milliseconds to sleep after repository communication failure before retry
		/// </summary>
		public const int GeneralRetrySleepTime = 1000;

		/// <summary>
		/// Separator character used by database maintenance plans to separate paths
		/// </summary>
		internal const char FieldSeparatorChar = '|';

		/// <summary>
		/// Thread used by remoting code to process client calls
		/// </summary>
		public const string ThreadNameMain = "main";

		#endregion

		/// <summary>
		/// Copyright message to display on all clients
		/// </summary>
		public const string Copyright = "Copyright (c) 2004-2011 FENSAREX Technologies, Inc., All Rights Reserved.";

		#region Management services constants

		// logging asynchronous status collector parameters
		/// <summary>
		/// Maximum number of statuses to send in a batch
		/// </summary>
		public const int MaxNumberStatusesInBatch = 100;
		/// <summary>
		/// Maximum number of alerts to send in a batch
		/// </summary>
		public const int MaxNumberAlertsInBatch = 10;

		#endregion

		/// <summary>
		/// Default SQL query timeout value in seconds
		/// </summary>
		/// <remarks>
		/// <para>This value should be larger than the maximum VDI configuration timeout.</para>
		/// </remarks>
		public const int SqlQueryTimeoutDefault = 120; // seconds

		/// <summary>
		/// Maximum number of virtual device sets in backup or restore queries
		/// </summary>
		/// <remarks>
		/// <para>This value specifies the maximum number of virtual device sets that may be
		/// specified in backup and restore queries that use d virtual device interface.</para>
		/// <para>This value should be larger than 1 in order to use multiple virtual device
		/// sets in a single virtual device session, if we need to perform multiple
		/// backups or restores for a single backup or restore command.
		/// </remarks>
		public const int NumberOfVirtualDevicesDefault = 0;

		/// <summary>
		/// Network packet size (TDS_BUFFER_SIZE variable setting) used by ADO .NET
		/// SqlConnection connections from the backup service.
		/// </summary>
		/// <remarks>
		/// <para>This value is used to set the maximum network buffer size by the 
		/// ADO .NET SqlConnection class.  This attempts to set the network
		/// buffer size per individual connections to SQL Server, possibly overriding 
		/// default settings in the connection properties of the application.</para>
		/// <para>This value will set the TDS_BUFFER_SIZE setting in the connection
		/// parameters for SqlConnection connections.</para>
		/// <para>A value of 1 kilobyte is chosen to minimize memory usage in the 
		/// management service by limiting the size of row values and command and
		/// result parameters to 1k, since this is the only type of SQL Server 
		/// connection the backup service except for except VDI connections,
		/// which we don't set the packet size here.</para>
		/// </remarks>
		public const int AdoConnectionPacketSizeBackupService = 1024;
		/// <summary>
		/// Network packet size (<code>TDS_BUFFER_SIZE</code> variable setting) used by SMO
		/// Server connections from the backup or filter driver
		/// </summary>
		public const int AdoConnectionPacketSizeSmo = 1024;
		/// <summary>
		/// Network packet size used by ADO .NET SqlConnection connections from 
		/// the management service.
		/// </summary>
		/// <remarks>
		/// <para>See <see cref="SharedConstants.AdoConnectionPacketSizeBackupService" /> for
		/// a description.</para>
		/// <para>A value larger than that of the backup client should be used
		/// here since this is used for the management repository and may need to move
		/// large amounts of data between the management service and the database</para>
		/// </remarks>
		public const int AdoConnectionPacketSizeManagementService = 4096;
		/// <summary>
		/// Network packet size (TDS_BUFFER_SIZE variable setting) used by ADO .NET
		/// SqlConnection connections from the SQLsafe Console.
		/// </summary>
		/// <remarks>
		/// <para>See <see cref="SharedConstants.AdoConnectionPacketSizeBackupService" /> for
		/// a description.</para>
		/// <para>A value larger than that of the backup client should be used
		/// here since this is used for the repository and may need to move
		/// large amounts of data between the management service and the database</para>
		/// </remarks>
		public const int AdoConnectionPacketSizeManagementConsole = 4096;

		/// <summary>
		/// The interval at which to take heap snapshots in the management service
		/// </summary>
		/// <remarks>
		/// <para>The heap snapshot is used for diagnostic purposes to determine the
		/// sources of memory leaks on the machine where the management service
		/// is running.</para>
		/// The interval at which to take the heap snapshot is specified in minutes
		/// and can be set with the Melretro.SQLsafe.Shared.Configuration.XML configuration 
		/// file.</para>
		/// </remarks>
		public const int StatusQueueSnapshotInterval = 15;

		/// <summary>
		/// The name of the FlushAfterCommand registry entry used in the 
		/// registry keys for the management service and the filter driver.
		/// </summary>
		/// <remarks>
		/// <para>Setting this value to '1' tells the prevalence system to flush its
		/// log files to disk after every commit allowing us to keep a consistent
		/// ordering between the order of the events that were written to our cache
		/// file and the order they were written to our log file.  We'll want to
		/// experiment with this setting and see how much of a performance hit we
		/// take and observe any pitfalls.</para>
		/// <para>The filter driver and the management service will have separate
		/// prevalence systems which we can control differently.</para>
		/// </remarks>
		public const string RegistryKeyFlushAfterCommand = "FlushAfterCommand";

		/// <summary>
		/// The name of the subdirectory in the management package state directory where 
		/// the status and alert cache is kept.
		/// </summary>
		/// <remarks>
		/// <para>The cache uses a prevalence system which records domain model changes
		/// to a command log on disk in order to be totally recoverable in
		/// the case of a catastrophic failure in the middle of processing.</para>
		/// </remarks>
		public const string StatusCacheDirName = @"StatusCache";

		/// <summary>
		/// The format of the timestamp used in archive names
		/// </summary>
		public const string ArchiveTimestampPattern = @"yyyyMMddHHmm";
		/// <summary>
		/// The separator between the archive name and time stamp
		/// </summary>
		public const string DeleteArchivePatternSeparator = @"_";
		/// <summary>
		/// Replacement character for characters not allowed in filenames
		/// </summary>
		public const char InvalidFilenameCharReplacementChar = ' ';

		/// <summary>
		/// Configuration/registry root subkey for all Melretro products
		/// </summary>
		public const string RegistryHiveMelretro = "Melretro";
		/// <summary>
		/// Configuration/registry root subkey for all SQLsafe products
		/// </summary>
		public const string RegistryHiveSQLsafe = @"SQLsafe";

		/// <summary>
		/// Registry subkey name for SQL path
		/// </summary>
		public const string RegistryKeySqlPath = "SQLPath";
		/// <summary>
		/// Registry path to SQL Server information
		/// </summary>
		public const string RegistryKeySqlServer = @"SOFTWARE\Microsoft\Microsoft SQL Server";
		/// <summary>
		/// Registry path to SQL Server 7.0 information, which is inconsistently stored
		/// </summary>
		public const string RegistryKeySqlServer70 = @"SOFTWARE\Microsoft\Microsoft SQL Server 7.0";
		/// <summary>
		/// Registry subkey for installed instances of SQL Server
		/// </summary>
		public const string RegistryKeySqlServerInstalledInstancesSubkey = @"InstalledInstances";
		/// <summary>
		/// The instance name of the default SQL Server instance, from the installed instances registry key
		/// </summary>
		public const string DefaultSqlServerInstanceNameInstalledInstances = @"MSSQLSERVER";

		/// <summary>
		/// Condition name of debug build
		/// </summary>
		internal const string DebugBuildConfiguration = "Debug";
		/// <summary>
		/// Condition name of free edition build
		/// </summary>
		internal const string FreeEditionName = "FreeEdition";

		/// <summary>
		/// Registry subkey for SQL Server 2008 client information
		/// </summary>
		public const string RegistryKeySql2008ClientSetup = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\100\\Tools\\ClientSetup";
		/// <summary>
		/// Registry subkey for SQL Server 2005 client information
		/// </summary>
		public const string RegistryKeySql2005ClientSetup ="SOFTWARE\\Microsoft\\Microsoft SQL Server\\90\\Tools\\ClientSetup";
		/// <summary>
		/// Registry subkey for SQL Server 2000 client information
		/// </summary>
		public const string RegistryKeySql2000ClientSetup = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\80\\Tools\\ClientSetup";
		/// <summary>
		/// Registry subkey for SQL Server 2000 client information for 32-bit clients on 64-bit systems
		/// </summary>
		public const string RegistryKeySql2000x86ClientSetup = "SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\80\\Tools\\ClientSetup";
		/// <summary>
		/// Registry subkey for SQL Server 7.0 client information
		/// </summary>
		public const string RegistryKeySql70ClientSetup = "SOFTWARE\\Microsoft\\MSSQLServer\\Setup";

		#region Logger constants

		/// <summary>
		/// Layout pattern for the logfile for debug builds (and Melretro internal users)
		/// </summary>
		internal const string LogLayoutPattern =
			"%date{yyyy-MM-dd HH:mm:ss.ff} %-40thread \t|%-1.1level| %message%newline";
		/// <summary>
		/// Layout pattern for the logfile for release builds
		/// </summary>
		internal const string MessageOnlyLayoutPattern = "%message";

		/// <summary>
		/// Subfolder under the application data folder for the log files
		/// </summary>
		public const string LoggerSubFolder = "Log";

		#endregion

		#region Message Constants

		/// <summary>
		/// Message when a SQL Server instance has a trial license that will expire soon
		/// </summary>
		public const string Info_TrialLicenseWillExpire =
			"The SQLsafe {0} Backup Agent for the SQL server instance {1} has a trial license that will expire in {2} days on {3}.";

		/// <summary>
		/// Message when a SQL Server instance has a production license that will expire soon
		/// </summary>
		public const string Info_ProductionLicenseWillExpire =
			"The SQLsafe {0} Backup Agent for the SQL server instance {1} has a production license that will expire in {2} days on {3}.";

		/// <summary>
		/// Message when a SQL Server instance has a trial license that has already expired
		/// </summary>
		public const string Info_TrialLicenseHasExpired =
			"The trial license for the SQLsafe {0} Backup Agent for the SQL server instance {1} has expired.  Please contact Melretro for a valid license.";

		/// <summary>
		/// Message on how to add production licenses
		/// </summary>
		public const string Info_InfoHowToAddLicenseCLI =
			"Licenses can be added via the SQLsafe command line interface.  Type \"SQLsafeCmd help license\" in a command window for more information.";
		/// <summary>
		/// Message when a SQL Server instance has a production license that has already expired
		/// </summary>
		public const string Info_ProductionLicenseHasExpired =
			"The production license for the SQLsafe {0} Backup Agent for the SQL server instance {1} has expired.  Please contact Melretro for a valid license.";

		/// <summary>
		/// Message when a SQL Server instance has a production license that never expires
		/// </summary>
		public const string Info_ProductionLicenseNeverExpire =
			"The SQLsafe {0} Backup Agent for the SQL server instance {1} has a non-expiring license.";

		#endregion

		#region Exception constants

		/// <summary>
		/// Exception message when null object passed.
		/// </summary>
		public const string Exception_NullObject =
			"Null object was passed to method.";

		// backup service exception messages

		/// <summary>
		/// Exception when the backup agent is already installed on a server
		/// </summary>
		public const string Exception_BackupServiceInstalled =
			"Backup agent is already installed on server";
		
		/// <summary>
		/// Exception when object-level recovery is attempted
		/// </summary>
		public const string Exception_OlrNotSupported =
			"SQLsafe Object-level Recovery is no longer supported.  It has been superceeded by SQL virtual database.";

		/// <summary>
		/// Exception when the specified backup set index is invalid
		/// </summary>
		public const string Exception_InvalidBackupSet =
			"Backup set index is invalid.  There are {0} backup sets in this archive.";

		/// <summary>
		/// Exception message for an invalid SQL Server version in the SqlServerVersion class or 
		/// when a specific version doesn't math a requirement
		/// </summary>
		public const string Exception_InvalidSqlServerVersion =
			"This is an unsupported SQL Server version";
		/// <summary>
		/// Exception message for an invalid SQL Server version in the SqlServerVersion class
		/// </summary>
		public const string Exception_InvalidSqlServerVersionWithVersion = "SQL Server version {0} is unsupported";
		/// <summary>
		/// Exception message for an invalid backup status type
		/// </summary>
		internal const string InvalidBackupStatusTypeMessage =
			"Invalid backup status type";
		/// <summary>
		/// Exception message when SQL Server 7 service pack is not expected
		/// </summary>
		public const string Exception_SqlServer7ServicePackTooLow = "SQL Server 7.0 service pack must be at least {0} or greater";
		/// <summary>
		/// Exception message when SQL Server 2000 service pack is not expected and the operating system is 2003
		/// </summary>
		public const string Exception_Win2003SqlServer2kServicePackTooLow = "For Windows Server 2003, SQL Server 2000 service pack must be at least {0} or greater";
		/// <summary>
		/// Exception message when the SQL Server version value is not understood.
		/// </summary>
		internal const string CannotParseSqlVersionMessage =
			"Cannot parse SQL Server version string";

		/// <summary>
		/// Exception when the management service has problems
		/// </summary>
		public const string Exception_ManagementServiceContactedRepositoryNotAvailable =
			"Management Service contacted, but the SQLsafe repository is not available or connection cannot be made.";
		
		/// <summary>
		/// Exception when status queue cannot accept any more statuses
		/// </summary>
		public const string Exception_ManagementServiceFull =
			"Management Service contacted, but is not excepting more statuses at this time.";

		/// <summary>
		/// Exception if the service cannot impersonate the user for the job
		/// </summary>
		public const string Exception_CouldNotImpersonateUser =
			"Could not impersonate user {0}; confirm that the user account running the SQLsafe Backup Agent has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).";

		/// <summary>
		/// Exception thrown when a null or empty account is provided to a method argument that requires a proper Windows account
		/// </summary>
		public const string Exception_AccountMustBeSpecified =
			"A valid Windows username and password must be provided.";

		/// <summary>
		/// Warning message for invalid TCP port number (for management service)
		/// This message has two placeholders: port minimum value and port maximum value
		/// </summary>
		/// <seealso cref="SQLsafe.Management.Service.Configuration" />
		internal const string ManagementPortRangeWarning =
			"Management service TCP port must be between {0} and {1}; using default port {2}.";

		// primarily used by the SQL Server ADO .NET provider
		/// <summary>
		/// Exception message when a connection to SQL Server could not be made
		/// </summary>
		internal const string CannotConnectSqlInstanceMessage =
			"Cannot connect to SQL Server instance {0}.";
		/// <summary>
		/// Exception message when the SQL Server version is SQL Server 7.0, which is not supported
		/// </summary>
		internal const string Sql70UnsupportedMessage =
			"This SQL Server version (7.0) is not supported.";

		// primarily used by the backup client
		/// <summary>
		/// Warning message for invalid TCP port number (for backup service)
		/// This message has two placeholders: port minimum value and port maximum value
		/// </summary>
		/// <seealso cref="SQLsafe.BackupService.Configuration" />
		/// <remarks>The acceptable value for these ports is 1024-49151.</remarks>
		internal const string BackupPortRangeWarning =
			"Backup agent TCP port must be between {0} and {1}; using default port {2}.";
		/// <summary>
		/// Warning message for invalid debug log file size
		/// This warning has two placeholders: the default size and the specified size
		/// </summary>
		/// <seealso cref="SQLsafe.BackupService.Configuration" />
		internal const string DebugLogSizeWarning =
			"Debug log file size must be larger than {0}; using default size {1}.";
		/// <summary>
		/// Warning message for invalid debug log file count
		/// This warning has two placeholders: the minimum count, the maximum count,
		/// and the default count
		/// </summary>
		/// <seealso cref="SQLsafe.BackupService.Configuration" />
		internal const string DebugLogCountWarning =
			"Debug log file count must be between {0} and {1}; using default count {2}.";
		/// <summary>
		/// Exception when a backup archive has an invalid header for a file
		/// </summary>
		public const string Exception_InvalidBackupArchiveHeader =
			"The header for the backup archive cannot be read.  The file may not be a valid SQLsafe backup archive.";
		/// <summary>
		/// Exception when a selected archive is part of a striped backup set and not all of the files are chosen
		/// </summary>
		internal const string StripeFileSelectionMessage =
			"Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.";
		/// <summary>
		/// Format string for exceptions if current path is empty (because current paths are optional).
		/// This exception has two placeholders: the path and the exception message
		/// </summary>
		internal const string PathCheckFailedMessage =
			"Failed checking path {0} because of: {1}";
		/// <summary>
		/// Exception when a backup archive has an invalid header for a file
		/// </summary>
		public const string Exception_CannotReadBackupArchiveHeader =
			"The backup archive header cannot be read.  This backup archive is corrupted.";
		/// <summary>
		/// Wrapper message when the backup archive has an invalid header for a file, and a reasion must be supplied
		/// </summary>
		public const string Exception_CannotReadBackupArchiveHeaderWithReason =
			"The backup archive header cannot be read.  {0}";
		/// <summary>
		/// Exception when a backup set has an invalid header
		/// </summary>
		public const string Exception_CannotReadBackupSetHeader =
			"The backup set header cannot be read.";
		/// <summary>
		/// Exception when the SQLsafe repository version is not the expected version
		/// </summary>
		public const string Exception_InvalidRepositoryVersion =
			"Invalid repository version";

		/// <summary>
		/// General message when initialization of backup client configuration from the registry has problems
		/// </summary>
		internal const string BackupConfigInitFailedMessage
			= "Exception when initializing backup service configuration values; using default values.";
		/// <summary>
		/// General warning when management client configuration initialization has problems
		/// </summary>
		internal const string ManagementConfigInitFailedMessage
			= "Exception when initializing management service configuration values; using default values.";
		/// <summary>
		/// General warning when filter client configuration initialization has problems
		/// </summary>
		internal const string FilterConfigInitFailedMessage
			= "Exception when initializing filter service configuration values; using default values.";

		/// <summary>
		/// Warning when creation/loading of prevalence system fails
		/// </summary>
		internal const string StatusQueueInitFailedMessage
			= "Could not initialize status queue because of: {0}; deleting status cache directory {1} and trying again";

		/// <summary>
		/// Exception when SQLsafe Lite license needs available components
		/// </summary>
		public const string Exception_LiteLicenseCannotBeProcessed =
			"SQLsafe Lite license cannot be processed because necessary components are not present.";

		/// <summary>
		/// Exception when a license is invalid or expired
		/// </summary>
		public const string Exception_LicenseIsInvalid =
			"License is invalid or expired.";
		/// <summary>
		/// Exception when a license is a permanent license
		/// </summary>
		public const string Exception_LicensePermanentTrial =
			"License is a permanent trial license, which is not valid.";
		/// <summary>
		/// Exception when the remote server is null
		/// </summary>
		internal const string RemoteServerEmptyMessage =
			"Remote server is null or empty";

		/// <summary>
		/// Exception when archive format is newer that what we can process
		/// </summary>
		internal const string ArchiveFormatTooNewMessage =
			"The backup archive cannot be read because its format is newer than this version of SQLsafe supports.";

		#endregion

		#region Procedure & Query Constants

		#region Repository Version constants

		/// <summary>
		/// Stored procedure to fetch the application version of the repository
		/// </summary>
		public const string RepositoryVersionStoredProc = @"sp_RepositoryVersion";
		/// <summary>
		/// Stored procedure query to fetch the application version of the repository
		/// </summary>
		public const string Query_RepositoryVersion = "exec " + RepositoryVersionStoredProc;

		#endregion

		#region Licensing constants

		/// <summary>
		/// Interval for when the management console should reconnect to the repository if it was connected, in milliseconds
		/// </summary>
		public const int Repository_PhoneHomeConnected = 1000*10; // 10 seconds
		/// <summary>
		/// Interval for when the management console should reconnect to the repository if it was not connected, in milliseconds
		/// </summary>
		public const int Repository_PhoneHomeNotConnected = 1000*10; // 10 seconds

		#endregion

		#region Database field sizes

		/// <summary>
		/// Maximum size of a string field allowed by the repository
		/// </summary>
		internal const int MaxStringFieldLength = 255;
		/// <summary>
		/// Maximum size of a server name allowed by the repository
		/// </summary>
		internal const int MaxServerNameLength = 128;
		/// <summary>
		/// Maximum size of an instance name allowed by the repository
		/// </summary>
		internal const int MaxInstanceNameLength = 128;

		/// <summary>
		/// Maximum size of a path allowed by the repository
		/// </summary>
		internal const int MaxPathBufferLength = 1024;

		/// <summary>
		/// Maximum size of a record
		/// </summary>
		internal const int MaxRecordLength = 4196;

		/// <summary>
		/// Maximum size of a user name
		/// </summary>
		internal const int MaxUserNameLength = 128;

		/// <summary>
		/// Maximum size of a password buffer
		/// </summary>
		internal const int MaxPasswordBufferLength = 1024;

		#endregion

		#region Repository Configuration constants

		/// <summary>
		/// Name of the property from the configuration properties table that represents the grooming time
		/// </summary>
		public const string RepositoryGrooming_Start_Name = @"groom_start";
		/// <summary>
		/// Default grooming time
		/// </summary>
		public const string RepositoryGrooming_Start_Default = @"0000";
		/// <summary>
		/// Name of the property from the configuration properties table that represents the maximum grooming duration
		/// </summary>
		public const string RepositoryGrooming_Duration_Name = @"groom_duration";
		/// <summary>
		/// Default grooming duration
		/// </summary>
		public const string RepositoryGrooming_Duration_Default = @"240";
		/// <summary>
		/// Name of the property from the configuration properties table that represents the number of statuses to groom
		/// </summary>
		public const string RepositoryGrooming_Number_Name = @"groom_number";
		/// <summary>
		/// Default grooming number
		/// </summary>
		public const string RepositoryGrooming_Number_Default = @"100";
		/// <summary>
		/// Default grooming number to disable grooming
		/// </summary>
		public const string RepositoryGrooming_Number_Disabled = @"-1";
		/// <summary>
		/// Name of the property from the configuration properties table that represents the number of days to retain data
		/// </summary>
		public const string RepositoryGrooming_Retain_Name = @"groom_retain";
		/// <summary>
		/// Default grooming retention days
		/// </summary>
		public const string RepositoryGrooming_Retain_Default = @"30";
		/// <summary>
		/// Name of the property from the configuration properties table that represents a flag indicating properties were set
		/// </summary>
		public const string RepositoryGrooming_IsSet_Name = @"groom_isset";
		/// <summary>
		/// Name of the property from the configuration properties table that represents the machine that the groomer is running on
		/// </summary>
		public const string RepositoryGrooming_Machine_Name = @"groom_machine";

		/// <summary>
		/// Name of the property from the configuration properties table that represents whether
		/// or not the repository is in maintenance mode
		/// </summary>
		public const string RepositoryMaintenance_IsMaintenanceRunning_Name = @"repository_maint_running";

		/// <summary>
		/// Name of the property from the configuration properties table that represents who initiated
		/// repository maintenance
		/// </summary>
		public const string RepositoryMaintenance_MaintenanceLevel_Name = @"repository_maint_level";

		/// <summary>
		/// Time in seconds between repository heartbeats during maintenance operations
		/// </summary>
		public const int RepositoryMaintenance_Heartbeat_Lifespan = 60;

		#endregion

		#endregion

		#region License Key Constants

		/// <summary>
		/// Delimiter for when there are multiple SQL Server instances specified in a license
		/// </summary>
		internal const string ParameterSeparator = @"&";

		/// <summary>
		/// Delimiter for when there is an instance name in a license
		/// </summary>
		internal const string DotSeparator = @".";

		/// <summary>
		/// Error message when an instance list string cannot be parsed correctly
		/// </summary>
		internal const string ServerLicenseParseErrorMessage = @"Error parsing license string for server.";
		/// <summary>
		/// Error message when a product list string cannot be parsed correctly
		/// </summary>
		internal const string ProductLicenseParseErrorMessage = @"Error parsing license string for product.";
		/// <summary>
		/// Error message when a complete license key string cannot be parsed correctly
		/// </summary>
		internal const string LicenseKeyParseErrorMessage = @"Error parsing license key.";

		/// <summary>
		/// Legacy SQLsafe product name
		/// </summary>
		public const string PreAnankeLicense_ProductName = @"SQLsafe";
		/// <summary>
		/// Legacy SQLsafe Enterprise product name
		/// </summary>
		public const string PreAnankeLicense_ProductName_Enterprise = @"SQLsafe_Enterprise";

		/// <summary>
		/// Length of a license key
		/// </summary>
		internal const int LicenseKeyLength = 14;

		#endregion

		#region Updating License Constants

		/// <summary>
		/// Error message when the license key could not be updated
		/// </summary>
		public const string Exception_UpdateRegistryLicenseKey =
			"Failed to update backup agent on {0} with license key {1}.  Reason: {2}";

		/// <summary>
		/// Info message when the license key could is updated
		/// </summary>
		public const string Info_UpdateRegistryLicenseKey = "License key for {0} successfully added.";
		/// <summary>
		/// Message when trial mode is enabled
		/// </summary>
		public const string Info_EnableTrialMode = "Enterprise trial successfully enabled.";
		/// <summary>
		/// Message when trial mode cannot be activated for a non-SQLsafe Lite instance
		/// </summary>
		public const string Info_NotSQLsafeLite = "Enterprise trial is only available for SQLsafe Lite.";
		/// <summary>
		/// Message when trial mode has already been activated for a SQLsafe Lite instance
		/// </summary>
		public const string Info_TrialAlreadyCreated = "Enterprise trial has already been activated for this instance.";

		#endregion

		#region Integrated TSM Support

		/// <summary>
		/// Exception when a license is invalid or expired
		/// </summary>
		public const string Exception_InvalidLicenseNotExpired =
			"License is invalid.";

		/// <summary>
		/// The high-level used to browse backups when not specified
		/// </summary>
		/// <seealso cref="RegistryKeyBackupTsmHighLevel" />
		public const string TsmDefaultHighLevelForBrowse = @"*";
		/// <summary>
		/// The low-level used to browse backups when not specified
		/// </summary>
		/// <seealso cref="RegistryKeyBackupTsmLowLevel" />
		public const string TsmDefaultLowLevelForBrowse = @"*";

		/// <summary>
		/// The path to the default TSM configuration file, if one is not specified,
		/// on either the client or TSM server.
		/// </summary>
		/// <seealso cref="RegistryKeyBackupTsmConfig"/>
		/// <seealso cref="RegistryKeyBackupTsmServerConfig"/>
		public const string TsmDefaultConfigFile = @"c:\program files\tivoli\tsm\baclient\dsm.opt";

		/// <summary>
		/// The number of bytes in a TSM storage object block
		/// </summary>
		public const int TsmBlockSize = 512;

		#endregion

		#region VDI Constants

		/// <summary>
		/// The VirtualDeviceConfig.dwBufferCount index for buffer count
		/// </summary>
		public const int EP_BACKUP_CACHE_BUFFER_COUNT = 0;

		/// <summary>
		/// The VirtualDeviceConfig.dwBufferCount index for overlap count
		/// </summary>
		public const int EP_BACKUP_CACHE_BUFFER_OVERLAPS = 1;

		#endregion
	}
}
