/*
 * Builds T-SQL batches that call extended stored procedures in master for backup, restore, verify
 * and instant restore. Each procedure's result lands in @ResultCode. Every public GetScript
 * declares that variable once at the top of the batch. For each operation, a CommandLineBuilder
 * with the Tsql formatter renders an EXEC statement, which is followed by a check that raises an
 * error when the code is nonzero. Database and file arguments are added here, operation-specific
 * ones come from CliScriptGenerator, the caller's extra arguments are appended, and unsupported
 * arguments are removed last.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    public class TsqlScriptGenerator : IScriptGenerator
    {
        private const string BACKUP = "EXEC @ResultCode = [master].[dbo].[xp_ss_backup]";
        private const string RESTORE = "EXEC @ResultCode = [master].[dbo].[xp_ss_restore]";
        private const string VERIFY = "EXEC @ResultCode = [master].[dbo].[xp_ss_verify]";
        private const string OBJECTRESTORE = "EXEC @ResultCode = [master].[dbo].[xp_ss_objectrestore]";
        private const string INSTANTRESTORE = "EXEC @ResultCode = [master].[dbo].[xp_ss_instantrestore]";
        /// <summary>
        /// Declared only once per batch, because redeclaring a variable in the same T-SQL batch is
        /// an error; multi-operation scripts reuse this single declaration for every EXEC.
        /// </summary>
        private const string DECLARE = "DECLARE @ResultCode\tINT";
        /// <summary>
        /// Placed after every EXEC, this raises a severity 16 user error when the preceding
        /// procedure returned a nonzero code.
        /// </summary>
        private const string RETURN = "IF(@ResultCode != 0)\r\n\tRAISERROR('One or more operations failed to complete.', 16, 1);";

        private static readonly CommandLineArgumentToken database = new CommandLineArgumentToken("@database", int.MaxValue, 1, int.MaxValue);
        private static readonly CommandLineArgumentToken filename = new CommandLineArgumentToken("@filename", 1, 0, 1);
        private static readonly CommandLineArgumentToken objectname = new CommandLineArgumentToken("@objectname", 1, 1, 1);
        private static readonly CommandLineArgumentToken targetdatabase = new CommandLineArgumentToken("@targetdatabase", 1, 1, 1);
        private static readonly CommandLineArgumentToken newtable = new CommandLineArgumentToken("@newtable", 1, 1, 1);
        private static readonly CommandLineArgumentToken truncateonly = new CommandLineArgumentToken("@truncateonly");

        private bool allowExtendedServerNames;
        /// <summary>
        /// Extra arguments appended to every generated EXEC after the operation's own arguments and
        /// before unsupported ones are filtered out; callers fill it through the read-only
        /// property.
        /// </summary>
        private readonly CommandLineArgumentCollection manditoryArguments = new CommandLineArgumentCollection();
        private Version cliVersion = SQLsafeVersion.Current;

        public TsqlScriptGenerator() { }

        public TsqlScriptGenerator(bool allowExtendedServerNames)
        {
            this.allowExtendedServerNames = allowExtendedServerNames;
        }

        public bool AllowExtendedServerNames
        {
            get { return allowExtendedServerNames; }
            set { allowExtendedServerNames = value; }
        }

        public CommandLineArgumentCollection ManditoryArguments
        {
            get { return manditoryArguments; }
        }

        public Version CliVersion
        {
            get { return cliVersion; }
            // Assigning null falls back to the current version, so the property never returns
            // null.
            set { cliVersion = (value ?? SQLsafeVersion.Current); }
        }

        /// <summary>
        /// With an empty configs array the result is only the DECLARE line. Each backup is rendered
        /// without include or exclude lists, so each config must carry its own DatabaseName.
        /// addDeclare is false so the single DECLARE at the top serves every statement.
        /// </summary>
        public string GetScript(params BackupOperationConfig[] configs)
        {
            StringBuilder script = new StringBuilder();
            script.AppendLine(DECLARE);

            foreach (BackupOperationConfig config in configs)
            {
                script.AppendLine();

                script.AppendLine(GetScript(config, null, null, false));
                script.AppendLine();
                script.AppendLine(RETURN);
            }

            return script.ToString();
        }

        public string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases)
        {
            return GetScript(config, includeDatabases, excludeDatabases, true);
        }

        /// <summary>
        /// When addDeclare is true the statement gets its own DECLARE and result check, forming a
        /// standalone script; when false only the bare EXEC text is returned.
        /// </summary>
        private string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases, bool addDeclare)
        {
            CommandLineBuilder commandLine = new CommandLineBuilder(BACKUP);
            commandLine.Formatter = CommandLineArgumentFormatters.Tsql;

            // A non-empty include list replaces config.DatabaseName entirely; the config's name is
            // required only when the list is null or empty.
            if (includeDatabases != null && includeDatabases.Count > 0)
            {
                commandLine.Arguments.Add(database).Values.AddRange(includeDatabases);
            }
            else
            {
                if (string.IsNullOrEmpty(config.DatabaseName))
                {
                    throw new InvalidOperationException("DatabaseName cannot be null or empty.");
                }

                commandLine.Arguments.Add(database).Value = config.DatabaseName;
            }

            // A truncate-only backup gets the bare flag instead of any @filename.
            if (config.BackupLogTruncateOnly)
            {
                commandLine.Arguments.Add(truncateonly);
            }
            else
            {
                // Only File storage, and Tape through the TSM provider, produce @filename. A Tape
                // config with provider TSM gets the literal TSM as its value, not a path. Other
                // tape providers and other storage types emit no @filename.
                switch (config.StorageType)
                {
                    case StorageDevice.File:
                        commandLine.Arguments.Add(filename).Value = config.BackupFilename;
                        break;
                    case StorageDevice.Tape:
                        switch (config.StorageProvider)
                        {
                            case StorageDeviceProvider.TSM:
                                commandLine.Arguments.Add(filename).Value = "TSM";
                                break;
                        }
                        break;
                }
            }

            CliScriptGenerator.AddBackupArguments(config, commandLine, this);

            if (excludeDatabases != null && excludeDatabases.Count > 0)
            {
                commandLine.Arguments.Add(CliOption.Exclude).Values.AddRange(excludeDatabases);
            }

            // These are appended before RemoveUnsupportedArguments runs, so the filter also sees
            // the caller's extra arguments.
            commandLine.Arguments.AddRange(ManditoryArguments);

            CliScriptGenerator.RemoveUnsupportedArguments(commandLine, this);
            if (addDeclare)
            {
                StringBuilder script = new StringBuilder();
                script.AppendLine(DECLARE);
                script.AppendLine();
                // TrimEnd drops any commas left at the end of the formatted argument list, so the
                // EXEC ends on its last value.
                script.AppendLine(commandLine.ToString().TrimEnd(','));
                script.AppendLine();
                script.AppendLine(RETURN);
                return script.ToString();
            }
            else
            {
                return commandLine.ToString().TrimEnd(',');
            }
        }

        /// <summary>
        /// Uses the same layout as the backup batch: the verb comes from GetVerb and the argument
        /// set from the config's runtime type. A config without a DatabaseName throws partway
        /// through the loop, and the text built so far is discarded.
        /// </summary>
        public string GetScript(params RestoreOperationConfig[] configs)
        {
            StringBuilder script = new StringBuilder();
            script.AppendLine(DECLARE);

            foreach (RestoreOperationConfig config in configs)
            {
                CommandLineBuilder commandLine = new CommandLineBuilder(GetVerb(config));
                commandLine.Formatter = CommandLineArgumentFormatters.Tsql;

                if (string.IsNullOrEmpty(config.DatabaseName))
                {
                    throw new InvalidOperationException("DatabaseName cannot be null or empty.");
                }

                commandLine.Arguments.Add(database).Value = config.DatabaseName;

                switch (config.StorageType)
                {
                    case StorageDevice.File:
                        commandLine.Arguments.Add(filename).Value = config.BackupFilename;
                        break;
                    case StorageDevice.Tape:
                        switch (config.StorageProvider)
                        {
                            case StorageDeviceProvider.TSM:
                                commandLine.Arguments.Add(filename).Value = "TSM";
                                break;
                        }
                        break;
                }

                // Runtime type checks pick the argument helper; a config that is neither a verify
                // nor an instant-restore type gets the plain restore arguments.
                if (config is VerifyOperationConfig)
                {
                    CliScriptGenerator.AddVerifyArguments((VerifyOperationConfig)config, commandLine, this);
                }
                else if (config is InstantRestoreOperationConfig)
                {
                    CliScriptGenerator.AddInstantRestoreArguments((InstantRestoreOperationConfig)config, commandLine, this);
                }
                else
                {
                    CliScriptGenerator.AddRestoreArguments(config, commandLine, this);
                }

                commandLine.Arguments.AddRange(ManditoryArguments);

                CliScriptGenerator.RemoveUnsupportedArguments(commandLine, this);

                script.AppendLine();
                script.AppendLine(commandLine.ToString().TrimEnd(','));
                script.AppendLine();
                script.AppendLine(RETURN);
            }

            return script.ToString();
        }

        /// <summary>
        /// Verify is tested before the instant-restore flag, so a Verify operation takes VERIFY
        /// even if that flag is set; everything else falls through to RESTORE.
        /// </summary>
        private string GetVerb(RestoreOperationConfig config)
        {
            if (config.OperationType == OperationType.Verify)
            {
                return VERIFY;
            }
            else if (config.IsInstantRestoreOperation)
            {
                return INSTANTRESTORE;
            }
            else
            {
                return RESTORE;
            }
        }
    }
}
