using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Tape.TSM;
using log4net;
using System.Management;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// This abstract class is the base for a backup operation configuration, which represents an
	/// engine backup operation, setting parameters accordingly before the engine operation
	/// is called.
	/// </summary>
	[Serializable]
	public abstract class OperationConfig
	{
		#region Fields

		/// <summary>
		/// The GUID used to describe this operations instance (different from the Operation GUID)
		/// </summary>
		private Guid operationConfigGuid;

		/// <summary>
		/// Whether the target SQL Server compares names case-sensitively.
		/// </summary>
		private bool sqlServerCaseSensitive;

		/// <summary>
		/// Specifies the type of operation being performed (backup, diff, log, restore, testbackup)
		/// </summary>
		private OperationType operationType;

		/// <summary>
		/// Name of the server containing the SQL Server instance
		/// </summary>
		private string backupServer;

		/// <summary>
		/// Name of the SQL Server instance (an empty instance name represents the default instance) 
		/// when performing a backup, restore or test-backup operation
		/// </summary>
		private string sqlServerInstanceName;

		/// <summary>
		/// Name of the database to be backed up or restored
		/// </summary>
		private string databaseName;

		/// <summary>
		/// Name of the backup file (backup or log) for backup operations
		/// </summary>
		private string backupFilename;

		/// <summary>
		/// For restore operations, this list contains the filenames of a multi-file backup.
		/// </summary>
		private List<string> stripedBackupFiles;

		/// <summary>
		/// Specifies the backup type (Full, Differential) for a backup operation.
		/// </summary>
		private BackupType backupType;

		/// <summary>
		/// Specifies the databases recovery mode during a restore operation.
		/// </summary>
		private RecoveryMode recoveryMode;

		/// <summary>
		/// Name of the database recovery undo file for a database restore operation
		/// </summary>
		private string undoFilename;
		
		/// <summary>
		/// Holds database file path mapping configurations
		/// </summary>
		private List<DatabaseFile> databaseFiles;

		/// <summary>
		/// Flag representing if the operation is executed in FIPS mode and encrypts data
		/// using FIPS compliant algorithms
		/// </summary>
		[OptionalField]
		private bool internalFipsEncryptionRequired;

		/// <summary>
		/// Security Information
		/// </summary>
		private SecurityModel securityModel;

		/// <summary>
		/// The username of the SQL Server Security Account (required for SQL Server connection
		/// if SecurityModel == SecurityModel.Standard)
		/// </summary>
		private string sqlServerUsername;

		/// <summary>
		/// The password of the SQL Server Security Account (required for SQL Server connection
		/// if SecurityModel == SecurityModel.Standard)
		/// </summary>
		private string sqlServerPassword;

		/// <summary>
		/// Specifies the private key to supply when performing backup and/or
		/// restore operations, or when populating private key metadata
		/// </summary>
		private string encryptionPrivateKey;

		/// <summary>
		/// Specifies the EncryptionType used to encrypt the backup, or the EncryptionType used to decrypt
		/// the users backup.
		/// </summary>
		private EncryptionType encryptionType;

		/// <summary>
		/// Specifies an alternate username to use when connecting to a remote SQL Server machine to push(backup)/pull(restore)(stream) data.
		/// </summary>
		private string windowsUsername;

		/// <summary>
		/// Specifies an alternate password to used when connection to a remote SQL Server machine to push(backup)/pull(restore)(stream) data.
		/// </summary>
		private string windowsPassword;

		/// <summary>
		/// Specifies the underlying storage device type for the engine to use when writing
		/// or reading files
		/// </summary>
		private StorageDevice storageType;

		/// <summary>
		/// Specifies the underlying storage device provider for the engine to use when writing
		/// or reading files from a remote storage device
		/// </summary>
		private StorageDeviceProvider storageProvider;

		/// <summary>
		/// The hashtable contains the options (key = TSMOption enumeration), (value = option value)
		/// where applicable
		/// </summary>
		private Hashtable storageConfigOptions;

		/// <summary>
		/// Enables external status reporting
		/// </summary>
		private bool sendStatus;

		/// <summary>
		/// Thread priority of the Engine thread
		/// </summary>
		private ThreadPriority? engineThreadPriority;

		/// <summary>
		/// Enables Cross-Blade IO
		/// </summary>
		[OptionalField]
		private bool crossBladeEnabled;

		/// <summary>
		/// Enables Page Cleanup
		/// </summary>
		[OptionalField]
		private bool pageCleanupEnabled;

		/// <summary>
		/// User Options - Toggles for outer options.  SqlChecksum allows for server-side checksumming
		/// (not to be confused with SQLsafe's internal checksumming). SQLContinueAfterError toggles recovery
		/// of IO errors encountered while readingthe SQL Server database files.
		/// </summary>
		private bool sqlChecksum;

		/// <summary>
		/// Describes how SQLsafe should proceed if SQL Server detects an IO error while backing up the target database.
		/// </summary>
		private bool sqlContinueAfterError;

		/// <summary>
		/// Select only the read/write filegroups stored in the database backup.
		/// </summary>
		private bool sqlReadWriteFilegroups;

		/// <summary>
		/// Email address to contact when an operation completes (successful or unsuccessful)
		/// </summary>
		private List<string> mailto;

		/// <summary>
		/// Guid of the Policy associated to this operation if any
		/// </summary>
		[OptionalField]
		private Guid policyGuid;

		/// <summary>
		/// Differential Base LSN
		/// </summary>
		[OptionalField]
		private decimal checkPointLsn;

		/// <summary>
		/// Indicates that to use/not use the temp file extension for backup files.
		/// </summary>
		[OptionalField]
		private bool useTempBackupFilename;

		/// <summary>
		/// Flag that indicates if this is a log shipping operation.
		/// </summary>
		[OptionalField]
		private bool isLogShippingOperation;

		/// <summary>
		/// Indicates whether a restore operation was part of a restore policy.
		/// </summary>
		[OptionalField]
		private bool isRestorePolicyOperation;
        
        /// <summary>
        /// Indicates whether the restore operation is an instant restore
        /// </summary>
        [OptionalField]
        private bool isInstantRestoreOperation;
        /// <summary>
		/// Holds the destination folder for the restore of a log shipping operation.
		/// </summary>
		[OptionalField]
		private string logShippingFolder;

        /// <summary>
	    /// Contains Io Error Retry Settings
	    /// </summary>
        [OptionalField]
        private IoErrorRetrySettings ioRetrySettings;

        /// <summary>
        /// The login(s) collected from BackupConfig
        /// </summary>
        [OptionalField]
        private List<LoginInfo> logins;

        /// <summary>
        /// Indicates whether we should include logins in a Differential offline backup.
        /// </summary>
        [OptionalField]
        private bool includeLogins;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private bool preProcess;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private bool postProcess;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private string preProcessSqlFilename;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private string postProcessSqlFilename;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private string preProcessExeFilename;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private string postProcessExeFilename;

		/// <summary>
		/// Obsolete.
		/// </summary>
		[Obsolete]
		private bool preProcessIgnoreExitCode;

        /// <summary>
        /// Obsolete.
        /// </summary>
        [Obsolete, OptionalField]
        private bool olrEnabled;
        #endregion

        #region Abstract Methods

		/// <summary>
		/// Returns a SQLsafe CLI script for the current operation.
		/// </summary>
		/// <returns>tests-compliant, CLI script for the current operation.</returns>
		public abstract string GetScript();

		#endregion

        #region Constructors

        /// <summary>
        /// A copy constructor for create a copy of <see cref="OperationConfig"/> object
        /// </summary>
        /// <param name="config">The <see cref="OperationConfig"/> object to be cloned</param>
        protected OperationConfig(OperationConfig config)
            : this(config.operationType, config)
        {
        }
        /// <summary>
        /// Constructor, creates copied object with values and sets operation type.
        /// </summary>
        /// <param name="operationType">The operation type.</param>
        /// <param name="config">A configuration instance from which all values are copied.</param>
        protected OperationConfig(OperationType operationType, OperationConfig config)
		{
			// A null config builds a fresh default configuration; any other config is copied field
			// by field, keeping its GUID so the copy describes the same operation instance.
			if (config != null)
			{
				// Make a copy of the original object's m_Guid
				operationConfigGuid = config.operationConfigGuid;
				sqlServerCaseSensitive = config.sqlServerCaseSensitive;

				// The operation type comes from the parameter rather than from config, so a backup
				// configuration can be copied into a restore or test-backup configuration.
				this.operationType = operationType;
				backupServer = config.backupServer;
				sqlServerInstanceName = config.sqlServerInstanceName;
				databaseName = config.databaseName;
				backupFilename = config.backupFilename;
				// Lists and the hashtable are copied into new containers so that adding or
				// removing entries on the copy leaves the source untouched; the elements
				// themselves are shared.
				stripedBackupFiles = new List<string>(config.stripedBackupFiles);
				backupType = config.backupType;
				recoveryMode = config.recoveryMode;
				undoFilename = config.undoFilename;
				databaseFiles = new List<DatabaseFile>(config.databaseFiles);
				internalFipsEncryptionRequired = config.internalFipsEncryptionRequired;

				securityModel = config.securityModel;
				sqlServerUsername = config.sqlServerUsername;
				// Passwords and the private key are copied in their stored encrypted form, without
				// passing through the decrypting properties.
				sqlServerPassword = config.sqlServerPassword;
				encryptionPrivateKey = config.encryptionPrivateKey;
				encryptionType = config.encryptionType;

				windowsUsername = config.windowsUsername;
				windowsPassword = config.windowsPassword;
				storageType = config.storageType;
				storageProvider = config.storageProvider;
				storageConfigOptions = new Hashtable(config.storageConfigOptions);
				sendStatus = config.sendStatus;
				engineThreadPriority = config.engineThreadPriority;
				crossBladeEnabled = config.crossBladeEnabled;
				pageCleanupEnabled = config.pageCleanupEnabled;
				sqlChecksum = config.sqlChecksum;
				sqlContinueAfterError = config.sqlContinueAfterError;
				sqlReadWriteFilegroups = config.sqlReadWriteFilegroups;
				// A source built by the constructor always has these collections, but a source
				// whose lists are null would make these copies throw.
				mailto = new List<string>(config.mailto);
				// This copy is required because vdiNumberOfBuffers is declared further down the
				// class, away from the other fields; leaving it out would reset copies to -1, the
				// engine's automatic setting.
				vdiNumberOfBuffers = config.vdiNumberOfBuffers;
				policyGuid = config.policyGuid;
				checkPointLsn = config.checkPointLsn;

				useTempBackupFilename = config.useTempBackupFilename;
				isLogShippingOperation = config.isLogShippingOperation;
				isRestorePolicyOperation = config.isRestorePolicyOperation;
				isInstantRestoreOperation = config.isInstantRestoreOperation;
				logShippingFolder = config.logShippingFolder;
                // The retry settings object is shared with the source rather than duplicated.
                ioRetrySettings = config.ioRetrySettings;
                // Logins has a public setter, so config.logins may be null here; a null list is
                // copied as null.
                logins = config.logins != null ? new List<LoginInfo>(config.logins) : null;
                includeLogins = config.includeLogins;

                // Obsolete
                preProcess = config.preProcess;
				postProcess = config.postProcess;
				preProcessSqlFilename = config.preProcessSqlFilename;
				postProcessSqlFilename = config.postProcessSqlFilename;
				preProcessExeFilename = config.preProcessExeFilename;
				postProcessExeFilename = config.postProcessExeFilename;
				preProcessIgnoreExitCode = config.preProcessIgnoreExitCode;
                olrEnabled = config.olrEnabled;
			}
			else
			{
				this.operationType = operationType;
				// Only a fresh configuration gets a new GUID; copies keep the source GUID.
				operationConfigGuid = Guid.NewGuid();
				sendStatus = true;
				backupType = BackupType.Full;
				stripedBackupFiles = new List<string>();
				databaseFiles = new List<DatabaseFile>();
				securityModel = SecurityModel.Integrated;
				encryptionType = EncryptionType.None;
				storageType = StorageDevice.Disk;
				storageProvider = StorageDeviceProvider.TSM;
				storageConfigOptions = new Hashtable();
				// The backup server defaults to the local machine name, in upper case to match the
				// case of the instance name.
				backupServer = Environment.MachineName.ToUpper();
				mailto = new List<string>();
				policyGuid = Guid.Empty;
				logShippingFolder = string.Empty;
				crossBladeEnabled = true;
				// This default differs from the property fallback: a fresh object starts with
				// Default retry settings, while a null value read from older serialized data reads
				// back as Disabled.
				ioRetrySettings = IoErrorRetrySettings.Default;
                logins = new List<LoginInfo>();
                pageCleanupEnabled = true;
			}
		}
		#endregion

		#region Properties

		#region Public Properties

		/// <summary>
		/// Returns the operation configurations GUID.
		/// </summary>
		public Guid OperationConfigGuid
		{
			get { return operationConfigGuid; }
		}

		/// <summary>
		/// Gets the operation type.
		/// </summary>
		/// <value>The type of the operation.</value>
		public OperationType OperationType
		{
			get	{ return operationType; }
		}

		/// <summary>
		/// Gets or sets the name of the SQL Server instance.
		/// </summary>
		/// <value>The name of the SQL Server instance.</value>
		public string SqlServerInstanceName
		{
			get
			{
				return sqlServerInstanceName;
			}
			set
			{
				// The instance name is stored in upper case; null stays null and the empty string
				// stays empty, and both mean the default instance.
				if (value != null)
					sqlServerInstanceName = value.ToUpper();
				else
					sqlServerInstanceName = null;
			}
		}

		/// <summary>
		/// Returns the complete name of the server (BackupServer + Sql Server Instance)
		/// for the operation
		/// </summary>
		/// <value></value>
		public string CompleteServerInstanceName
		{
			get
			{
				// Format is SERVER\INSTANCE, for example "DBHOST\SALES". A name starting with a
				// comma is appended with no backslash, giving "DBHOST,1433". This throws if
				// backupServer has been set to null.
				StringBuilder server = new StringBuilder(backupServer.ToUpper());
				if ((sqlServerInstanceName != null) && (sqlServerInstanceName.Length > 0))
				{
					if (!sqlServerInstanceName.StartsWith(","))
					{
						server.Append(@"\");
					}

					server.Append(sqlServerInstanceName.ToUpper());
				}

				return server.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the name of the database.
		/// </summary>
		/// <value>The name of the database.</value>
		public string DatabaseName
		{
			get	{ return databaseName; }
			set	{ databaseName = value; }
		}

		/// <summary>
		/// Gets or sets the name of the backup file.
		/// </summary>
		/// <value>The name of the backup file.</value>
		public string BackupFilename
		{
			get { return backupFilename; }
			set { backupFilename = value; }
		}

		/// <summary>
		/// Gets the striped backup file list.
		/// </summary>
		/// <value>The striped backup file list.</value>
		public List<string> StripedBackupFiles
		{
			get	{ return stripedBackupFiles; }
		}

		/// <summary>
		/// Gets or sets the type of the backup.
		/// </summary>
		/// <value>The type of the backup.</value>
		public BackupType BackupType
		{
			get	{ return backupType; }
			set	{ backupType = value; }
		}

		/// <summary>
		/// Gets or sets the recovery mode.
		/// </summary>
		/// <value>The recovery mode.</value>
		public RecoveryMode RecoveryMode
		{
			get	{ return recoveryMode; }
			set	{ recoveryMode = value; }
		}

		/// <summary>
		/// Gets or sets the name of the undo file.
		/// </summary>
		/// <value>The name of the undo file.</value>
		public string UndoFilename
		{
			get	{ return undoFilename; }
			set	{ undoFilename = value; }
		}

		/// <summary>
		/// Gets the list of <see cref="DatabaseFile"/> objects
		/// </summary>
		/// <value>The database files.</value>
		public virtual List<DatabaseFile> DatabaseFiles
		{
			get { return databaseFiles; }
		}

		/// <summary>
		/// Gets or sets the kind of security used to connect to the database server
		/// </summary>
		/// <value>The security model.</value>
		public SecurityModel SecurityModel
		{
			get	{ return securityModel; }
			set	{ securityModel = value; }
		}

		/// <summary>
		/// Gets or sets the username used to connect to the sql server.
		/// </summary>
		/// <value>The username of the SQL Server Security Account (required for SQL Server connection
		/// if SecurityModel == SecurityModel.Standard).</value>
		public string SqlServerUsername
		{
			get	{ return sqlServerUsername; }
			set	{ sqlServerUsername = value; }
		}

		/// <summary>
		/// Gets or sets the password used to connect to the sql server.
		/// </summary>
		/// <value>The password of the SQL Server Security Account (required for SQL Server connection
		/// if SecurityModel == SecurityModel.Standard).</value>
		public string SqlServerPassword
		{
			get	{ return EncryptionHelper.QuickDecrypt(sqlServerPassword); }
			// The value is encrypted with the current FIPS flag. Changing that flag later
			// re-encrypts the stored secrets through the InternalFipsEncryptionRequired setter.
			set	{ sqlServerPassword = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired); }
		}

		/// <summary>
		/// Gets or sets the encryption private key used to encyrpt/decrypt the storage device stream.
		/// </summary>
		/// <value>The encryption private key.</value>
		public string EncryptionPrivateKey
		{
			get
			{
				// Encryption and decryption both go through EncryptionHelper, so the field never
				// holds plain text while the setters are used.
				return EncryptionHelper.QuickDecrypt(encryptionPrivateKey);
			}
			set
			{
				encryptionPrivateKey = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired);
			}
		}

		/// <summary>
		/// Gets or sets the type of encryption used to encrypt the storage device stream.
		/// </summary>
		/// <value>The type of the encryption.</value>
		public EncryptionType EncryptionType
		{
			get
			{
				return encryptionType;
			}
			set
			{
				encryptionType = value;
			}
		}

		/// <summary>
		/// Determines if this a encrypted backup or not.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is backup encrypted; otherwise, <c>false</c>.
		/// </value>
		public bool IsEncryptedBackup
		{
			get
			{
				if (this.EncryptionType == EncryptionType.None)
					return false;

				return true;
			}
		}

		/// <summary>
		/// Gets or sets the backup server.
		/// </summary>
		/// <value>The backup server.</value>
		public string BackupServer
		{
			get	{ return backupServer; }
			set	{ backupServer = value; }
		}

		/// <summary>
		/// Gets or sets the Windows username used for remote agent authentication
		/// </summary>
		/// <value>The windows username.</value>
		public string WindowsUsername
		{
			get	{ return windowsUsername; }
			set	{ windowsUsername = value; }
		}

		/// <summary>
		/// Gets or sets the Windows password used for remote agent authentication
		/// </summary>
		/// <value>The windows password.</value>
		public string WindowsPassword
		{
			get	{ return EncryptionHelper.QuickDecrypt(windowsPassword); }
			set	{ windowsPassword = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired); }
		}

		/// <summary>
		/// Gets or sets the type of the storage.
		/// </summary>
		/// <value>The type of the storage.</value>
		public StorageDevice StorageType
		{
			get	{ return storageType; }
			set	{ storageType = value; }
		}

		/// <summary>
		/// Gets or sets the storage provider.
		/// </summary>
		/// <value>The storage provider.</value>
		public StorageDeviceProvider StorageProvider
		{
			get	{ return storageProvider; }
			set	{ storageProvider = value; }
		}

		/// <summary>
		/// Gets the storage config options.
		/// </summary>
		/// <value>The storage config options.</value>
		public Hashtable StorageConfigOptions
		{
			get	{ return storageConfigOptions; }
		}

		/// <summary>
		/// Gets the storage config options string.
		/// </summary>
		/// <value>The storage config options string.</value>
		public string StorageConfigOptionsString
		{
			get
			{
				StringBuilder data = new StringBuilder();

				bool bFirstPair = true;
				// Hashtable enumeration order is not defined, so the order of pairs in the output
				// string can vary between calls.
				IDictionaryEnumerator enumerator = storageConfigOptions.GetEnumerator();
				while (enumerator.MoveNext())
				{
					// The separator is only written after a pair has been counted. Skipped
					// ClientOwnerPassword entries add no separator.
					if (bFirstPair == false)
					{
						data.Append('|');
					}

					// Remove client owner password from strign
					TSMOption option = (TSMOption) enumerator.Key;
					// The client owner password is never written into the string.
					if (option != TSMOption.ClientOwnerPassword)
					{
						// An entry with a null value writes nothing but still counts as a pair, so
						// the next pair gets a separator and adjacent separators such as
						// "A=1||B=2" can appear.
						if (enumerator.Value != null)
						{
							data.AppendFormat(@"{0}={1}", option, enumerator.Value);
						}
						
						if (bFirstPair == true)
						{
							bFirstPair = false;
						}
					}
				}
				
				return data.ToString();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this object can send status.
		/// </summary>
		/// <value><c>true</c> if this instance can send status; otherwise, <c>false</c>.</value>
		public bool SendStatus
		{
			get	{ return sendStatus; }
			set	{ sendStatus = value; }
		}

		/// <summary>
		/// Specifies the thread priority to be applied to the engine thread
		/// </summary>
		/// <value></value>
		public ThreadPriority? EngineThreadPriority
		{
			get { return engineThreadPriority; }
			set
			{
				// The value is assigned before it is checked, so a rejected priority is already
				// stored when the exception is thrown.
				engineThreadPriority = value;

				ThreadPriority? priority = engineThreadPriority;
				// Only Normal, BelowNormal, Lowest and null are accepted. A null priority never
				// matches, so it passes.
				if ((priority == ThreadPriority.Highest) || (priority == ThreadPriority.AboveNormal))
				{
					throw new SQLsafeException("OperationConfig: Engine thread priority must be Normal, BelowNormal, or Lowest.");
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether [cross blade enabled].
		/// </summary>
		/// <value><c>true</c> if [cross blade enabled]; otherwise, <c>false</c>.</value>
		public bool CrossBladeEnabled
		{
			get	{ return crossBladeEnabled; }
			set	{ crossBladeEnabled = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether page cleanup is enabled.
		/// </summary>
		/// <value><c>true</c> if page cleanup is enabled; otherwise, <c>false</c>.</value>
		public bool PageCleanupEnabled
		{
			get { return pageCleanupEnabled; }
			set { pageCleanupEnabled = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [SQL checksum].
		/// </summary>
		/// <value><c>true</c> if [SQL checksum]; otherwise, <c>false</c>.</value>
		public bool SqlChecksum
		{
			get	{ return sqlChecksum; }
			set	{ sqlChecksum = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [SQL continue after error].
		/// </summary>
		/// <value>
		///Describes how SQLsafe should proceed if SQL Server detects an IO error 
		///while backing up the target database.If <c>true</c> the VDI will specify 
		///the CONTINUE_AFTER_ERROR option in order to avoid the IO error; otherwise, if <c>false</c>, 
		///the backup will fail.
		/// </value>
		public bool SqlContinueAfterError
		{
			get	{ return sqlContinueAfterError; }
			set	{ sqlContinueAfterError = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [try SQL Read Write Filegroups first].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if the filegroups has the backup attribute.Sets whether to SqlServer2005 SP FILE=FILELIST otherwise to
		/// SqlServer2000 FILE!=FILELIST; otherwise, <c>false</c>.
		/// </value>
		public bool SqlReadWriteFilegroups
		{
			get	{ return sqlReadWriteFilegroups; }
			set	{ sqlReadWriteFilegroups = value; }
		}

		/// <summary>
		/// Gets the mail to email addresses
		/// </summary>
		/// <value>The mail to.</value>
		public List<string> MailTo
		{
			get	{ return mailto; }
		}

		/// <summary>
		/// Gets or sets the backup buffers to associate with the VDI connection
		/// </summary>
		/// <value>The number of buffers to associate with SQL Server's VDI 
		///<c>int</c> count of buffers</value>
		private int vdiNumberOfBuffers = -1; // -1 indicates "automatic" to Engine

		/// <summary>
		/// Gets or sets the number of backup buffers to associate with the VDI connection
		/// </summary>
		/// <value>The number of buffers to associate with SQL Server's VDI <c>int</c> count of buffers</value>
		public int VdiNumberOfBuffers
		{
			get { return vdiNumberOfBuffers; }
			set { vdiNumberOfBuffers = value; }
		}

		/// <summary>
		/// Gets or sets the Policy GUID associated to the backup performed
		/// </summary>
		/// <value>The policy guid.</value>
		public Guid PolicyGuid
		{
			get	{ return policyGuid; }
			set	{ policyGuid = value; }
		}

		/// <summary>
		/// Gets or sets the differential base LSN
		/// </summary>
		/// <value>The check point LSN.</value>
		public decimal CheckPointLsn
		{
			get	{ return checkPointLsn; }
			set	{ checkPointLsn = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [use temp backup filename].
		/// </summary>
		/// <value><c>true</c> if [use temp backup filename]; otherwise, <c>false</c>.</value>
		public bool UseTempBackupFilename
		{
			get	{ return useTempBackupFilename; }
			set	{ useTempBackupFilename = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this operation is a log shipping operation.
		/// </summary>
		/// <value>
		/// <c>true</c> if this operation is a log shipping operation; otherwise, <c>false</c>.
		/// </value>
		public bool IsLogShippingOperation
		{
			get { return isLogShippingOperation; }
			set { isLogShippingOperation = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this restore operation is part of a restore policy or not.
		/// </summary>
		/// <value>
		/// <c>true</c> if this restore operation is part of a restore policy; otherwise, <c>false</c>.
		/// </value>
		public bool IsRestorePolicyOperation
		{
			get { return isRestorePolicyOperation; }
			set { isRestorePolicyOperation = value; }
		}

        /// <summary>
        /// Gets or sets a value indicating whether this restore operation is a instant restore opeation
        /// </summary>
        /// <value>
        ///<c>true</c> if this restore operation is part of a instant restore attempt; otherwise, <c>false</c>.
        /// </value>        
        public bool IsInstantRestoreOperation
        {
            get { return isInstantRestoreOperation; }
            set { isInstantRestoreOperation = value; }
        }

		/// <summary>
		/// Gets or sets a value indicating whether the operation is executed in FIPS mode and encrypts using FIPS compatible encryption types.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if the operation is running in FIPS mode and uses FIPS compatible encryption types; otherwise, <c>false</c>.
		/// </value>
		public bool InternalFipsEncryptionRequired
		{
			get { return internalFipsEncryptionRequired; }
			set
			{
				// The stored secrets are only re-encrypted when the flag actually changes, which
				// avoids needless work when the same value is set again.
				if (internalFipsEncryptionRequired != value)
				{
					// The flag must be updated before the secrets are re-encrypted, because the
					// setters read it to choose the algorithm.
					internalFipsEncryptionRequired = value;
					// re-encrypt passwords if new value is different.
					if (!string.IsNullOrEmpty(sqlServerPassword))
					{
						// Each secret is decrypted through its getter and written back through its
						// setter, so it is encrypted again under the new FIPS mode. Empty or null
						// secrets are left as they are.
						string originalPassword = SqlServerPassword;
						SqlServerPassword = originalPassword;
					}
					if (!string.IsNullOrEmpty(windowsPassword))
					{
						string originalPassword = WindowsPassword;
						WindowsPassword = originalPassword;
					}
					if (!string.IsNullOrEmpty(encryptionPrivateKey))
					{
						string originalPrivateKey = EncryptionPrivateKey;
						EncryptionPrivateKey = originalPrivateKey;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the log shipping folder.
		/// </summary>
		/// <value>The log shipping folder value.</value>
		public string LogShippingFolder
		{
			get { return logShippingFolder; }
			set { logShippingFolder = value; }
		}

	    /// <summary>
	    /// Gets or sets the io retry settings.
	    /// </summary>
	    /// <value>The io retry settings.</value>
	    public IoErrorRetrySettings IoRetrySettings
	    {
            // Data deserialized from an older form may have no retry settings; a null is reported
            // as Disabled, and null cannot be stored through the setter.
            get { return ioRetrySettings ?? IoErrorRetrySettings.Disabled; }
            set { ioRetrySettings = value ?? IoErrorRetrySettings.Disabled; }
	    }

        /// <summary>
        /// The login(s) collected from BackupConfig
        /// </summary>
        public List<LoginInfo> Logins
        {
            get { return logins; }
            set { logins = value; }
        }

        /// <summary>
        /// Indicates whether we should include logins in a Differential offline backup.
        /// </summary>
        public bool IncludeLogins
        {
            get { return includeLogins; }
            set { includeLogins = value; }
        }

		/// <summary>
		/// Gets or sets a value indicating whether the SQL Server instance compares names
		/// case-sensitively.
		/// </summary>
		public bool SqlServerCaseSensitive
		{
			get { return sqlServerCaseSensitive; }
			set { sqlServerCaseSensitive = value; }
		}

		#endregion

		#endregion

		#region Static Methods

		/// <summary>
		/// Ensures that all backup configuration settings can be used by the specified SQLsafe version.
		/// </summary>
		/// <param name="config">The backup configuration to adapt.</param>
		/// <param name="version">The target version.</param>
		/// <param name="backwardOnly">Indicates whether to use only enum values that are supported in previous versions (true), or also newer versions (false).</param>
		/// <param name="fipsEnabled">Indicates whether FIPS mode is enabled and we need to use FIPS compatible encryption.</param>
		/// <returns>true if the configuration has been changed to match the SQLsafe version, otherwise false.</returns>
		public static bool FixupCompatibleSettings(IBackupConfig config, Version version, bool backwardOnly, bool fipsEnabled)
		{
			// Only compression level and encryption type are adjusted here. Thread settings go
			// through GetCompatibleThreadSetting on their own.
			bool changed = false;

			CompressionLevel newLevel = GetCompatibleCompressionLevel(config.CompressionLevel, version, backwardOnly);
			if (config.CompressionLevel != newLevel)
			{
				config.CompressionLevel = newLevel;
				changed = true;
			}

			EncryptionType newType = GetCompatibleEncryptionType(config.EncryptionType, version, backwardOnly, fipsEnabled);
			if (config.EncryptionType != newType)
			{
				config.EncryptionType = newType;
				changed = true;
			}

			return changed;
		}

		/// <summary>
		/// Gets a specified compression level compatible with a specified SQLsafe version.
		/// </summary>
		/// <param name="level">The original value.</param>
		/// <param name="version">The target version.</param>
		/// <param name="backwardOnly">Indicates whether to use only enum values that are supported in previous versions (true), or also newer versions (false).</param>
		/// <returns>The compatible value.</returns>
		public static CompressionLevel GetCompatibleCompressionLevel(CompressionLevel level, Version version, bool backwardOnly)
		{
			// For versions with the older compression scheme, new-style levels are mapped to their
			// older counterparts. Values with no entry pass through unchanged.
			if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, version))
			{
				switch (level)
				{
					case CompressionLevel.DEFAULT:
                        return CompressionLevel.AdaptiveNRVSpeed;
					case CompressionLevel.AdaptivePIDSize:
						return CompressionLevel.AdaptiveNRVSize;
					case CompressionLevel.LEVEL1:
						return CompressionLevel.NRV;
					case CompressionLevel.LEVEL2:
						return CompressionLevel.ZlibFast;
					case CompressionLevel.LEVEL3:
						return CompressionLevel.ZlibSmall;
					case CompressionLevel.LEVEL4:
						return CompressionLevel.Bzip2;
				}
			}
			else
			{
				// For versions with the newer scheme, raw values 1–4, 100 and 101 are translated
				// into new-style levels. This happens only when backwardOnly is false; with it
				// true the level is returned unchanged.
				if (!backwardOnly)
				{
					// Translate older (Pre Leda v3.0) settings into newer format
					switch ((int) level)
					{
						case 1:
							return CompressionLevel.LEVEL1;
						case 2:
							return CompressionLevel.LEVEL2;
						case 3:
							return CompressionLevel.LEVEL3;
						case 4:
							return CompressionLevel.LEVEL4;
						case 100:
							return CompressionLevel.DEFAULT;
						case 101:
							return CompressionLevel.AdaptivePIDSize;
					}
				}
			}

			return level;
		}

		/// <summary>
		/// Gets a specified encryption type compatible with a specified SQLsafe version.
		/// </summary>
		/// <param name="type">The original value.</param>
		/// <param name="version">The target version.</param>
		/// <param name="backwardOnly">Indicates whether to use only enum values that are supported in previous versions (true), or also newer versions (false).</param>
		/// <param name="fipsEnabled">Indicates whether FIPS mode is enabled and we need to use FIPS compatible encryption.</param>
		/// <returns>The compatible value.</returns>
		public static EncryptionType GetCompatibleEncryptionType(EncryptionType type, Version version, bool backwardOnly, bool fipsEnabled)
		{
			if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, version))
			{
				switch (type)
				{
					// Older versions only get AES-128. The ATLAS variant is used only when the
					// version supports FIPS-compliant encryption and FIPS mode is on.
					case EncryptionType.AES_128_CAPI:
					case EncryptionType.AES_128_CAPI_ATLAS:
					case EncryptionType.AES_128_SAFE:
					case EncryptionType.AES_256_SAFE:
					case EncryptionType.AES_256_CAPI:
						return (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, version) && fipsEnabled) ?
						       EncryptionType.AES_128_CAPI_ATLAS :
						       EncryptionType.AES_128_CAPI;
				}
			}
			else
			{
				if (!backwardOnly)
				{
					switch (type)
					{
						// In newer versions the weaker and older 128-bit types are raised to
						// AES-128. With FIPS mode on this is the CAPI variant, otherwise the SAFE
						// one.
						case EncryptionType.AES_128_CAPI:
						case EncryptionType.RC2_40_CAPI:
						case EncryptionType.DES_56_CAPI:
						case EncryptionType.TripleDES_CAPI:
						case EncryptionType.AES_128_CAPI_ATLAS:
						case EncryptionType.AES_128_SAFE:
							return fipsEnabled ? EncryptionType.AES_128_CAPI : EncryptionType.AES_128_SAFE;
						case EncryptionType.AES_256_SAFE:
						case EncryptionType.AES_256_CAPI:
							return fipsEnabled ? EncryptionType.AES_256_CAPI : EncryptionType.AES_256_SAFE;
					}
				}
			}

			return type;
		}

		/// <summary>
		/// Gets a specified number of threads compatible with a specified SQLsafe version.
		/// </summary>
		/// <param name="threads">The original value.</param>
		/// <param name="version">The target version.</param>
		/// <param name="backwardOnly">Indicates whether to use only option values that are supported in previous versions (true), or also newer versions (false).</param>
		/// <returns>The compatible value.</returns>
		public static int GetCompatibleThreadSetting(int threads, Version version, bool backwardOnly)
		{
			// Versions without automatic thread selection need an explicit count, so 0 (automatic)
			// becomes 3. For example, 0 gives 3 and 5 stays 5.
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.AutomaticCompressionThreadSetting, version))
			{
				return threads != 0 ? threads : 3;
			}
			else if (!backwardOnly)
			{
				// Going forward, an explicit 3 is taken as the old default and becomes 0
				// (automatic). This means a count of 3 that a user chose on purpose also becomes
				// automatic.
				return threads != 3 ? threads : 0;
			}

			return threads;
		}

		#endregion

        /// <summary>
        /// Does Filename Macro subsitution for the given filename
        /// </summary>
        /// <param name="filename">The original filename</param>
        /// <param name="ordinal">The index of the current stripe from 1 .. total</param>
        /// <param name="total">The number of stripes in this operation</param>
        /// <returns>The string with all recognized filename macros filled in</returns>
        public string ApplyFilenameMacro(string filename, int ordinal, int total)
        {
            // The current local time is used for date macros, so two calls can give different
            // names. Filenames that depend on the time should be worked out once and reused.
            return FilenameMacro.Apply(filename, DateTime.Now, ordinal, total, DatabaseName, CompleteServerInstanceName, BackupType, PolicyGuid);
        }
    }
}
