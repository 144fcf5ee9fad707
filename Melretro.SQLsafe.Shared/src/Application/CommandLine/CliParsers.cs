/*
 * Defines one command-line parser per action as public static fields. Each parser is built with
 * the dash indicator and its own list of CliOption tokens, and most also receive one or more
 * shared option sets held in private fields. TryGetParser looks up an action name against these
 * public field names by reflection at run time, so a field's name is the action name callers must
 * supply. The shared sets are declared first because static field initializers run in textual
 * order and the public parsers read them while being built. A few action names are bound to null
 * fields, and looking them up reports failure.
 */
using System;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// Renaming, adding or removing a public static CommandLineParser field here changes which
    /// action names TryGetParser accepts, because the lookup reads the field list itself rather
    /// than a separate table.
    /// </summary>
    public static class CliParsers
    {
        #region Constants

        /// <summary>
        /// Passed as the first constructor argument of every parser in this class, including the
        /// shared sets, so changing it changes the indicator for all actions at once.
        /// </summary>
        private const char DefaultArgumentIndicator = '-';

        #endregion

        #region Fields

        // Sets of parsers to re-use in other parsers.
        private static readonly CommandLineParser AuthenticationAndMessagingParsers =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.NoPrompt,
                CliOption.WindowsUsername,
                CliOption.WindowsPassword,
                CliOption.EncryptedWindowsPassword);

        /// <summary>
        /// Private, so TryGetParser never returns it; a lookup of "BaseParsers" fails because the
        /// reflection query asks only for public fields.
        /// </summary>
        private static readonly CommandLineParser BaseParsers =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.SecurityModel,
                CliOption.SqlUsername,
                CliOption.SqlPassword,
                CliOption.EncryptedSqlPassword);

        /// <summary>
        /// Must stay above every public parser that lists it: static initializers run top to
        /// bottom, and a parser declared before this field would capture null in its shared-set
        /// array.
        /// </summary>
        private static readonly CommandLineParser ManagementServerParsers =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.TsmId,
                CliOption.TsmClientOwnerName,
                CliOption.TsmClientOwnerPassword,
                CliOption.EncryptedTsmClientOwnerPassword,
                CliOption.TsmConfigFile,
                CliOption.TsmHighLevel,
                CliOption.TsmLowLevel,
                CliOption.TsmManagementClass,
                CliOption.TsmTcpServerAddress,
                CliOption.TsmTcpPort);

        #endregion

        #region CLI Parsers

        /// <summary>
        /// Backup uses the array form of the constructor: its own token list, followed by all three
        /// shared sets, so SQL login, Windows/prompt and TSM options come from those sets rather
        /// than being repeated here.
        /// </summary>
        public static readonly CommandLineParser Backup =
           new CommandLineParser(DefaultArgumentIndicator, false,
               new CommandLineArgumentToken[] {
               CliOption.BackupAction,
               CliOption.FailOnMirrorError,
               CliOption.AdditionalBackupFile,
               CliOption.ArgsFile,
               CliOption.BackupDescription,
               CliOption.BackupFile,
               CliOption.BackupName,
               CliOption.BackupType,
               CliOption.Checksum,
               CliOption.CompressionLevel,
               CliOption.ContinueAfterError,
               CliOption.CopyOnly,
               CliOption.DatabaseFileGroup,
               CliOption.DatabaseFilename,
               CliOption.Delete,
               CliOption.DeleteMirror,
               CliOption.EncryptedBackupPassword,
               CliOption.EncryptionType,
               CliOption.Exclude,
               CliOption.IncludeLogins,
               CliOption.Init,
               CliOption.InstanceName,
               CliOption.MailTo,
               CliOption.ManagementServer,
               CliOption.MaxTransferSize,
               CliOption.MirrorFile,
               CliOption.NoBanner,
               CliOption.NoSkip,
               CliOption.NoStatus,
               CliOption.NoTruncate,
               CliOption.NoWait,
               CliOption.NoWrite,
               CliOption.NumBuffers,
               CliOption.Olr,
               CliOption.Overwrite,
               CliOption.Password,
               CliOption.ReadWriteFileGroups,
               CliOption.RecoveryMode,
               CliOption.RetryWrites,
               CliOption.Server,
               CliOption.Stat,
               CliOption.Threads,
               CliOption.TransferBlockSize,
               CliOption.UndoFile,
               CliOption.VDB,
               CliOption.Verbose,
               CliOption.Verify,
               CliOption.Policy
               },
               new[] { BaseParsers, AuthenticationAndMessagingParsers, ManagementServerParsers }
           );

        /// <summary>
        /// Restore draws on the same three shared sets as Backup, but its own list adds
        /// restore-only options such as Move, Replace, StopAt and the mark options, and uses
        /// EncryptedRestorePassword instead of EncryptedBackupPassword.
        /// </summary>
        public static readonly CommandLineParser Restore =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.RestoreAction,
                CliOption.AdditionalBackupFile,
                CliOption.After,
                CliOption.ArgsFile,
                CliOption.BackupFile,
                CliOption.BackupSet,
                CliOption.BackupType,
                CliOption.ContinueAfterError,
                CliOption.DatabaseFilename,
                CliOption.DisconnectUsers,
                CliOption.EncryptedRestorePassword,
                CliOption.EncryptionType,
                CliOption.IncludeLogins,
                CliOption.InstanceName,
                CliOption.KeepReplication,
                CliOption.MailTo,
                CliOption.ManagementServer,
                CliOption.Move,
                CliOption.NoBanner,
                CliOption.NoStatus,
                CliOption.Instant,
                CliOption.Password,
                CliOption.Policy,
                CliOption.RecoveryMode,
                CliOption.Replace,
                CliOption.RetryReads,
                CliOption.Server,
                CliOption.StopAt,
                CliOption.StopAtMark,
                CliOption.StopBeforeMark,
                CliOption.Threads,
                CliOption.UndoFile
                },
                new[] { BaseParsers, AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        /// <summary>
        /// Verify's own list is a subset of Restore's without the options that change the target
        /// database (Move, Replace, RecoveryMode, DisconnectUsers and similar), and it keeps the
        /// same three shared sets.
        /// </summary>
        public static readonly CommandLineParser Verify =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.VerifyAction,
                CliOption.AdditionalBackupFile,
                CliOption.ArgsFile,
                CliOption.BackupFile,
                CliOption.BackupSet,
                CliOption.BackupType,
                CliOption.ContinueAfterError,
                CliOption.DatabaseFilename,
                CliOption.EncryptedRestorePassword,
                CliOption.EncryptionType,
                CliOption.InstanceName,
                CliOption.MailTo,
                CliOption.ManagementServer,
                CliOption.NoBanner,
                CliOption.NoStatus,
                CliOption.Password,
                CliOption.RetryReads,
                CliOption.Server,
                CliOption.Threads
                },
                new[] { BaseParsers, AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        /// <summary>
        /// Null, so TryGetParser("ObjectRestore") finds this field by name, casts null, and returns
        /// false with parser set to null.
        /// </summary>
        public static readonly CommandLineParser ObjectRestore = null;

        public static readonly CommandLineParser ObjectList = null;

        /// <summary>
        /// This parser and the next three (ListBackupSets, RestoreFileListOnly, RestoreHeaderOnly)
        /// have the same shape: action token, BackupSet and NoBanner, plus the authentication and
        /// TSM sets, but not BaseParsers, so no SQL login options.
        /// </summary>
        public static readonly CommandLineParser ListDatabaseFiles =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.ListDatabaseFilesAction,
                CliOption.BackupSet,
                CliOption.NoBanner
                },
                new[] { AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        public static readonly CommandLineParser ListBackupSets =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.ListBackupSetsAction,
                CliOption.BackupSet,
                CliOption.NoBanner
                },
                new[] { AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        public static readonly CommandLineParser RestoreFileListOnly =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.RestoreFileListOnlyAction,
                CliOption.BackupSet,
                CliOption.NoBanner
                },
                new[] { AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        public static readonly CommandLineParser RestoreHeaderOnly =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.RestoreHeaderOnlyAction,
                CliOption.BackupSet,
                CliOption.NoBanner
                },
                new[] { AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        /// <summary>
        /// Browse and Expire take only the TSM set. Expire therefore lists NoPrompt itself, since
        /// the set that otherwise supplies it is not included.
        /// </summary>
        public static readonly CommandLineParser Browse =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.BrowseAction,
                CliOption.TsmIncludeInactive,
                CliOption.NoBanner
                },
                new[] { ManagementServerParsers }
            );

        public static readonly CommandLineParser Expire =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.ExpireAction,
                CliOption.Age,
                CliOption.NoBanner,
                CliOption.NoPrompt
                },
                new[] { ManagementServerParsers }
            );

        /// <summary>
        /// Delete takes only the authentication set, so NoPrompt arrives twice: once in its own
        /// list and once through AuthenticationAndMessagingParsers.
        /// </summary>
        public static readonly CommandLineParser Delete =
           new CommandLineParser(DefaultArgumentIndicator, false,
               new CommandLineArgumentToken[] {
               CliOption.DeleteAction,
               CliOption.Age,
               CliOption.IncludeSubdirs,
               CliOption.NoBanner,
               CliOption.NoPrompt
               },
               new[] { AuthenticationAndMessagingParsers }
           );

        /// <summary>
        /// This and the four Encrypt*Password parsers use the params constructor with no shared
        /// sets, so they accept only the tokens listed directly.
        /// </summary>
        public static readonly CommandLineParser License =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.LicenseAction,
                CliOption.ForceLocal,
                CliOption.NoBanner
            );

        public static readonly CommandLineParser EncryptBackupPassword =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.EncryptBackupPasswordAction,
                CliOption.NoBanner
            );

        public static readonly CommandLineParser EncryptRestorePassword =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.EncryptRestorePasswordAction,
                CliOption.NoBanner
            );
        public static readonly CommandLineParser EncryptSqlPassword =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.EncryptSqlPasswordAction,
                CliOption.NoBanner
            );

        public static readonly CommandLineParser EncryptWindowsPassword =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.EncryptWindowsPasswordAction,
                CliOption.NoBanner
            );

        /// <summary>
        /// The only parser here that sets IgnoreInvalidArguments; the object initializer assigns it
        /// after the constructor has run.
        /// </summary>
        public static readonly CommandLineParser Help =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.HelpAction
            ) { IgnoreInvalidArguments = true };

        public static readonly CommandLineParser Extract =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.ExtractAction,
                CliOption.Dump,
                CliOption.TargetBackupFile,
                CliOption.NoBanner
                },
                new[] { ManagementServerParsers, AuthenticationAndMessagingParsers }
            );

        /// <summary>
        /// InstallXsp pairs the authentication set with BaseParsers but not the TSM set, so SQL and
        /// Windows credentials are accepted while TSM options are not.
        /// </summary>
        public static readonly CommandLineParser InstallXsp =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.InstallXspAction,
                CliOption.InstanceName,
                CliOption.Server,
                CliOption.Remove,
                CliOption.HideWindow,
                CliOption.NoBanner
                },
                new[] { AuthenticationAndMessagingParsers, BaseParsers }
            );

        /// <summary>
        /// InstallerConfig lists SecurityModel, SqlUsername and SqlPassword directly instead of
        /// using BaseParsers, so EncryptedSqlPassword is not among its options.
        /// </summary>
        public static readonly CommandLineParser InstallerConfig =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.InstallerConfigAction,
                CliOption.HideWindow,
                CliOption.NoPrompt,
                CliOption.NoBanner,
                CliOption.SecurityModel,
                CliOption.SqlUsername,
                CliOption.SqlPassword,
                CliOption.InstanceName,
                CliOption.DatabaseName
            );

        /// <summary>
        /// LogShipBackup and LogShipRestore use BackupLocation and DatabaseName rather than
        /// BackupFile and the Server option, and take BaseParsers with the authentication set but
        /// not the TSM set.
        /// </summary>
        public static readonly CommandLineParser LogShipBackup =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.LogShipBackupAction,
                CliOption.BackupLocation,
                CliOption.CompressionLevel,
                CliOption.DatabaseName,
                CliOption.Delete,
                CliOption.EncryptedBackupPassword,
                CliOption.EncryptionType,
                CliOption.InstanceName,
                CliOption.MailTo,
                CliOption.Policy,
                CliOption.Threads,
                CliOption.RetryWrites
                },
                new[] { BaseParsers, AuthenticationAndMessagingParsers }
            );


        public static readonly CommandLineParser LogShipRestore =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.LogShipRestoreAction,
                CliOption.DisconnectUsers,
                CliOption.BackupLocation,
                CliOption.DatabaseName,
                CliOption.EncryptedRestorePassword,
                CliOption.InstanceName,
                CliOption.LoadDelay,
                CliOption.MailTo,
                CliOption.Move,
                CliOption.Policy,
                CliOption.RecoveryMode,
                CliOption.Threads,
                CliOption.UndoFile
                },
                new[] { BaseParsers, AuthenticationAndMessagingParsers }
            );

        /// <summary>
        /// RestoreLast combines BackupLocation with BackupFile and LoadDelay, and takes all three
        /// shared sets like Restore.
        /// </summary>
        public static readonly CommandLineParser RestoreLast =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.RestoreLastAction,
                CliOption.ArgsFile,
                CliOption.BackupLocation,
                CliOption.BackupFile,
                CliOption.ContinueAfterError,
                CliOption.DatabaseName,
                CliOption.DisconnectUsers,
                CliOption.EncryptedRestorePassword,
                CliOption.EncryptionType,
                CliOption.IncludeLogins,
                CliOption.InstanceName,
                CliOption.Instant,
                CliOption.KeepReplication,
                CliOption.LoadDelay,
                CliOption.MailTo,
                CliOption.Move,
                CliOption.Password,
                CliOption.Policy,
                CliOption.RecoveryMode,
                CliOption.Replace,
                CliOption.RetryReads,
                CliOption.Threads,
                CliOption.UndoFile
                },
                new[] { BaseParsers, AuthenticationAndMessagingParsers, ManagementServerParsers }
            );

        /// <summary>
        /// InstantRestore lists ManagementServer and adds Diff and Log, but its shared sets are
        /// BaseParsers and the authentication set only, so the individual Tsm* options are not part
        /// of it.
        /// </summary>
        public static readonly CommandLineParser InstantRestore =
            new CommandLineParser(DefaultArgumentIndicator, false,
                new CommandLineArgumentToken[] {
                CliOption.InstantRestoreAction,
                CliOption.AdditionalBackupFile,
                CliOption.After,
                CliOption.ArgsFile,
                CliOption.BackupFile,
                CliOption.BackupSet,
                CliOption.ContinueAfterError,
                CliOption.DatabaseFilename,
                CliOption.Diff,
                CliOption.DisconnectUsers,
                CliOption.EncryptedRestorePassword,
                CliOption.EncryptionType,
                CliOption.IncludeLogins,
                CliOption.InstanceName,
                CliOption.KeepReplication,
                CliOption.Log,
                CliOption.MailTo,
                CliOption.ManagementServer,
                CliOption.Move,
                CliOption.NoBanner,
                CliOption.NoStatus,
                CliOption.Password,
                CliOption.Policy,
                CliOption.RecoveryMode,
                CliOption.Replace,
                CliOption.RetryReads,
                CliOption.Server,
                CliOption.StopAt,
                CliOption.StopAtMark,
                CliOption.StopBeforeMark,
                CliOption.Threads,
                CliOption.UndoFile
                },
                new[] { BaseParsers, AuthenticationAndMessagingParsers }
            );

        /// <summary>
        /// Null, like ObjectRestore and ObjectList: the name "Config" is matched by TryGetParser,
        /// which then returns false.
        /// </summary>
        public static readonly CommandLineParser Config = null;

        /// <summary>
        /// List, EnableIr and FileInfo are built with the params constructor only, so they take no
        /// shared sets; FileInfo names the Windows credential options itself.
        /// </summary>
        public static readonly CommandLineParser List =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.ListAction,
                CliOption.ArgsFile,
                CliOption.InstanceName,
                CliOption.Server
            );

        public static readonly CommandLineParser EnableIr =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.EnableIrAction,
                CliOption.ArgsFile,
                CliOption.Server
            );

        public static readonly CommandLineParser FileInfo =
            new CommandLineParser(DefaultArgumentIndicator, false,
                CliOption.FileInfoAction,
                CliOption.ArgsFile,
                CliOption.InstanceName,
                CliOption.Server,
                CliOption.WindowsPassword,
                CliOption.WindowsUsername
            );
        #endregion

        #region Methods

        /// <summary>
        /// Matches actionName case-insensitively against the names of the public static
        /// CommandLineParser fields of this class and returns that field's value. For example,
        /// "restore" or "RESTORE" yields the Restore parser and true. "ObjectRestore" matches a
        /// null field and yields false, and an unknown name such as "foo" also yields false; in
        /// both failure cases parser is null.
        /// </summary>
        public static bool TryGetParser(string actionName, out CommandLineParser parser)
        {
            // Public and static binding flags together exclude the private shared sets, the
            // private constant and any instance members, so only the action parsers are
            // candidates.
            var fields = typeof(CliParsers).GetFields(System.Reflection.BindingFlags.Static
                                                      | System.Reflection.BindingFlags.Public);

            foreach (var field in fields)
            {
                // The type check skips other public static fields. The name comparison follows the
                // current culture's case rules, so "listbackupsets" and "ListBackupSets" are
                // treated as equal.
                if (field.FieldType == typeof(CommandLineParser)
                    && field.Name.Equals(actionName, StringComparison.CurrentCultureIgnoreCase))
                {
                    // GetValue(null) is used because the fields are static; the search stops at
                    // the first name match, so a null field ends the lookup instead of moving on
                    // to another field.
                    parser = field.GetValue(null) as CommandLineParser;
                    // Success depends on the field's value and not only on the name match, which
                    // is how the null-valued action fields report false.
                    return parser != null;
                }
            }

            // Reached only when no public CommandLineParser field has a matching name; the out
            // parameter must still be assigned before returning.
            parser = null;
            return false;
        }

        #endregion
    }
}
