using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Infrastructure.NetworkBrowser.Browsers;
using Melretro.SQLsafe.Shared.Application.CommandLine.Output;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// Validates command-line arguments given to SQLsafe.exe.
    /// </summary>
    public sealed partial class CliValidator
    {
        #region Constants

        /// <summary>
        /// Shared zero-length result returned by the single-value checks when a value passes, so a
        /// passing check allocates nothing. Callers only read it through AddRange, and it must
        /// never be written to because every caller receives the same array.
        /// </summary>
        private static readonly string[] emptyList = new string[0];
        private readonly CommandLineArgumentCollection args;

        #endregion

        #region Constructors

        /// <summary>
        /// Instantiate a new instance of the CliValidator class.
        /// </summary>
        /// <param name="args">The CommandLineArgumentCollection to validate.</param>
        /// <exception cref="InvalidOperationException">Thrown when the object cannot be initialized due to invalid conditions or inputs.</exception>
        public CliValidator(CommandLineArgumentCollection args)
        {
            // The null check has to come before the field is stored; every later lookup in
            // Validate and its helpers goes through this collection, and none of them re-check it.
            ArgumentHelper.AssertNotNull(args, "args");

            this.args = args;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Validates a supplied args and returns a value indicating if the are
        /// valid. Messages will contain a list of problems when the return value
        /// is false.
        /// </summary>
        /// <remarks>
        /// This method calls the instance, Validate method with the collection
        /// passed to this method, though the CliValidator must be constructed from
        /// that same collection. The purpose of this method is convenience.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Thrown when null is supplied for the args.</exception>
        public static bool Validate(CommandLineArgumentCollection args, out string[] messages)
        {
            // The instance built here is used for this one call and then dropped. The messages
            // come back through the out parameter and the return value is true only when no
            // message was produced.
            return new CliValidator(args).Validate(out messages);
        }

        /// <summary>
        /// This method performs validation of options.  It looks at the values of the
        /// options to see what is valid parameters for a given option.  It does not see
        /// if all the options are there or are compatible.
        /// </summary>
        private bool Validate(out string[] result)
        {
            // All checks add to this one list and none of them returns early, so a single run
            // reports every problem found rather than only the first. The order of the messages
            // follows the order of the checks below.
            List<string> messages = new List<string>();

            args.ProcessAll(
                CliOption.After,
                delegate(CommandLineArgument option)
                {
                    // The trimmed value is written back into the argument, so later readers see it
                    // without surrounding spaces. Because the Value setter ignores an empty
                    // string, an all-blank value is left as it was rather than emptied; it then
                    // fails the date parse anyway.
                    option.Value = option.Value.Trim();
                    DateTime temp;
                    // This parse uses the current culture, so a date such as 03/04/2020 passes
                    // here but may stand for different days on machines with different regional
                    // settings.
                    if (!DateTime.TryParse(option.Value, out temp))
                        messages.Add("The CLI value given for the (-After) option must be a valid date time.");
                });

            args.ProcessAll(
                CliOption.Age,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeDate(arg));
                });

            args.ProcessAll(
                CliOption.BackupType,
                delegate(CommandLineArgument arg)
                {
                    // Each allowed choice is an array of accepted spellings. A wrong value gets
                    // one message that lists only the first spelling of each choice.
                    messages.AddRange(GetMessages_MustBe(arg, CliOption.BackupType_FULL, CliOption.BackupType_NATIVE, CliOption.BackupType_DIFFERENTIAL, CliOption.BackupType_LOG));
                });

            messages.AddRange(GetDatabaseOptionsMessages_Backup());

            args.ProcessAll(
                CliOption.BackupSet,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeUlongWithValue(arg));
                });

            args.ProcessAll(
                CliOption.CompressionLevel,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBe(arg, CliOption.CompressionLevel_Normal, CliOption.CompressionLevel_Product));
                });

            // Delete and DeleteMirror are held to the same rule, so one delegate serves both and
            // the message names whichever option failed.
            Action<CommandLineArgument> deleteAction =
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeDate(arg));
                };
            args.ProcessAll(CliOption.Delete, deleteAction);
            args.ProcessAll(CliOption.DeleteMirror, deleteAction);

            // If DeleteMirror is specified (ignoring case), then a -MirrorFile is required.
            messages.AddRange(GetMessages_MustHaveOneOf(CliOption.DeleteMirror, CliValidator.ValueMatchMode.Nowhere, null, false, false, CliOption.MirrorFile));

            args.ProcessAll(
                CliOption.EnableIrAction,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBe(arg, CliOption.EnableIrAction_True, CliOption.EnableIrAction_False));
                });

            args.ProcessAll(
                CliOption.EncryptionType,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBe(arg, CliOption.EncryptionType_Sqlsafe, CliOption.EncryptionType_BackupEncryption));
                });

            args.ProcessAll(
                CliOption.EncryptedBackupPassword,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeOfMinLength(arg, CliOption.PasswordMinLength));
                });

            args.ProcessAll(
                CliOption.EncryptedRestorePassword,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeOfMinLength(arg, CliOption.PasswordMinLength));
                });

            args.ProcessAll(
                CliOption.EncryptedSqlPassword,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeOfMinLength(arg, CliOption.PasswordMinLength));
                });

            args.ProcessAll(
                CliOption.EncryptedWindowsPassword,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeOfMinLength(arg, CliOption.PasswordMinLength));
                });

            args.ProcessAll(
                CliOption.EncryptedTsmClientOwnerPassword,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeOfMinLength(arg, CliOption.PasswordMinLength));
                });

            // If HideWindow is specified, NoPrompt is required.
            messages.AddRange(GetMessages_MustHaveOneOf(CliOption.HideWindow, CliValidator.ValueMatchMode.Nowhere, null, false, false, CliOption.NoPrompt));

            // Only the first IncludeLogins occurrence is checked; later repeats of it are never
            // checked at all. NoTruncate below works the same way.
            args.ProcessFirst(
                CliOption.IncludeLogins,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeTrueOrFalse(arg));
                });

            args.ProcessAll(
                CliOption.LoadDelay,
                delegate(CommandLineArgument arg)
                {
                    // A value that does not parse leaves the number at 0, so text such as "abc"
                    // and values of 0 or below all give the same "positive number" message.
                    messages.AddRange(GetMessages_MustBeIntWithValue(arg));
                });

            args.ProcessFirst(
                CliOption.NoTruncate,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeTrueOrFalse(arg));
                });

            args.ProcessFirst(
                CliOption.MirrorFile,
                delegate(CommandLineArgument arg)
                {
                });

            args.ProcessAll(
                CliOption.Policy,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeGuid(arg));
                });

            args.ProcessAll(
                CliOption.RecoveryMode,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBe(
                        arg,
                        CliOption.RecoveryMode_Recovery,
                        CliOption.RecoveryMode_NoRecovery,
                        CliOption.RecoveryMode_Standby));
                });

            // If RecoveryMode Standby is specified, then an -UndoFile is required.
            messages.AddRange(GetMessages_MustHaveOneOf(CliOption.RecoveryMode, CliValidator.ValueMatchMode.First, CliOption.RecoveryMode_Standby, true, false, CliOption.UndoFile));

            args.ProcessAll(
                CliOption.RetryWrites,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeTrueOrFalse(arg));
                });

            args.ProcessAll(
                CliOption.SecurityModel,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBe(arg, CliOption.SecurityModel_Default, CliOption.SecurityModel_User));
                });

            // The user-name and password dependencies are skipped whenever InstallerConfigAction
            // is present; every other check still runs.
            if(!args.Contains(CliOption.InstallerConfigAction))
            {
                // If SecurityModel User is specified, then UserName is required.
                messages.AddRange(GetMessages_MustHaveOneOf(CliOption.SecurityModel, CliValidator.ValueMatchMode.First, CliOption.SecurityModel_User, true, false, CliOption.SqlUsername));

                // If User Name is specified, then UserPassword or EncryptedUserPassword is required.
                messages.AddRange(GetMessages_MustHaveOneOf(CliOption.SqlUsername, CliValidator.ValueMatchMode.Nowhere, null, true, true, CliOption.SqlPassword, CliOption.EncryptedSqlPassword));
            }

            args.ProcessAll(
                CliOption.Server,
                delegate(CommandLineArgument arg)
                {
                    try
                    {
                        // ReplaceLocalhost may change this argument in place before the
                        // availability-group lookup reads arg.Value, so these two lines must stay
                        // in this order.
                        args.ReplaceLocalhost(arg);
                        if (args.Contains(CliOption.UseSqlAo))
                        {
                            // The lookup runs only when UseSqlAo is present and is repeated for
                            // every Server argument. A null result means the named server is
                            // neither a group server nor a listener.
                            AGInfo agInfo = GetAGInformation(arg.Value);
                            if (agInfo == null )
                            {
                                messages.Add("The AvailabilityGroup option (-AO) was given, but the SQL Server instance specificed with -S is not a valid group server or a valid availability group listener."); 
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure during replacement or lookup is traced and adds no message,
                        // so an exception here never makes Validate return false.
                        Trace.Error("Failed to validate or replace localhost instances passed as an argument.", e);
                    }
                });
             args.ProcessAll(
                CliOption.StopAt,
                delegate(CommandLineArgument arg)
                {
                    // Replacing 'T' with a space turns an ISO-style value such as 2020-01-02T03:04
                    // into 2020-01-02 03:04, so the three parses below see it in the same form.
                    // The Replace runs on the whole string, so every 'T' in it is changed, not
                    // only the date-time separator.
                    arg.Value = arg.Value.Trim().Replace('T', ' ');

                    DateTime stopAt;
                    // The parses are tried from least to most general. The current culture goes
                    // first so the local format wins; then invariant culture read as local time;
                    // then invariant culture read as UTC. A message is added only if all three
                    // fail.
                    if (!DateTime.TryParse(arg.Value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out stopAt))
                        if (!DateTime.TryParse(arg.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out stopAt))
                            if (!DateTime.TryParse(arg.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out stopAt))
                                messages.Add("StopAt must be defined using a valid date format.  (The format may vary depending on your locale.)  StopAt is optional.");
                });

            args.ProcessAll(
                CliOption.Threads,
                delegate(CommandLineArgument arg)
                {
                    int temp;
                    // This check accepts zero and negative thread counts; it only requires that
                    // the value parses as an int.
                    if (!int.TryParse(arg.Value, out temp))
                        messages.Add("The CLI value given for the (-Threads) option must be an int.");
                });

            // The TSM rules are added after the Threads check, so their messages appear at that
            // point in the list.
            messages.AddRange(GetTsmMessages());

            args.ProcessAll(
                CliOption.VDB,
                delegate(CommandLineArgument arg)
                {
                    // The rule is evaluated once for each VDB occurrence, so a VDB given twice can
                    // report the same problem twice.
                    messages.AddRange(GetMessages_MustUse_If(
                        CliOption.VDB, CliOption.BackupAction, CliOption.RestoreAction));
                });

            // If Windows User Name is specified, then Windows User Password or Encrypted Windows User password is required.
            messages.AddRange(GetMessages_MustHaveOneOf(CliOption.WindowsUsername, CliValidator.ValueMatchMode.Nowhere, null, true, true, CliOption.WindowsPassword, CliOption.EncryptedWindowsPassword));

            // Password is checked last, so any message about it comes after all the others.
            args.ProcessAll(
                CliOption.Password,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeOfMinLength(arg, CliOption.PasswordMinLength));
                });

            result = messages.ToArray();
            return messages.Count == 0;
        }

        #region Private methods and ilk

        #region Message related

        /// <summary>
        /// Collects the rules for backups held on TSM. The path and conflict checks run only when
        /// the first value of some action option is Tsm. The TsmId, TsmTcpPort and path-length
        /// checks below them run whenever those options are present.
        /// </summary>
        private IList<string> GetTsmMessages()
        {
            List<string> messages = new List<string>();

            // Check TSM options only if options specific to TSM are specified.
            if (HasBackupActionType(CliOption.BackupAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.RestoreAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.VerifyAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.ListBackupSetsAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.ListDatabaseFilesAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.BrowseAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.ExpireAction, CliOption.Tsm, args) ||
                HasBackupActionType(CliOption.ExtractAction, CliOption.Tsm, args))
            {
                // If not doing a TSM Browse or a TSM Action by Id,
                // then TSM high-level and low-level paths are required.
                if (!args.Contains(CliOption.BrowseAction) && !args.Contains(CliOption.TsmId))
                {
                    // A TSM browse and any TSM action given a TsmId do not need the high-level and
                    // low-level paths; every other TSM action needs them.
                    if (!args.Contains(CliOption.TsmHighLevel))
                        messages.Add(GetMissingArgumentMessage(CliOption.TsmHighLevel));

                    // A Delete without a low-level path is allowed, but the high-level path is
                    // still required.
                    if (!args.Contains(CliOption.TsmLowLevel) && !args.Contains(CliOption.Delete))
                        messages.Add(GetMissingArgumentMessage(CliOption.TsmLowLevel));
                }

                // Verify that we don't have incompatible arguments.
                string messageFormat = "{0} cannot be used for TSM operations.";
                // Olr is formatted by its Name, while the two file options below are formatted by
                // the token object itself, so the text of their messages depends on how the token
                // converts to a string.
                if (args.Contains(CliOption.Olr))
                    messages.Add(string.Format(messageFormat, CliOption.Olr.Name));

                if (args.Contains(CliOption.AdditionalBackupFile))
                    messages.Add(string.Format(messageFormat, CliOption.AdditionalBackupFile));

                // For an extract, BackupFile is accepted because it names where the extracted
                // backup goes. For any other TSM action it is rejected.
                if (args.Contains(CliOption.BackupFile) && !args.Contains(CliOption.ExtractAction))
                    messages.Add(string.Format(messageFormat, CliOption.BackupFile));


                // If extracting something from TSM and they specified -BackupFile (outside where they clearly shouldn't)
                // then all is okay. Otherwise, we need a -BackupFile.
                if (!args.Contains(CliOption.BackupFile) && args.Contains(CliOption.ExtractAction))
                    messages.Add(GetMissingArgumentMessage(CliOption.BackupFile));
            }

            args.ProcessAll(
                CliOption.TsmId,
                delegate(CommandLineArgument arg)
            {
                messages.AddRange(GetMessages_MustBeGuid(arg));
            });

            args.ProcessAll(
                CliOption.TsmTcpPort,
                delegate(CommandLineArgument arg)
                {
                    messages.AddRange(GetMessages_MustBeUlong(arg));
                });

            // The two paths together may hold at most 259 characters. For example, 200 + 60 = 260
            // fails and 200 + 59 = 259 passes. The test reads only the first value of each option.
            if (args.Contains(CliOption.TsmHighLevel) &&
                args.Contains(CliOption.TsmLowLevel) &&
                args.GetFirst(CliOption.TsmHighLevel).Value.Length + args.GetFirst(CliOption.TsmLowLevel).Value.Length > 259)
            {
                messages.Add(string.Format("The TSM path length specified by {0} and {1}, cannot exceed 260.",
                    CliOption.TsmHighLevel.Name, CliOption.TsmLowLevel.Name));
            }

            return messages;
        }

        /// <summary>
        /// Runs over the first BackupAction argument but adds no messages, so it always returns an
        /// empty list.
        /// </summary>
        private IList<string> GetDatabaseOptionsMessages_Backup()
        {
            List<string> messages = new List<string>();

            args.ProcessFirst(
                CliOption.BackupAction,
                delegate(CommandLineArgument backupAction)
                {
                    
                });
            return messages;
        }

        private static string GetMissingArgumentMessage(CommandLineArgumentToken token)
        {
            return string.Format("Missing required argument: {0}", token.Name);
        }

        /// <summary>
        /// Get a list of messages that indicates if the required placement of a value and/or its presence given what it requires,
        /// or if anything was placed where it is not wanted. If the IList<T>.Count property is zero, the validation checked out.
        /// </summary>
        /// <param name="dependent">The dependent token.</param>
        /// <param name="valueRequirement">A ValueMatchMode enumeration that specifies which values of the dependent
        /// are checked for a wanted value: the first, the last, or any.</param>
        /// <param name="wantedValues">A list of wanted values. If not specified, the list contains one empty string.</param>
        /// <param name="required">A value indicating if the required tokens must be specified (regardless of the presence of the dependent)
        /// or only if the dependent is specified with an allowed value.</param>
        /// <param name="requiredOr">A value indicating if the specification of any (true) or all (false) required tokens is mandatory.</param>
        /// <param name="requiredTokens">A list of tokens (o token) that must be specified when wanted conditions occur.</param>
        /// <returns>A list of messages that represents the validation status.</returns>
        private IList<string> GetMessages_MustHaveOneOf(
            CommandLineArgumentToken dependent, 
            ValueMatchMode valueRequirement,
            string[] wantedValues,
            bool required, 
            bool requiredOr, 
            params CommandLineArgumentToken[] requiredTokens)
        {
            List<string> messages = new List<string>();

            // With no wanted values, the list holds one empty string. Because the empty string
            // matches every value, any presence of the dependent then triggers the requirement.
            if (wantedValues == null)
                wantedValues = new string[] { string.Empty };

            // When required is true, the direction is reversed as well: each required token that
            // is present needs the dependent to be present too, with a wanted value if one was
            // given.
            if (required)
            {
                // For each required token, add a message if it does not exist.
                foreach (CommandLineArgumentToken requirement in requiredTokens)
                {
                    if (args.Contains(requirement))
                    {
                        CommandLineArgumentCollection dependents = args.GetAll(dependent);
                        if (dependents.Count == 0)
                        {
                            // Something of importance to report: The dependent, which we should have, is missing... again.
                            string valueInUse = (wantedValues.Length > 0) ? wantedValues[0] : null;
                            if (string.IsNullOrEmpty(valueInUse))
                            {
                                messages.Add(string.Format("{0} depends on {1}, which was not specified.", requirement.Name, dependent.Name));
                            }
                            else
                            {
                                messages.Add(string.Format("{0} depends on \"{1} {2}\", which was not specified.", requirement.Name, dependent.Name, valueInUse));
                            }
                        }
                        else
                        {
                            // Check the location of the wanted value.
                            foreach (CommandLineArgument dependentOption in dependents)
                            {
                                string[] values = null;

                                // Which of the values in the dependent should be checked?
                                switch (valueRequirement)
                                {
                                    // The Anywhere, First and Last modes pick which of the
                                    // dependent's values take part in the match. Nowhere matches
                                    // none of these cases, so values stays null and every wanted
                                    // value counts as matched.
                                    case ValueMatchMode.Anywhere:
                                        values = dependentOption.Values.ToArray();
                                        break;
                                    case ValueMatchMode.First:
                                        values = new string[] { dependentOption.Value };
                                        break;
                                    case ValueMatchMode.Last:
                                        if (values.Length > 0)
                                            values = new string[] { dependentOption.Values[dependentOption.Values.Count - 1] };
                                        break;
                                }

                                // Does the supplied dependent contain the required value?
                                bool hasWantedValue = false;
                                foreach (string value in wantedValues)
                                {
                                    // An empty wanted value, or a dependent with no values to
                                    // check, counts as a match. Otherwise, a match means the
                                    // wanted value was found among the chosen values.
                                    if (values != null && values.Length > 0 && !string.IsNullOrEmpty(value))
                                        hasWantedValue = ArgumentHelper.AnyMatch(value, values);
                                    else
                                        hasWantedValue = true;

                                    if (hasWantedValue)
                                        break;
                                }

                                // This second pass runs whatever required is set to; it checks the
                                // forward rule, that a dependent with a wanted value needs the
                                // required tokens.
                                if (!hasWantedValue)
                                {
                                    // Nope. It doesn't, add a message.
                                    // (We don't care if the required argument has a value another than it's name.)
                                    string dependentValue = (wantedValues.Length > 0) ? wantedValues[0].Trim() : null;
                                    if (string.IsNullOrEmpty(dependentValue))
                                    {
                                        messages.Add(string.Format("{0} depends on {1}, which was not specified.", requirement.Name, dependent.Name));
                                    }
                                    else
                                    {
                                        messages.Add(string.Format("{0} depends on \"{1} {2}\", which was not specified.", requirement.Name, dependent.Name, dependentValue));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Does the supplied dependent contain has a wanted value?
            foreach (CommandLineArgument dependentOption in args.GetAll(dependent))
            {
                string[] values = null;

                // Which of the values in the dependent should be checked?
                switch (valueRequirement)
                {
                    case ValueMatchMode.Anywhere:
                        values = dependentOption.Values.ToArray();
                        break;
                    case ValueMatchMode.First:
                        values = new string[] { dependentOption.Value };
                        break;
                    case ValueMatchMode.Last:
                        if (values.Length > 0)
                            values = new string[] { dependentOption.Values[dependentOption.Values.Count - 1] };
                        break;
                }

                // Check each wanted value.
                foreach (string value in wantedValues)
                {
                    // Each wanted value that matches is checked on its own, so a dependent that
                    // matches two wanted values can report the same missing tokens twice.
                    bool hasWantedValue = false;
                    if (values != null && values.Length > 0 && !string.IsNullOrEmpty(value))
                        hasWantedValue = ArgumentHelper.AnyMatch(value, values);
                    else
                        hasWantedValue = true;

                    // Check for required tokens.
                    if (hasWantedValue)
                    {
                        // Is the wanted dependent value (or lack of one) in the collection provided?
                        List<CommandLineArgumentToken> missingRequirements = new List<CommandLineArgumentToken>();
                        foreach (CommandLineArgumentToken requiredOption in requiredTokens)
                        {
                            // Add any required token we did not find in the supplied collection.
                            // (In the next step, we either report all missing, or report it only
                            // if all are missing, depending on the value of requiredOr.)
                            if (!args.Contains(requiredOption))
                                missingRequirements.Add(requiredOption);
                        }

                        // Decide which missing requirements we actually want to report, if any.
                        if (requiredOr)
                        {
                            // With requiredOr, the message is added only when every required token
                            // is missing. The list names them as "A or B" for two tokens and "A,
                            // B, or C" for three or more.
                            if (missingRequirements.Count == requiredTokens.Length)
                            {
                                StringBuilder list = new StringBuilder();
                                for (int i = 0; i < requiredTokens.Length; i++)
                                {
                                    if (i > 0)
                                    {
                                        if (requiredTokens.Length > 2)
                                            list.Append(", ");
                                        else
                                            list.Append(" ");
                                    }

                                    if (requiredTokens.Length > 1 && i == requiredTokens.Length - 1)
                                        list.Append("or ");
                                    // The token is formatted by itself rather than by its Name, so
                                    // the listed text depends on how the token converts to a
                                    // string.
                                    list.AppendFormat("{0}", requiredTokens[i]);
                                }

                                if (string.IsNullOrEmpty(value))
                                {
                                    messages.Add(string.Format("{0} requires {1} which were not specified.", dependent.Name, list.ToString().Trim(new char[] { ' ', ',' })));
                                }
                                else
                                {
                                    messages.Add(string.Format("\"{0} {1}\" requires {2} which were not specified.", dependent.Name, value, list.ToString().TrimEnd(new char[] { ' ', ',' })));
                                }
                            }
                        }
                        else
                        {
                            // Without requiredOr, each missing token gets its own message.
                            foreach (CommandLineArgumentToken requirement in missingRequirements)
                            {
                                if (string.IsNullOrEmpty(value))
                                {
                                    messages.Add(string.Format("{0} requires {1}, which was not specified.", dependent.Name, requirement.Name));
                                }
                                else
                                {
                                    messages.Add(string.Format("\"{0} {1}\" requires {2}, which was not specified.", dependent.Name, value, requirement.Name));
                                }
                            }
                        }
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Get a list of messages that indicates if every argument contains a value that is
        /// a GUID.
        /// </summary>
        private static IList<string> GetMessages_MustBeGuid(CommandLineArgument argument)
        {
            try
            {
                // The Guid constructor throws on malformed text, and that exception is how a bad
                // GUID is detected. Only FormatException is caught, so any other exception from
                // the constructor still reaches the caller.
                new Guid(argument.Value);
                return CliValidator.emptyList;
            }
            catch(FormatException)
            {
                return new string[]{string.Format("Value for {0} must be a GUID.", argument.Name)};
            }
        }

        private static IList<string> GetMessages_MustBeDate(CommandLineArgument argument)
        {
            DateTime temp;
            // The date is parsed with the current culture, so whether a value is accepted depends
            // on the machine's regional settings.
            if (!DateTime.TryParse(argument.Value, out temp))
                return new string[] { string.Format("Value for {0} must be a date.", argument.Name) };

            return CliValidator.emptyList;
        }

        private static IList<string> GetMessages_MustBeUlong(CommandLineArgument argument)
        {
            ulong arg;
            // ulong rejects a leading minus sign and values above the ulong range. Zero passes,
            // even though the message asks for a positive number.
            if (!ulong.TryParse(argument.Value, out arg))
                return new string[] { string.Format("Value for {0} must be a positive number.", argument.Name) };

            return CliValidator.emptyList;
        }

        private static IList<string> GetMessages_MustBeIntWithValue(CommandLineArgument argument)
        {
            int value;
            int.TryParse(argument.Value, out value);
            if (value <= 0)
                return new string[] { string.Format("Value for {0} must be a positive number.", argument.Name) };

            return CliValidator.emptyList;
        }

        private static IList<string> GetMessages_MustBe(CommandLineArgument argument, params string[][] legals)
        {
            bool matchesOption = false;
            foreach (string[] legal in legals)
            {
                if (ArgumentHelper.AnyMatch(argument.Value, legal))
                {
                    matchesOption = true;
                    break;
                }
            }

            if (!matchesOption)
            {
                List<string> options = new List<string>();
                foreach(string[] legal in legals)
                {
                    // Only the first spelling of each choice is listed in the message; the other
                    // accepted spellings stay unlisted.
                    options.Add(legal[0]);
                }
                return new string[]{
                    string.Format("Invalid value given for {0}.  Allowed values are {1}.",
                                  argument.Name, string.Join(", ",options.ToArray()))};
            }

            return CliValidator.emptyList;
        }

        private static IList<string> GetMessages_MustBeTrueOrFalse(CommandLineArgument argument)
        {
            try
            {
                // Convert.ToBoolean accepts only "true" or "false", ignoring case and surrounding
                // white space. Any other text, including an empty string, throws FormatException.
                Convert.ToBoolean(argument.Value);
                return CliValidator.emptyList;
            }
            catch (FormatException)
            {
                return new string[] { string.Format("Value for {0} must be 'true' or 'false'.", argument.Name) };
            }
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Check if the first instance of the specified action argument matches the
        /// specified action case-insensitively.
        /// </summary>
        /// <param name="token">The option to look for and evaluate.</param>
        /// <param name="action">The action to as an option's value.</param>
        /// <param name="args">The arguments to search.</param>
        /// <returns>True if the first matching option has the specified action as its value.</returns>
        private static bool HasBackupActionType(
            CommandLineArgumentToken token, string action, CommandLineArgumentCollection args)
        {
            // Stays false when the option is absent. Only the first occurrence of the option is
            // compared, without regard to case.
            bool result = false;

            args.ProcessFirst(
                token,
                delegate(CommandLineArgument backupAction)
                {
                    result = string.Compare(backupAction.Value, action, true) == 0;
                });

            return result;
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Tells GetMessages_MustHaveOneOf which values of the dependent to test. Nowhere is the
        /// default value and makes every dependent count as matched.
        /// </summary>
        private enum ValueMatchMode
        {
            Nowhere = 0,
            Anywhere = 1,
            First = 2,
            Last = 3
        }
    }
}
