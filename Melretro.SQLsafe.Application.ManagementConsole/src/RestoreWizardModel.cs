using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Model to hold all the user input in the restore wizard
    /// </summary>
    public class RestoreWizardModel
    {
        #region private variables
        /// <summary>
        /// Whether all databases, individual database(s) or one database is begin restored
        /// </summary>
        private RestoreAction restoreAction;

        /// <summary>
        /// FULL or files and filegroups
        /// </summary>
        private RestoreType restoreType;

        /// <summary>
        /// Whether the user wants a normal restore or would rather just verify the backaup sets
        /// </summary>
        private bool verifyOnly;

        /// <summary>
        /// Instance from which the backup(s) was created
        /// </summary>
        private string sourceInstanceName;

        /// <summary>
        /// Databases that exist on the source server and who's backup sets might be restored
        /// </summary>
        private RestorableDatabaseInfo[] sourceDatabases;

        /// <summary>
        /// The TSM client node name that was used to backup the source databases.
        /// </summary>
        private string sourceTsmClientNodeName;

        /// <summary>
        /// The TSM client owner password that was used to backup the source databases.
        /// </summary>
        private string sourceTsmClientOwnerPassword;

        /// <summary>
        /// The path of the TSM client configuration file used
        /// </summary>
        private string sourceTsmClientConfigFile;

        /// <summary>
        /// Whether or not the client config file is being omitted
        /// </summary>
        private bool sourceTsmClientConfigFileOmit;

        /// <summary>
        /// The TCP/IP address of the TSM server (if using TCP/IP)
        /// </summary>
        private string sourceTsmClientServerAddress;

        /// <summary>
        /// The TCP/IP port of the TSM server (if using TCP/IP)
        /// </summary>
        private string sourceTsmClientServerPort;

        /// <summary>
        /// The date range selection for displaying backup sets in the filter control
        /// </summary>
        private BackupSetRange backupSetsRange;

        /// <summary>
        /// The most early start time for backup sets that can be displayed in the filter control
        /// </summary>
        private DateTime backupSetsFromDate;

        /// <summary>
        /// Make a decision on backup sets that should be restored for a database if it's not Point-In-Time
        /// </summary>
        private bool useMostRecentBackup;

        /// <summary>
        /// Instance on which restore will be performed.
        /// </summary>
        private InstanceNode targetInstance;

        /// <summary>
        /// Databases on the target instance that might have been be affected by the restore
        /// </summary>
        private string[] targetInstanceDatabases;

        /// <summary>
        /// Whether to break existing connections during restore
        /// </summary>
        private bool disconnectUsers;

        /// <summary>
        /// Whether to encrypt using FIPS algorithms
        /// </summary>
        private bool targetIsFipsEnabled;

        /// <summary>
        /// The config used to initialize this view model if this is "Restore As" operation
        /// </summary>
        private RestoreOperationConfig initialConfig;

        /// <summary>
        /// Default notification settings
        /// </summary>
        private readonly PolicyNotificationEventSettings notificationSettings;

        /// <summary>
        /// Email addresses to send the notifications to
        /// </summary>
        private readonly List<MailAddress> notificationEmailAddresses;

        /// <summary>
        /// IO error retry settings
        /// </summary>
        private IoErrorRetrySettings ioRetrySettings;

        /// <summary>
        /// Suggested values for SQL Server instance to show when initializing the dialog
        /// </summary>
        private string suggestedInstance;

        /// <summary>
        /// Suggested values for databases to show when initializing the dialog
        /// </summary>
        private string[] suggestedDatabases;

        /// <summary>
        ///where the backup file lives
        /// </summary>
        private RestoreSourceOrigin sourceOrigin;

        /// <summary>
        /// Number of threads to use for restore operation
        /// </summary>
        private int threadCount;
        #endregion

        #region constructors
        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public RestoreWizardModel()
        {
            restoreAction = RestoreAction.MultipleDatabases;
            restoreType = RestoreType.Database;
            sourceOrigin = RestoreSourceOrigin.Repository;
            sourceDatabases = new RestorableDatabaseInfo[] { };
            targetInstanceDatabases = new string[] { };
            disconnectUsers = false;
            suggestedDatabases = new string[] { };
            backupSetsRange = BackupSetRange.Days7;
            // The filter window starts at midnight today and goes back seven days to match the
            // Days7 default. For example, a model created at 14:30 on the 20th starts its window
            // at 00:00 on the 13th.
            backupSetsFromDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            backupSetsFromDate = backupSetsFromDate.AddDays(-7);

            // configure default notification settings
            notificationSettings = new PolicyNotificationEventSettings(Guid.Empty);
            notificationEmailAddresses = new List<MailAddress>();
            ioRetrySettings = IoErrorRetrySettings.Disabled;
        }

        /// <summary>
        /// Non-parameterless constructor
        /// </summary>
        /// <param name="config"></param>
        public RestoreWizardModel(RestoreOperationConfig config)
            : this()
        {
            ioRetrySettings = config.IoRetrySettings;

            // Tape wins over everything else. Otherwise a backup server other than this computer,
            // compared without case, counts as remote.
            if (config.StorageType == StorageDevice.Tape)
            {
                sourceOrigin = RestoreSourceOrigin.Tape;
            }
            else if (!config.BackupServer.Equals(SystemInformation.ComputerName,
                StringComparison.CurrentCultureIgnoreCase))
            {
                sourceOrigin = RestoreSourceOrigin.RemoteFilesystem;
            }
            else
            {
                sourceOrigin = RestoreSourceOrigin.LocalFilesystem;
            }

            // The target is looked up among registered instances. The source name is copied from
            // it, so both are null when the instance is not registered.
            targetInstance = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(config.CompleteServerInstanceName);
            sourceInstanceName = targetInstance == null ? null : sourceInstanceName = targetInstance.SqlServerName;

            threadCount = config.NumberOfVirtualDevices;
            disconnectUsers = config.DisconnectBeforeRestore;
            
            verifyOnly = (config.OperationType == OperationType.Verify);
            initialConfig = config;

            if (config.BackupType == BackupType.FileOrFilegroup)
            {
                restoreType = RestoreType.FileAndFilegroup;
            }

            // MailTo mixes event keywords with addresses. Entries that match a keyword set the
            // notification events, and every other entry is taken as an address.
            notificationSettings.Apply(config.MailTo.FindAll(
                s => ArgumentHelper.AnyMatch(s, CliOption.MailTo_Args)
                ));

            var emailAddresses = config.MailTo.FindAll(
                s => !ArgumentHelper.AnyMatch(s, CliOption.MailTo_Args)
                );
            foreach (var emailAddress in emailAddresses)
            {
                try
                {
                    // Entries that are not valid mail addresses make MailAddress throw, and they
                    // are dropped without notice.
                    notificationEmailAddresses.Add(new MailAddress(emailAddress));
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region notification events
        /// <summary>
        /// Event hanlder for changes in the restore action
        /// </summary>
        public event EventHandler RestoreActionChanged;

        /// <summary>
        /// Event handler for changes in the restore options
        /// </summary>
        public event EventHandler InstantRestoreChanged;

        /// <summary>
        /// Event fired off when there is a problem during restore
        /// </summary>
        public event EventHandler<RestoreWizardErrorEvent> OnError;
        #endregion

        #region public properties
        /// <summary>
        /// Suggested values for SQL Server instance to show when initializing the dialog
        /// </summary>
        public string SuggestedInstance
        {
            get { return suggestedInstance; }
            set { suggestedInstance = value; }
        }

        /// <summary>
        /// Suggested values for databases to show when initializing the dialog
        /// </summary>
        public string[] SuggestedDatabases
        {
            get { return suggestedDatabases; }
            set { suggestedDatabases = value; }
        }

        /// <summary>
        /// IO error retry settings
        /// </summary>
        public IoErrorRetrySettings IoErrorRetrySettings
        {
            get { return ioRetrySettings; }
            set { ioRetrySettings = value; }
        }

        /// <summary>
        /// To restore Pr or dbs
        /// </summary>
        public RestoreAction RestoreAction
        {
            get { return restoreAction; }
            set
            {
                // The event fires only on a real change, so setting the same action again does not
                // raise it.
                if (value != restoreAction)
                {
                    restoreAction = value;
                    EventHelper.Raise(RestoreActionChanged, this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Local, remote or tape?
        /// </summary>
        public RestoreSourceOrigin SourceOrigin
        {
            get { return sourceOrigin; }
            set
            {
                // Unlike RestoreAction, this setter raises InstantRestoreChanged on every
                // assignment, even when the value is unchanged.
                sourceOrigin = value;
                OnInstantRestoreChanged();
            }
        }

        /// <summary>
        /// Type of the restore backupset - DB or files and fgs
        /// </summary>
        public RestoreType RestoreType
        {
            get { return restoreType; }
            set { restoreType = value; }
        }

        /// <summary>
        /// To verify the backups sets or to restore
        /// </summary>
        public bool VerifyOnly
        {
            get { return verifyOnly; }
            set
            {
                verifyOnly = value;
                OnInstantRestoreChanged();
            }
        }

        /// <summary>
        /// Instance from which the backup sets were taken
        /// </summary>
        public string SourceInstanceName
        {
            get { return sourceInstanceName; }
            set { sourceInstanceName = value; }
        }

        /// <summary>
        /// Get the server name only
        /// </summary>
        public string SourceServerName
        {
            get
            {
                // Only the part before the first backslash is kept, so "SRV\INST" gives "SRV". A
                // name without a backslash, null or an empty string is returned as is.
                if (!string.IsNullOrEmpty(sourceInstanceName) && sourceInstanceName.Contains(@"\"))
                {
                    return sourceInstanceName.Substring(0, sourceInstanceName.IndexOf(@"\"));
                }

                return sourceInstanceName;
            }
        }

        /// <summary>
        /// Databases that exist on the source server and who's backup sets might be restored
        /// </summary>
        public RestorableDatabaseInfo[] SourceDatabases
        {
            get { return sourceDatabases; }
            set { sourceDatabases = value; }
        }

        /// <summary>
        /// The TSM client node name that was used to backup the source databases.
        /// </summary>
        public string SourceTsmClientNodeName
        {
            get { return sourceTsmClientNodeName; }
            set { sourceTsmClientNodeName = value; }
        }

        /// <summary>
        /// The TSM client owner password that was used to backup the source databases.
        /// </summary>
        public string SourceTsmClientOwnerPassword
        {
            get { return sourceTsmClientOwnerPassword; }
            set { sourceTsmClientOwnerPassword = value; }
        }

        /// <summary>
        /// The path of the TSM client configuration file used
        /// </summary>
        public string SourceTsmClientConfigFile
        {
            get { return sourceTsmClientConfigFile; }
            set { sourceTsmClientConfigFile = value; }
        }

        /// <summary>
        /// Whether or not the client config file is being omitted
        /// </summary>
        public bool SourceTsmClientConfigFileOmit
        {
            get { return sourceTsmClientConfigFileOmit;  }
            set { sourceTsmClientConfigFileOmit = value;  }
        }

        /// <summary>
        /// The TCP/IP address of the TSM server (if using TCP/IP)
        /// </summary>
        public string SourceTsmClientServerAddress
        {
            get { return sourceTsmClientServerAddress; }
            set { sourceTsmClientServerAddress = value; }
        }

        /// <summary>
        /// The TCP/IP port of the TSM server (if using TCP/IP)
        /// </summary>
        public string SourceTsmClientServerPort
        {
            get { return sourceTsmClientServerPort; }
            set { sourceTsmClientServerPort = value; }
        }

        /// <summary>
        /// The date range selection for displaying backup sets in the filter control
        /// </summary>
        public BackupSetRange BackupSetsRange
        {
            get { return backupSetsRange;  }
            set { backupSetsRange = value;  }
        }

        /// <summary>
        /// The most early start time for backup sets that can be displayed in the filter control
        /// </summary>
        public DateTime BackupSetsFromDate
        {
            get { return backupSetsFromDate; }
            set { backupSetsFromDate = value;  }
        }

        /// <summary>
        /// Make a decision on backup sets that should be restored for a database if it's not Point-In-Time
        /// </summary>
        public bool UseMostRecentBackup
        {
            get { return useMostRecentBackup; }
            set { useMostRecentBackup = value; }
        }

        /// <summary>
        /// Target instance for restore
        /// </summary>
        public InstanceNode TargetInstance
        {
            get { return targetInstance; }
            set { targetInstance = value; }
        }

        /// <summary>
        /// Databases on the target instance that might have been be affected by the restore
        /// </summary>
        public string[] TargetInstanceDatabases
        {
            get { return targetInstanceDatabases; }
            set { targetInstanceDatabases = value; }
        }

        /// <summary>
        /// Whether to break existing connections during restore
        /// </summary>
        public bool DisconnectUsers
        {
            get { return disconnectUsers; }
            set { disconnectUsers = value; }
        }

        /// <summary>
        /// Whether to encrypt using FIPS algorithms
        /// </summary>
        public bool TargetIsFipsEnabled
        {
            get { return targetIsFipsEnabled; }
            set { targetIsFipsEnabled = value; }
        }

        /// <summary>
        /// The config used to initialize this view model if this is "Restore As" operation
        /// </summary>
        public RestoreOperationConfig InitialConfig
        {
            get { return initialConfig; }
        }

        /// <summary>
        /// Number of threads to use for restore operation
        /// </summary>
        public int ThreadCount
        {
            get { return threadCount; }
            set { threadCount = value; }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Get command line script for RESTORE operation.
        /// </summary>
        /// <param name="scriptGen">Command line script generator.</param>
        /// <returns>Command line script that can be given to commandline_x64.exe to perform this operation.</returns>
        public string GetScript(IScriptGenerator scriptGen)
        {
            if (sourceDatabases.Length == 0)
            {
                return string.Empty;
            }

            // If we're going to be creating the script for a remote instance of SQLsafe
            // Make sure we get the right path
            var cliScriptGenerator = scriptGen as CliScriptGenerator;
            // The executable is placed in the target's application folder only when the target has
            // reported metrics. Otherwise the generator's own path is kept.
            if (cliScriptGenerator != null && targetInstance != null && targetInstance.Server.BackupServiceSystemMetrics != null)
            {
                cliScriptGenerator.Executable = System.IO.Path.Combine(
                    targetInstance.Server.BackupServiceSystemMetrics.ApplicationFolder,
                    cliScriptGenerator.Executable);
            }

            return scriptGen.GetScript(GetConfigs().ToArray());
        }

        /// <summary>
        /// Get restore operation configs in order of their execution.
        /// </summary>
        /// <returns></returns>
        public List<RestoreOperationConfig> GetConfigs()
        {
            var ret = new List<RestoreOperationConfig>();
            for (var i = 0; i < sourceDatabases.Length; ++i)
            {
                var lastBackupSet = GetIndexOfLastBackupSet(i);
                var backupSets = GetBackupSets(i);

                // Instant Restore is used only when not verifying, the database opts in, and the
                // feature status has no flag set besides Supported. Any single failed check falls
                // back to one config per backup set.
                var databaseIsInstantRestore = !verifyOnly &&
                    sourceDatabases[i].InstantRestoreEnabled &&
                    GetInstantRestoreFeatureStatus(i) == InstantRestoreFeatureStatus.Supported;

                // if it's not an Instant Restore, there is a config for every backupset
                if (!databaseIsInstantRestore)
                {
                    // Configs are linked into a chain only within one database. The counter
                    // restarts for each database, so the first config of a database is never
                    // pointed to by the last config of the previous one.
                    var previousConfigCount = 0;
                    for (var j = 0; j < backupSets.Length; j++)
                    {
                        if (!backupSets[j].Enabled)
                        {
                            continue;
                        }

                        var config = CreateConfig<RestoreOperationConfig>(i, j, j == lastBackupSet);
                        ret.Add(config);

                        if (++previousConfigCount > 1)
                        {
                            // set the next config
                            ret[ret.Count - 2].NextOperationConfigGuid = ret[ret.Count - 1].OperationConfigGuid;
                        }
                    }
                }
                else
                {
                    // otherwise, build a single Instant Restore config which includes details about all the media sets needed
                    InstantRestoreOperationConfig currentIrConfig = null;
                    // First, create a base config
                    // then loop through and add the additionalMediaSets
                    // Filter and iterate over only ENABLED backupsets
                    var enabledBackupSets = ListHelper.FilterIndex<RestorableDatabaseBackupsetInfo>(backupSets, backupset => backupset.Enabled);
                    foreach (var indexOfBackupSet in enabledBackupSets)
                    {
                        if (currentIrConfig == null)
                        {
                            currentIrConfig = CreateConfig<InstantRestoreOperationConfig>(i,
                                                                                          indexOfBackupSet,
                                                                                          indexOfBackupSet == lastBackupSet);
                            // The flag is seeded from the first enabled set's HasChecksum. Each
                            // later set ORs its own value in further down.
                            currentIrConfig.NoChecksum = GetBackupSets(i)[indexOfBackupSet].HasChecksum;
                            continue;
                        }

                        var backupSet = backupSets[indexOfBackupSet];
                        // Filenames[0] is the main media file and the others are stripes, so a set
                        // with no filenames cannot be described.
                        if (backupSet.Filenames.Count == 0)
                        {
                            throw new ApplicationException(string.Format("No filename specified for {0} backup set of {1}", backupSet.BackupType, backupSet.DatabaseName));
                        }

                        var mediaSetInfo = new MediaSetInfo();
                        mediaSetInfo.BackupFilename = backupSet.Filenames[0];
                        mediaSetInfo.BackupSetIndex = backupSet.BackupSetIndex;
                        mediaSetInfo.BackupType = backupSet.BackupType;

                        if (backupSet.EncryptionType != EncryptionType.None)
                        {
                            mediaSetInfo.EncryptionPrivateKey = backupSet.Password;
                        }

                        // Kinda tricky, all the files in this list are striped so it takes 
                        // the array from 2nd element on to be stripped files
                        mediaSetInfo.StripedBackupFiles.AddRange(ListHelper.SubList(backupSet.Filenames, 1));
                        mediaSetInfo.DatabaseFiles.AddRange(ModelHelper.GetMovedDatabaseFiles(backupSet.Files, restoreType));
                        currentIrConfig.AdditionalMediaSets.Add(mediaSetInfo);

                        // Need to make sure to check to see if ANY of the backup backupSet's have checksums 
                        // if so, enable the checksum option
                        currentIrConfig.NoChecksum = (currentIrConfig.NoChecksum || backupSet.HasChecksum);
                    }

                    // This stays null when no backup set is enabled, and in that case the database
                    // adds no config.
                    if (currentIrConfig != null)
                    {
                        ret.Add(currentIrConfig);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Execute a restore operation (synchronously)
        /// </summary>
        public void SubmitRestore()
        {
            ExecuteRestoreCommand(false);
        }

        /// <summary>
        /// Execute a restore operation (asynchronously)
        /// </summary>
        public void SubmitRestoreAsync()
        {
            ExecuteRestoreCommand(true);
        }

        /// <summary>
        /// Get backup sets for the given database
        /// </summary>
        /// <param name="whichDatabase">database index</param>
        /// <returns>array of backup sets</returns>
        public RestorableDatabaseBackupsetInfo[] GetBackupSets(int whichDatabase)
        {
            // An out-of-range index or a null database list gives an empty array, so callers can
            // loop without checking.
            if (whichDatabase < 0 || 
                sourceDatabases == null ||
                whichDatabase > sourceDatabases.Length - 1)
            {
                return new RestorableDatabaseBackupsetInfo[] { };
            }

            // RestoreType picks which list every selection method works on, so changing it
            // switches all of them to the other list.
            if (restoreType == RestoreType.Database)
            {
                return sourceDatabases[whichDatabase].BackupSets;
            }
            return sourceDatabases[whichDatabase].FileBackupsets;
        }

        /// <summary>
        /// Get Instant Restore Feature Status for the given database
        /// </summary>
        /// <param name="whichDatabase"></param>
        /// <returns></returns>
        public InstantRestoreFeatureStatus GetInstantRestoreFeatureStatus(int whichDatabase)
        {
            // Each failed check ORs in its own flag. Callers require the result to equal Supported
            // exactly, so any single flag disqualifies the database.
            var status = InstantRestoreFeatureStatus.Supported;

            // get the status of this feature based upon the target instance
            if (targetInstance != null)
            {
                if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.InstantRestore, targetInstance.Server.BackupServiceVersion))
                {
                    status   |= InstantRestoreFeatureStatus.NoBackupServiceSupport;
                }

                if (!SqlServerVersion.IsFeatureSupported(ProductFeature.InstantRestore, targetInstance.Version))
                {
                    status   |= InstantRestoreFeatureStatus.NoSqlServerSupport;
                }

                // The OS, filter service and architecture checks are skipped when the server has
                // reported no metrics.
                var metrics = targetInstance.Server.BackupServiceSystemMetrics;
                if (metrics != null)
                {
                    if (!metrics.IsFilterServiceConnected)
                    {
                        status |= InstantRestoreFeatureStatus.NoFilterService;
                    }
                    if (metrics.OperatingSystem.Version < new Version(5, 1))
                    {
                        status |= InstantRestoreFeatureStatus.NoOsSupport;
                    }
                    if (metrics.OperatingSystem.Architecture.Equals("IA64", StringComparison.CurrentCultureIgnoreCase))
                    {
                        status |= InstantRestoreFeatureStatus.Itanium;
                    }
                }
            }

            // get the status based upon individual database
            if (sourceDatabases != null && whichDatabase > -1 && whichDatabase < sourceDatabases.Length)
            {
                // Flags from the database's own state are combined with the target flags. An
                // out-of-range index checks only the target.
                status |= sourceDatabases[whichDatabase].GetInstantRestoreFeatureStatus();
            }

            return status;
        }

        /// <summary>
        /// Sort backup sets in ascending order of their start times
        /// </summary>
        public void SortBackupSets()
        {
            foreach (var db in sourceDatabases)
            {
                db.SortBackupSets((int)restoreType);
            }
        }

        /// <summary>
        /// The last backup set for the database
        /// </summary>
        public void SetDefaultBackupSetSelections()
        {
            foreach (var db in sourceDatabases)
            {
                // This is -1 when a database has no backups, and the selection method ignores that
                // value.
                int lastBackupSet = restoreType == RestoreType.Database
                    ? db.BackupSets.Length - 1
                    : db.FileBackupsets.Length - 1;

                UpdateBackupSetAutoSelection(db, lastBackupSet, true, false);
            }
        }

        /// <summary>
        /// The last backup set for the database
        /// </summary>
        /// <param name="databaseIndex"></param>
        public void SetDefaultBackupSetSelection(int databaseIndex)
        {
            if (databaseIndex > -1 && databaseIndex < sourceDatabases.Length)
            {
                var database = sourceDatabases[databaseIndex];
                int lastBackupSet = restoreType == RestoreType.Database
                    ? database.BackupSets.Length - 1
                    : database.FileBackupsets.Length - 1;

                UpdateBackupSetAutoSelection(database, lastBackupSet, true, false);
            }
        }
 
        /// <summary>
        /// Figure out which backup sets must be restored when user selects a backup set (given its index).
        /// </summary>
        /// <param name="databaseIndex"></param>
        /// <param name="startBackupSetIndex"></param>
        /// <param name="enabled"></param>
        public void UpdateBackupSetAutoSelection(int databaseIndex, int startBackupSetIndex, bool enabled, bool timelineIsSelected)
        {
            UpdateBackupSetAutoSelection(sourceDatabases[databaseIndex], startBackupSetIndex, enabled, timelineIsSelected);
        }
        
        /// <summary>
        /// Figure out which backup sets must be restored when user selects a backup set (given its index).
        /// </summary>
        /// <param name="database"></param>
        /// <param name="startBackupSetIndex"></param>
        /// <param name="enabled"></param>
        private void UpdateBackupSetAutoSelection(RestorableDatabaseInfo database, int startBackupSetIndex, bool enabled, bool timelineIsSelected)
        {
            // Once the user has picked sets by hand, automatic selection never changes them.
            if (database.ManualBackupSetSelection)
            {
                // Don't change the selection the user performed
                return;
            }

            // If the backup operation that was just completed was used to create
            // this RestoreOperationConfig object, then we need to make sure that that backup set is selected
            if (initialConfig != null 
                && initialConfig.BackupSetIndex > 0 
                && sourceOrigin != RestoreSourceOrigin.Repository)
            {
                // The BackupSetIndex in initialConfig is 1-based, so a value of 3 selects array
                // element 2. When the index is past the end of the list for the restore type, the
                // caller's start index is used instead. This path enables at most that one set and
                // skips chain selection entirely.
                int backupSetCount = restoreType == RestoreType.Database
                    ? database.BackupSets.Length
                    : database.FileBackupsets.Length;
                int databaseBackupSetIndex = initialConfig.BackupSetIndex > backupSetCount 
                    ? startBackupSetIndex 
                    : initialConfig.BackupSetIndex - 1;

                if (databaseBackupSetIndex < 0 || databaseBackupSetIndex > backupSetCount - 1)
                {
                    return;
                }

                if (restoreType == RestoreType.Database)
                {
                    database.BackupSets[databaseBackupSetIndex].Enabled = true;
                }
                else
                {
                    database.FileBackupsets[databaseBackupSetIndex].Enabled = true;
                }
                return;
            }

            if (restoreType == RestoreType.Database)
            {
                UpdateDatabaseBackupSetAutoSelection(database, startBackupSetIndex, enabled);
            }
            else
            {
                UpdateFileBackupSetAutoSelection(database, startBackupSetIndex, enabled, timelineIsSelected);
            }
        }
        
        /// <summary>
        /// Figure out which backup sets must be restored when user selects a backup set (given its index).
        /// </summary>
        /// <param name="database"></param>
        /// <param name="startBackupSetIndex"></param>
        /// <param name="enabled"></param>
        void UpdateDatabaseBackupSetAutoSelection(RestorableDatabaseInfo database, int startBackupSetIndex, bool enabled)
        {
            // Sometimes a database wouldn't get attached (silent failure) and a subsequent 
            //  (small differential) restore could complete successfully.
            // The reason for this was a broken LSN chain w/in the backups:
            //  From backup(s): Restore database from backup 2379
            //  From backup(s): Restore logfile backup 4244
            //      - differential is less recent than the logfile backup??? 
            //      - and the 4501 logfile that has a different first LSN, was being dropped (not selected) 
            // Bingo, that caused the 2 restore operations in TargetIndex 0 & 1 to get a successful restore with a missing config:
            // - TargetIndex 2 would succeed w/RESTORE database attach - this shouldn't have been possible!!!
            RestorableDatabaseBackupsetInfo[] backupsets = database.BackupSets;

            // Guard against invalid index values (sanity checking:)
            if (startBackupSetIndex < 0 || startBackupSetIndex > backupsets.Length - 1)
            {
                return;
            }

            // This loop runs at most twice in the normal case. A BrokenRestoreChainException sets
            // IncompleteLsnChain, and the next pass takes the lenient branch instead of the chain
            // enumerator. Any other exception is reported and ends the loop. A pass that throws
            // nothing breaks out at the bottom.
            while (true)
            {
                // 1st undo any previous selections: (to start w/a clean slate)
                for (int i = 0; i < backupsets.Length; ++i)
                {
                    backupsets[i].Enabled = false;
                }

                try
                {
                    if (!database.IncompleteLsnChain)
                    {
                        // Get the list of backup sets  [0 .. startBackupSetIndex]
                        IList<RestorableDatabaseBackupsetInfo> backupsetsToConsider = ListHelper.SubList(backupsets, 0, startBackupSetIndex + 1);
                        
                        // Now select the ones that constitute a restore chain & enable them for display/restore
                        foreach (RestorableDatabaseBackupsetInfo backupset 
                            in new RestoreChainEnumerator<RestorableDatabaseBackupsetInfo>(backupsetsToConsider, false, database.UsePointInTime ? database.PointInTime : (DateTime?)null))
                        {
                            // The set the user clicked takes the requested enabled state. Every
                            // other set the enumerator returns is always enabled, because the rest
                            // of the chain is needed to restore up to the clicked set.
                            backupset.Enabled = ((object)backupsets[startBackupSetIndex] == (object)backupset)
                                ? enabled
                                : true;
                        }
                    }
                    else
                    {
                        // User decided to ignore a broken LSN chain. Be more lenient about selecting TLB(s) - don't break the selection at a FB.
                        bool diffIsSelected = false;
                        bool pointInTime = database.UsePointInTime;
                        // backup sets are sorted by start time - reverse order to get most recent first
                        for (int i = startBackupSetIndex; i >= 0; --i)
                        {
                            BackupType backupType = backupsets[i].BackupType;

                            // When a point-in-time is specified, differential backups are skipped
                            if (pointInTime)
                            {
                                // With point-in-time, every log and full backup back to the
                                // nearest full is enabled, and every differential is skipped.
                                backupsets[i].Enabled = (backupType != BackupType.Differential);
                            }
                            else
                            {
                                // - always select full
                                // - select differential if it's the 1st one, or if there hasn't been a selected one before (in reverse order = more recent)
                                // - select log if there hasn't been a selected differential before (in reverse order = more recent)
                                backupsets[i].Enabled =
                                    ((backupType == BackupType.LogBackup && !diffIsSelected) ||
                                     (backupType == BackupType.Differential && !diffIsSelected) ||
                                     (backupType == BackupType.Database));
                            }
                            // Only the newest differential counts. Once it has been seen, older
                            // differentials and logs are left unselected.
                            if (!diffIsSelected)
                            {
                                diffIsSelected = (backupType == BackupType.Differential);
                            }
                            if (backupType == BackupType.Database)
                            {
                                // always select full 
                                // so:  only search back *TO* the first full backup in this db.
                                // A backupset from the next db can't be in the same restore chain 
                                //  It's silly to look back beyond a full backup in this database.
                                break;
                            }
                        }
                        // The clicked set is overwritten last, so a deselect still clears it even
                        // though the loop enabled it.
                        backupsets[startBackupSetIndex].Enabled = enabled;
                    }
                    break;      // if selection has succeeded/generated no exception, break out
                }
                catch (BrokenRestoreChainException e)   // SqlException is wrapped into Broken/Invalid RestorePathException
                {
                    // If the "select all backup sets" has generated a broken LSN chain
                    database.IncompleteLsnChain = true;
                    EventHelper.Raise(OnError, this, new RestoreWizardErrorEvent(e));
                }
                catch (Exception e)
                {
                    EventHelper.Raise(OnError, this, new RestoreWizardErrorEvent(e));
                    break;      // unkonwn exception, break out
                }
                // NOTE: continue will jump to evaluaton of while (true) - the workhorse loop
            }
        }
        
        /// <summary>
        /// Figure out which backup sets must be restored when user selects a backup set (given its index).
        /// </summary>
        /// <param name="database"></param>
        /// <param name="startBackupSetIndex"></param>
        /// <param name="enabled"></param>
        static void UpdateFileBackupSetAutoSelection(
            RestorableDatabaseInfo database, int startBackupSetIndex, bool enabled, bool timelineIsSelected)
        {
            RestorableDatabaseBackupsetInfo[] backupsets = database.FileBackupsets;

            // Guard against invalid index values (sanity checking:)
            if (startBackupSetIndex < 0 || startBackupSetIndex > backupsets.Length - 1)
            {
                return;
            }

            BackupType selectedBackupsetType = backupsets[startBackupSetIndex].BackupType;
            DateTime selectedBackupsetStartTime = backupsets[startBackupSetIndex].StartTime;

            // Setup start
            backupsets[startBackupSetIndex].Enabled = enabled;
              
            // For a file or filegroup backup, unchecking it also unchecks the run of log backups
            // directly after it. That run ends at the first backup that is not a log.
            if (selectedBackupsetType == BackupType.FileOrFilegroup)
            {
                // If the next backup is a log backup, and we just deselected this full backup, uncheck the log backups too
                if (backupsets.Length - 1 > startBackupSetIndex
                    && backupsets[startBackupSetIndex + 1].BackupType == BackupType.LogBackup
                    && !backupsets[startBackupSetIndex].Enabled)
                {
                    for (int i = startBackupSetIndex + 1; i < backupsets.Length; i++)
                    {
                        if (backupsets[i].BackupType != BackupType.LogBackup)
                        {
                            break;
                        }
                        backupsets[i].Enabled = false;
                    }
                }

                // if we're not using point-in-time recovery, we don't need to do this part
                if (database.UsePointInTime)
                {
                    // deselect all other backup sets here
                    if (enabled)
                    {
                        for (int i = 0; i < backupsets.Length; ++i)
                        {
                            // With point-in-time, selecting a file backup keeps only the file or
                            // filegroup backups that share its exact start time, which are treated
                            // as one set.
                            backupsets[i].Enabled = backupsets[i].StartTime == selectedBackupsetStartTime
                                && backupsets[i].BackupType == BackupType.FileOrFilegroup;
                        }
                    }
                }
            }
            else if (selectedBackupsetType == BackupType.LogBackup)
            {
                // Now, if the log backup is selected, we need to check the previous full backup
                // (however, if it's deselected log backups don't change the selection of other backup sets)
                if (!backupsets[startBackupSetIndex].Enabled)
                {
                    return;
                }
                // Selecting a log enables every older set back to the nearest file backup. Without
                // point-in-time the walk stops there.
                for (int i = startBackupSetIndex - 1; i >= 0; i--)
                {
                    backupsets[i].Enabled = true;
                    if (backupsets[i].BackupType == BackupType.FileOrFilegroup)
                    {
                        if (!database.UsePointInTime)
                        {
                            break;
                        }
                        selectedBackupsetStartTime = backupsets[i].StartTime;
                        // deselect all other backup sets here
                        for (int j = i; j >= 0; j--)
                        {
                            // With point-in-time, only the file backups that share that full's
                            // start time stay selected below it. The logs just enabled in between
                            // are cleared again by this pass.
                            backupsets[j].Enabled = backupsets[j].StartTime == selectedBackupsetStartTime
                                && backupsets[j].BackupType == BackupType.FileOrFilegroup;
                        }

                        // Finally, uncheck all the backup sets after this, as those can cause problems if not restored right
                        for (int j = backupsets.Length - 1; j > startBackupSetIndex; j--)
                        {
                            backupsets[j].Enabled = false;
                        }
                        break; // Breaks out of the for loop
                    }
                }

            }
            // Extra case for point-in-time recovery:
            // with point-in-time recovery we need to uncheck the backup sets after the selected one
            // so that we only select the point-in-time PIT for files and filegroups
            if (database.UsePointInTime && backupsets[startBackupSetIndex].Enabled)
            {
                for (int i = backupsets.Length - 1; i > startBackupSetIndex; i--)
                {
                    backupsets[i].Enabled = false;
                }
            }
        }

        /// <summary>
        /// Clear the the whole backupset selection for database index
        /// </summary>
        /// <param name="databaseIndex"></param>
        public void ClearBackupsetSelections(int databaseIndex)
        {
            foreach (RestorableDatabaseBackupsetInfo backupSet in GetBackupSets(databaseIndex))
            {
                backupSet.Enabled = false;
            }
        }

        /// <summary>
        /// Attempt to find backupsets to restore to point in time.
        /// </summary>
        /// <param name="databaseIndex">Index of database possibly getting restored.</param>
        /// <returns>Index of lastly found backupset.</returns>
        public int SelectPointInTimeBackupsets(int databaseIndex)
        {
            if (databaseIndex < 0 || databaseIndex > SourceDatabases.Length - 1)
            {
                // For an invalid index this clear does nothing, because GetBackupSets returns an
                // empty array.
                ClearBackupsetSelections(databaseIndex);
                return -1;
            }

            var backupSets = GetBackupSets(databaseIndex);
            var relevantDateTime = SourceDatabases[databaseIndex].PointInTime;

            int lastFullBackup = -1; // init to < 0, then we can tell if we just didn't do anything

            // Note: find the earliest log backup that started at or after relevantDateTime
            // Start from the end!!
            for (int i = backupSets.Length - 1; i > 0; i--)
            {
                if (backupSets[i].BackupType == BackupType.LogBackup)
                {
                    if (relevantDateTime > backupSets[i].StartTime) 
                    {
                        break;
                    } 
                    
                    // Despite its name, this variable holds the index of a log backup.
                    lastFullBackup = i;
                }
            }

            if (lastFullBackup == -1)
            {
                // didn't find anything...
                ClearBackupsetSelections(databaseIndex);
                return -1;
            }

            // The chain is built back from the chosen log, which pulls in the full backup and any
            // differential it needs.
            UpdateBackupSetAutoSelection(databaseIndex, lastFullBackup, true, false);
            return lastFullBackup;
        }

        /// <summary>
        /// Get the start time for the oldest backup set in the collection
        /// </summary>
        /// <param name="databaseIndex">index of the database</param>
        /// <returns>start time of the backup set that was started first, or DateTime.MinValue if there were not backup sets</returns>
        public DateTime GetLeastRecentBackupDateTime(int databaseIndex)
        {
            if (databaseIndex < 0)
            {
                return DateTime.MinValue;
            }

            var backupsets = GetBackupSets(databaseIndex);

            if (backupsets.Length == 0)
            {
                return DateTime.MinValue;
            }

            return backupsets[0].StartTime;
        }

        //NOTE: start is NOT GUARANTEED TO BE TO BE TIMEZONE CONVERTED
        /// <summary>
        /// Get the backups that started on or after the specified start
        /// </summary>
        /// <param name="databaseIndex"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public RestorableDatabaseBackupsetInfo[] GetBackupSetsWithinTimeframe(int databaseIndex, DateTime start)
        {
            var list = new List<RestorableDatabaseBackupsetInfo>();

            if (databaseIndex < 0)
            {
                return list.ToArray();
            }

            var backupsets = GetBackupSets(databaseIndex);

            if (backupsets.Length == 0)
            {
                return list.ToArray();
            }

            foreach (var bset in backupsets)
            {
                // The comparison uses StartTime exactly as stored, so start must be in the same
                // time base.
                if (bset.StartTime >= start)
                {
                    list.Add(bset);
                }
            }

            return list.ToArray();
        }
        #endregion

        #region notification properties

        public bool Notify
        {
            get { return notificationSettings.IsAnyEventSet(); }
        }

        public PolicyNotificationEventSettings NotificationSettings
        {
            get { return notificationSettings; }
        }

        public IList<MailAddress> NotificationEmailAddresses
        {
            get { return notificationEmailAddresses; }
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Fire off event when instant restore option changes
        /// </summary>
        public void OnInstantRestoreChanged()
        {
            EventHelper.Raise(InstantRestoreChanged, this, EventArgs.Empty);
        }

        #endregion

        #region protected methods
        void ExecuteRestoreCommand(bool isAsync)
        {
            // With no databases there is nothing to run. The same empty check in GetScript returns
            // an empty script.
            if (sourceDatabases.Length == 0)
            {
                Logger.Debug("ExecuteRestoreCommand: sourceDatabases is empty.");
                return;
            }

            RestoreCommand cmd = CreateRestoreCommand();
            if (isAsync)
            {
                // The background thread runs the command with ExecuteAsync and does not block the
                // wizard. Nothing here waits for it or observes its result.
                Thread t = new Thread(ExecuteRestoreCommandAsync);
                t.Start(cmd);
            }
            else
            {
                cmd.Execute();
            }
        }

        static void ExecuteRestoreCommandAsync(object command)
        {
            ((RestoreCommand)command).ExecuteAsync();
        }

        RestoreCommand CreateRestoreCommand()
        {
            // create command
            var cmd = new RestoreCommand();

            // add configs to command
            foreach (var config in GetConfigs())
            {
                Logger.Debug("");
                Logger.Debug("CreateRestoreCommand: Created the following config:");
                Logger.Debug(config.ToString());

                cmd.AddConfig(config);
            }

            return cmd;
        }

        /// <summary>
        /// Get the index of the last selected backup set for the database
        /// </summary>
        /// <param name="whichDatabase">Index of the database being restored</param>
        /// <returns>Index of the last enabled backup set, or 0 if none is enabled</returns>
        int GetIndexOfLastBackupSet(int whichDatabase)
        {
            var backupSets = GetBackupSets(whichDatabase);
            // Returns 0 when nothing is enabled, so set 0 is then treated as the last one.
            var lastIndex = 0;
            for (var i = 0; i < backupSets.Length; i++)
            {
                if (backupSets[i].Enabled)
                {
                    lastIndex = i;
                }
            }
            return lastIndex;
        }

        /// <summary>
        /// Get the RestoreOperationConfig created from all the settings in the RestoreWizardModel
        /// </summary>
        /// <param name="whichDatabase">Index of the database being restored</param>
        /// <param name="whichBackupset">Index of the backupset for the database being restored</param>
        /// <param name="isLastOne">Whether or not the backupset is the last in the database's chain</param>
        /// <returns></returns>
        T CreateConfig<T>(int whichDatabase, int whichBackupset, bool isLastOne)
            where T : RestoreOperationConfig, new()
        {
            // TargetInstance must be set before configs are built, because its server is read here
            // and further down.
            var version = TargetInstance.Server.BackupServiceVersion;
            T retCfg;
            var database = sourceDatabases[whichDatabase];
            var backupset = GetBackupSets(whichDatabase)[whichBackupset];

            if (verifyOnly)
            {
                // This cast yields null if T cannot hold a VerifyOperationConfig. GetConfigs asks
                // for InstantRestoreOperationConfig only when verifyOnly is false, so that pairing
                // does not arise from there.
                retCfg = (new VerifyOperationConfig()) as T;
            }
            else if (database.InstantRestoreEnabled && GetInstantRestoreFeatureStatus(whichDatabase) == InstantRestoreFeatureStatus.Supported)
            {
                retCfg = (new InstantRestoreOperationConfig()) as T;
            }
            else
            {
                retCfg = new T();
            }

            if (TargetIsFipsEnabled)
            {
                retCfg.InternalFipsEncryptionRequired = true;
            }

            retCfg.DisconnectBeforeRestore = disconnectUsers;

            // figure out whether we're going to restore with a new name (restore as)
            retCfg.DatabaseName = !string.IsNullOrEmpty(database.RestoreAsName) && database.Name != database.RestoreAsName 
                ? database.RestoreAsName
                : database.Name;

            // An empty instance name means the default instance, which is passed on as null.
            retCfg.SqlServerInstanceName = targetInstance.InstanceName.Length > 0 ? targetInstance.InstanceName : null;
            retCfg.SqlServerCaseSensitive = targetInstance.IsCaseSensitive;
            retCfg.BackupServer = targetInstance.Server.Hostname;

            // The requested thread count is adjusted to what the target's backup service version
            // accepts.
            retCfg.NumberOfVirtualDevices = OperationConfig.GetCompatibleThreadSetting(ThreadCount, version, true);
            retCfg.BackupSetGuid = backupset.BackupSetGuid;
            retCfg.BackupSetIndex = backupset.BackupSetIndex;
            retCfg.BackupType = backupset.BackupType;
            retCfg.StorageType = backupset.Storage;

            if (retCfg.StorageType == StorageDevice.Disk)
            {
                if (backupset.Filenames.Count == 0)
                {
                    throw new ApplicationException(string.Format("No filename specified for {0} backup set of {1}", backupset.BackupType, database.Name));
                }

                retCfg.BackupFilename = backupset.Filenames[0];

                for (var i = 1; i < backupset.Filenames.Count; ++i)
                {
                    retCfg.StripedBackupFiles.Add(backupset.Filenames[i]);
                }
            }
            else
            {
                retCfg.StorageProvider = StorageDeviceProvider.SqlSafeTSM;

                var libraryOptionsString = backupset.StorageOptions;
                // Storage options are stored as "Key=Value|Key=Value". Empty segments are skipped.
                // Each key must parse as a TSMOption name, or Enum.Parse throws. A segment without
                // "=" throws on parts[1].
                var libraryOptions = libraryOptionsString.Split('|');

                foreach (var libraryOption in libraryOptions)
                {
                    var parts = libraryOption.Split('=');
                    if (!string.IsNullOrEmpty(parts[0]))
                    {
                        // A duplicate key in the stored options makes Add throw.
                        retCfg.StorageConfigOptions.Add(Enum.Parse(typeof(TSMOption), parts[0]), parts[1]);
                    }
                }

                if (!string.IsNullOrEmpty(backupset.StorageIdentifier))
                {
                    // The set's storage identifier replaces any Objname parsed from the options.
                    retCfg.StorageConfigOptions[TSMOption.Objname] = backupset.StorageIdentifier;
                }

                // when restoring from tape, add or update the tape library config options
                if (sourceOrigin == RestoreSourceOrigin.Tape)
                {
                    // Tape overrides are applied after the stored options, so they win. Empty
                    // values are ignored, so an override cannot blank out a stored option.
                    foreach (DictionaryEntry entry in backupset.ConfigOptionsOverride)
                    {
                        if (!string.IsNullOrEmpty(entry.Value as string))
                        {
                            retCfg.StorageConfigOptions[entry.Key] = entry.Value;
                        }
                    }
                }

                // when restoring from TSM, add the source client node name if it was specified
                if (!string.IsNullOrEmpty(sourceTsmClientNodeName))
                {
                    // Values the user entered in the wizard come last and overwrite anything taken
                    // from the backup set.
                    retCfg.StorageConfigOptions[TSMOption.Nodename] = sourceTsmClientNodeName;
                }

                // when restoring from TSM, add the source client owner password if it was specified
                if (!string.IsNullOrEmpty(sourceTsmClientOwnerPassword))
                {
                    retCfg.StorageConfigOptions[TSMOption.Password] = sourceTsmClientOwnerPassword;
                }

                // when restoring from TSM, add the source client configuration file if it was specified
                if (String.IsNullOrEmpty(sourceTsmClientConfigFile) == false)
                {
                    retCfg.StorageConfigOptions[TSMOption.Configfile] = sourceTsmClientConfigFile;
                }

                // restoring from TSM and omitting a client configuration file - any previous same option is removing
                if (sourceTsmClientConfigFileOmit == true)
                {
                    // Omit runs after the config file is added, so omitting wins even when a path
                    // was also entered.
                    retCfg.StorageConfigOptions.Remove(TSMOption.Configfile);
                }

                // when restoring from TSM, add the source client server address if it was specified
                if (String.IsNullOrEmpty(sourceTsmClientServerAddress) == false)
                {
                    retCfg.StorageConfigOptions[TSMOption.TcpServeraddress] = sourceTsmClientServerAddress;
                }

                // when restoring from TSM, add the source client server port if it was specified
                if (String.IsNullOrEmpty(sourceTsmClientServerPort) == false)
                {
                    retCfg.StorageConfigOptions[TSMOption.TcpPort] = sourceTsmClientServerPort;
                }
            }

            retCfg.EncryptionType = backupset.EncryptionType;
            retCfg.IoRetrySettings = ioRetrySettings;

            if (backupset.EncryptionType != EncryptionType.None)
            {
                retCfg.EncryptionPrivateKey = backupset.Password;
            }

            retCfg.RecoveryMode = ToRecoveryMode(database.RecoveryState);

            // database recovery state NORECOVERY- used when database should be left in 
            // RESTORING state - unless this is the last config for this database!
            if (database.RecoveryState == RestorableDatabaseRecoveryState.None ||
                database.RecoveryState == RestorableDatabaseRecoveryState.StandBy)
            {
                if (!isLastOne)
                {
                    retCfg.RecoveryMode = RecoveryMode.NoRecovery;
                }
            }

            if (database.RecoveryState == RestorableDatabaseRecoveryState.StandBy)
            {
                retCfg.UndoFilename = database.UndoFile;
            }

            // PointInTime condition gets a number of properties set from the RestorableDatabaseInfo object
            if (database.UsePointInTime &&
                backupset.BackupType == BackupType.LogBackup &&
                isLastOne)
            {
                // The stop time is applied only to the last enabled log. It is converted from
                // local time using that backup set's UTC offset.
                var pointInTime = database.PointInTime;

                // NOTE: pointInTime has Kind==Local
                DateTime stopAt = TimeHelper.ConvertLocalTimeToNonLocal(pointInTime, backupset.UtcOffset);
                retCfg.RestoreStopAt = stopAt;
            }

            retCfg.RestoreReplace = database.RestoreReplace;
            retCfg.SqlContinueAfterError = database.ContinueAfterError;
            retCfg.KeepReplication = database.KeepReplication;
            retCfg.IncludeLogins = database.IncludeLogins;

            // some stuff was configured in the RestorableDatabaseInfo
            retCfg.DatabaseFiles.AddRange(ModelHelper.GetMovedDatabaseFiles(backupset.Files, restoreType));

            if (backupset.Credentials != null)
            {
                retCfg.WindowsUsername = backupset.Credentials.Domain + @"\" + backupset.Credentials.UserName;
                retCfg.WindowsPassword = backupset.Credentials.Password;
            }

            if (targetInstance != null)
            {
                retCfg.SecurityModel = targetInstance.AuthToken.SecurityModel;

                // SQL login credentials are copied only for SQL security. Windows security carries
                // no username or password.
                if (retCfg.SecurityModel == SecurityModel.Sql) // non-trusted connection
                {
                    retCfg.SqlServerUsername = targetInstance.AuthToken.Username;
                    retCfg.SqlServerPassword = targetInstance.AuthToken.Password;
                }
            }
            else
            {
                Logger.Error("There is not a target instance specified in the RestoreWizardModel.");
            }

            // Set up the notification settings
            if (Notify)
            {
                // add event keywords
                retCfg.MailTo.AddRange(notificationSettings.GetEventKeywords());

                // add email addresses
                foreach (var address in NotificationEmailAddresses)
                {
                    retCfg.MailTo.Add(address.ToString());
                }
            }

            if (initialConfig != null)
            {
                // The policy of the originating operation carries over, so restores started from a
                // policy stay tied to it.
                retCfg.PolicyGuid = initialConfig.PolicyGuid;
            }

            return retCfg;
        }
        #endregion

        /// <summary>
        /// The recovery option that leaves a database in the state the restore list chose for it.
        /// </summary>
        private static RecoveryMode ToRecoveryMode(RestorableDatabaseRecoveryState state)
        {
            switch (state)
            {
                case RestorableDatabaseRecoveryState.NonOperational:
                    return RecoveryMode.NoRecovery;
                case RestorableDatabaseRecoveryState.ReadOnly:
                    return RecoveryMode.Standby;
                default:
                    return RecoveryMode.Recovery;
            }
        }
    }
}
