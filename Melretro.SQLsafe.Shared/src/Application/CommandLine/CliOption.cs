using System;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// The tokens of the SQLsafeCmd command line, and the keyword values some of them take.
    /// </summary>
    /// <remarks>
    /// An action is a bare word (the name of its parser in <see cref="CliParsers"/>) followed by its
    /// positional values, for example <c>Backup &lt;database...&gt; &lt;file | TruncateOnly | Tsm&gt;</c>;
    /// it may stand at any position, so a command scraped with its executable in front still parses.
    /// An option is a switch starting with '-', followed by its values. Keyword sets list the accepted
    /// spellings of one value; the first is the one written.
    /// </remarks>
    public static class CliOption
    {
        /// <summary>No upper limit on the number of values or occurrences.</summary>
        private const int Unlimited = Int32.MaxValue;

        #region Actions

        public static readonly CommandLineArgumentToken BackupAction = Action("Backup", 2, Unlimited);
        public static readonly CommandLineArgumentToken RestoreAction = Action("Restore", 2, 2);
        public static readonly CommandLineArgumentToken VerifyAction = Action("Verify", 2, 2);
        public static readonly CommandLineArgumentToken InstantRestoreAction = Action("InstantRestore", 2, 2);
        public static readonly CommandLineArgumentToken RestoreLastAction = Action("RestoreLast", 0, 0);
        public static readonly CommandLineArgumentToken LogShipBackupAction = Action("LogShipBackup", 0, 0);
        public static readonly CommandLineArgumentToken LogShipRestoreAction = Action("LogShipRestore", 0, 0);
        public static readonly CommandLineArgumentToken ListDatabaseFilesAction = Action("ListDatabaseFiles", 1, 1);
        public static readonly CommandLineArgumentToken ListBackupSetsAction = Action("ListBackupSets", 1, 1);
        public static readonly CommandLineArgumentToken RestoreFileListOnlyAction = Action("RestoreFileListOnly", 1, 1);
        public static readonly CommandLineArgumentToken RestoreHeaderOnlyAction = Action("RestoreHeaderOnly", 1, 1);
        public static readonly CommandLineArgumentToken BrowseAction = Action("Browse", 1, 1);
        public static readonly CommandLineArgumentToken ExpireAction = Action("Expire", 1, 1);
        public static readonly CommandLineArgumentToken DeleteAction = Action("Delete", 1, 1);
        public static readonly CommandLineArgumentToken ExtractAction = Action("Extract", 1, 1);
        public static readonly CommandLineArgumentToken LicenseAction = Action("License", 0, 2);
        public static readonly CommandLineArgumentToken EncryptBackupPasswordAction = Action("EncryptBackupPassword", 1, 1);
        public static readonly CommandLineArgumentToken EncryptRestorePasswordAction = Action("EncryptRestorePassword", 1, 1);
        public static readonly CommandLineArgumentToken EncryptSqlPasswordAction = Action("EncryptSqlPassword", 1, 1);
        public static readonly CommandLineArgumentToken EncryptWindowsPasswordAction = Action("EncryptWindowsPassword", 1, 1);
        public static readonly CommandLineArgumentToken HelpAction = Action("Help", 0, 1);
        public static readonly CommandLineArgumentToken InstallXspAction = Action("InstallXsp", 0, 0);
        public static readonly CommandLineArgumentToken InstallerConfigAction = Action("InstallerConfig", 0, 0);
        public static readonly CommandLineArgumentToken ListAction = Action("List", 0, 1);
        public static readonly CommandLineArgumentToken EnableIrAction = Action("EnableIr", 1, 1);
        public static readonly CommandLineArgumentToken FileInfoAction = Action("FileInfo", 1, 1);

        #endregion

        #region Options

        // Flags take no value; the others take one value unless noted.
        public static readonly CommandLineArgumentToken AdditionalBackupFile = Option("AdditionalBackupFile", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken After = Option("After", 1, 2, 1);
        public static readonly CommandLineArgumentToken Age = Option("Age", 1, 1, 1);
        public static readonly CommandLineArgumentToken ArgsFile = Option("ArgsFile", 1, 1, 1);
        public static readonly CommandLineArgumentToken BackupDescription = Option("BackupDescription", 1, 1, 1);
        public static readonly CommandLineArgumentToken BackupFile = Option("BackupFile", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken BackupLocation = Option("BackupLocation", 1, 1, 1);
        public static readonly CommandLineArgumentToken BackupName = Option("BackupName", 1, 1, 1);
        public static readonly CommandLineArgumentToken BackupSet = Option("BackupSet", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken BackupType = Option("BackupType", 1, 1, 1);
        public static readonly CommandLineArgumentToken Checksum = Flag("Checksum");
        /// <summary>A keyword, or two numbers (method and level) for the other levels.</summary>
        public static readonly CommandLineArgumentToken CompressionLevel = Option("CompressionLevel", 1, 2, 1);
        public static readonly CommandLineArgumentToken ContinueAfterError = Flag("ContinueAfterError");
        public static readonly CommandLineArgumentToken CopyOnly = Flag("CopyOnly");
        public static readonly CommandLineArgumentToken DatabaseFileGroup = Option("DatabaseFileGroup", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken DatabaseFilename = Option("DatabaseFilename", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken DatabaseName = Option("DatabaseName", 1, 1, 1);
        /// <summary>Age of the archives to delete, a number and a timeframe such as 7d.</summary>
        public static readonly CommandLineArgumentToken Delete = Option("Delete", 1, 1, 1);
        public static readonly CommandLineArgumentToken DeleteMirror = Option("DeleteMirror", 1, 1, 1);
        /// <summary>Starts a differential media set of an instant restore.</summary>
        public static readonly CommandLineArgumentToken Diff = Option("Diff", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken DisconnectUsers = Flag("DisconnectUsers");
        public static readonly CommandLineArgumentToken Dump = Flag("Dump");
        public static readonly CommandLineArgumentToken EncryptedBackupPassword = Option("EncryptedBackupPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken EncryptedRestorePassword = Option("EncryptedRestorePassword", 1, 1, Unlimited);
        public static readonly CommandLineArgumentToken EncryptedSqlPassword = Option("EncryptedSqlPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken EncryptedTsmClientOwnerPassword = Option("EncryptedTsmClientOwnerPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken EncryptedWindowsPassword = Option("EncryptedWindowsPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken EncryptionType = Option("EncryptionType", 1, 1, 1);
        /// <summary>Databases left out of an all, allUser or allSystem backup.</summary>
        public static readonly CommandLineArgumentToken Exclude = Option("Exclude", 1, Unlimited, 1);
        public static readonly CommandLineArgumentToken FailOnMirrorError = Flag("FailOnMirrorError");
        public static readonly CommandLineArgumentToken ForceLocal = Flag("ForceLocal");
        public static readonly CommandLineArgumentToken HideWindow = Flag("HideWindow");
        /// <summary>Flag, optionally followed by true or false.</summary>
        public static readonly CommandLineArgumentToken IncludeLogins = Option("IncludeLogins", 0, 1, 1);
        public static readonly CommandLineArgumentToken IncludeSubdirs = Flag("IncludeSubdirs");
        public static readonly CommandLineArgumentToken Init = Flag("Init");
        public static readonly CommandLineArgumentToken InstanceName = Option("InstanceName", 1, 1, 1);
        public static readonly CommandLineArgumentToken Instant = Flag("Instant");
        public static readonly CommandLineArgumentToken KeepReplication = Flag("KeepReplication");
        public static readonly CommandLineArgumentToken LoadDelay = Option("LoadDelay", 1, 1, 1);
        /// <summary>Starts a transaction log media set of an instant restore.</summary>
        public static readonly CommandLineArgumentToken Log = Option("Log", 1, 1, Unlimited);
        /// <summary>E-mail addresses and <see cref="MailTo_Args"/> keywords.</summary>
        public static readonly CommandLineArgumentToken MailTo = Option("MailTo", 1, Unlimited, Unlimited);
        public static readonly CommandLineArgumentToken ManagementServer = Option("ManagementServer", 1, 1, 1);
        public static readonly CommandLineArgumentToken MaxTransferSize = Option("MaxTransferSize", 1, 1, 1);
        public static readonly CommandLineArgumentToken MirrorFile = Option("MirrorFile", 1, 1, Unlimited);
        /// <summary>Logical file name (or a Move macro) and the physical file to restore it to.</summary>
        public static readonly CommandLineArgumentToken Move = Option("Move", 2, 2, Unlimited);
        public static readonly CommandLineArgumentToken NoBanner = Flag("NoBanner");
        public static readonly CommandLineArgumentToken NoPrompt = Flag("NoPrompt");
        public static readonly CommandLineArgumentToken NoSkip = Flag("NoSkip");
        public static readonly CommandLineArgumentToken NoStatus = Flag("NoStatus");
        /// <summary>Flag, optionally followed by true or false.</summary>
        public static readonly CommandLineArgumentToken NoTruncate = Option("NoTruncate", 0, 1, 1);
        public static readonly CommandLineArgumentToken NoWait = Flag("NoWait");
        public static readonly CommandLineArgumentToken NoWrite = Flag("NoWrite");
        public static readonly CommandLineArgumentToken NumBuffers = Option("NumBuffers", 1, 1, 1);
        public static readonly CommandLineArgumentToken Olr = Flag("Olr");
        public static readonly CommandLineArgumentToken Overwrite = Flag("Overwrite");
        public static readonly CommandLineArgumentToken Password = Option("Password", 1, 1, 1);
        /// <summary>The policy GUID.</summary>
        public static readonly CommandLineArgumentToken Policy = Option("Policy", 1, 1, 1);
        public static readonly CommandLineArgumentToken ReadWriteFileGroups = Flag("ReadWriteFileGroups");
        public static readonly CommandLineArgumentToken RecoveryMode = Option("RecoveryMode", 1, 1, 1);
        public static readonly CommandLineArgumentToken Remove = Flag("Remove");
        public static readonly CommandLineArgumentToken Replace = Flag("Replace");
        /// <summary>Retry interval, retry seconds and total retry minutes.</summary>
        public static readonly CommandLineArgumentToken RetryReads = Option("RetryReads", 1, 3, 1);
        /// <summary>Retry interval, retry seconds and total retry minutes.</summary>
        public static readonly CommandLineArgumentToken RetryWrites = Option("RetryWrites", 1, 3, 1);
        public static readonly CommandLineArgumentToken SecurityModel = Option("SecurityModel", 1, 1, 1);
        public static readonly CommandLineArgumentToken Server = Option("Server", 1, 1, 1);
        public static readonly CommandLineArgumentToken SqlPassword = Option("SqlPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken SqlUsername = Option("SqlUsername", 1, 1, 1);
        public static readonly CommandLineArgumentToken Stat = Flag("Stat");
        /// <summary>A date and time, as one value or as a date value and a time value.</summary>
        public static readonly CommandLineArgumentToken StopAt = Option("StopAt", 1, 2, 1);
        public static readonly CommandLineArgumentToken StopAtMark = Option("StopAtMark", 1, 1, 1);
        public static readonly CommandLineArgumentToken StopBeforeMark = Option("StopBeforeMark", 1, 1, 1);
        public static readonly CommandLineArgumentToken TargetBackupFile = Option("TargetBackupFile", 1, 1, 1);
        public static readonly CommandLineArgumentToken Threads = Option("Threads", 1, 1, 1);
        public static readonly CommandLineArgumentToken TransferBlockSize = Option("TransferBlockSize", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmClientOwnerName = Option("TsmClientOwnerName", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmClientOwnerPassword = Option("TsmClientOwnerPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmConfigFile = Option("TsmConfigFile", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmFileSpace = Option("TsmFileSpace", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmHighLevel = Option("TsmHighLevel", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmId = Option("TsmId", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmIncludeInactive = Flag("TsmIncludeInactive");
        public static readonly CommandLineArgumentToken TsmLowLevel = Option("TsmLowLevel", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmManagementClass = Option("TsmManagementClass", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmTcpPort = Option("TsmTcpPort", 1, 1, 1);
        public static readonly CommandLineArgumentToken TsmTcpServerAddress = Option("TsmTcpServerAddress", 1, 1, 1);
        public static readonly CommandLineArgumentToken UndoFile = Option("UndoFile", 1, 1, 1);
        /// <summary>The server named by -Server is an availability group server or listener.</summary>
        public static readonly CommandLineArgumentToken UseSqlAo = new CommandLineArgumentToken("-AO", 0, 0, 0, 1);
        public static readonly CommandLineArgumentToken VDB = Option("VDB", 1, 1, 1);
        public static readonly CommandLineArgumentToken Verbose = Flag("Verbose");
        public static readonly CommandLineArgumentToken Verify = Flag("Verify");
        public static readonly CommandLineArgumentToken WindowsPassword = Option("WindowsPassword", 1, 1, 1);
        public static readonly CommandLineArgumentToken WindowsUsername = Option("WindowsUsername", 1, 1, 1);

        #endregion

        #region Keyword values

        /// <summary>Backup file value that makes a log backup truncate the log only.</summary>
        public const string TruncateOnly = "TruncateOnly";
        /// <summary>Backup file value that selects the TSM storage provider.</summary>
        public const string Tsm = "Tsm";

        public const string DatabaseKeyword_All = "all";
        public const string DatabaseKeyword_AllUser = "allUser";
        public const string DatabaseKeyword_AllSystem = "allSystem";

        /// <summary>Minimum length of a password value.</summary>
        public const int PasswordMinLength = 1;

        // The generator writes the first spelling (the BackupType member name); the validator accepts
        // the FULL/NATIVE/DIFFERENTIAL/LOG sets, which share the generator's arrays.
        public static readonly string[] BackupType_Full = { "Full" };
        public static readonly string[] BackupType_Diff = { "Differential", "Diff" };
        public static readonly string[] BackupType_Log = { "Log" };
        public static readonly string[] BackupType_File = { "File" };
        public static readonly string[] BackupType_FULL = BackupType_Full;
        public static readonly string[] BackupType_DIFFERENTIAL = BackupType_Diff;
        public static readonly string[] BackupType_LOG = BackupType_Log;
        public static readonly string[] BackupType_NATIVE = { "Native" };

        public static readonly string[] CompressionLevel_0 = { "0" };
        public static readonly string[] CompressionLevel_1 = { "1" };
        public static readonly string[] CompressionLevel_2 = { "2" };
        public static readonly string[] CompressionLevel_3 = { "3" };
        public static readonly string[] CompressionLevel_4 = { "4" };
        public static readonly string[] CompressionLevel_ISpeed = { "ISpeed" };
        public static readonly string[] CompressionLevel_ISize = { "ISize" };
        /// <summary>The numbered levels.</summary>
        public static readonly string[] CompressionLevel_Normal = { "0", "1", "2", "3", "4" };
        /// <summary>The adaptive levels of the product.</summary>
        public static readonly string[] CompressionLevel_Product = { "ISpeed", "ISize" };

        public static readonly string[] EncryptionType_AES_128 = { "AES128" };
        public static readonly string[] EncryptionType_AES_256 = { "AES256" };
        public static readonly string[] EncryptionType_AES_FIPS = { "AESFIPS" };
        public static readonly string[] EncryptionType_Rijndael = { "Rijndael" };
        public static readonly string[] EncryptionType_RC2 = { "RC2" };
        public static readonly string[] EncryptionType_DES = { "DES" };
        public static readonly string[] EncryptionType_TripleDES = { "TripleDES" };
        /// <summary>Every encryption the product itself performs.</summary>
        public static readonly string[] EncryptionType_Sqlsafe = { "AES128", "AES256", "AESFIPS", "Rijndael", "RC2", "DES", "TripleDES" };
        /// <summary>SQL Server's own backup encryption.</summary>
        public static readonly string[] EncryptionType_BackupEncryption = { "BackupEncryption" };

        public static readonly string[] RecoveryMode_Recovery = { "Recovery" };
        public static readonly string[] RecoveryMode_NoRecovery = { "NoRecovery" };
        public static readonly string[] RecoveryMode_Standby = { "Standby" };

        public static readonly string[] SecurityModel_Default = { "Default", "Integrated" };
        public static readonly string[] SecurityModel_User = { "User" };

        public static readonly string[] EnableIrAction_True = { "True" };
        public static readonly string[] EnableIrAction_False = { "False" };

        /// <summary>VDB value written when cross-blade is disabled.</summary>
        public static readonly string[] VDB_Args = { "Off" };

        /// <summary>Logical file names of a Move that stand for all data files or all log files.</summary>
        public static readonly string[] Move_DataMacro = { "%data%", "{data}" };
        public static readonly string[] Move_LogMacro = { "%log%", "{log}" };

        /// <summary>MailTo keywords choosing the operation results that send mail.</summary>
        public static readonly string[] MailTo_OnSuccess = { "OnSuccess" };
        public static readonly string[] MailTo_OnWarning = { "OnWarning" };
        public static readonly string[] MailTo_OnError = { "OnError" };
        public static readonly string[] MailTo_OnSkip = { "OnSkip" };
        public static readonly string[] MailTo_OnCancel = { "OnCancel" };
        /// <summary>Every MailTo keyword (the values that are not e-mail addresses).</summary>
        public static readonly string[] MailTo_Args = { "OnSuccess", "OnWarning", "OnError", "OnSkip", "OnCancel" };

        #endregion

        #region Factories

        /// <summary>An action: a bare word, once, at any position, with its positional values.</summary>
        private static CommandLineArgumentToken Action(string name, int minValues, int maxValues)
        {
            return new CommandLineArgumentToken(name, minValues, maxValues, 1, 1);
        }

        /// <summary>An optional switch with a number of values.</summary>
        private static CommandLineArgumentToken Option(string name, int minValues, int maxValues, int maxOccurance)
        {
            return new CommandLineArgumentToken("-" + name, minValues, maxValues, 0, maxOccurance);
        }

        /// <summary>An optional switch without values.</summary>
        private static CommandLineArgumentToken Flag(string name)
        {
            return new CommandLineArgumentToken("-" + name, 0, 0, 0, 1);
        }

        #endregion
    }
}
