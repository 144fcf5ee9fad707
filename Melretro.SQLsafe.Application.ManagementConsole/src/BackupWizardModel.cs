/*
 * Holds the state a backup wizard edits and turns it into backup operation configs, command-line
 * scripts or a submitted backup command. The default constructor seeds options from the user
 * preferences. The second constructor then overlays an existing BackupOperationConfig, so editing
 * starts from the saved values. Wizard pages set the properties, and some getters, such as
 * UseCrossBlade and IoRetrySettings, filter the stored value against the selected instance's
 * versions. SubmitBackup, SubmitBackupAsync, GetConfigs and GetScript all build configs through
 * CreateBackupConfig, one per selected database, which runs TryValidate first and throws when it
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Security;
using Indispensable.Collections;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.ManagementConsole {
  public sealed class BackupWizardModel {

    #region -- member variables --

    /// <summary>
    /// Read by GetScript only when the backup service version is at or above Oberon: All, System
    /// and User become database keywords, and Specific lists the names.
    /// </summary>
    DatabaseSelectionMode selectionMode;
    string backupSetName;
    string backupSetDescription;
    BackupType backupType;
    bool verify;
    bool overwrite;
    bool mirror;
    bool failOnMirrorError;
    CompressionLevel compressionLevel;
    EncryptionType encryptionType;
    string encryptionPassword;
    bool truncateTransactionLog;
    int threadCount;
    bool useChecksums;
    bool ignoreChecksumErrors;
    bool copyOnly;
    bool readWriteFilegroups;
    /// <summary>
    /// Stored wish only; the UseCrossBlade getter reports it combined with compatibility checks.
    /// </summary>
    bool useCrossBlade;
    bool includeLogins;


    // Databases
    InstanceNode instance;
    /// <summary>
    /// Readonly, so pages holding the reference keep seeing changes; the Instance setter clears it
    /// rather than replacing it.
    /// </summary>
    readonly UniqueItemCollection<DatabaseNode> databases;

    // Credentials
    NetworkCredential impersonationCredential;

    // Destination
    BackupDestinationType backupDestinationType;
    string tsmConfigurationFilename;
    string tsmManagementClass;
    string tsmClientOwnerName;
    string tsmClientOwnerPassword;
    string tsmTcpServerAddress;
    string tsmTcpPort;
    /// <summary>
    /// The first entry is the main backup file, or for TSM the joined high/low level path; any
    /// further entries become striped files.
    /// </summary>
    readonly List<string> backupDestinations;
    bool backupDestinationsVerified;

    // Destination options
    readonly UniqueItemCollection<DatabaseFileNode> databaseFiles;
    string mirrorDestination1;
    string mirrorDestination2;

    // Notification
    readonly PolicyNotificationEventSettings notificationSettings;
    /// <summary>
    /// Only well-formed addresses end up here, because the config constructor drops entries that
    /// MailAddress rejects.
    /// </summary>
    List<MailAddress> notificationEmailAddresses; 

    bool targetIsFipsEnabled;

    /// <summary>
    /// Stored as chosen; the IoRetrySettings getter may report Disabled instead, depending on the
    /// instance.
    /// </summary>
    IoErrorRetrySettings ioRetrySettings;

    /// <summary>
    /// Null for a new backup; when set, its PolicyGuid is copied to every generated config.
    /// </summary>
    BackupOperationConfig initialConfig;

    #endregion

    #region -- constructors --

    /// <summary>
    /// Starts a new backup, taking options from the user preferences where one exists and using
    /// fixed defaults otherwise, such as a Full backup with log truncation on.
    /// </summary>
    public BackupWizardModel() {
      UserPreferences userPrefs = ApplicationModel.Instance.UserPreferences;
      selectionMode = DatabaseSelectionMode.Specific;
      backupSetName = string.Empty;
      backupSetDescription = string.Empty;
      backupType = BackupType.Full;
      verify = false;
      mirror = false;
      useCrossBlade = userPrefs.BackupUseCrossBlade.Value;
      includeLogins = userPrefs.BackupIncludeLogins.Value;

      overwrite = userPrefs.BackupOverwrite.Value;
      compressionLevel = userPrefs.BackupCompressionLevel.Value;
      encryptionType = userPrefs.BackupEncryptionType.Value;
      encryptionPassword = String.Empty;

      truncateTransactionLog = true;

      threadCount = userPrefs.BackupAgentThreads.Value;

      // A missing preference becomes empty, so the TSM strings start non-null.
      tsmConfigurationFilename = userPrefs.BackupTsmConfigurationFile.Value ?? String.Empty;
      tsmManagementClass = string.Empty;
      tsmClientOwnerName = string.Empty;
      tsmClientOwnerPassword = string.Empty;
      tsmTcpServerAddress = string.Empty;
      tsmTcpPort = string.Empty;

      databases = new UniqueItemCollection<DatabaseNode>();
      
      backupDestinations = new List<string>();

      databaseFiles = new UniqueItemCollection<DatabaseFileNode>();
      mirrorDestination1 = String.Empty;
      mirrorDestination2 = String.Empty;

      // Starts with no events set, so Notify is false until events are applied.
      notificationSettings = new PolicyNotificationEventSettings(Guid.Empty);
      notificationEmailAddresses = new List<MailAddress>();

      targetIsFipsEnabled = false;

      ioRetrySettings = userPrefs.BackupIoErrorRetrySettings.Value;
    }

    /// <summary>
    /// Chains to the default constructor first, so every field has a value before the saved config
    /// overwrites the ones it carries; anything the config does not hold, such as the impersonation
    /// credential, keeps its default.
    /// </summary>
    public BackupWizardModel(BackupOperationConfig config)
      : this() {
      ArgumentHelper.AssertNotNull(config, "config");

      selectionMode = DatabaseSelectionMode.Specific;
      backupSetName = config.BackupSetName;
      backupSetDescription = config.BackupSetDescription;
      backupType = config.BackupType;
      verify = config.VerifyBackup;
      overwrite = config.InitBackupArchive;

      // Mirroring is turned on only when the config has at least one mirror file; a third or later
      // entry is ignored.
      if (config.MirrorBackupFiles.Count > 0) {
        mirrorDestination1 = config.MirrorBackupFiles[0];
        mirror = true;

        if (config.MirrorBackupFiles.Count > 1)
          mirrorDestination2 = config.MirrorBackupFiles[1];
      }
      failOnMirrorError = config.FailOnMirrorError;
      compressionLevel = config.CompressionLevel;
      encryptionType = config.EncryptionType;
      encryptionPassword = config.EncryptionPrivateKey;
      // The config stores the negated sense, so BackupLogNoTruncate true gives
      // TruncateTransactionLog false.
      truncateTransactionLog = !config.BackupLogNoTruncate;
      threadCount = config.NumberOfVirtualDevices;
      useChecksums = config.SqlChecksum;
      ignoreChecksumErrors = config.SqlContinueAfterError;
      copyOnly = config.SqlCopyOnlyBackup;
      readWriteFilegroups = config.SqlReadWriteFilegroups;
      useCrossBlade = config.CrossBladeEnabled;
      includeLogins = config.IncludeLogins;

      // Disk configs keep the main file apart from the stripes, and they are joined back into one
      // list with the main file first. For example, main a.bak plus stripes b.bak and c.bak gives
      // destinations a.bak, b.bak, c.bak and the Striped type. Other storage types leave the list
      // empty and the destination type at its default value.
      switch (config.StorageType) {
        case StorageDevice.Disk:
          backupDestinations.Add(config.BackupFilename);

          if (config.StripedBackupFiles.Count == 0)
            backupDestinationType = BackupDestinationType.FilesystemSingle;
          else {
            backupDestinationType = BackupDestinationType.FilesystemStriped;
            foreach (string filename in config.StripedBackupFiles)
              backupDestinations.Add(filename);
          }
          break;

        case StorageDevice.TSM:
          backupDestinationType = BackupDestinationType.Tsm;

          // Missing options come back as null and are stored as empty strings, matching what the
          // property setters do.
          tsmConfigurationFilename = (String)config.StorageConfigOptions[TSMOption.ConfigFile] ?? String.Empty;
          tsmManagementClass = (String)config.StorageConfigOptions[TSMOption.ManagementClass] ?? String.Empty;
          tsmClientOwnerName = (String)config.StorageConfigOptions[TSMOption.ClientOwnerName] ?? String.Empty;
          tsmClientOwnerPassword = (String)config.StorageConfigOptions[TSMOption.ClientOwnerPassword] ?? String.Empty;
          tsmTcpServerAddress = (String)config.StorageConfigOptions[TSMOption.TcpServerAddress] ?? String.Empty;
          tsmTcpPort = (String)config.StorageConfigOptions[TSMOption.TcpPort] ?? String.Empty;

          // The high- and low-level names are joined into one path, which GetTsmConfig later
          // splits back with GetDirectoryName and GetFileName.
          backupDestinations.Add(System.IO.Path.Combine((String)config.StorageConfigOptions[TSMOption.HighLevel] ?? String.Empty,
            (String)config.StorageConfigOptions[TSMOption.LowLevel] ?? String.Empty));
          break;
      }

      // If a notification is set, then create the notification settings
      notificationSettings.Apply(config.MailTo.FindAll(
        delegate(String s) { return ArgumentHelper.AnyMatch(s, CliOption.MailTo_Args); }));

      // Parse the email addresses and add the valid ones to the colleciton
      List<String> emailKeywords = config.MailTo.FindAll(
        delegate (String s) { return !ArgumentHelper.AnyMatch(s, CliOption.MailTo_Args); });

      // Entries that are not event keywords are treated as addresses; one that MailAddress rejects
      // is skipped without stopping the loop, so one bad entry does not lose the others.
      foreach (String emailKeyword in emailKeywords) {
        try {
          notificationEmailAddresses.Add(new MailAddress(emailKeyword));
        } catch (Exception) {
          // An invalid email address - don't add it to the list.
        }
      }

      ioRetrySettings = config.IoRetrySettings;

      // Determine if the server is registered.
      InstanceNode instance = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(
        config.CompleteServerInstanceName);

      // The instance is registered
      if (instance != null) {
        // Assigned to the field rather than through Instance, so the setter's clearing of
        // databases, files and checksum options does not undo what is being loaded.
        this.instance = instance;

        // Add the BackupDatabase Nodes to the databases.  
        foreach (DatabaseNode database in instance.Databases) {
          // Only the first database whose name matches, compared case-insensitively under the
          // current culture, is taken; with no match the selection stays empty and TryValidate
          // will report it.
          if (config.DatabaseName.Equals(database.DatabaseName, StringComparison.CurrentCultureIgnoreCase)) {
            // Make sure this node is not already added.
            if (databases.Contains(database))
              break;

            Databases.Add(database);
            break;
          }
        }
      }

      initialConfig = config;
    }

    #endregion

    #region -- properties --

    #region -- database --

    #region --  DatabaseSelection --

    public DatabaseSelectionMode SelectionMode {
      get { return selectionMode; }
      set { selectionMode = value; }
    }

    #endregion

    #region -- Backup Set Name Properties --

    public string BackupSetName {
      get { return backupSetName; }
      set { backupSetName = value; }
    }

    public string BackupSetDescription {
      get { return backupSetDescription; }
      set { backupSetDescription = value; }
    }

    #endregion

    public BackupType BackupType {
      get { return backupType; }
      set { backupType = value; }
    }

    public bool Verify {
      get { return verify; }
      set { verify = value; }
    }

    public bool Overwrite {
      get { return overwrite; }
      set { overwrite = value; }
    }

    public bool Mirror {
      get { return mirror; }
      set { mirror = value; }
    }

    public bool FailOnMirrorError {
      get { return failOnMirrorError; }
      set { failOnMirrorError = value; }
    }

    public CompressionLevel CompressionLevel {
      get { return compressionLevel; }
      set { compressionLevel = value; }
    }

    public EncryptionType EncryptionType {
      get { return encryptionType; }
      set { encryptionType = value; }
    }

    public string EncryptionPassword {
      get { return encryptionPassword; }
      set { encryptionPassword = value; }
    }

    public bool TruncateTransactionLog {
      get { return truncateTransactionLog; }
      set { truncateTransactionLog = value; }
    }

    public Int32 ThreadCount {
      get { return threadCount; }
      set { threadCount = value; }
    }

    public Boolean UseChecksums {
      get { return useChecksums; }
      set { useChecksums = value; }
    }

    /// <summary>
    /// The stored flag is kept as set, but the getter reports true only when cross-blade is also
    /// compatible; for example, the flag on with a Files backup, or with read-write filegroups,
    /// gives false.
    /// </summary>
    public Boolean UseCrossBlade {
      get {
        // Cross-Blade appends TSQL.
        // TSQL is not permitted with Backup of Files.
        Boolean crossBladeCompatible = BackupType != BackupType.Files && !readWriteFilegroups;

        // With no instance selected, only the backup-type and filegroup checks apply; otherwise
        // both the SQL Server version and the backup service version must support cross-blade.
        if (instance != null) {
          crossBladeCompatible = crossBladeCompatible
                       && SqlServerVersion.IsFeatureSupported(ProductFeature.CrossBlade, instance.Version)
                       && SQLsafeVersion.IsFeatureSupported(ProductFeature.CrossBlade, instance.Server.BackupServiceVersion);
        }
        return useCrossBlade && crossBladeCompatible;
      }
      set { useCrossBlade = value; }
    }

    public Boolean IgnoreChecksumErrors {
      get { return ignoreChecksumErrors; }
      set { ignoreChecksumErrors = value; }
    }

    public Boolean CopyOnly {
      get { return copyOnly; }
      set { copyOnly = value; }
    }

    public Boolean ReadWriteFilegroups {
      get { return readWriteFilegroups; }
      set { readWriteFilegroups = value; }
    }

    public Boolean IncludeLogins {
      get { return includeLogins; }
      set { includeLogins = value; }
    }

	  #endregion

    #region -- Instance/Databases --

    /// <summary>
    /// Gets or sets the instance whose databases are backed up
    /// </summary>
	public InstanceNode Instance {
		get { return instance; }
		// Setting the same object does nothing. Any other value, null included, clears the
		// selected databases and files and turns off checksums, continue-after-error, copy-only
		// and read-write filegroups, so picks made for the previous instance are not carried over.
		set {
      if (ReferenceEquals(instance, value))
        return;

      // Only refresh destinations if we are switching between different host names
      if (value != null && instance != null && !value.HostName.Equals(instance.HostName, StringComparison.CurrentCultureIgnoreCase)) {
        // TSM settings are reset, and the config file reloaded from preferences, only when both
        // the old and new instances exist and their host names differ case-insensitively; moving
        // from or to null keeps them.
        tsmClientOwnerName = tsmClientOwnerPassword = tsmTcpServerAddress = tsmTcpPort = tsmManagementClass = string.Empty;
        tsmConfigurationFilename = ApplicationModel.Instance.UserPreferences.BackupTsmConfigurationFile.Value ?? String.Empty;
      }

			instance = value;
			databases.Clear();
      databaseFiles.Clear();

      useChecksums = false;
      ignoreChecksumErrors = false;
      copyOnly = false;
      readWriteFilegroups = false;
		}
	}

    #endregion

    #region -- Credentials --

    public NetworkCredential ImpersonationCredential {
      get { return impersonationCredential; }
      set { impersonationCredential = value; }
    }
    #endregion

    #region -- Destination --

    /// <summary>
    /// Gets or sets the filename for TSM's configuration file
    /// </summary>
    public String TsmConfigurationFilename {
      get { return tsmConfigurationFilename; }
      // Null is stored as empty, so GetTsmConfig reads no null from values set through these
      // properties.
      set { tsmConfigurationFilename = value ?? String.Empty; }
    }

    /// <summary>
    /// Gets or sets the Tivoli Storage Manager backup destination management class
    /// </summary>
    public String TsmManagementClass {
      get { return tsmManagementClass; }
      set { tsmManagementClass = value ?? String.Empty; }
    }

    /// <summary>
    /// Gets or sets the Tivoli Storage Manager backup destination client node name
    /// </summary>
    public String TsmClientOwnerName {
      get { return tsmClientOwnerName; }
      set { tsmClientOwnerName = value ?? String.Empty; }
    }

    /// <summary>
    /// Gets or sets the Tivoli Storage Manager backup destination client node's password
    /// </summary>
    public String TsmClientOwnerPassword {
      get { return tsmClientOwnerPassword; }
      set { tsmClientOwnerPassword = value ?? String.Empty; }
    }

    /// <summary>
    /// Gets or sets the Tivoli Storage Manager backup destination TCP server address
    /// </summary>
    public String TsmTcpServerAddress {
      get { return tsmTcpServerAddress; }
      set { tsmTcpServerAddress = value ?? String.Empty; }
    }

    /// <summary>
    /// Gets or sets the Tivoli Storage Manager backup destination TCP port
    /// </summary>
    public String TsmTcpPort {
      get { return tsmTcpPort; }
      set { tsmTcpPort = value ?? String.Empty; }
    }

    #endregion

		#region -- Database Names --

		/// <summary>
		/// Gets the databases that have been selected for backup
		/// </summary>
		public UniqueItemCollection<DatabaseNode> Databases {
			// No setter: callers change the selection through the returned collection itself.
			get { return databases; }
		}

		#endregion

		#region -- Backup Destinations --

    /// <summary>
    /// Gets or sets the type of backup destination
    /// </summary>
    public BackupDestinationType BackupDestinationType {
      get { return backupDestinationType; }
      set { backupDestinationType = value; }
    }

    /// <summary>
    /// Gets the collection of the backup destinations
    /// </summary>
    public IList<String> BackupDestinations {
      // Returned as the live list, so pages add and remove destinations directly; index 0 is the
      // entry CreateBackupConfig and GetTsmConfig treat as primary.
      get { return backupDestinations; }
    }

    /// <summary>
    /// Determines if the backup destination(s) have been verfied.
    /// </summary>
    public Boolean BackupDestinationsVerified {
      get { return backupDestinationsVerified; }
      set { backupDestinationsVerified = value; }
    }

    /// <summary>
    /// Gets or sets the first mirror destination
    /// </summary>
    public String MirrorDestination1 {
      // The config constructor assigns this field directly from the mirror list, so the getter
      // also maps null to empty.
      get { return mirrorDestination1 ?? String.Empty; }
      set { mirrorDestination1 = value ?? String.Empty; }
    }

    /// <summary>
    /// Gets or sets the second mirror destination
    /// </summary>
    public String MirrorDestination2 {
      get { return mirrorDestination2 ?? String.Empty; }
      set { mirrorDestination2 = value ?? String.Empty; }
    }

    #endregion

    /// <summary>
    /// Gets the database files selected for backup
    /// </summary>
    public UniqueItemCollection<DatabaseFileNode> DatabaseFiles {
      get { return databaseFiles; }
    }

    #region Notification

    /// <summary>
    /// Gets a value that determines if the backup task generates alert notifications
    /// </summary>
    public Boolean Notify {
      // Derived rather than stored: true once any event is set in the notification settings.
      get { return notificationSettings.IsAnyEventSet(); }
    }

    public PolicyNotificationEventSettings NotificationSettings
    {
      get { return notificationSettings; }
    }

    public IList<MailAddress> NotificationEmailAddresses {
      get { return notificationEmailAddresses; }
    }

    #endregion

    public Boolean TargetIsFipsEnabled {
      get { return targetIsFipsEnabled; }
      set { targetIsFipsEnabled = value; }
    }

    /// <summary>
    /// Returns the stored settings unless an instance is selected whose backup service version
    /// lacks retry support. In that case Disabled is returned while the stored value is kept, so
    /// choosing another instance can bring it back.
    /// </summary>
    public IoErrorRetrySettings IoRetrySettings {
      get {
        // IO retry options require QS 1.3.5+ / BA 1.3.5+
        Boolean retrySupported = true;
        if (instance != null) {
          retrySupported = retrySupported
                       && SQLsafeVersion.IsFeatureSupported(ProductFeature.RetryOnError, instance.Server.BackupServiceVersion);
        }

        return retrySupported ? ioRetrySettings : IoErrorRetrySettings.Disabled;
      }
      // Null is stored as Disabled, so the getter never returns null.
      set { ioRetrySettings = value ?? IoErrorRetrySettings.Disabled; }
    }

    public BackupOperationConfig InitialConfig {
      get { return initialConfig; }
    }

    #endregion

    #region -- methods --

    /// <summary>
    /// Builds every config and runs the command, both on the calling thread.
    /// </summary>
    public void SubmitBackup() {
      ExecuteBackupCommand(false);
    }

    /// <summary>
    /// Configs are still built on the calling thread, where the retry prompt can appear; only the
    /// command's ExecuteAsync runs on a new thread.
    /// </summary>
    public void SubmitBackupAsync() {
      ExecuteBackupCommand(true);
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so a caller can show them all;
    /// returns true only when the list is empty.
    /// </summary>
    public bool TryValidate(out List<string> messages) {
      messages = new List<string>();

      if (BackupDestinations.Count == 0)
        messages.Add("No backup destinations are defined.");

      if (Databases.Count == 0)
        messages.Add("No databases have been specified.");

      if (BackupType == BackupType.Files && DatabaseFiles.Count == 0)
        messages.Add("A File type backup requires that database files be specified.");

      return messages.Count == 0;
    }

    #region -- private method --

    /// <summary>
    /// Adds one config per selected database to a single command.
    /// </summary>
    void ExecuteBackupCommand(bool async) {
      BackupCommand command = new BackupCommand();

      foreach (DatabaseNode database in databases) {
        bool registerInstanceSuccess = false;
        // A SocketException while building a config shows a Retry/Cancel box. Retry loops and
        // builds that database again; Cancel ends the loop, leaving that database without a config
        // while the rest continue. Other exceptions, such as the InvalidOperationException from
        // failed validation, leave the method.
        while (!registerInstanceSuccess) {
          try {
            command.AddConfig(CreateBackupConfig(database));
            break;
          } catch (System.Net.Sockets.SocketException) {
            ///If the user isn't able to communicate to the backup agent, it will give you an exception.  Ask if they want to try again.
            registerInstanceSuccess = System.Windows.Forms.MessageBox.Show("Could not connect to the Backup Agent.  Would you like to try connecting again?", "Temporary Message",
              System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.Cancel;
          }
        }
      }

      if (async) {
        // Nothing joins this thread; the method returns once it has started.
        System.Threading.Thread backupThread = new System.Threading.Thread(ExecuteBackupCommandAsync);
        backupThread.Start(command);
      }
      else
        command.Execute();
    }

    /// <summary>
    /// Static thread entry point that receives the command as the Thread.Start parameter.
    /// </summary>
    static void ExecuteBackupCommandAsync(object command) {
      ((BackupCommand)command).ExecuteAsync();
    }

    #endregion

    #region -- public methods --

    /// <summary>
    /// Validates and builds one config per selected database without running anything; an empty
    /// selection gives an empty list, and validation never runs.
    /// </summary>
    public IList<OperationConfig> GetConfigs() {
      List<OperationConfig> configs = new List<OperationConfig>();

      foreach (DatabaseNode database in databases) {
        configs.Add(CreateBackupConfig(database));
      }

      return configs;
    }

    /// <summary>
    /// Returns an empty string when nothing is selected; otherwise returns the generated script
    /// followed by the line break WriteLine adds.
    /// </summary>
    public String GetScript(IScriptGenerator scriptGen) {
      ArgumentHelper.AssertNotNull(scriptGen, "scriptGen");

      if (databases.Count == 0)
        return String.Empty;

      // Tells the generator which backup service version to target, so its output fits that
      // service.
      scriptGen.CliVersion = Instance.Server.BackupServiceVersion;

      CliScriptGenerator cliScript = scriptGen as CliScriptGenerator;
      // For the command-line generator, the executable name is prefixed with the backup service's
      // application folder when the server reports its system metrics; for example, folder C:\App
      // and name x.exe give C:\App\x.exe.
      if (cliScript != null && Instance != null && Instance.Server.BackupServiceSystemMetrics != null)
        cliScript.Executable = System.IO.Path.Combine(Instance.Server.BackupServiceSystemMetrics.ApplicationFolder, cliScript.Executable);

      using (System.IO.StringWriter writer = new System.IO.StringWriter()) {

        // SQLsafe 1.1x does not support all-user or all-system, so create a config for each selected database
        if (Instance.Server.BackupServiceVersion < SQLsafeVersion.Oberon) {
          List<BackupOperationConfig> configs = new List<BackupOperationConfig>();

          foreach (DatabaseNode database in databases) {
            configs.Add(CreateBackupConfig(database));
          }

          writer.WriteLine(scriptGen.GetScript(configs.ToArray()));
        }
        else {
          // 1.2x supports all-user and all-system, so there are 2 methods of getting the script.
          BackupOperationConfig config = CreateBackupConfig(databases[0]);

          // Only the first database's config is built, and its settings serve for the whole
          // script. Its DatabaseName is replaced by a keyword, or for Specific it is cleared and
          // the names are passed as a separate list.
          switch (selectionMode) {
            case DatabaseSelectionMode.All:
              config.DatabaseName = CliOption.DatabaseKeyword_All;
              writer.WriteLine(scriptGen.GetScript(config));
              break;

            case DatabaseSelectionMode.System:
              config.DatabaseName = CliOption.DatabaseKeyword_AllSystem;
              writer.WriteLine(scriptGen.GetScript(config));
              break;

            case DatabaseSelectionMode.User:
              config.DatabaseName = CliOption.DatabaseKeyword_AllUser;
              writer.WriteLine(scriptGen.GetScript(config));
              break;

            case DatabaseSelectionMode.Specific:
              config.DatabaseName = String.Empty;

              List<string> databasesToProcess = new List<string>();
              foreach (DatabaseNode database in databases)
                databasesToProcess.Add(database.DatabaseName);

              writer.WriteLine(scriptGen.GetScript(config, databasesToProcess, null));
              break;
          }
        }

        return writer.ToString();
      }
    }

    #endregion

    #region -- private methods --

    /// <summary>
    /// Validation runs before anything else, so an incomplete wizard throws
    /// InvalidOperationException with one message per line instead of yielding a partial config.
    /// </summary>
    BackupOperationConfig CreateBackupConfig(DatabaseNode database) {
      Version databaseServerVersion = database.Instance.Server.BackupServiceVersion;
      List<string> messages;

      if (!TryValidate(out messages)) {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        foreach (string message in messages)
          builder.AppendLine(message);

        throw new InvalidOperationException(builder.ToString());
      }

      BackupOperationConfig config = new BackupOperationConfig();

      // Forcefully enable FIPS - ignore all other settings
      if (TargetIsFipsEnabled)
        config.InternalFipsEncryptionRequired = true;

      config.BackupSetName = BackupSetName;
      config.BackupSetDescription = BackupSetDescription;
      config.BackupType = BackupType;
      config.VerifyBackup = Verify;
      config.InitBackupArchive = Overwrite;
      config.CrossBladeEnabled = UseCrossBlade;
      config.IoRetrySettings = IoRetrySettings;
      // Logins are included only for Full backups, whatever the stored flag says.
      config.IncludeLogins = BackupType == BackupType.Full ? includeLogins : false;

      if (ImpersonationCredential != null) {
        config.WindowsUsername = String.Format("{0}\\{1}", ImpersonationCredential.Domain, ImpersonationCredential.UserName);
        config.WindowsPassword = ImpersonationCredential.Password;
      }
      else {
        config.WindowsUsername = null;
        config.WindowsPassword = null;
      }

      config.CompressionLevel = CompressionLevel;

      config.EncryptionType = EncryptionType;
      // The password is copied only when encryption is on, so with None the config's key keeps its
      // default.
      if (config.EncryptionType != EncryptionType.None)
        config.EncryptionPrivateKey = EncryptionPassword;

      // Runs after backup type, compression and encryption are set, so the adjustment for the
      // service version and FIPS state sees them; fields assigned below it are not passed through
      // it.
      OperationConfig.FixupCompatibleSettings(config, databaseServerVersion, true, targetIsFipsEnabled);

      // The log-truncate option is written only for Log backups.
      if (BackupType == BackupType.Log)
        config.BackupLogNoTruncate = !TruncateTransactionLog;

      // The thread count goes through a version-based check before it becomes the virtual device
      // count.
      config.NumberOfVirtualDevices = OperationConfig.GetCompatibleThreadSetting(ThreadCount, databaseServerVersion, true);
      
      // Use the credentials defined in the instances list:
      config.SecurityModel = database.Instance.AuthToken.SecurityModel;
      // SQL credentials are copied only for SQL authentication; other security models send no
      // username or password.
      if (config.SecurityModel == SecurityModel.Sql) {
        config.SqlServerUsername = database.Instance.AuthToken.Username;
        config.SqlServerPassword = database.Instance.AuthToken.Password;
      }

      // An empty instance name is sent as null.
      config.SqlServerInstanceName = (database.Instance.InstanceName.Length > 0 ? database.Instance.InstanceName : null);
      config.SqlServerCaseSensitive = database.Instance.IsCaseSensitive;
      config.BackupServer = database.Instance.HostName;

      // Filesystem types use BackupDestinations[0] as the main file and the rest as stripes; for
      // example, a.bak and b.bak give BackupFilename a.bak and one stripe b.bak. Validation has
      // already thrown on an empty list, so index 0 exists.
      switch (this.BackupDestinationType) {
        case BackupDestinationType.FilesystemSingle:
        case BackupDestinationType.FilesystemStriped:
        case BackupDestinationType.FilesystemMirrored:
          config.StorageType = StorageDevice.Disk;
          config.BackupFilename = BackupDestinations[0];

          if (backupDestinationType != BackupDestinationType.Tsm) {
            for (int i = 1; i < BackupDestinations.Count; i++)
              config.StripedBackupFiles.Add(BackupDestinations[i]);
          }

          // mirrors
          if (mirror) {
            // Mirrors are added only when mirroring is on, and empty mirror paths are skipped, so
            // zero, one or two mirrors may result.
            if (!String.IsNullOrEmpty(MirrorDestination1))
              config.MirrorBackupFiles.Add(MirrorDestination1);
            if (!String.IsNullOrEmpty(MirrorDestination2))
              config.MirrorBackupFiles.Add(MirrorDestination2);

            config.FailOnMirrorError = failOnMirrorError;
          }
          break;

        case BackupDestinationType.Tsm:
          config.StorageType = StorageDevice.TSM;

          // The TSM options come from GetTsmConfig, which splits the first destination into high-
          // and low-level names.
          GetTsmConfig().Write(config.StorageConfigOptions);
          break;
      }

      config.DatabaseName = database.DatabaseName;

      // files
      if (BackupType == BackupType.Files) {
        // Only files belonging to this database are added, so file picks on several databases stay
        // separated per config.
        foreach (DatabaseFileNode databaseFileNode in DatabaseFiles)
          if (database == databaseFileNode.Database)
            config.DatabaseFiles.Add(new DatabaseFile(databaseFileNode.Filegroup.Name, databaseFileNode.Name,
              databaseFileNode.PhysicalName, databaseFileNode.Type));
      }

      // notifications
      if (Notify) {
        // Check for special keywords
        config.MailTo.AddRange(notificationSettings.GetEventKeywords());

        // Check for normal email addresses
        foreach (MailAddress address in NotificationEmailAddresses)
          config.MailTo.Add(address.ToString());
      }

      // SQL Checksums
      config.SqlChecksum = useChecksums;
      // Continue-after-error is sent only with checksums on; with checksums off it is false even
      // if it was ticked.
      config.SqlContinueAfterError = (useChecksums && ignoreChecksumErrors);

      // Copy Only
      config.SqlCopyOnlyBackup = copyOnly;

      // Read/Write File groups
      config.SqlReadWriteFilegroups = readWriteFilegroups;

      // Link the config to its policy if relevant
      if (initialConfig != null)
        config.PolicyGuid = initialConfig.PolicyGuid;

      return config;
    }

    /// <summary>
    /// Needs at least one destination. The first is split into directory and file name, so HL\LL
    /// gives HighLevel HL and LowLevel LL, and an empty first entry gives an empty HighLevel.
    /// </summary>
    public TsmConfigModel GetTsmConfig() {
      return new TsmConfigModel {
        ConfigFile = tsmConfigurationFilename,
        HighLevel = String.IsNullOrEmpty(BackupDestinations[0]) ? String.Empty : System.IO.Path.GetDirectoryName(BackupDestinations[0]),
        LowLevel = System.IO.Path.GetFileName(BackupDestinations[0]),
        ManagementClass = tsmManagementClass,
        ClientNode = tsmClientOwnerName,
        ClientOwnerPassword = tsmClientOwnerPassword,
        TcpServerAddress = tsmTcpServerAddress,
        TcpPort = tsmTcpPort
      };
    }

    /// <summary>
    /// Stores the fields as given, without the null-to-empty mapping the TSM properties apply; the
    /// management class and the high/low level names are not taken from the model.
    /// </summary>
    public void SetTsmConfig(TsmConfigModel config) {
      ArgumentHelper.AssertNotNull(config, "config");

      tsmConfigurationFilename = config.ConfigFile;
      tsmClientOwnerName = config.ClientNode;
      tsmClientOwnerPassword = config.ClientOwnerPassword;
      tsmTcpServerAddress = config.TcpServerAddress;
      tsmTcpPort = config.TcpPort;
    }

    #endregion

    #endregion

    /// <summary>
    /// Explicit is an alias with the same value as Specific, so both names compare equal and a
    /// switch can list only one of them.
    /// </summary>
    public enum DatabaseSelectionMode { All, System, User, Specific, /* the databases page says Explicit */ Explicit = Specific }
  }
}
