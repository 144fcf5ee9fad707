/*
 * Holds one backup operation of a policy (full, differential, log or file) as an editable settings
 * object, and moves it between the console, the SQL Server repository and the backup engine. New
 * operations take their defaults from the user's preferences. Save writes the operation row inside
 * the caller's transaction, then has the location and schedule save their rows under the returned
 * operation id. Load reads the row back by policy id and backup type and then loads location and
 * schedule the same way. CreateConfig turns the settings, plus one instance's connection details,
 * into the BackupOperationConfig the engine runs, and Clone with Equals lets an edit copy be
 * compared with what was loaded.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Windows.Forms;

    using Melretro.SQLsafe.Application.ManagementCommands;
    using Melretro.SQLsafe.Shared;
    using Melretro.SQLsafe.Shared.Encryption;
    using Melretro.SQLsafe.Shared.Service.Backup;
    using Melretro.SQLsafe.Shared.Tape.TSM;
    using System.Data.SqlClient;
    using System.Data;
    using Melretro.SQLsafe.Shared.Application.Policy;

    #endregion

    /// <summary>
    /// Several setters depend on backupType, so the backup type must be settled before those
    /// properties are assigned; the public constructor fixes it first, and afterwards only Load
    /// changes it.
    /// </summary>
    public class DatabasePolicyOperation : IBackupConfig
    {
        #region Private Fields
        private BackupType backupType;

        private bool enabled;

        private bool verifyBackupIntegrityOnComplete;
        private bool useObjectLevelRecovery;
        private bool useCrossBlade;

        private CompressionLevel compressionLevel;

        private EncryptionType encryptionType;
        private string encryptionPassword;

        /// <summary>
        /// The location and schedule are owned by this operation for its whole life; they are
        /// replaced only through the copy constructor, which clones both.
        /// </summary>
        private readonly DatabasePolicyOperationLocation location;
        private readonly DatabasePolicyOperationSchedule schedule;
        private bool truncateTransactionLog;
        private int threadCount;
        private bool useChecksums;
        private bool ignoreChecksumErrors;
        private bool copyOnly;
        private bool readWriteFilegroups;
        private DatabasePolicyOperationCredentialType credentialType;
        private NetworkCredential windowsCredential;
        private PolicyEditState editState;
        /// <summary>
        /// May hold null when it was set through the field; the IoRetrySettings property maps null
        /// to IoErrorRetrySettings.Disabled.
        /// </summary>
        private IoErrorRetrySettings ioRetrySettings;
        private bool includeLogins;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds a new operation whose compression, encryption type, thread count, cross-blade, IO
        /// retry and include-logins defaults come from the current user's preferences, with edit
        /// state Create and the service account as credential type.
        /// </summary>
        public DatabasePolicyOperation(BackupType backupType)
        {
            UserPreferences userPreferences = ApplicationModel.Instance.UserPreferences;

            // Must run before the UseCrossBlade assignment below, because that setter reads
            // backupType to decide whether to keep the value.
            this.backupType = backupType;

            this.compressionLevel = userPreferences.BackupCompressionLevel.Value;
            this.encryptionType = userPreferences.BackupEncryptionType.Value;
            this.encryptionPassword = string.Empty;

            // The location is given this operation as its owner; the copy constructor rebinds a
            // cloned location to the new copy the same way.
            this.location = new DatabasePolicyOperationLocation(this);
            this.schedule = new DatabasePolicyOperationSchedule();

            this.threadCount = userPreferences.BackupAgentThreads.Value;
            this.UseObjectLevelRecovery = false;
            this.UseCrossBlade = userPreferences.BackupUseCrossBlade.Value;

            this.truncateTransactionLog = true;
            this.editState = PolicyEditState.Create;
            this.credentialType = DatabasePolicyOperationCredentialType.ServiceAccount;
            this.ioRetrySettings = userPreferences.BackupIoErrorRetrySettings.Value;
            // Logins are only carried by Database backups, so every other type starts with false
            // whatever the preference says.
            this.includeLogins = (backupType == BackupType.Database) ? userPreferences.BackupIncludeLogins.Value : false;
        }

        /// <summary>
        /// Copy constructor used by Clone: value settings are copied field by field, without going
        /// through the property setters, so no backup-type rule is applied again.
        /// </summary>
        private DatabasePolicyOperation(DatabasePolicyOperation original)
        {
            this.backupType = original.backupType;
            this.editState = original.editState;
            this.compressionLevel = original.compressionLevel;
            this.copyOnly = original.copyOnly;
            this.enabled = original.enabled;
            this.encryptionPassword = string.Copy(original.encryptionPassword);
            this.encryptionType = original.encryptionType;
            this.ignoreChecksumErrors = original.ignoreChecksumErrors;
            this.readWriteFilegroups = original.readWriteFilegroups;
            this.threadCount = original.threadCount;
            this.truncateTransactionLog = original.truncateTransactionLog;
            this.useChecksums = original.useChecksums;
            this.useObjectLevelRecovery = original.useObjectLevelRecovery;
            this.useCrossBlade = original.useCrossBlade;
            this.verifyBackupIntegrityOnComplete = original.verifyBackupIntegrityOnComplete;
            this.credentialType = original.credentialType;

            // A new NetworkCredential is built so the copy does not share the original's
            // credential object and editing one leaves the other unchanged.
            this.windowsCredential = original.windowsCredential != null
                                         ? new NetworkCredential(
                                               original.windowsCredential.UserName,
                                               original.windowsCredential.Password,
                                               original.windowsCredential.Domain)
                                         : null;

            // Location and schedule are cloned rather than shared; the location clone is bound to
            // the new operation as its owner.
            this.location = original.location.Clone(this);
            this.schedule = original.schedule.Clone();
            this.ioRetrySettings = original.ioRetrySettings;
            this.includeLogins = original.includeLogins;
        }

        #endregion

        #region Public Properties

        public BackupType BackupType
        {
            get
            {
                return this.backupType;
            }
        }

        /// <summary>
        /// Text used in the backup set name built by CreateConfig and in the Save error message; a
        /// Database backup is shown as "Full".
        /// </summary>
        public string BackupTypeString
        {            
            get
            {
                switch (this.backupType)
                {
                    case BackupType.Database:
                        return "Full";                        

                    case BackupType.Differential:
                        return "Differential";                        

                    case BackupType.Log:
                        return "Log";                        

                    case BackupType.File:
                        return "File";                        
                        
                    default:
                        return string.Empty;
                }
            }
        }

        public bool Enabled
        {
            get
            {
                return this.enabled;
            }

            set
            {
                this.enabled = value;
            }
        }

        public bool VerifyBackupIntegrityOnComplete
        {
            get
            {
                return this.verifyBackupIntegrityOnComplete;
            }

            set
            {
                this.verifyBackupIntegrityOnComplete = value;
            }
        }

        /// <summary>
        /// Object level recovery exists only for Database backups: for any other type the setter
        /// stores false, e.g. setting true on a Log operation leaves it false.
        /// </summary>
        public bool UseObjectLevelRecovery
        {
            get
            {
                return this.useObjectLevelRecovery;
            }
            set
            {
                this.useObjectLevelRecovery = (this.backupType == BackupType.Database) ? value : false;
            }
        }

        public bool UseCrossBlade
        {
            get
            {
                return this.useCrossBlade;
            }
            // File backups never use cross-blade; for them the setter stores false whatever value
            // is given.
            set
            {
                this.useCrossBlade = (this.backupType != BackupType.File) ? value : false;
            }
        }

        public CompressionLevel CompressionLevel
        {
            get
            {
                return this.compressionLevel;
            }

            set
            {
                this.compressionLevel = value;
            }
        }

        public EncryptionType EncryptionType
        {
            get
            {
                return this.encryptionType;
            }

            set
            {
                this.encryptionType = value;
            }
        }

        public string EncryptionPassword
        {
            get
            {
                return this.encryptionPassword;
            }

            set
            {
                this.encryptionPassword = value;
            }
        }

        public DatabasePolicyOperationLocation Location
        {
            get
            {
                return this.location;
            }
        }

        public DatabasePolicyOperationSchedule Schedule
        {
            get
            {
                return this.schedule;
            }
        }

        public bool TruncateTransactionLog
        {
            get
            {
                return this.truncateTransactionLog;
            }

            set
            {
                this.truncateTransactionLog = value;
            }
        }

        public int ThreadCount
        {
            get
            {
                return this.threadCount;
            }

            set
            {
                this.threadCount = value;
            }
        }

        public bool UseChecksums
        {
            get
            {
                return this.useChecksums;
            }

            set
            {
                this.useChecksums = value;
            }
        }

        public bool IgnoreChecksumErrors
        {
            get
            {
                return this.ignoreChecksumErrors;
            }

            set
            {
                this.ignoreChecksumErrors = value;
            }
        }

        public bool CopyOnly
        {
            get
            {
                return this.copyOnly;
            }

            set
            {
                this.copyOnly = value;
            }
        }

        public bool ReadWriteFilegroups
        {
            get
            {
                return this.readWriteFilegroups;
            }

            set
            {
                this.readWriteFilegroups = value;
            }
        }

        public DatabasePolicyOperationCredentialType CredentialType
        {
            get
            {
                return this.credentialType;
            }

            set
            {
                this.credentialType = value;
            }
        }

        public NetworkCredential WindowsCredential
        {
            get
            {
                return this.windowsCredential;
            }

            set
            {
                this.windowsCredential = value;
            }
        }

        public PolicyEditState EditState
        {
            get
            {
                return this.editState;
            }

            set
            {
                this.editState = value;
            }
        }

        /// <summary>
        /// Null never leaves this property: a null field reads as IoErrorRetrySettings.Disabled and
        /// a null value is stored as Disabled. Save and Equals read through here, while the
        /// constructor, the copy constructor and Load write the field directly.
        /// </summary>
        public IoErrorRetrySettings IoRetrySettings
        {
            get
            {
                return this.ioRetrySettings ?? IoErrorRetrySettings.Disabled;
            }

            set
            {
                this.ioRetrySettings = value ?? IoErrorRetrySettings.Disabled;
            }
        }

        /// <summary>
        /// Like UseObjectLevelRecovery, only a Database backup keeps the value; any other type
        /// stores false.
        /// </summary>
        public bool IncludeLogins
        {
            get
            {
                return this.includeLogins;
            }
            set
            {
                this.includeLogins = this.backupType == BackupType.Database ? value : false;
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Writes this operation and then its location and schedule, all on the caller's connection
        /// and transaction so the caller can commit or roll back the whole policy at once. The
        /// operation row must go first because the other two rows are keyed by the id it returns.
        /// </summary>
        internal void Save(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            // -- 1. operation
            int operationId = -1;

            // An empty or null encryption password is stored as an empty string, otherwise it goes
            // through EncryptionHelper.QuickEncrypt. The Windows credential is stored in two
            // columns, constraint1 as Domain\UserName and constraint2 as the password, both passed
            // through QuickEncrypt, or two empty strings when there is no credential; Load reads
            // the same columns back.
            using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction,
                "mc_save_policy_operation",
                new[]{
                    SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId),
                    SqlServerHelper.NewParameter("@operation_type", SqlDbType.Int, this.backupType),
                    SqlServerHelper.NewParameter("@verify_integrity", SqlDbType.Bit, this.verifyBackupIntegrityOnComplete),
                    SqlServerHelper.NewParameter("@compression_type", SqlDbType.Int, this.compressionLevel),
                    SqlServerHelper.NewParameter("@encrytpion_type", SqlDbType.Int, this.encryptionType),
                    SqlServerHelper.NewParameter("@password", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(this.encryptionPassword)? "" : EncryptionHelper.QuickEncrypt(this.encryptionPassword)),
                    SqlServerHelper.NewParameter("@truncate_log", SqlDbType.Bit, this.truncateTransactionLog),
                    SqlServerHelper.NewParameter("@thread_count", SqlDbType.Int, this.threadCount),
                    SqlServerHelper.NewParameter("@use_checksums", SqlDbType.Bit, this.useChecksums),
                    SqlServerHelper.NewParameter("@ignore_checksum_errors", SqlDbType.Bit, this.ignoreChecksumErrors),
                    SqlServerHelper.NewParameter("@copy_only", SqlDbType.Bit, this.copyOnly),
                    SqlServerHelper.NewParameter("@read_write_filegroups", SqlDbType.Bit, this.readWriteFilegroups),
                    SqlServerHelper.NewParameter("@olr_enabled", SqlDbType.Bit, this.useObjectLevelRecovery),
                    SqlServerHelper.NewParameter("@crossblade_enabled", SqlDbType.Bit, this.useCrossBlade),
                    SqlServerHelper.NewParameter("@operation_type2", SqlDbType.Int, this.credentialType),
                    SqlServerHelper.NewParameter("@constraint1", SqlDbType.NVarChar, 128, this.windowsCredential == null ? string.Empty : EncryptionHelper.QuickEncrypt(this.windowsCredential.Domain + "\\" + this.windowsCredential.UserName)),
                    SqlServerHelper.NewParameter("@constraint2", SqlDbType.NVarChar, 128, this.windowsCredential == null ? string.Empty : EncryptionHelper.QuickEncrypt(this.windowsCredential.Password)),
                    SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, this.IoRetrySettings.ToInt64()),
                    SqlServerHelper.NewParameter("@include_logins", SqlDbType.Bit, this.includeLogins)
                             }))
            {
                // The stored procedure reports the operation id in the first column of its first
                // row; with no row, operationId stays at -1.
                if (table != null && table.Rows.Count != 0)
                {
                    // The value is parsed from its text form, so a non-numeric result makes
                    // Convert.ToInt32 throw a FormatException rather than return a bad id.
                    operationId = Convert.ToInt32(table.Rows[0][0].ToString()); // Operation ID
                }
            }

            // Throwing here stops the location and schedule from being saved without an operation
            // row; the exception reaches the caller, who owns the transaction.
            if(operationId < 0)
            {
                throw new ApplicationException("Failed to save " + this.BackupTypeString + " operation location " + this.location.ArchiveLocation);
            }

            // -- 2. Save location
            this.location.Save(connection, transaction, operationId, policyId);

            // -- 3. Save Schedule
            this.schedule.Save(connection, transaction, operationId, policyId);
        }      

        /// <summary>
        /// Reads the operation of the given policy that has this object's backup type, so the type
        /// chosen in the constructor picks which row is loaded. Fields are assigned directly, so
        /// the backup-type rules in the property setters are not applied to loaded values.
        /// </summary>
        public void Load(SqlConnection connection, int policyId)
        {
            int operationId;
            List<SqlParameter> parameterList = new List<SqlParameter>();
            parameterList.Add(new SqlParameter("@policy_id", DbType.Int32));
            parameterList.Add(new SqlParameter("@operation_type", DbType.Int32));
            parameterList[0].Value = policyId;
            // The enum is passed as its integer value, matching what Save writes into
            // @operation_type.
            parameterList[1].Value = (int)(this.backupType);

            using (DataTable policyOperationTable = Melretro.SQLsafe.Shared.SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_get_policy_operation", parameterList.ToArray()))
            {
                // An empty or missing result is logged and then raised as an ApplicationException;
                // nothing after it, location and schedule included, is loaded.
                if (policyOperationTable == null || policyOperationTable.Rows.Count == 0)
                {
                    Logger.Error("Failed to load operation for policy id = " + policyId);
                    throw new ApplicationException("Failed to load operation for policy id = " + policyId);
                }

                // Each column is read through its text form, e.g. a bit column yields "True" or
                // "False", which Convert.ToBoolean accepts; a NULL column yields an empty string,
                // which Convert.ToBoolean and Convert.ToInt32 reject with a FormatException.
                operationId = Convert.ToInt32(policyOperationTable.Rows[0]["operation_id"].ToString());
                this.backupType = (BackupType)Convert.ToInt32(policyOperationTable.Rows[0]["operation_type"].ToString());
                this.verifyBackupIntegrityOnComplete = Convert.ToBoolean(policyOperationTable.Rows[0]["verify_integrity"].ToString());
                this.compressionLevel = (CompressionLevel)Convert.ToInt32(policyOperationTable.Rows[0]["compression_type"].ToString());
                this.encryptionType = (EncryptionType)Convert.ToInt32(policyOperationTable.Rows[0]["encryption_type"].ToString());
                this.encryptionPassword = policyOperationTable.Rows[0]["password"].ToString();
                this.truncateTransactionLog = Convert.ToBoolean(policyOperationTable.Rows[0]["truncate_log"].ToString());
                this.threadCount = Convert.ToInt32(policyOperationTable.Rows[0]["thread_count"].ToString());
                this.useChecksums = Convert.ToBoolean(policyOperationTable.Rows[0]["use_checksums"].ToString());
                this.ignoreChecksumErrors = Convert.ToBoolean(policyOperationTable.Rows[0]["ignore_checksum_errors"].ToString());
                this.copyOnly = Convert.ToBoolean(policyOperationTable.Rows[0]["copy_only"].ToString());
                this.readWriteFilegroups = Convert.ToBoolean(policyOperationTable.Rows[0]["read_write_filegroups"].ToString());
                this.useObjectLevelRecovery = Convert.ToBoolean(policyOperationTable.Rows[0]["olr_enabled"].ToString());
                this.useCrossBlade = Convert.ToBoolean(policyOperationTable.Rows[0]["crossblade_enabled"].ToString());
                this.credentialType = (DatabasePolicyOperationCredentialType)Convert.ToInt32(policyOperationTable.Rows[0]["operation_type2"].ToString());
                // The 64-bit value written by Save via ToInt64 is turned back into settings here.
                this.ioRetrySettings = IoErrorRetrySettings.FromInt64(Convert.ToInt64(policyOperationTable.Rows[0]["retry_settings"].ToString()));
                this.includeLogins = Convert.ToBoolean(policyOperationTable.Rows[0]["include_logins"].ToString());

                // An empty stored password means none was set, so decryption is skipped and the
                // field stays empty.
                if (!string.IsNullOrEmpty(this.encryptionPassword))
                {
                    this.encryptionPassword = EncryptionHelper.QuickDecrypt(this.encryptionPassword);
                }

                // Credentials are only read back for a Windows account; for the service account
                // the windowsCredential field is left as it was.
                if (this.credentialType == DatabasePolicyOperationCredentialType.WindowsAccount)
                {
                    string domainUsername = EncryptionHelper.QuickDecrypt(policyOperationTable.Rows[0]["constraint1"].ToString());
                    string password = EncryptionHelper.QuickDecrypt(policyOperationTable.Rows[0]["constraint2"].ToString());
                    // Save always writes Domain + "\" + UserName, so the text holds at least one
                    // backslash: "CORP\svc" gives domain "CORP" and user "svc", and an empty
                    // domain, "\svc", gives domain "" and user "svc".
                    string[] sourceDomainUsername = domainUsername.Split('\\');
                    string sourceDomain = sourceDomainUsername[0];
                    string sourceUsername = sourceDomainUsername[1];
                    this.windowsCredential = new NetworkCredential(sourceUsername, password, sourceDomain);
                }
            }

            // Location and schedule are loaded after the row because they need the operation id
            // read from it.
            this.location.Load(connection, operationId, policyId);
            this.schedule.Load(connection, operationId, policyId);
        }

        /// <summary>
        /// Loads the operation as Load(connection, policyId) does; the reads take no part in a
        /// transaction, so callers pass null.
        /// </summary>
        public void Load(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            Load(connection, policyId);
        }

        /// <summary>
        /// Builds the backup configuration this operation runs for one instance of the policy:
        /// its backup settings, the instance's credentials and the location (disk file, stripes,
        /// mirrors or TSM).
        /// </summary>
        public BackupOperationConfig CreateConfig(PolicyInstanceInfo instanceInfo, Guid policyGuid, string policyName, bool fipsState)
        {
            // Only copies settings; nothing here touches the database, and the caller supplies the
            // instance details, the policy identity and the FIPS requirement.
            BackupOperationConfig config = new BackupOperationConfig();
            config.InternalFipsEncryptionRequired = fipsState;
            config.PolicyGuid = policyGuid;
            // For example, a Database operation of policy "Nightly" gets the set name "Full backup
            // for policy Nightly".
            config.BackupSetName = String.Format("{0} backup for policy {1}", BackupTypeString, policyName);
            config.BackupType = backupType;
            config.VerifyBackup = verifyBackupIntegrityOnComplete;
            config.CompressionLevel = compressionLevel;
            config.EncryptionType = encryptionType;
            // The password is passed on only when an encryption type is chosen; with None the
            // config's private key is not set.
            if (encryptionType != EncryptionType.None)
            {
                config.EncryptionPrivateKey = encryptionPassword;
            }
            // The no-truncate flag applies only to log backups: a Log operation with
            // TruncateTransactionLog false gives true, while a Database operation gives false
            // whatever that setting is.
            config.BackupLogNoTruncate = backupType == BackupType.Log && !truncateTransactionLog;
            config.NumberOfVirtualDevices = threadCount;
            config.CrossBladeEnabled = useCrossBlade;
            config.SqlChecksum = useChecksums;
            config.SqlContinueAfterError = ignoreChecksumErrors;
            config.SqlCopyOnlyBackup = copyOnly;
            config.SqlReadWriteFilegroups = readWriteFilegroups;
            config.IoRetrySettings = ioRetrySettings;
            config.IncludeLogins = includeLogins;

            // An instance without an auth token falls back to
            // SqlServerAuthToken.DefaultIntegrated; username and password are only copied for a
            // non-integrated security model.
            SqlServerAuthToken authToken = instanceInfo.AuthToken ?? SqlServerAuthToken.DefaultIntegrated;
            config.SecurityModel = authToken.SecurityModel;
            if (authToken.SecurityModel != SecurityModel.Integrated)
            {
                config.SqlServerUsername = authToken.Username;
                config.SqlServerPassword = authToken.Password;
            }
            // An empty instance name is passed on as null rather than as an empty string.
            string instanceName = SqlServerHelper.GetInstanceName(instanceInfo.SqlServerName);
            config.SqlServerInstanceName = String.IsNullOrEmpty(instanceName) ? null : instanceName;
            config.SqlServerCaseSensitive = instanceInfo.IsCaseSensitive;
            config.BackupServer = instanceInfo.ServerName;

            // Windows credentials are set only when the credential type is WindowsAccount and a
            // credential exists; otherwise these config fields stay unset.
            if (credentialType == DatabasePolicyOperationCredentialType.WindowsAccount && windowsCredential != null)
            {
                // An empty domain gives the bare user name, e.g. "svc", and a domain gives
                // "CORP\svc"; Save and Equals, by contrast, join the two with a backslash even
                // when the domain is empty.
                config.WindowsUsername = String.IsNullOrEmpty(windowsCredential.Domain) ? windowsCredential.UserName : windowsCredential.Domain + "\\" + windowsCredential.UserName;
                config.WindowsPassword = windowsCredential.Password;
            }

            // Appending to an existing archive means the archive is not initialised, and the
            // reverse.
            config.InitBackupArchive = !location.AppendArchive;
            // A tape location goes to TSM storage, with the high level, low level and
            // configuration file always set and the management class only when it is not empty.
            if (location.Type == PolicyLocationType.Tape)
            {
                config.StorageType = StorageDevice.TSM;
                config.StorageConfigOptions[TSMOption.HighLevel] = location.HighLevel;
                config.StorageConfigOptions[TSMOption.LowLevel] = location.LowLevel;
                config.StorageConfigOptions[TSMOption.ConfigFile] = location.ConfigurationFileLocation;
                if (!String.IsNullOrEmpty(location.ManagementClass))
                {
                    config.StorageConfigOptions[TSMOption.ManagementClass] = location.ManagementClass;
                }
            }
            else
            {
                config.StorageType = StorageDevice.Disk;
                // A striped location with paths uses the first path as the backup file name and
                // every path, that first one included, as stripes: paths A, B, C give file name A
                // and stripes A, B, C. A striped location with no paths falls through to the
                // single-file branch below.
                if (location.Type == PolicyLocationType.DiskStriped && location.Paths.Count > 0)
                {
                    config.BackupFilename = location.Paths[0];
                    config.StripedBackupFiles.AddRange(location.Paths);
                }
                else
                {
                    // A single-file backup writes to ArchiveLocation, and when mirroring is on the
                    // location's Paths become the mirror files.
                    config.BackupFilename = location.ArchiveLocation;
                    if (location.EnableMirroring)
                    {
                        config.MirrorBackupFiles.AddRange(location.Paths);
                        config.FailOnMirrorError = location.FailOnMirrorError;
                    }
                }
                // These retention settings are only set for disk storage; the TSM branch leaves
                // them unset.
                config.DeleteOldArchives = location.RemoveOldFiles;
                config.DeleteArchiveScalar = location.DeleteOldFilesScalar;
                config.DeleteArchiveTimeframe = location.DeleteOldFilesTimeframe;
                config.DeleteOldMirrors = location.RemoveOldMirrors;
                config.DeleteMirrorScalar = location.DeleteOldMirrorsScalar;
                config.DeleteMirrorTimeframe = location.DeleteOldMirrorsTimeframe;
            }

            return config;
        }

        /// <summary>
        /// Gives an independent copy made by the private copy constructor, so a copy can be edited
        /// and then compared with the original through Equals.
        /// </summary>
        public DatabasePolicyOperation Clone()
        {
            DatabasePolicyOperation operation = new DatabasePolicyOperation(this);
            return operation;
        }

        /// <summary>
        /// Depends only on the backup mode passed in, not on this operation's settings; a mode not
        /// listed gives an empty string.
        /// </summary>
        public string GetJobStepName(DatabaseBackupMode backupMode)
        {
            switch (backupMode)
            {
                case DatabaseBackupMode.All:
                    return "Melretro SQLsafe DB backup job for all databases";
                case DatabaseBackupMode.OnlyAllUser:
                    return "Melretro SQLsafe DB backup job for all user databases";
                case DatabaseBackupMode.OnlyAllSystem:
                    return "Melretro SQLsafe DB backup job for all system databases";
                case DatabaseBackupMode.SingleDatabase:
                    return "Melretro SQLsafe backup job step";
                default:
                    return string.Empty;
            }
        }
        #endregion

        /// <summary>
        /// Two operations are equal when their location, schedule, credentials and every setting
        /// match, edit state and enabled flag included, so a fresh Clone equals its source until
        /// one side is edited.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj == null || !(obj is DatabasePolicyOperation))
            {
                return false;
            }

            DatabasePolicyOperation other = (obj as DatabasePolicyOperation);

            if(!this.location.Equals(other.Location))
            {
                return false;
            }

            if (!this.schedule.Equals(other.Schedule))
            {
                return false;
            }

            // A credential on only one side makes the operations differ; two null credentials
            // count as equal and skip the comparison below.
            if(this.windowsCredential == null && other.windowsCredential != null)
            {
                return false;
            }

            if(this.windowsCredential != null && other.windowsCredential == null)
            {
                return false;
            }

            if(this.windowsCredential != null && other.windowsCredential != null)
            {
                string userDomainName = this.windowsCredential.Domain + "\\" + this.windowsCredential.UserName;
                string otherDomainName = other.windowsCredential.Domain + "\\" + other.windowsCredential.UserName;

                // The Domain\UserName text is compared ignoring case, so "CORP\Svc" matches
                // "corp\svc", while the password comparison below is exact and case-sensitive.
                if (String.Compare(userDomainName, otherDomainName, true) != 0)
                {
                    return false;
                }

                if(this.windowsCredential.Password != other.windowsCredential.Password)
                {
                    return false;
                }
            }

            if (this.backupType != other.BackupType) return false;
            if (this.compressionLevel != other.CompressionLevel) return false;
            if (this.copyOnly != other.CopyOnly) return false;
            if (this.credentialType != other.CredentialType) return false;
            if (this.editState != other.EditState) return false;
            if (this.enabled != other.enabled) return false;
            // The encryption password is compared as plain text with exact, case-sensitive string
            // equality.
            if (this.encryptionPassword != other.EncryptionPassword) return false;
            if (this.encryptionType != other.encryptionType) return false;
            if (this.ignoreChecksumErrors != other.IgnoreChecksumErrors) return false;
            if (this.readWriteFilegroups != other.ReadWriteFilegroups) return false;
            if (this.threadCount != other.ThreadCount) return false;
            if (this.truncateTransactionLog != other.TruncateTransactionLog) return false;
            if (this.useChecksums != other.UseChecksums) return false;
            if (this.useObjectLevelRecovery != other.UseObjectLevelRecovery) return false;
            if (this.useCrossBlade != other.UseCrossBlade) return false;
            if (this.verifyBackupIntegrityOnComplete != other.VerifyBackupIntegrityOnComplete) return false;
            // Compared through the property, so a null field counts as
            // IoErrorRetrySettings.Disabled on either side.
            if (!this.IoRetrySettings.Equals(other.IoRetrySettings)) return false;
            if (this.includeLogins != other.IncludeLogins) return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Through IBackupConfig the virtual device count is the thread count, the same mapping
        /// CreateConfig uses for NumberOfVirtualDevices.
        /// </summary>
        int IBackupConfig.NumberOfVirtualDevices
        {
          get { return this.ThreadCount; }
          set { this.ThreadCount = value; }
        }
    }
}
