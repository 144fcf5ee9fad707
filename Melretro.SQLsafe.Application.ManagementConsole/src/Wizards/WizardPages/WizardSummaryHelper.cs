/*
 * Builds the HTML summary text shown on a policy wizard's summary page for backup, log shipping
 * and restore policies. The public entry point dispatches on the model's policy type to one
 * private builder per policy kind. Each builder creates a fresh WizardSummaryBuilder, adds section
 * headers, labelled rows and spacing in a fixed display order, and returns the builder's finished
 * HTML text. Shared helpers write the per-operation details, locations and schedules of a backup
 * policy, and overloaded Format methods turn booleans, enums and time spans into display strings.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    /// <summary>
    /// Stateless: every call builds its own WizardSummaryBuilder, so nothing is shared between
    /// calls.
    /// </summary>
    static public class WizardSummaryHelper
    {
        /// <summary>
        /// The model must be an instance of the wizard model class that matches its PolicyType,
        /// because the as casts below yield null for any other class. A policy type with no case
        /// here returns an empty string.
        /// </summary>
        public static string GetHtmlSummaryText(IPolicyModel policyModel)
        {
            string summaryText = string.Empty;

            switch (policyModel.PolicyType)
            {
                case PolicyType.Backup:
                    summaryText = WizardSummaryHelper.GetHtmlSummaryTextBackupPolicy(policyModel as PolicyWizardModel);
                    break;
                case PolicyType.LogShipping:
                    summaryText = WizardSummaryHelper.GetHtmlSummaryTextLogShippingPolicy(policyModel as LogShippingWizardModel);
                    break;
                case PolicyType.RestorePolicy:
                    summaryText = WizardSummaryHelper.GetHtmlSummaryTextRestorePolicy(policyModel as RestorePolicyWizardModel);
                    break;
            }

            return summaryText;
        }


        /// <summary>
        /// Sections come out in a fixed order: Type, General, Databases, Operations, Locations
        /// (only when jobs are auto-created), Schedules, then Notifications. Spacing rows of 10
        /// separate the sections and a final 20 closes the page.
        /// </summary>
        private static string GetHtmlSummaryTextBackupPolicy(PolicyWizardModel wizardModel)
        {
            WizardSummaryBuilder summaryBuilder = new WizardSummaryBuilder();

            summaryBuilder.AddSectionHeader("Type");
            summaryBuilder.AddPropertyAndValue("Type:", wizardModel.PolicyType.ToString());
            summaryBuilder.AddPropertyAndValue("Automatically Create Jobs:", Format(wizardModel.AutoCreateBackupJobs));
            summaryBuilder.AddSpace(10);

            summaryBuilder.AddSectionHeader("General");
            summaryBuilder.AddPropertyAndValue("Name:", wizardModel.Name);
            summaryBuilder.AddPropertyAndValue("Description:", wizardModel.Description);
            summaryBuilder.AddSpace(10);

            // instance/backup mode/exceptions
            summaryBuilder.AddSectionHeader("Databases");
            // Each instance gets its own sub-header, followed by the databases its backup mode
            // selects.
            foreach (PolicyInstanceInfo instanceData in wizardModel.Instances)
            {
                summaryBuilder.AddSubSectionHeader(instanceData.SqlServerName);

                // A specific-database selection lists each included database and then moves to the
                // next instance, so exclusions are never shown for this mode.
                if (instanceData.BackupMode == DatabaseBackupMode.SpecificDatabases)
                {
                    List<string> databaseNames = instanceData.GetDatabaseNames(PolicyMembershipType.Include);
                    foreach (string databaseName in databaseNames)
                    {
                        summaryBuilder.AddPropertyAndValue("Backup", databaseName);
                    }
                    continue;
                }

                // For the three mode values tested below, the label ends in a trailing space. Any
                // other mode leaves the label empty, though the "Backup" row is still written.
                string backupModeString = string.Empty;
                if (instanceData.BackupMode == DatabaseBackupMode.All)
                {
                    backupModeString = "All databases ";
                }
                if (instanceData.BackupMode == DatabaseBackupMode.NonSystem)
                {
                    backupModeString = "All user databases ";
                }
                if (instanceData.BackupMode == DatabaseBackupMode.SystemOnly)
                {
                    backupModeString = "All system databases ";
                }
                summaryBuilder.AddPropertyAndValue("Backup", backupModeString);

                // Exclusions only refine the all, user or system selections above; each excluded
                // database gets its own "Except" row.
                List<string> instanceExceptions = instanceData.GetDatabaseNames(PolicyMembershipType.Exclude);
                if (instanceExceptions.Count > 0)
                {
                    for (int i = 0; i < instanceExceptions.Count; ++i)
                    {
                        summaryBuilder.AddPropertyAndValue("Except", instanceExceptions[i]);
                    }
                }
            }

            // operations
            summaryBuilder.AddSpace(10);

            summaryBuilder.AddSectionHeader("Operations");
            // Full, differential and log operations are always written in that order, and only the
            // enabled ones appear. The Locations and Schedules sections below repeat the same
            // order so the three sections line up.
            if (wizardModel.FullBackupOperation.Enabled)
            {
                WizardSummaryHelper.BuildOperationSummary(summaryBuilder, wizardModel.FullBackupOperation);
            }
            if (wizardModel.DiffBackupOperation.Enabled)
            {
                WizardSummaryHelper.BuildOperationSummary(summaryBuilder, wizardModel.DiffBackupOperation);
            }
            if (wizardModel.LogBackupOperation.Enabled)
            {
                WizardSummaryHelper.BuildOperationSummary(summaryBuilder, wizardModel.LogBackupOperation);
            }

            // The location rows appear only when the policy creates its backup jobs automatically.
            if (wizardModel.AutoCreateBackupJobs)
            {
                // locations
                summaryBuilder.AddSpace(10);

                summaryBuilder.AddSectionHeader("Locations");
                if (wizardModel.FullBackupOperation.Enabled)
                {
                    WizardSummaryHelper.BuildLocationSummary(summaryBuilder, wizardModel.FullBackupOperation);
                }
                if (wizardModel.DiffBackupOperation.Enabled)
                {
                    WizardSummaryHelper.BuildLocationSummary(summaryBuilder, wizardModel.DiffBackupOperation);
                }
                if (wizardModel.LogBackupOperation.Enabled)
                {
                    WizardSummaryHelper.BuildLocationSummary(summaryBuilder, wizardModel.LogBackupOperation);
                }
            }

            // schedules
            summaryBuilder.AddSpace(10);

            summaryBuilder.AddSectionHeader("Schedules");
            if (wizardModel.FullBackupOperation.Enabled)
            {
                WizardSummaryHelper.BuildScheduleSummary(summaryBuilder, wizardModel.FullBackupOperation);
            }
            if (wizardModel.DiffBackupOperation.Enabled)
            {
                WizardSummaryHelper.BuildScheduleSummary(summaryBuilder, wizardModel.DiffBackupOperation);
            }
            if (wizardModel.LogBackupOperation.Enabled)
            {
                WizardSummaryHelper.BuildScheduleSummary(summaryBuilder, wizardModel.LogBackupOperation);
            }

            // notifications
            summaryBuilder.AddSpace(10);

            summaryBuilder.AddSectionHeader("Notifications");
            summaryBuilder.AddPropertyAndValue("Notifications Enabled:",Format(wizardModel.Notify));
            // Frequency, events and recipients are shown only when notifications are on and at
            // least one address exists; this also keeps the index 0 read below in range.
            if (wizardModel.Notify && (wizardModel.NotificationEmailAddresses.Count > 0))
            {
                // The events are copied into a list so they can be read by index. The first one
                // supplies the frequency shown for the whole set.
                List<OperationStatusCode> events = new List<OperationStatusCode>(wizardModel.NotificationSettings.GetEvents());
                if (events.Count > 0)
                {
                    summaryBuilder.AddPropertyAndValue("Frequency:", wizardModel.NotificationSettings.GetEvent(events[0]) == NotificationFrequency.Always ? "Every time a selected event occurs" : "Only on the initial occurance of a selected event");
                    // Only the first event carries the "Events:" label; the rest go in through
                    // AddValue as unlabelled continuation rows. With three events, one labelled
                    // row and two value rows follow.
                    summaryBuilder.AddPropertyAndValue("Events:", WizardSummaryHelper.FormatBackupEvent(events[0]));
                    for (int i = 1; i < events.Count; ++i)
                    {
                        summaryBuilder.AddValue(WizardSummaryHelper.FormatBackupEvent(events[i]));
                    }
                }

                // Recipients use the same pattern as events: the first address is labelled and
                // each further address becomes an unlabelled row.
                summaryBuilder.AddPropertyAndValue("Recipients:", wizardModel.NotificationEmailAddresses[0].ToString());
                for (int i = 1; i < wizardModel.NotificationEmailAddresses.Count; ++i)
                {
                    summaryBuilder.AddValue(wizardModel.NotificationEmailAddresses[i].ToString());
                }
            }
            summaryBuilder.AddSpace(20);
            return summaryBuilder.GetHtmlDocumentText();
        }

        /// <summary>
        /// Writes the General, Primary Database, Location, per-secondary and Notifications
        /// sections. Grace periods and delays are shown through Format(TimeSpan), so 120 minutes
        /// reads as "2 hours".
        /// </summary>
        private static string GetHtmlSummaryTextLogShippingPolicy(LogShippingWizardModel wizardModel)
        {
            WizardSummaryBuilder summaryBuilder = new WizardSummaryBuilder();

            //General
            summaryBuilder.AddSectionHeader("General");
            summaryBuilder.AddPropertyAndValue("Name:", wizardModel.PolicyName);
            summaryBuilder.AddPropertyAndValue("Description:", wizardModel.PolicyDescription);
            summaryBuilder.AddPropertyAndValue("Backup threshold:", string.Format("{0}", WizardSummaryHelper.Format(wizardModel.TLogBackupGracePeriod)));
            summaryBuilder.AddPropertyAndValue("Restore threshold:", string.Format("{0}", WizardSummaryHelper.Format(wizardModel.TLogRestoreGracePeriod)));
            summaryBuilder.AddSpace(10);


            // Primary 
            summaryBuilder.AddSectionHeader("Primary Database");
            summaryBuilder.AddPropertyAndValue("SQL Server:", wizardModel.Connection.InstanceName);
            summaryBuilder.AddPropertyAndValue("Database:", wizardModel.Connection.DatabaseName);
            summaryBuilder.AddPropertyAndValue("Backup Schedule:", string.Format("Occurs {0}", wizardModel.BackupSchedule.ToString()));
            summaryBuilder.AddPropertyAndValue("Compression:", WizardSummaryHelper.Format(wizardModel.CompressionLevel));
            summaryBuilder.AddPropertyAndValue("Encryption:", WizardSummaryHelper.Format(wizardModel.EncryptionType));
            summaryBuilder.AddPropertyAndValue("Threads:", ThreadCountDescriptor.ToString(wizardModel.ThreadCount));
            summaryBuilder.AddSpace(10);

            //Location
            summaryBuilder.AddSectionHeader("Location");
            summaryBuilder.AddPropertyAndValue("Network Path:", wizardModel.TLogBackupLocation);
            summaryBuilder.AddPropertyAndValue("Delete Files Older Than:", WizardSummaryHelper.Format(wizardModel.TLogBackupLifetime));
            summaryBuilder.AddPropertyAndValue("Retry Network Writes:", wizardModel.IoRetrySettings.ToString());
            // A null credential means the backup share is reached through the SQL Server agent
            // account, and the row says so.
            summaryBuilder.AddPropertyAndValue("Access As:", wizardModel.TLogBackupLocationCredential != null ? wizardModel.TLogBackupLocationCredential.UserName : "SQL Server agent account");
            summaryBuilder.AddSpace(10);

            //Destinations
            summaryBuilder.AddSectionHeader("Secondary(s)");
            // The counter numbers the secondaries for display. It is reused as the loop variable
            // in the Notifications section further down.
            int index = 0;
        
            foreach (LogShippingWizardModel.SecondaryDatabaseModel model in wizardModel.SecondaryDatabases)
            {
                // The pre-increment makes the numbering start at 1, so the first secondary is
                // "Secondary Database #1".
                summaryBuilder.AddSubSectionHeader(string.Format("Secondary Database #{0}",++index));
                summaryBuilder.AddPropertyAndValue("SQL Server:", model.Connection.InstanceName);
                summaryBuilder.AddPropertyAndValue("Database:", model.Connection.DatabaseName);
                // Initialization and file-location rows appear only while a new policy is being
                // created. When the wizard was opened to edit an existing policy, these rows are
                // left out.
                if (!wizardModel.OpenedForEdit)
                {
                    summaryBuilder.AddPropertyAndValue("Initialization:", model.InitializationSummary);
                    // An empty or null alternate location means the restore uses the server's
                    // default folder, and that is what the row shows.
                    summaryBuilder.AddPropertyAndValue("Data File Location:", string.IsNullOrEmpty(model.RestoreAlternateDataFileLocation) ? "SQL Server default" : model.RestoreAlternateDataFileLocation);
                    summaryBuilder.AddPropertyAndValue("Log File Location:", string.IsNullOrEmpty(model.RestoreAlternateLogFileLocation) ? "SQL Server default" : model.RestoreAlternateLogFileLocation);


                }
                summaryBuilder.AddPropertyAndValue("Database State:", WizardSummaryHelper.Format(model.RestoreRecoveryState));
                // Only standby mode leaves the database readable, so the disconnect-users and
                // undo-file rows are written just for that state.
                if (model.RestoreRecoveryState == RecoveryMode.Standby)
                {
                    summaryBuilder.AddPropertyAndValue("Disconnect Users:", WizardSummaryHelper.Format(model.RestoreDisconnectUsers));
                    summaryBuilder.AddPropertyAndValue("Undo File Location:", model.UndoFileLocation);
                }
                summaryBuilder.AddPropertyAndValue("Restore Schedule:", string.Format("Occurs {0}", model.RestoreSchedule.ToString()));
                summaryBuilder.AddPropertyAndValue("Delay Restores:", string.Format("{0}", WizardSummaryHelper.Format(model.TLogRestoreDelay)));

                // A secondary whose backup path matches the primary's, compared case-insensitively
                // under the current culture, shows no alternate path. When the paths differ, its
                // own path and credential are listed.
                if(!wizardModel.TLogBackupLocation.Equals(model.TLogBackupLocation, StringComparison.CurrentCultureIgnoreCase))
                {
                    summaryBuilder.AddPropertyAndValue("Alternate Path:", model.TLogBackupLocation);
                    summaryBuilder.AddPropertyAndValue("Access As:", model.TLogBackupLocationCredential != null ? model.TLogBackupLocationCredential.UserName : "SQL Server agent account");
                }

            }

            //Alerts
            summaryBuilder.AddSpace(10);
            summaryBuilder.AddSectionHeader("Notifications");
            summaryBuilder.AddPropertyAndValue("Notifications Enabled:", Format(wizardModel.AlertsEnabled));
            // Same rule as the backup policy: event and recipient rows need alerts to be on and at
            // least one address, so reading index 0 is safe. Log-shipping wording is used for the
            // events.
            if (wizardModel.AlertsEnabled && (wizardModel.AlertEmailAddresses.Count > 0))
            {
                List<OperationStatusCode> events = new List<OperationStatusCode>(wizardModel.NotificationSettings.GetEvents());
                if(events.Count > 0)
                {
                    summaryBuilder.AddPropertyAndValue("Frequency:", wizardModel.NotificationSettings.GetEvent(events[0]) == NotificationFrequency.Always ? "Every time a selected event occurs" : "Only on the initial occurance of a selected event");
                    summaryBuilder.AddPropertyAndValue("Events:", WizardSummaryHelper.FormatLogShippingEvent(events[0]));
                    for (index = 1; index < events.Count; ++index)
                    {
                        summaryBuilder.AddValue(WizardSummaryHelper.FormatLogShippingEvent(events[index]));
                    }
                }

                summaryBuilder.AddPropertyAndValue("Recipients:", wizardModel.AlertEmailAddresses[0].ToString());
                for (index = 1; index < wizardModel.AlertEmailAddresses.Count; ++index)
                {
                    summaryBuilder.AddValue(wizardModel.AlertEmailAddresses[index].ToString());
                }
            }

            summaryBuilder.AddSpace(20);
            return summaryBuilder.GetHtmlDocumentText();
        }


        /// <summary>
        /// Writes the General, Target Database, Restore Options, Source and Notifications sections
        /// for a restore policy, in that order.
        /// </summary>
        private static string GetHtmlSummaryTextRestorePolicy(RestorePolicyWizardModel wizardModel)
        {
            WizardSummaryBuilder summaryBuilder = new WizardSummaryBuilder();

            // General
            summaryBuilder.AddSectionHeader("General");
            summaryBuilder.AddPropertyAndValue("Name:", wizardModel.PolicyName);
            summaryBuilder.AddPropertyAndValue("Description:", wizardModel.PolicyDescription);
            summaryBuilder.AddSpace(10);

            //Target
            summaryBuilder.AddSectionHeader("Target Database:");
            summaryBuilder.AddPropertyAndValue("SQL Server:", wizardModel.Connection.InstanceName);
            summaryBuilder.AddPropertyAndValue("Database:", wizardModel.Connection.DatabaseName);
            summaryBuilder.AddPropertyAndValue("Data File Location:", wizardModel.RestoreTarget.DataFileLocation);
            summaryBuilder.AddPropertyAndValue("Log File Location", wizardModel.RestoreTarget.LogFileLocation);
            summaryBuilder.AddPropertyAndValue("Database State:", WizardSummaryHelper.Format(wizardModel.RestoreTarget.DBState));
            summaryBuilder.AddPropertyAndValue("Restore Schedule:", string.Format("Occurs {0}", wizardModel.RestoreSchedule.ToString()));
            summaryBuilder.AddSpace(10);

            //Target Options
            summaryBuilder.AddSectionHeader("Restore Options:");
            // Each of the four restore options is tested on its own against the RestoreOptions
            // flags and given its own row.
            summaryBuilder.AddPropertyAndValue("Restore Logins", Format(Indispensable.EnumAid.GetFlags(wizardModel.RestoreTarget.RestoreOptions, RestorePolicyDatabaseOptions.RestoreLogins)));
            summaryBuilder.AddPropertyAndValue("Preserve Replication Settings", Format(Indispensable.EnumAid.GetFlags(wizardModel.RestoreTarget.RestoreOptions, RestorePolicyDatabaseOptions.PreserveReplicationSettings)));
            summaryBuilder.AddPropertyAndValue("Continue After Error", Format(Indispensable.EnumAid.GetFlags(wizardModel.RestoreTarget.RestoreOptions, RestorePolicyDatabaseOptions.ContinueAfterRestoreError)));
            summaryBuilder.AddPropertyAndValue("Disconnect Users", Format(Indispensable.EnumAid.GetFlags(wizardModel.RestoreTarget.RestoreOptions, RestorePolicyDatabaseOptions.DisconnectUsers)));
            summaryBuilder.AddSpace(10);

             //Source Backup
            summaryBuilder.AddSectionHeader("Source");
            summaryBuilder.AddPropertyAndValue("SQL Server:", wizardModel.RestoreSource.Instance);
            summaryBuilder.AddPropertyAndValue("Database:", wizardModel.RestoreSource.Database.DatabaseName);
            // A non-empty file location takes precedence. A TSM description is shown only when
            // there is no location and both TSM levels are set; otherwise no Location row is
            // written.
            if (!string.IsNullOrEmpty(wizardModel.RestoreSource.Location))
            {
                if (wizardModel.RestoreSource.LocationType == PolicyLocationType.Striped)
                {
                    // For a striped source, the first location is shown together with the length
                    // of the stripe array. For example, location "\\srv\a" with two stripes reads
                    // "\\srv\a (+2 others)".
                    summaryBuilder.AddPropertyAndValue("Location:", string.Format("{0} (+{1} others)", wizardModel.RestoreSource.Location, wizardModel.RestoreSource.LocationStripes.Length));
                }
                else
                {
                    summaryBuilder.AddPropertyAndValue("Location:", wizardModel.RestoreSource.Location);
                }
            }
            else if (!string.IsNullOrEmpty(wizardModel.RestoreSource.TsmConfig.HighLevel) && !string.IsNullOrEmpty(wizardModel.RestoreSource.TsmConfig.LowLevel))
            {
                string location = string.Format("TSM High Level: {0}, Low Level: {1}", wizardModel.RestoreSource.TsmConfig.HighLevel, wizardModel.RestoreSource.TsmConfig.LowLevel);
                summaryBuilder.AddPropertyAndValue("Location:", location);
            }
            summaryBuilder.AddPropertyAndValue("Backups Encrypted:", wizardModel.RestoreSource.BackupEncrypted ? "True" : "False");
            summaryBuilder.AddPropertyAndValue("Access As:", wizardModel.RestoreSource.BackupLocationCredentials != null ? wizardModel.RestoreSource.BackupLocationCredentials.UserName : "SQL Server agent account");
 
            // Notifications
            summaryBuilder.AddSpace(10);
            summaryBuilder.AddSectionHeader("Notifications");
            summaryBuilder.AddPropertyAndValue("Notifications Enabled:", WizardSummaryHelper.Format(wizardModel.AlertsEnabled));
            // Gated on AlertsEnabled with the NotificationEmailAddresses list, so reading the
            // first address stays in range. Events use the restore wording.
            if (wizardModel.AlertsEnabled && (wizardModel.NotificationEmailAddresses.Count > 0))
            {
                List<OperationStatusCode> events = new List<OperationStatusCode>(wizardModel.NotificationSettings.GetEvents());
                if (events.Count > 0)
                {
                    summaryBuilder.AddPropertyAndValue("Frequency:", wizardModel.NotificationSettings.GetEvent(events[0]) == NotificationFrequency.Always ? "Every time a selected event occurs" : "Only on the initial occurance of a selected event");
                    summaryBuilder.AddPropertyAndValue("Events:", WizardSummaryHelper.FormatRestoreEvent(events[0]));
                    for (int i = 1; i < events.Count; ++i)
                    {
                        summaryBuilder.AddValue(WizardSummaryHelper.FormatRestoreEvent(events[i]));
                    }
                }

                summaryBuilder.AddPropertyAndValue("Recipients:", wizardModel.NotificationEmailAddresses[0].ToString());
                for (int i = 1; i < wizardModel.NotificationEmailAddresses.Count; ++i)
                {
                    summaryBuilder.AddValue(wizardModel.NotificationEmailAddresses[i].ToString());
                }
            }
            summaryBuilder.AddSpace(20);

            return summaryBuilder.GetHtmlDocumentText();
        }


        #region Helpers

        /// <summary>
        /// Writes one operation's settings under a sub-header named by its backup type. It is
        /// called once for each enabled full, differential or log operation.
        /// </summary>
        static void BuildOperationSummary(WizardSummaryBuilder builder, BackupPolicyOperation operation)
        {
            builder.AddSubSectionHeader(operation.BackupTypeString);
            builder.AddPropertyAndValue("Verify integrity of backup:", Format(operation.VerifyBackupIntegrityOnComplete));
            builder.AddPropertyAndValue("Compression:", Format(operation.CompressionLevel));
            builder.AddPropertyAndValue("Encryption:", Format(operation.EncryptionType));
            // The SQL virtual database row is left out only for the SafeLog backup type.
            if (operation.BackupType != BackupType.SafeLog)
            {
                builder.AddPropertyAndValue("SQL virtual database:", Format(operation.UseCrossBlade));
            }
            builder.AddPropertyAndValue("Location Type:", operation.Location.Type.ToString());
            builder.AddPropertyAndValue("Thread Count:", ThreadCountDescriptor.ToString(operation.ThreadCount));
            builder.AddPropertyAndValue("Copy Only:", Format(operation.CopyOnly));
            builder.AddPropertyAndValue("Read-write Filegroups:", Format(operation.ReadWriteFilegroups));
            builder.AddPropertyAndValue("Generate Checksum:", Format(operation.UseChecksums));
            builder.AddPropertyAndValue("Ignore Checksum Errors:", Format(operation.IgnoreChecksumErrors));
            // The truncation row appears only for the Log backup type, not SafeLog. It prints the
            // property's own ToString rather than a Yes/No value.
            if (operation.BackupType == BackupType.Log)
            {
                builder.AddPropertyAndValue("TruncateTransaction Log:", operation.TruncateTransactionLog.ToString());
            }
        }

        /// <summary>
        /// Writes the destination details for one operation, with a different set of rows for
        /// archive, striped and TSM locations. A removal-age row follows for disk locations that
        /// delete old files.
        /// </summary>
        static void BuildLocationSummary(WizardSummaryBuilder builder, BackupPolicyOperation operation)
        {
            builder.AddSubSectionHeader(operation.BackupTypeString);
            // Every type other than TSM, including archive and striped, is labelled "Disk".
            builder.AddPropertyAndValue("Type:", operation.Location.Type == PolicyLocationType.TSM ? "TSM" : "Disk");
            builder.AddPropertyAndValue("Append or Overwrite:", operation.Location.AppendArchive ? "Append" : "Overwrite");
            if (operation.Location.Type == PolicyLocationType.Archive)
            {
                if (operation.Location.RemoveOldFiles)
                {
                    // When old files are removed, the generated-filename pattern is swapped for a
                    // placeholder. The angle brackets are written as HTML entities so the page
                    // shows them as text instead of reading them as a tag.
                    builder.AddPropertyAndValue("Archive Location:", operation.Location.ArchiveLocation.Replace("%instance%_%database%_%backuptype%_%timestamp%.safe", "&lt;filename auto-generated&gt;"));
                }
                else
                {
                    builder.AddPropertyAndValue("Archive Location:", operation.Location.ArchiveLocation);
                }
                builder.AddPropertyAndValue("Retry Network Writes:", operation.IoRetrySettings.ToString());
                if (operation.Location.EnableMirroring)
                {
                    int index = 0;
                    string displayLocation;
                    // Blank or whitespace-only mirror paths are skipped. The index keeps step with
                    // the foreach, so Paths[index] is the same entry as path and the counter still
                    // advances over skipped blanks.
                    foreach (string path in operation.Location.Paths)
                    {
                        if (path.Trim().Length > 0)
                        {
                            displayLocation = operation.Location.RemoveOldFiles ? operation.Location.Paths[index].Replace("%instance%_%database%_%backuptype%_%timestamp%.safe", "&lt;filename auto-generated&gt;") : operation.Location.Paths[index];
                            builder.AddPropertyAndValue("Mirror Filename:", displayLocation);
                        }
                        index++;
                    }
                }
            }
            else if (operation.Location.Type == PolicyLocationType.Striped)
            {
                builder.AddPropertyAndValue("Retry Network Writes:", operation.IoRetrySettings.ToString());
                // Stripe rows are numbered from 1, so Paths[0] appears as "Stripe Path 1:".
                for (int i = 0; i < operation.Location.Paths.Count; i++)
                {
                    builder.AddPropertyAndValue(string.Format("Stripe Path {0}:", i + 1), operation.Location.Paths[i]);
                }
            }
            else if (operation.Location.Type == PolicyLocationType.TSM)
            {
                string lowLevel = operation.Location.RemoveOldFiles ? "&lt;filename auto-generated&gt;" : operation.Location.LowLevel;
                builder.AddPropertyAndValue("High Level:", operation.Location.HighLevel);
                builder.AddPropertyAndValue("Low Level:", lowLevel);
                builder.AddPropertyAndValue("Client Options File Location:", operation.Location.ConfigurationFileLocation);
                if (!string.IsNullOrEmpty(operation.Location.ManagementClass))
                {
                    builder.AddPropertyAndValue("Management Class:", operation.Location.ManagementClass);
                }
            }

            if (operation.Location.RemoveOldFiles)
            {
                // The age row is written only for archive and striped locations; TSM never gets
                // one, even when RemoveOldFiles is set. The text joins the scalar and the
                // timeframe enum name with a space, for example 7 and a timeframe named Days give
                // "7 Days".
                if (operation.Location.Type == PolicyLocationType.Archive || operation.Location.Type == PolicyLocationType.Striped)
                {
                    string value = operation.Location.DeleteOldFilesScalar.ToString() + " " + operation.Location.DeleteOldFilesTimeframe.ToString();
                    builder.AddPropertyAndValue("Remove Files Older Than:", value);
                }
            }
        }

        /// <summary>
        /// A recurring schedule's own text is shown as it is. Any other occurrence type gets
        /// "Occurs " in front of it.
        /// </summary>
        static void BuildScheduleSummary(WizardSummaryBuilder builder, BackupPolicyOperation operation)
        {
            builder.AddSubSectionHeader(operation.BackupTypeString);
            if (operation.Schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.Recurring)
            {
                builder.AddPropertyAndValue("Schedule:", operation.Schedule.ToString());
            }
            else
            {
                builder.AddPropertyAndValue("Schedule:", string.Format("Occurs {0}", operation.Schedule.ToString()));
            }
        }

        #endregion

        #region Formatters

        /// <summary>
        /// Tests whether any bit of the mask is set in the value. For example, value 6 with mask 2
        /// gives 6 &amp; 2 = 2, so the result is "true"; with mask 1 it is 0, so "false". The words
        /// are lowercase, unlike the Yes/No of the bool overload.
        /// </summary>
        static string Format(int value, int mask)
        {
            return (value & mask) == 0 ? "false" : "true"; 
        }

        static string Format(bool value)
        {
            return value ? "Yes" : "No";
        }

        /// <summary>
        /// Delegates to EncryptionTypeDescriptor, so the wording matches the descriptor's own
        /// display names.
        /// </summary>
        static string Format(EncryptionType value)
        {
            return EncryptionTypeDescriptor.ToString(value);
        }

        /// <summary>
        /// Delegates to CompressionLevelDescriptor, so the wording matches the descriptor's own
        /// display names.
        /// </summary>
        static string Format(CompressionLevel value)
        {
            return CompressionLevelDescriptor.ToString(value);
        }

        /// <summary>
        /// Picks the largest whole unit that divides the span exactly, testing days before hours.
        /// For example, 2880 minutes give "2 days", 1440 give "1 days", 120 give "2 hours" and 90
        /// give "90 minutes". A 30-second span fails both tests and prints "0.5 minutes".
        /// </summary>
        static string Format(TimeSpan timespan)
        {
            if (timespan.TotalMinutes == 0)
                return "0 minutes";
            else if ((timespan.TotalMinutes % 1440) == 0)
                return string.Format("{0} days", timespan.TotalDays);
            else if ((timespan.TotalMinutes % 60) == 0)
                return string.Format("{0} hours", timespan.TotalHours);
            else
                return string.Format("{0} minutes", timespan.TotalMinutes);
        }

        /// <summary>
        /// Only the three listed modes have display text; any other value throws
        /// InvalidOperationException, which ends the summary build.
        /// </summary>
        static string Format(RecoveryMode mode)
        {
            switch (mode)
            {
                case RecoveryMode.NoRecovery:
                    return "Not accessible. (No recovery mode)";
                case RecoveryMode.Standby:
                    return "Accessible but readonly.  (Standby mode)";
                case RecoveryMode.Recovery:
                    return "Accessible";
                default:
                    throw new InvalidOperationException("Invalid RecoveryMode specified: " + mode.ToString());
            }
        }

        /// <summary>
        /// Each known status maps to a sentence about the backup. Any unlisted status falls back to
        /// its enum name.
        /// </summary>
        static string FormatBackupEvent(OperationStatusCode value)
        {
            switch (value)
            {
                case OperationStatusCode.Success: return "Backup succeeds";
                case OperationStatusCode.Failure: return "Backup fails";
                case OperationStatusCode.Cancelled: return "Backup is cancelled by user";
                case OperationStatusCode.Skipped: return "Backup is skipped";
                case OperationStatusCode.SuccessWithWarnings: return "Backup completes with warnings";
                case OperationStatusCode.NotStarted: return "Backup does not start as scheduled";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// The same status codes are worded for log shipping, where one code can stand for a backup
        /// or a restore. NotStarted is described as backup or restore data being too old.
        /// </summary>
        static string FormatLogShippingEvent(OperationStatusCode value)
        {
            switch (value)
            {
                case OperationStatusCode.Success: return "Logs ship successfully";
                case OperationStatusCode.Failure: return "Backup or restore fails";
                case OperationStatusCode.Cancelled: return "Backup or restore is cancelled by a user";
                case OperationStatusCode.Skipped: return "Backup is skipped";
                case OperationStatusCode.SuccessWithWarnings: return "Logs ship with warnings";
                case OperationStatusCode.NotStarted: return "Backup or restore data is too old";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// There is no Skipped case here, so a Skipped event shows its enum name through the
        /// default branch.
        /// </summary>
        static string FormatRestoreEvent(OperationStatusCode value)
        {
            switch (value)
            {
                case OperationStatusCode.Success: return "Restore succeeds";
                case OperationStatusCode.Failure: return "Restore fails";
                case OperationStatusCode.Cancelled: return "Restore is cancelled by user";
                case OperationStatusCode.SuccessWithWarnings: return "Restore completes with warnings";
                case OperationStatusCode.NotStarted: return "Restore does not start as scheduled";
                default: return value.ToString();
            }
        }

        #endregion
    }
}
