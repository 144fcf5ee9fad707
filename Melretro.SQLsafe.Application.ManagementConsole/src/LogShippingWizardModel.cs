/*
 * Keeps the editable state of a log shipping policy: one primary database whose transaction-log
 * backups are restored on one or more secondary databases, each with its own restore schedule. The
 * wizard sets properties on LogShippingWizardModel and its nested SecondaryDatabaseModel, and most
 * setters compare the old and new value and clear changesSaved only on a real change. Open fills
 * the model from repository stored procedures, and Save writes it back in one SQL transaction.
 * GenerateJobInfoItems turns the settings into SQL Agent job descriptions whose step commands are
 * built from the Create...Config methods, and UpdateSyncState checks those jobs against the
 * servers. The IPolicyStatusManager members route status events to per-database status objects
 * under psmSyncRoot and attach CreateConfig as the callback that rebuilds the matching operation
 * config.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using DayOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek;
using SqlCommandBuilder = Melretro.SQLsafe.Shared.Application.Policy.SqlCommandBuilder;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Wizard model for creating and editing log shipping policies.
    /// </summary>
    [Serializable]    
    public sealed class LogShippingWizardModel : IPolicyModel, IBackupConfig, IPolicyJobOwner, IPolicyStatusManager
    {
        /// <summary>
        /// Starting value for both tLogBackupLifetime and mirrorLifetime, and the value
        /// LoadHighLevelData puts back when a stored mirror lifetime is zero ticks. These defaults
        /// are public static fields without readonly, so assigning one changes what every model
        /// built afterwards starts with.
        /// </summary>
        public static TimeSpan DefaultBackupLifetime = TimeSpan.FromHours(72);
        /// <summary>
        /// Starting value of tLogBackupGracePeriod for a new policy. LoadHighLevelData replaces it
        /// with the stored value when a policy is opened.
        /// </summary>
        public static TimeSpan DefaultTlogBackupGracePeriod = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Starting value of the policy-level tLogRestoreGracePeriod. All secondaries read and
        /// write this one value through their TLogRestoreGracePeriod property.
        /// </summary>
        public static TimeSpan DefaultTlogRestoreGracePeriod = TimeSpan.FromMinutes(45);

        /// <summary>
        /// Settings for one secondary database, tied to its owning policy model. Its setters clear
        /// the owner's changesSaved only once Added is true, so a secondary can be filled in before
        /// AddSecondaryDatabase without the policy counting as changed. Location, credential, grace
        /// period and mirror values fall back to, or are shared with, the owner.
        /// </summary>
        [Serializable]
        public sealed class SecondaryDatabaseModel : IPolicyJobOwner
        {
            /// <summary>
            /// A zero delay gives the value 0 for the -delay option that CreateLogRestoreConfig
            /// writes, and adds nothing in TLogBackupLifetimeMinimum.
            /// </summary>
            public static readonly TimeSpan DefaultLogRestoreDelay = TimeSpan.FromMinutes(0);

            /// <summary>
            /// Owning policy. It supplies fallback values and the changesSaved flag that the
            /// setters clear, and it is replaced only by the copy constructor when a new owner is
            /// passed.
            /// </summary>
            private readonly LogShippingWizardModel model;

            // global settings
            private SqlServerConnectionToken connection;
            /// <summary>
            /// How the secondary is first seeded (see InitializationType). This and the other
            /// initialization fields are not among the values SaveSecondaries writes.
            /// </summary>
            private InitializationType initializeDatabase;
            private bool initializeDatabaseCopyOnly;
            /// <summary>
            /// Backup sets used for Selection initialization, and the set CreateFullBackupConfig
            /// fills in for Full initialization. The property setter keeps it non-null.
            /// </summary>
            private RestorableDatabaseBackupsetInfo[] initializeDatabaseBackupSets;
            /// <summary>
            /// Folder for the undo file that standby (ReadOnly) restores need.
            /// CreateInitRestoreConfigs and CreateLogRestoreConfig throw when it is empty in that
            /// mode.
            /// </summary>
            private string undoFileLocation;

            // restore-specific settings
            private PolicyOperationSchedule restoreSchedule;
            private bool restoreJobEnabled;
            private RecoveryMode restoreRecoveryState;
            private bool restoreDisconnectUsers;
            private string restoreAlternateDataFileLocation;
            private string restoreAlternateLogFileLocation;
            /// <summary>
            /// Per-secondary override of the policy's log backup folder. Null or empty means "not
            /// set", and the getter then returns the owner's location.
            /// </summary>
            private string tLogBackupLocation;
            /// <summary>
            /// Set to empty by the constructor and copied by the copy constructor. Nothing else in
            /// this class reads or writes it.
            /// </summary>
            private string tLogBackupLocationLocal;
            /// <summary>
            /// Snapshot of the location as last loaded or saved. SaveSecondaries and
            /// LoadSecondaries refresh it, and the wizard can show it after the location changes.
            /// </summary>
            private string tLogBackupLocationOrig;
            private TimeSpan tLogRestoreDelay;
            private bool openedForEdit;
            /// <summary>
            /// Set true by AddSecondaryDatabase and false by RemoveSecondaryDatabase. While it is
            /// false, setters change values without marking the owner unsaved.
            /// </summary>
            internal bool Added;

            /// <summary>
            /// Status object that receives this secondary's restore events from RegisterEvent. The
            /// copy constructor assigns the same reference, so clones report to it too.
            /// </summary>
            private LogShippingDatabaseStatusInfo statusInfo;
            /// <summary>
            /// Id of this secondary's SQL Agent restore job. It is Guid.Empty until set, loaded or
            /// found by ScrapeJobId, and GenerateJobInfoItems uses it as the restore job's JobId.
            /// </summary>
            private Guid jobGuid;

            /// <summary>
            /// Whether initialization restores of full backups carry logins. It is read by
            /// CreateFullBackupConfig and CreateInitRestoreConfigs.
            /// </summary>
            private bool includeLogins;
            /// <summary>
            /// Credential for the override location. The getter hands it out only while the
            /// override location is set.
            /// </summary>
            private NetworkCredential tLogBackupLocationCredential;
            private NetworkCredential tLogBackupLocationCredentialOrig;

            /// <summary>
            /// Builds a detached secondary with wizard defaults: logins per user preference,
            /// initialization from a new copy-only full backup, a daily restore schedule, standby
            /// (ReadOnly) recovery and disconnecting users. Connection stays null until assigned.
            /// Members such as SecondaryDatabaseId and the job and config generators read
            /// Connection without a null check.
            /// </summary>
            internal SecondaryDatabaseModel(LogShippingWizardModel model)
            {
                ArgumentHelper.AssertNotNull(model, "model");

                this.model = model;
                connection = null;

                includeLogins = ApplicationModel.Instance.UserPreferences.BackupIncludeLogins.Value;
                initializeDatabase = InitializationType.Full;
                initializeDatabaseCopyOnly = true;
                initializeDatabaseBackupSets = new RestorableDatabaseBackupsetInfo[0];
                undoFileLocation = string.Empty;

                // Daily schedule with TimesPerDay 15 in the Minutes timeframe and no end date.
                // Unlike the primary's backup schedule, ActiveStartDate is not set here.
                restoreSchedule = new PolicyOperationSchedule();
                restoreSchedule.Frequency.OncePerDay = false;
                restoreSchedule.Frequency.TimesPerDay = 15;
                restoreSchedule.Frequency.TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Minutes;
                restoreSchedule.HasEndDate = false;
                restoreSchedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Daily;
                restoreSchedule.Occurrence.Every = 1;
                restoreJobEnabled = true;
                restoreRecoveryState = RecoveryMode.ReadOnly;
                restoreDisconnectUsers = true;
                restoreAlternateDataFileLocation = string.Empty;
                restoreAlternateLogFileLocation = string.Empty;
                tLogBackupLocation = string.Empty;
                tLogBackupLocationLocal = string.Empty;
                tLogBackupLocationOrig = string.Empty;
                tLogRestoreDelay = DefaultLogRestoreDelay;

                // Status object tied to the owning model, later the target of this secondary's
                // events in RegisterEvent.
                statusInfo = new LogShippingDatabaseStatusInfo(model);

                tLogBackupLocationCredential = null;
                tLogBackupLocationCredentialOrig = null;
            }

            /// <summary>
            /// Copy constructor behind both Clone overloads. A null newModel keeps the original
            /// owner. Backup sets are cloned through serialization and the schedule through Clone,
            /// so edits to those in the copy leave the original unchanged. Added is not copied, so
            /// every copy starts detached with Added false until it is passed to
            /// AddSecondaryDatabase.
            /// </summary>
            private SecondaryDatabaseModel(SecondaryDatabaseModel original, LogShippingWizardModel newModel)
            {
                ArgumentHelper.AssertNotNull(original, "original");

                this.model = newModel ?? original.model;
                connection = original.connection;

                includeLogins = original.includeLogins;
                initializeDatabase = original.initializeDatabase;
                initializeDatabaseCopyOnly = original.initializeDatabaseCopyOnly;
                initializeDatabaseBackupSets = ArgumentHelper.CloneSerializableObject(original.initializeDatabaseBackupSets);
                undoFileLocation = original.undoFileLocation;

                restoreSchedule = original.restoreSchedule.Clone();
                restoreJobEnabled = original.restoreJobEnabled;
                restoreRecoveryState = original.restoreRecoveryState;
                restoreDisconnectUsers = original.restoreDisconnectUsers;
                restoreAlternateDataFileLocation = original.restoreAlternateDataFileLocation;
                restoreAlternateLogFileLocation = original.restoreAlternateLogFileLocation;
                tLogBackupLocation = original.tLogBackupLocation;
                tLogBackupLocationLocal = original.tLogBackupLocationLocal;
                tLogBackupLocationOrig = original.tLogBackupLocationOrig;
                tLogRestoreDelay = original.tLogRestoreDelay;
                openedForEdit = original.openedForEdit;

                statusInfo = original.statusInfo;
                jobGuid = original.jobGuid;

                // NetworkCredential is a reference type, so the copy and the original hold the
                // same credential objects here.
                tLogBackupLocationCredential = original.tLogBackupLocationCredential;
                tLogBackupLocationCredentialOrig = original.tLogBackupLocationCredentialOrig;
            }

            public LogShippingWizardModel Model
            {
                get { return model; }
            }

            /// <summary>
            /// Assigns only on a real change, and marks the owner unsaved if this secondary is
            /// attached. The first branch replaces an existing connection with a value that Equals
            /// rejects. The second branch covers the first non-null assignment. Assigning null
            /// while the field is already null does nothing.
            /// </summary>
            public SqlServerConnectionToken Connection
            {
                get { return connection; }
                set
                {
                    // if connection is not initialized yet
                    if ((connection != null) && (!connection.Equals(value)))
                    {
                        connection = value;

                        if (Added)
                            model.changesSaved = false;
                    }
                    else if ((connection == null) && (value != null))
                    {
                        connection = value;

                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public InitializationType InitializeDatabase
            {
                get { return initializeDatabase; }
                set { initializeDatabase = value; }
            }

            /// <summary>
            /// Reports false while the owner has flagged its primary database through
            /// FlagChangedRecoveryModel. The stored flag is not altered, so it is reported again if
            /// that flag is absent. The owner's InitializeDatabaseCopyOnly reads this getter when
            /// it builds the -copyonly value.
            /// </summary>
            public bool InitializeDatabaseCopyOnly
            {
                get { return initializeDatabaseCopyOnly && !model.IsFlagedChangedRecoveryModel(); }
                set { initializeDatabaseCopyOnly = value; }
            }

            public RestorableDatabaseBackupsetInfo[] InitializeDatabaseBackupSets
            {
                get { return initializeDatabaseBackupSets; }
                // Null is turned into an empty array, so InitializationSummary,
                // CreateFullBackupConfig and CreateInitRestoreConfigs can read Length and iterate
                // without null checks.
                set { initializeDatabaseBackupSets = value ?? new RestorableDatabaseBackupsetInfo[0]; }
            }

            public string UndoFileLocation
            {
                get { return undoFileLocation; }
                set
                {
                    ArgumentHelper.AssertNotNull(value, "UndoFileLocation");

                    if (!undoFileLocation.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        undoFileLocation = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            /// <summary>
            /// Text for the wizard summary. When the owning policy was opened for edit it reports
            /// the database as already initialized, whatever InitializeDatabase says. For Selection
            /// it writes one line per backup set with the file name and set index, so a set in
            /// "\\host\share\db.safe" at index 2 appears as "db.safe, #2".
            /// </summary>
            public string InitializationSummary
            {
                get
                {
                    if (model.openedForEdit)
                        return "This database has already been initialized.";

                    switch (initializeDatabase)
                    {
                        case InitializationType.None:
                            return "Do not initialize.  Database exists and has received most recent full backup of primary database.";

                        case InitializationType.Full:
                            // The copy-only note reads the raw field, not the
                            // InitializeDatabaseCopyOnly property, so a recovery-model flag on the
                            // owner does not change this text.
                            return "Initialize database with a newly generated full backup." + (initializeDatabaseCopyOnly ? " (copy only)" : string.Empty);

                        case InitializationType.Selection:
                            using (var sw = new StringWriter())
                            {
                                sw.WriteLine("Initialize database with the following backups:");
                                sw.WriteLine();
                                foreach (var se in initializeDatabaseBackupSets)
                                {
                                    sw.WriteLine("{0}, #{1}", Path.GetFileName(se.Filename), se.BackupSetIndex);
                                }
                                return sw.ToString();
                            }

                        default:
                            return "?";
                    }
                }
            }

            /// <summary>
            /// Null is rejected. The old schedule is compared through the PolicySchedule overload
            /// of Equals, and the passed instance is stored as is, so later edits to that object
            /// change this secondary's schedule without marking anything unsaved.
            /// </summary>
            public PolicyOperationSchedule RestoreSchedule
            {
                get { return restoreSchedule; }
                set
                {
                    ArgumentHelper.AssertNotNull(value, "RestoreSchedule");

                    // check schedule change
                    if (!restoreSchedule.Equals((PolicySchedule)value))
                    {
                        restoreSchedule = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public bool RestoreJobEnabled
            {
                get { return restoreJobEnabled; }
                set
                {
                    if (!restoreJobEnabled.Equals(value))
                    {
                        restoreJobEnabled = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public RecoveryMode RestoreRecoveryState
            {
                get { return restoreRecoveryState; }
                set
                {
                    if (!restoreRecoveryState.Equals(value))
                    {
                        restoreRecoveryState = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public bool RestoreDisconnectUsers
            {
                get { return restoreDisconnectUsers; }
                set
                {
                    if (!restoreDisconnectUsers.Equals(value))
                    {
                        restoreDisconnectUsers = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public string RestoreAlternateDataFileLocation
            {
                get { return restoreAlternateDataFileLocation; }
                set
                {
                    ArgumentHelper.AssertNotNull(value, "RestoreAlternateDataFileLocation");

                    if (!restoreAlternateDataFileLocation.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        restoreAlternateDataFileLocation = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public string RestoreAlternateLogFileLocation
            {
                get { return restoreAlternateLogFileLocation; }
                set
                {
                    ArgumentHelper.AssertNotNull(value, "RestoreAlternateLogFileLocation");

                    if (!restoreAlternateLogFileLocation.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        restoreAlternateLogFileLocation = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            /// <summary>
            /// The getter falls back to the owner's location when no override is set, so callers
            /// always get the effective folder. The setter stores an empty string as null, so ""
            /// and null both count as "not set" for IsTLogBackupLocationSet. The static
            /// string.Equals tolerates a null field.
            /// </summary>
            public string TLogBackupLocation
            {
                get
                {
                    if (IsTLogBackupLocationSet)
                        return tLogBackupLocation;

                    return model.TLogBackupLocation;
                }

                set
                {
                    if (!string.Equals(tLogBackupLocation, value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        tLogBackupLocation = value != string.Empty ? value : null;

                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            public bool IsTLogBackupLocationSet
            {
                get { return !string.IsNullOrEmpty(tLogBackupLocation); }
            }

            /// <summary>
            /// The credential comes from the same level as the location: this secondary's own
            /// credential only while its own location is set, otherwise the owner's. The setter
            /// compares the credentials after converting them to AuthToken, and assigning null
            /// while none is stored does nothing.
            /// </summary>
            public NetworkCredential TLogBackupLocationCredential
            {
                get
                {
                    if (IsTLogBackupLocationSet)
                        return tLogBackupLocationCredential;

                    return model.TLogBackupLocationCredential;
                }

                set
                {
                    AuthToken authToken = value;

                    if (((tLogBackupLocationCredential != null) && (!((AuthToken)tLogBackupLocationCredential).Equals(authToken))) ||
                        ((tLogBackupLocationCredential == null) && (value != null)))
                    {
                        tLogBackupLocationCredential = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            /// <summary>
            /// Stored as a TimeSpan. CreateLogRestoreConfig passes it as whole minutes, truncated,
            /// so 90 seconds becomes a delay of 1. TLogBackupLifetimeMinimum adds it to this
            /// secondary's minimum file lifetime.
            /// </summary>
            public TimeSpan TLogRestoreDelay
            {
                get
                {
                    return tLogRestoreDelay;
                }

                set
                {
                    if (!tLogRestoreDelay.Equals(value))
                    {
                        tLogRestoreDelay = value;
                        if (Added)
                            model.changesSaved = false;
                    }
                }
            }

            /// <summary>
            /// No per-secondary storage: both accessors go to the owner's single restore grace
            /// period. Setting it on any secondary changes it for all of them, and marks the owner
            /// unsaved on a real change even while this secondary is detached. SaveSecondaries
            /// writes the shared value into every row, and LoadSecondaries leaves the value of the
            /// last loaded row.
            /// </summary>
            public TimeSpan TLogRestoreGracePeriod
            {
                get
                {
                    return model.tLogRestoreGracePeriod;
                }

                set
                {
                    model.TLogRestoreGracePeriod = value;
                }
            }

            /// <summary>
            /// True only when both the owner and this secondary are marked opened for edit. A
            /// secondary added during an edit session reports false until SaveSecondaries or
            /// LoadSecondaries sets its flag.
            /// </summary>
            public bool OpenedForEdit
            {
                get { return model.openedForEdit && openedForEdit; }
                set { openedForEdit = value; }
            }

            public LogShippingDatabaseStatusInfo StatusInfo
            {
                get { return statusInfo; }
            }

            /// <summary>
            /// Repository id used to match status events to this secondary. It prefers the
            /// registered database node and otherwise looks the id up by database token. It reads
            /// Connection without a null check, so it needs a connection.
            /// </summary>
            public int SecondaryDatabaseId
            {
                get
                {
                    DatabaseNode serverNode = ApplicationModel.Instance.RegistrationModel.GetDatabaseByName(connection.InstanceName, connection.DatabaseName);

                    if (serverNode == null)
                        return StatusManager.GetDatabaseId(connection.DatabaseToken);

                    return StatusManager.GetDatabaseId(serverNode);
                }
            }

            /// <summary>
            /// Whether the current time falls inside today's restore window. "Now" and today's
            /// start and end times are shifted by statusInfo.UtcOffset through TimeHelper. The
            /// active-date checks use date parts only: with HasEndDate and an end date of day D at
            /// 14:00, the schedule counts as inactive from D+1 at 00:00. The window test is
            /// inclusive at both ends. If the end time of day is earlier than the start time, no
            /// moment passes both tests, so the result is false.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    PolicyOperationSchedule opSchedule = restoreSchedule;

                    int utcOffset = statusInfo.UtcOffset;

                    DateTime now = TimeHelper.ConvertLocalTimeToNonLocal(DateTime.Now, utcOffset);
                    DateTime startTime = opSchedule.Frequency.StartTime;
                    DateTime endTime = opSchedule.Frequency.EndTime;

                    // Start and end are built on the date of the already shifted "now", then
                    // shifted again, before they are compared with it.
                    DateTime start = new DateTime(now.Year, now.Month, now.Day, startTime.Hour, startTime.Minute, startTime.Second);
                    DateTime end = new DateTime(now.Year, now.Month, now.Day, endTime.Hour, endTime.Minute, endTime.Second);

                    start = TimeHelper.ConvertLocalTimeToNonLocal(start, utcOffset);
                    end = TimeHelper.ConvertLocalTimeToNonLocal(end, utcOffset);

                    DateTime activeStartDate = opSchedule.ActiveStartDate;
                    DateTime activeEndDate = opSchedule.ActiveEndDate;

                    DateTime activeStart = activeStartDate.Subtract(activeStartDate.TimeOfDay);
                    DateTime activeEnd = activeEndDate.Subtract(activeEndDate.TimeOfDay);

                    if (activeStart > now)
                        return false;

                    if (activeEnd.AddDays(1) <= now && opSchedule.HasEndDate)
                        return false;

                    return (now >= start) && (now <= end);
                }
            }

            /// <summary>
            /// Restore job id. Attached secondaries mark the owner unsaved when it changes.
            /// LoadSecondaries sets it before attaching, so loading does not.
            /// </summary>
            public Guid JobGuid
            {
                get { return jobGuid; }
                set
                {
                    if (!jobGuid.Equals(value))
                    {
                        jobGuid = value;
                        if (Added)
                        {   model.changesSaved = false;   }
                    }
                }
            }

            /// <summary>
            /// Changes here never mark the policy unsaved.
            /// </summary>
            public bool IncludeLogins
            {
                get { return includeLogins; }
                set { includeLogins = value; }
            }

            /// <summary>
            /// Always returns the policy-level list of mirror locations.
            /// (If per-database locations should ever be added this would need to be changed)
            /// </summary>
            public List<string> MirrorLocations
            {
                // Returns the owner's list object itself, not the read-only wrapper the owner's
                // own MirrorLocations property gives, so changes made through this list change the
                // policy without marking it unsaved.
                get { return model.mirrorLocations; }
            }

            /// <summary>
            /// Allows display of original log backup file location when the database name
            /// has been changed in the wizard.
            /// </summary>
            public string TLogBackupLocationOrig
            {
                get { return tLogBackupLocationOrig; }
                set { tLogBackupLocationOrig = value; }
            }

            /// <summary>
            /// Allows display of original log backup file network credential when the database
            /// has been changed in the wizard.
            /// </summary>
            public NetworkCredential TLogBackupLocationCredentialOrig
            {
                get { return tLogBackupLocationCredentialOrig; }
                set { tLogBackupLocationCredentialOrig = value; }
            }

            /// <summary>
            /// Copy that keeps the same owning model.
            /// </summary>
            public SecondaryDatabaseModel Clone()
            {
                return new SecondaryDatabaseModel(this, null);
            }

            /// <summary>
            /// Copy bound to newModel, so its fallbacks, shared grace period and change tracking go
            /// to that model instead of the original.
            /// </summary>
            public SecondaryDatabaseModel Clone(LogShippingWizardModel newModel)
            {
                return new SecondaryDatabaseModel(this, newModel);
            }
        }

        /// <summary>
        /// How a secondary is first seeded: None expects the database already to hold the latest
        /// full backup of the primary; Full restores a new full backup made by
        /// CreateFullBackupConfig; Selection restores the sets listed in
        /// InitializeDatabaseBackupSets.
        /// </summary>
        public enum InitializationType
        {
            None,
            Full,
            Selection
        }

        /// <summary>
        /// Used only with Monitor.TryEnter in UpdateSyncState, so a second caller returns at once
        /// instead of waiting.
        /// </summary>
        private readonly object updateSyncLock = new object();
        /// <summary>
        /// Guards status-event routing and CreateConfig. It is exposed as
        /// IPolicyStatusManager.SyncRoot so callers can lock on the same object.
        /// </summary>
        private readonly object psmSyncRoot = new object();

        /// <summary>
        /// Repository id, 0 until Save or Open sets it. It is passed to the secondary and recipient
        /// procedures.
        /// </summary>
        private int policyId;
        private Guid policyGuid;
        /// <summary>
        /// -1 until the save procedure returns a uid through its output parameter.
        /// </summary>
        private int policyUID;
        private string policyName;
        private string policyDescription;
        private bool enabled;
        private bool openedForEdit;
        /// <summary>
        /// Primary database connection. GenerateJobInfoItems replaces it with a token carrying the
        /// instance's current auth token.
        /// </summary>
        private SqlServerConnectionToken connection;

        /// <summary>
        /// Builds a new policy: a fresh Guid, empty name and description, a daily backup schedule
        /// starting today, default lifetimes and grace periods, and compression, encryption, thread
        /// and retry values from user preferences. changesSaved keeps its default false, so a new
        /// model reports itself unsaved.
        /// </summary>
        public LogShippingWizardModel()
        {
            var userPrefs = ApplicationModel.Instance.UserPreferences;

            policyUID = -1;
            policyGuid = Guid.NewGuid();
            policyName = string.Empty;
            policyDescription = string.Empty;
            enabled = true;
            openedForEdit = false;

            backupSchedule = new PolicyOperationSchedule();
            backupSchedule.Frequency.OncePerDay = false;
            backupSchedule.Frequency.TimesPerDay = 15;
            backupSchedule.Frequency.TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Minutes;
            backupSchedule.ActiveStartDate = DateTime.Today;
            backupSchedule.HasEndDate = false;
            backupSchedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Daily;
            backupSchedule.Occurrence.Every = 1;

            backupJobEnabled = true;
            tLogBackupLocation = string.Empty;
            tLogBackupLocationCredential = null;
            tLogBackupLifetime = DefaultBackupLifetime;
            tLogBackupGracePeriod = DefaultTlogBackupGracePeriod;
            tLogRestoreGracePeriod = DefaultTlogRestoreGracePeriod;

            // Notification settings are keyed by the Guid created above. Their Changed event
            // clears changesSaved through notificationSettings_Changed.
            notificationSettings = new PolicyNotificationEventSettings(policyGuid);
            notificationSettings.Changed += notificationSettings_Changed;
            alertEmailAddresses = new List<MailAddress>();            

            secondaryDatabases = new List<SecondaryDatabaseModel>();

            compressionLevel = userPrefs.BackupCompressionLevel.Value;
            encryptionType = userPrefs.BackupEncryptionType.Value;
            threadCount = userPrefs.BackupAgentThreads.Value;
            backupDestinationsVerified = false;

            isPrimaryFipsEnabled = false;
            secondaryHostFipsState = new Dictionary<string, bool>();

            primarySqlServerVersion = SqlServerVersion.Unknown;

            // Database names flagged by FlagChangedRecoveryModel, with keys compared by the
            // current culture comparer.
            recentlyChangedRecoveryModel = new SortedList<string, string>(StringComparer.CurrentCulture);

            ioRetrySettings = userPrefs.BackupIoErrorRetrySettings.Value;

            statusInfo = new LogShippingDatabaseStatusInfo(this);
            outOfSyncJobInfoItems = new List<PolicyJobInfo>();
            outOfSyncMessages = new List<string>();

            mirrorLocations = new List<string>();
            mirrorLifetime = DefaultBackupLifetime;
            failOnMirrorError = false;
        }

        #region IPolicyModel members

        /// <summary>
        /// The explicit interface setter writes the field directly, skipping the null handling and
        /// change tracking of PolicyName.
        /// </summary>
        string IPolicyModel.Name
        {
            get { return policyName; }
            set { policyName = value; }
        }

        public string PolicyName
        {
            get { return policyName; }

            set
            {
                // Ordinal, case-sensitive comparison, unlike the location setters. Null is stored
                // as an empty string, so policyName is never null after this setter.
                if (!policyName.Equals(value))
                {
                    policyName = value ?? string.Empty;
                    changesSaved = false;
                }
            }
        }

        public string PolicyDescription
        {
            get { return policyDescription; }

            set
            {
                if (!policyDescription.Equals(value))
                {
                    policyDescription = value ?? string.Empty;
                    changesSaved = false;
                }
            }
        }

        /// <summary>
        /// Same change rule as the secondary's Connection: it assigns and marks unsaved on a real
        /// change or on the first non-null value, and does nothing for null over null.
        /// </summary>
        public SqlServerConnectionToken Connection
        {
            get { return connection; }
            set
            {
                // if connection is not initialized yet
                if ((connection != null) && (!connection.Equals(value)))
                {
                    connection = value;
                    changesSaved = false;
                }
                else if ((connection == null) && (value != null))
                {
                    connection = value;
                    changesSaved = false;
                }
            }
        }

        /// <summary>
        /// Primary first, then one entry per secondary that has a connection. Instances are not
        /// merged, so a primary on A and two secondaries on B give [A, B, B]. When the primary has
        /// no connection the first entry is null.
        /// </summary>
        public IList<PolicyInstanceInfo> Instances
        {
            get
            {
                var result = new List<PolicyInstanceInfo>(secondaryDatabases.Count + 1);

                result.Add(PrimaryInstanceInfo);

                foreach (var se in secondaryDatabases)
                {
                    if (se.Connection != null)
                    {
                        var pii = new PolicyInstanceInfo(se.Connection.InstanceName, DatabaseBackupMode.Instance);
                        pii.AuthToken = se.Connection.AuthToken;
                        pii.IsCaseSensitive = se.Connection.IsCaseSensitive;

                        result.Add(pii);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Built anew on each call, so two calls give different objects. It returns null without a
        /// primary connection, and GenerateJobInfoItems then produces no jobs.
        /// </summary>
        public PolicyInstanceInfo PrimaryInstanceInfo
        {
            get
            {
                if (connection != null)
                {
                    return new PolicyInstanceInfo(connection.InstanceName, DatabaseBackupMode.Instance)
                    {
                        AuthToken = connection.AuthToken,
                        IsCaseSensitive = connection.IsCaseSensitive,
                    };
                }

                return null;
            }
        }

        private PolicyOperationSchedule backupSchedule;

        /// <summary>
        /// Same rules as the secondary's RestoreSchedule: null is rejected, a change is detected
        /// through the PolicySchedule Equals overload, and the passed object is stored as is.
        /// </summary>
        public PolicyOperationSchedule BackupSchedule
        {
            get { return backupSchedule; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "BackupSchedule");

                // check schedule change
                if (!backupSchedule.Equals((PolicySchedule) value))
                {
                    backupSchedule = value;
                    changesSaved = false;
                }
            }
        }

        PolicyType IPolicyModel.PolicyType
        {
            get { return PolicyType.LogShipping; }
        }

        /// <summary>
        /// No change tracking. notificationSettings keeps the Guid it was built with in the
        /// constructor.
        /// </summary>
        public Guid PolicyGuid
        {
            get { return policyGuid; }
            set { policyGuid = value; }
        }

		public int PolicyUID
		{
			get { return policyUID; }
		}

        int IPolicyModel.PolicyId
        {
            get { return policyId; }
        }

        /// <summary>
        /// Cascades to the backup job flag and to the restore job flag of each secondary in the
        /// list now, and those setters mark the policy unsaved when they change. enabled itself is
        /// not tracked, and secondaries added later keep their own flags.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                BackupJobEnabled = value;

                foreach (var sec in secondaryDatabases)
                {
                    sec.RestoreJobEnabled = value;
                }
            }
        }

        public bool IsSaved
        {
            get { return changesSaved; }
        }

        /// <summary>
        /// Jobs are always created for this policy type, so the setter throws
        /// NotSupportedException.
        /// </summary>
        public bool AutoCreateJobs
        {
            get { return true; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Setting true runs FixupCompatibleSettings, which can change EncryptionType and
        /// ThreadCount and so mark the policy unsaved. Open and Save set the field directly, which
        /// skips this fixup.
        /// </summary>
        public bool OpenedForEdit
        {
            get { return openedForEdit; }
            set
            {
                openedForEdit = value;
                if (openedForEdit)
                {
                    FixupCompatibleSettings();
                }
            }
        }

        /// <summary>
        /// Fixed at false. The setter ignores its value.
        /// </summary>
        public bool ConvertToMonitorOnlyDeleteJobs
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// The primary plus each secondary.
        /// </summary>
        int IPolicyModel.DatabaseCount
        {
            get { return secondaryDatabases.Count + 1;  }
        }

        int[] IPolicyModel.BackupTypes
        {
            // Log shipping policies use full database backups (for initialization) and log
            // backups.
            get { return new int[2] { (int)BackupType.Database, (int)BackupType.Log }; }
        }

        /// <summary>
        /// The DateTime members return MinValue, while the string members read statusInfo and show
        /// "None" for MinValue, otherwise the local time in the current culture's format.
        /// </summary>
        DateTime IPolicyModel.LastBackupTime
        {
            get { return DateTime.MinValue; }
        }

        string IPolicyModel.LastBackupTimeString
        {
            get
            {
                DateTime lastSuccess = statusInfo.LastSuccess;
                if (lastSuccess == DateTime.MinValue)
                    return "None";

                return lastSuccess.ToLocalTime().ToString();
            }
        }

        DateTime IPolicyModel.LastFailureTime
        {
            get { return DateTime.MinValue; }
        }

        string IPolicyModel.LastFailureTimeString
        {
            get
            {
                DateTime lastFailure = statusInfo.LastFailure;
                if (lastFailure == DateTime.MinValue)
                    return "None";

                return lastFailure.ToLocalTime().ToString();
            }
        }

        private bool backupJobEnabled;

        public bool BackupJobEnabled
        {
            get { return backupJobEnabled; }
            set
            {
                if (backupJobEnabled != value)
                {
                    backupJobEnabled = value;
                    changesSaved = false;
                }
            }
        }

        private string tLogBackupLocation;

        /// <summary>
        /// Policy-level folder for log backups. It is passed unchanged as the log backup -d target,
        /// combined with a macro file name for the initialization full backup, and used as the
        /// fallback by secondaries without an override. Null is rejected, only a case-insensitive
        /// change counts, and a change clears backupDestinationsVerified so the destinations must
        /// be checked again.
        /// </summary>
        public string TLogBackupLocation
        {
            get { return tLogBackupLocation; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "TLogBackupLocation");

                if (!tLogBackupLocation.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                {
                    tLogBackupLocation = value;
                    backupDestinationsVerified = false;
                    changesSaved = false;
                }
            }
        }

        private NetworkCredential tLogBackupLocationCredential;

        /// <summary>
        /// Credential for the policy-level location. It is compared through AuthToken like the
        /// secondary version, and stored encrypted by SavePolicyHighLevelData.
        /// </summary>
        public NetworkCredential TLogBackupLocationCredential
        {
            get { return tLogBackupLocationCredential; }
            set
            {
                AuthToken authToken = value;

                if (((tLogBackupLocationCredential != null) && (!((AuthToken)tLogBackupLocationCredential).Equals(authToken))) ||
                    ((tLogBackupLocationCredential == null) && (value != null)))
                {
                    tLogBackupLocationCredential = value;
                    changesSaved = false;
                }
            }
        }

        /// <summary>
        /// Untracked and not saved. CreateFullBackupConfig and CreateInitRestoreConfigs use it only
        /// when tLogBackupLocationCredential is null.
        /// </summary>
        private NetworkCredential tLogBackupLocationCredentialLocal;

        public NetworkCredential TLogBackupLocationCredentialLocal
        {
            get { return tLogBackupLocationCredentialLocal; }
            set { tLogBackupLocationCredentialLocal = value; }
        }

        public LogShippingDatabaseStatusInfo StatusInfo
        {
            get { return statusInfo; }
        }

        /// <summary>
        /// Shortest log file lifetime the schedules allow: twice the backup interval, or for any
        /// secondary twice its restore interval plus its restore delay, whichever is largest,
        /// rounded down to whole minutes. If GetFrequencyTimeSpan gives 15 minutes for backups, and
        /// a secondary restores every 20 minutes with a 10 minute delay, the candidates are 30 and
        /// 50 minutes, so 50 is returned. A 95 second interval gives 190 seconds, rounded down to 3
        /// minutes.
        /// </summary>
        public TimeSpan TLogBackupLifetimeMinimum
        {
            get
            {
                TimeSpan oneMinLifetime, oneSecLifetime;

                // determine minimal lifetime

                TimeSpan frequency = backupSchedule.GetFrequencyTimeSpan();
                oneMinLifetime = TimeSpan.FromSeconds(frequency.TotalSeconds * 2);

                foreach (SecondaryDatabaseModel se in secondaryDatabases)
                {
                    oneSecLifetime = TimeSpan.FromSeconds(se.RestoreSchedule.GetFrequencyTimeSpan().TotalSeconds * 2);

                    oneSecLifetime = oneSecLifetime.Add(se.TLogRestoreDelay);

                    if (oneSecLifetime > oneMinLifetime)
                    {
                        oneMinLifetime = oneSecLifetime;
                    }
                }

                // round off to minutes
                oneMinLifetime = TimeSpan.FromMinutes(Math.Floor(oneMinLifetime.TotalMinutes));

                return oneMinLifetime;
            }
        }

        private TimeSpan tLogBackupLifetime;

        /// <summary>
        /// Age after which log backups are deleted. CreateLogBackupConfig converts it into a
        /// -delete interval, and SavePolicyHighLevelData stores it as ticks.
        /// </summary>
        public TimeSpan TLogBackupLifetime
        {
            get { return tLogBackupLifetime; }
            set
            {
                if (!tLogBackupLifetime.Equals(value))
                {
                    tLogBackupLifetime = value;
                    changesSaved = false;
                }
            }
        }

        private TimeSpan tLogBackupGracePeriod;

        public TimeSpan TLogBackupGracePeriod
        {
            get { return tLogBackupGracePeriod; }
            set
            {
                if (!tLogBackupGracePeriod.Equals(value))
                {
                    tLogBackupGracePeriod = value;
                    changesSaved = false;
                }
            }
        }

        private TimeSpan tLogRestoreGracePeriod;

        /// <summary>
        /// Shared with all secondaries (see SecondaryDatabaseModel.TLogRestoreGracePeriod).
        /// LoadHighLevelData does not set it. LoadSecondaries does, from the secondary rows.
        /// </summary>
        public TimeSpan TLogRestoreGracePeriod
        {
            get { return tLogRestoreGracePeriod; }
            set
            {
                if (!tLogRestoreGracePeriod.Equals(value))
                {
                    tLogRestoreGracePeriod = value;
                    changesSaved = false;
                }
            }
        }

        private readonly PolicyNotificationEventSettings notificationSettings;

        public bool AlertsEnabled
        {
            // True when any notification event is set. Save stores this as notify_enabled, and
            // SaveNotificationRecipients skips all recipient work when it is false.
            get { return notificationSettings.IsAnyEventSet(); }
        }

        private readonly List<MailAddress> alertEmailAddresses;

        public IList<MailAddress> AlertEmailAddresses
        {
            // Read-only view. Changes go through AddAlertEmailAddress and ClearAlertEmailAddresses
            // so that they are tracked.
            get { return alertEmailAddresses.AsReadOnly(); }
        }

        private readonly List<SecondaryDatabaseModel> secondaryDatabases;

        public IList<SecondaryDatabaseModel> SecondaryDatabases
        {
            // Read-only wrapper over the live list: the list cannot be changed through it, but
            // each secondary can still be edited. Use AddSecondaryDatabase and
            // RemoveSecondaryDatabase to change the list.
            get { return secondaryDatabases.AsReadOnly(); }
        }

        public PolicyInstanceInfo SecondaryInstanceInfos
        {
            // Returns null for this policy type.
            get { return null; }
        }

        private CompressionLevel compressionLevel;

        public CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
            set
            {
                if (compressionLevel != value)
                {
                    compressionLevel = value;
                    changesSaved = false;
                }
            }
        }

        private EncryptionType encryptionType;

        public EncryptionType EncryptionType
        {
            get { return encryptionType; }
            set
            {
                if (encryptionType != value)
                {
                    encryptionType = value;
                    changesSaved = false;
                }
            }
        }

        private string encryptionPassword;

        /// <summary>
        /// Same two-branch comparison as Connection: a change, or the first non-null value, is
        /// stored and marks the policy unsaved. Assigning null over a password stores null. The
        /// value becomes the -key for backups and log restores when encryption is not None, and is
        /// stored encrypted with QuickEncrypt.
        /// </summary>
        public string EncryptionPassword
        {
            get { return encryptionPassword; }
            set
            {
                if ((encryptionPassword != null) && (!encryptionPassword.Equals(value)))
                {
                    encryptionPassword = value;
                    changesSaved = false;
                }
                else if ((encryptionPassword == null) && (value != null))
                {
                    encryptionPassword = value;
                    changesSaved = false;
                }
            }
        }

        private int threadCount;

        public int ThreadCount
        {
            get { return threadCount; }
            set
            {
                if (threadCount != value)
                {
                    threadCount = value;
                    changesSaved = false;
                }
            }
        }

        private bool backupDestinationsVerified;

        /// <summary>
        /// Untracked. It is cleared when the policy location or a mirror path changes, and set true
        /// by Open.
        /// </summary>
        public bool BackupDestinationsVerified
        {
            get { return backupDestinationsVerified; }
            set { backupDestinationsVerified = value; }
        }

        /// <summary>
        /// False for a new model and after any tracked change. Save and Open set it true.
        /// </summary>
        private bool changesSaved;

        public bool ChangesSaved
        {
            get
            {
                return changesSaved;
            }
        }

        /// <summary>
        /// Repository id of the primary database. The lookup key is the lowercased instance name,
        /// then a separator, then the database name in its original case. A default instance SRV
        /// with database Sales gives srv, two backslashes, Sales; a named instance SRV\INST gives
        /// srv\inst\Sales. It needs a primary connection.
        /// </summary>
        public int PrimaryDatabaseId
        {
            get
            {
            	// SQLServerAgent that executes the policies reports instance name as hostname\\instance
				// only lower case combinations of hostname\\instancename and hostname\instancename are reliable
            	string primaryRepoString;
				if (connection.Hostname == connection.InstanceName)
				{
					// default instance
					primaryRepoString = connection.InstanceName.ToLower() + "\\\\" + connection.DatabaseName;
				}
				else
				{
					// named instance
					primaryRepoString = connection.InstanceName.ToLower() + "\\" + connection.DatabaseName;
				}
                return StatusManager.GetDatabaseId(primaryRepoString);
            }
        }

        private readonly List<PolicyJobInfo> outOfSyncJobInfoItems;

        /// <summary>
        /// Based on the messages gathered by the last UpdateSyncState, so it reports InSync until
        /// that method has found a missing job part.
        /// </summary>
        public PolicySyncState SyncState
        {
            get { return outOfSyncMessages.Count == 0 ? PolicySyncState.InSync : PolicySyncState.OutOfSync; }
        }

        private readonly List<string> outOfSyncMessages;

        /// <summary>
        /// Backup parts first, then the restore parts of every secondary.
        /// </summary>
        public List<PolicyJobInfo> GenerateJobInfoItems()
        {
            var parts = new List<PolicyJobInfo>();

            parts.AddRange(GenerateJobInfoItems(PolicyOperationType.Backup));
            parts.AddRange(GenerateJobInfoItems(PolicyOperationType.Restore));

            return parts;
        }

        public List<PolicyJobInfo> GenerateJobInfoItems(PolicyOperationType operationType)
        {
            return GenerateJobInfoItems(operationType, null);
        }

        /// <summary>
        /// Builds SQL Agent job descriptions for one operation type. It returns an empty list
        /// without a primary connection. It has side effects: the backup branch replaces the
        /// primary connection, and the restore branch replaces each matching secondary's
        /// Connection, with tokens carrying the instance's current auth token. An attached
        /// secondary whose token changes this way marks the policy unsaved. Job names follow fixed
        /// patterns that ScrapeJobId later searches for.
        /// </summary>
        public List<PolicyJobInfo> GenerateJobInfoItems(PolicyOperationType operationType, SqlServerDatabaseToken specificSecondaryDatabase)
        {
            List<PolicyJobInfo> parts = new List<PolicyJobInfo>();
            CliScriptGenerator scriptGenerator = new CliScriptGenerator();
            bool keepExistingCommand = false;

            if (PrimaryInstanceInfo == null)
            {
                return parts;
            }

            // NoPrompt is added to every generated command. The executable starts as the primary's
            // path and is reset per secondary in the restore branch.
            scriptGenerator.ManditoryArguments.Add(CliOption.NoPrompt);
            // When the instance's executable folder is unknown, the path is empty and
            // keepExistingCommand tells the job to keep its current command path.
            scriptGenerator.Executable = GetSqlSafeCmdPath(connection.InstanceName, out keepExistingCommand);

            if (operationType == PolicyOperationType.Backup)
            {
                connection = new SqlServerConnectionToken(connection.DatabaseToken, PolicyModelHelper.GetInstanceAuthToken(connection.InstanceName));

                PolicyJobInfo backupPart = new PolicyJobInfo(connection, this);

                backupPart.JobId = jobGuid;
                backupPart.JobName = string.Format("SQLsafe LS backup {0} for policy {1}", Connection.DatabaseName, policyName);
                backupPart.InstanceInfo = PrimaryInstanceInfo;
                backupPart.BackupOperationType = BackupType.Log;

                PolicyJobMetaInfo meta = backupPart.Meta;
                meta.Description = policyDescription;
                meta.Enabled = backupJobEnabled;

                PolicyJobStepInfo step = backupPart.Step;
                step.StepName = "SQLsafe log shipping primary backup";
                // The step command is the command line generated from the log backup config.
                step.Command = scriptGenerator.GetScript(CreateLogBackupConfig());
                step.KeepExistingCommandPath = keepExistingCommand;

                // Copies the backup schedule into the job's schedule.
                BackupSchedule.UpdateJobScheduleInfo(backupPart.Schedule);

                parts.Add(backupPart);
            }
            else if (operationType == PolicyOperationType.Restore)
            {
                foreach (SecondaryDatabaseModel se in SecondaryDatabases)
                {
                    // With no specific database every secondary gets a restore job; otherwise only
                    // the secondary whose DatabaseToken matches. Each secondary must have a
                    // Connection here.
                    if ((specificSecondaryDatabase == null) || (specificSecondaryDatabase.Equals(se.Connection.DatabaseToken)))
                    {
                        PolicyInstanceInfo pii = new PolicyInstanceInfo(se.Connection.InstanceName, DatabaseBackupMode.Instance);
                        se.Connection = new SqlServerConnectionToken(se.Connection.DatabaseToken, PolicyModelHelper.GetInstanceAuthToken(se.Connection.InstanceName));
                        pii.AuthToken = se.Connection.AuthToken;
                        pii.IsCaseSensitive = se.Connection.IsCaseSensitive;
                        // Restore instances are marked as not needing a license.
                        pii.LicenseRequired = false;

                        PolicyJobInfo restorePart = new PolicyJobInfo(se.Connection, se);

                        restorePart.JobName = string.Format("SQLsafe LS restore {0} for policy {1}", se.Connection.DatabaseName, policyName);
                        restorePart.JobId = se.JobGuid;
                        restorePart.InstanceInfo = pii;
                        restorePart.OperationType = PolicyOperationType.Restore;

                        PolicyJobMetaInfo meta = restorePart.Meta;
                        meta.Description = policyDescription;
                        meta.Enabled = se.RestoreJobEnabled;

                        PolicyJobStepInfo step = restorePart.Step;
                        step.StepName = "SQLsafe log shipping secondary restore";
                        scriptGenerator.Executable = GetSqlSafeCmdPath(se.Connection.InstanceName, out keepExistingCommand);
                        step.Command = scriptGenerator.GetScript(CreateLogRestoreConfig(se));
                        step.KeepExistingCommandPath = keepExistingCommand;

                        se.RestoreSchedule.UpdateJobScheduleInfo(restorePart.Schedule);

                        parts.Add(restorePart);
                    }
                }
            }
            return parts;
        }

        /// <summary>
        /// Determines the path to SQLsafecmd.exe for a given instance, or empty if it can't be determined.
        /// </summary>
        /// <param name="instanceName"> name of instance </param>
        /// <param name="keepPath"> whether the existing command path should be kept </param>
        /// <returns> a path or string.Empty </returns>
        private string GetSqlSafeCmdPath(string instanceName, out bool keepPath)
        {
            var model = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);
            CliScriptGenerator csg = new CliScriptGenerator();
            keepPath = false;
            if (model != null && model.Server.BackupServiceSystemMetrics != null)
            {
                return Path.Combine(model.Server.BackupServiceSystemMetrics.ApplicationFolder, csg.Executable);
            }
            else
            {
                keepPath = true;
                return string.Empty;
            }
        }

        /// <summary>
        /// Compares this policy's jobs with those of newPolicy. An old job is matched to a new one
        /// by job name and server name, both case-insensitive: if matched but not Equal, the new
        /// job is marked Update; if unmatched, the old job is marked Remove. The second pass marks
        /// as New any new job whose name has no exact, case-sensitive match among the old names.
        /// Renaming the policy changes every job name, so all old jobs come back as Remove and all
        /// new ones as New.
        /// </summary>
        public List<PolicyJobInfo> GenerateJobInfoItems(IPolicyModel newPolicy)
        {
            List<PolicyJobInfo> oldJobInfoItems = GenerateJobInfoItems();
            List<PolicyJobInfo> newJobInfoItems = newPolicy.GenerateJobInfoItems();
            List<PolicyJobInfo> difference = new List<PolicyJobInfo>();

            foreach (PolicyJobInfo oldJobInfo in oldJobInfoItems)
            {
                int index =
                    newJobInfoItems.FindIndex(
                        x => oldJobInfo.Meta.JobName.Equals(x.Meta.JobName, StringComparison.CurrentCultureIgnoreCase) &&
                             oldJobInfo.InstanceInfo.SqlServerName.Equals(
                                 x.InstanceInfo.SqlServerName, StringComparison.CurrentCultureIgnoreCase));

                if (index >= 0)
                {
                    if (!oldJobInfo.Equals(newJobInfoItems[index]))
                    {
                        newJobInfoItems[index].InstanceInfo.EditState = PolicyEditState.Update;
                        difference.Add(newJobInfoItems[index]);
                    }
                }
                else
                {
                    oldJobInfo.InstanceInfo.EditState = PolicyEditState.Remove;
                    difference.Add(oldJobInfo);
                }
            }

            foreach (PolicyJobInfo newJobInfo in newJobInfoItems)
            {
                int index = oldJobInfoItems.FindIndex(x => newJobInfo.Meta.JobName == x.Meta.JobName);

                if (index < 0)
                {
                    newJobInfo.InstanceInfo.EditState = PolicyEditState.New;
                    difference.Add(newJobInfo);
                }
            }

            return difference;
        }

        /// <summary>
        /// No tasks while in sync unless forceResync is set. Forcing regenerates every job;
        /// otherwise only the jobs collected by the last UpdateSyncState are resynced.
        /// </summary>
        public List<PolicyTask> GetResyncTasks(bool forceResync, bool forceNoCurrentAgent)
        {
            if (!forceResync && SyncState == PolicySyncState.InSync)
                return new List<PolicyTask>();

            if (forceResync)
                return PolicyTaskGenerator.GenerateTasksForItems(this, GenerateJobInfoItems(), true, forceNoCurrentAgent);

            return PolicyTaskGenerator.GenerateTasksForItems(this, outOfSyncJobInfoItems, true, forceNoCurrentAgent);
        }

        public IList<string> OutOfSyncMessages
        {
            get { return outOfSyncMessages.AsReadOnly(); }
        }

        /// <summary>
        /// Rebuilds the out-of-sync lists by checking every part of every generated job. With
        /// autofix, a part in the MissingMoreInfoVersion state is updated and a Missing part is
        /// saved (a step part first has its command path fixed), then checked again. A part still
        /// missing adds a message, and its parent job is collected once. Exceptions from the checks
        /// are logged and swallowed, which leaves partial lists and skips the status update.
        /// GenerateJobInfoItems runs outside that inner try, so its exceptions escape after the
        /// lock is released.
        /// </summary>
        public void UpdateSyncState(bool autofix)
        {
            // Will block so only one thread runs this method.  If another thread is busy, this
            // thread will return immediately.
            if (!Monitor.TryEnter(updateSyncLock))
                return;

            try
            {
                outOfSyncJobInfoItems.Clear();
                outOfSyncMessages.Clear();

                // GenerateJobInfoItems can replace the primary and secondary connection tokens
                // (see its comment).
                List<PolicyJobInfo> parts = GenerateJobInfoItems();
                try
                {
                    Dictionary<string, Dictionary<BackupType, bool>> outOfSyncInstances = new Dictionary<string, Dictionary<BackupType, bool>>();
                    bool isInSync = false;

                    foreach (PolicyJobPart part in PolicyJobInfo.EnumerateParts(parts))
                    {
                        PolicyJobExistenceType existence = part.CheckExistence();

                        if (autofix)
                        {
                            switch (existence)
                            {
                                case PolicyJobExistenceType.MissingMoreInfoVersion:
                                    if (part is PolicyJobStepInfo)
                                    {
                                        PolicyModelHelper.FixupPolicyJobStepInfoCommandPath((PolicyJobStepInfo)part);
                                    }
                                    part.Update();
                                    existence = part.CheckExistence();
                                    break;
                                case PolicyJobExistenceType.Missing:
                                    if (part is PolicyJobStepInfo)
                                    {
                                        PolicyModelHelper.FixupPolicyJobStepInfoCommandPath((PolicyJobStepInfo)part);
                                    }
                                    part.Save();
                                    existence = part.CheckExistence();
                                    break;
                            }
                        }

                        if (existence == PolicyJobExistenceType.Missing ||
                            existence == PolicyJobExistenceType.MissingMoreInfoVersion)
                        {
                            string instance = part.InstanceInfo.SqlServerName;
                            BackupType type = part.BackupOperationType;

                            if (!outOfSyncInstances.ContainsKey(instance))
                                outOfSyncInstances.Add(instance, new Dictionary<BackupType, bool>());
                            if (!outOfSyncInstances[instance].ContainsKey(type))
                                outOfSyncInstances[instance].Add(type, true);

                            // A message names the kind of part, the job name, the instance and the
                            // lowercased existence state.
                            outOfSyncMessages.Add(
                                string.Format("{0} of \"{1}\" on {2} {3}.",
                                    part.JobDataTypeString, part.JobName,
                                    instance, part.ExistenceTypeString.ToLower()));

                            PolicyJobInfo parent = part.Parent;
                            
                            if (parent != null && !outOfSyncJobInfoItems.Exists(x => x.Equals(parent)))
                            {
                                outOfSyncJobInfoItems.Add(parent);
                            }
                            
                            // isInSync is set here, when a part is still missing, and it is what
                            // marks the status OutOfSync below.
                            isInSync = true;
                        }
                    }

                    // The status object is updated separately from outOfSyncMessages, which the
                    // public SyncState reads.
                    statusInfo.SyncState = isInSync ? PolicySyncState.OutOfSync : PolicySyncState.InSync;
                }
                catch (Exception ex)
                {
                    Logger.Debug("PolicyWizardModel.UpdateSyncState: caught exception: " + ex.Message);
                }
            }
            finally
            {
                Monitor.Exit(updateSyncLock);
            }
        }

        /// <summary>
        /// Requires a primary connection and a Connection on every secondary. Instance names are
        /// collected with exact, case-sensitive keys, so names that differ only in case are
        /// refreshed twice.
        /// </summary>
        public void RefreshPolicyInstances()
        {
            // build rather than count similar refresh requests so that we don't
            // risk running out of memory from number of threads spawned

            var instances = new Dictionary<string, bool>();

            instances.Add(connection.InstanceName, true);

            foreach (var se in secondaryDatabases)
            {
                if (!instances.ContainsKey(se.Connection.InstanceName))
                {
                    instances.Add(se.Connection.InstanceName, true);
                }
            }

            var refresher = new BackgroundRefresher();
            refresher.Refresh(instances.Keys);
        }

        /// <summary>
        /// Counts the asynchronous instance refreshes still running. Its background thread polls
        /// every millisecond until each callback has decremented the count, then refreshes policy
        /// status once. Each RefreshPolicyInstances call creates its own refresher, so counts from
        /// different calls never mix.
        /// </summary>
        private sealed class BackgroundRefresher
        {
            private int count;

            public void Refresh(IEnumerable<string> instances)
            {

                ThreadSpawner.StartBackground("RefreshPolicyInstances", () =>
                                {
                                    foreach (var instanceName in instances)
                                    {
                                        var node = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);

                                        if (node != null)
                                        {
                                            // The count is raised before the refresh starts, so a
                                            // callback that finishes at once cannot take it below
                                            // zero.
                                            Interlocked.Increment(ref count);

                                            RegistrationHelper.RefreshInstanceNodeAsync(node, false, (modelNode) => RefreshComplete());

                                        }
                                    }

                                    while (count > 0)
                                    {
                                        Thread.Sleep(1);
                                    }

                                    PolicyRegistrationHelper.RefreshPolicyStatus();
                                });
            }

            private void RefreshComplete()
            {
                Interlocked.Decrement(ref count);
            }
        }
        #endregion IPolicyModel members

        // supported sql server version
        private SqlServerVersion primarySqlServerVersion;        

        /// <summary>
        /// Null is treated as Unknown for both the comparison and the stored value.
        /// SavePolicyHighLevelData can replace it with the registered instance version, and
        /// CreateFullBackupConfig allows -copyonly only when its byte value is above 80.
        /// </summary>
        public SqlServerVersion PrimarySqlServerVersion
        {
            get { return primarySqlServerVersion; }
            set
            {
                if (primarySqlServerVersion != (value ?? SqlServerVersion.Unknown))
                {
                    primarySqlServerVersion = value ?? SqlServerVersion.Unknown;
                    changesSaved = false;
                }
            }
        }

        /// <summary>
        /// FIPS flags are not tracked and not saved. The primary flag and the per-host secondary
        /// flags force FIPS encryption in the backup and restore configs built for those hosts.
        /// </summary>
        private bool isPrimaryFipsEnabled;
        private readonly Dictionary<string, bool> secondaryHostFipsState;

        public bool PrimaryIsFipsEnabled
        {
            get { return isPrimaryFipsEnabled; }
            set { isPrimaryFipsEnabled = value; }
        }

        /// <summary>
        /// Distinct secondary host names in order of first appearance, compared exactly and
        /// case-sensitively. Every secondary must have a Connection.
        /// </summary>
        public string[] SecondaryHostNames
        {
            get
            {
                Dictionary<string, bool> names = new Dictionary<string, bool>();
                List<string> secondaryHostNames = new List<string>();

                foreach (var secondary in secondaryDatabases)
                {
                    if (!names.ContainsKey(secondary.Connection.Hostname))
                    {
                        names.Add(secondary.Connection.Hostname, true);
                        secondaryHostNames.Add(secondary.Connection.Hostname);
                    }
                }

                return secondaryHostNames.ToArray();
            }
        }

        public void AddAlertEmailAddress(MailAddress address)
        {
            ArgumentHelper.AssertNotNull(address, "address");
            alertEmailAddresses.Add(address);
            changesSaved = false;
        }

        public void ClearAlertEmailAddresses()
        {
            alertEmailAddresses.Clear();
            changesSaved = false;
        }

        /// <summary>
        /// An index inside the list replaces that entry if it differs ignoring case; any other
        /// index appends. Starting from an empty list, AddMirrorPath(1, "X") gives ["", "X"], and
        /// then AddMirrorPath(0, "Y") gives ["Y", "X"]. Blank entries are removed by
        /// CreateLogBackupConfig and LoadHighLevelData, which shifts later indexes. Only the first
        /// two entries are saved.
        /// </summary>
        public void AddMirrorPath(int index, string path)
        {
            ArgumentHelper.AssertNotNull(path, "path");

            if (mirrorLocations.Count > index)
            {
                if (!mirrorLocations[index].Equals(path, StringComparison.CurrentCultureIgnoreCase))
                {
                    mirrorLocations[index] = path;
                    backupDestinationsVerified = false;
                    changesSaved = false;
                }
            }
            else
            {
                // keep the second mirror in its slot while the first one is still unset
                if (index == 1 && mirrorLocations.Count == 0)
                {
                    mirrorLocations.Add("");
                }

                mirrorLocations.Add(path);
                backupDestinationsVerified = false;
                changesSaved = false;
            }
        }

        /// <summary>
        /// Does not clear backupDestinationsVerified, unlike adding a path.
        /// </summary>
        public void ClearMirrorPaths()
        {
            mirrorLocations.Clear();
            changesSaved = false;
        }

        /// <summary>
        /// True when the primary's backup window is active, or when any secondary's restore window
        /// is.
        /// </summary>
        public bool PolicyIsActive
        {
            get
            {
                bool secondaryIsActive = false;

                foreach (SecondaryDatabaseModel se in secondaryDatabases)
                {
                    if (se.IsActive)
                        secondaryIsActive = true;
                }

                if (!PrimaryIsActive)
                    return secondaryIsActive;

                return true;
            }
        }

        /// <summary>
        /// Same calculation as SecondaryDatabaseModel.IsActive, applied to the backup schedule and
        /// the policy's own status UtcOffset.
        /// </summary>
        public bool PrimaryIsActive
        {
            get
            {
                PolicyOperationSchedule opSchedule = backupSchedule;

                int utcOffset = statusInfo.UtcOffset;

                DateTime now = TimeHelper.ConvertLocalTimeToNonLocal(DateTime.Now, utcOffset);
                DateTime startTime = opSchedule.Frequency.StartTime;
                DateTime endTime = opSchedule.Frequency.EndTime;

                DateTime start = new DateTime(now.Year, now.Month, now.Day, startTime.Hour, startTime.Minute, startTime.Second);
                DateTime end = new DateTime(now.Year, now.Month, now.Day, endTime.Hour, endTime.Minute, endTime.Second);

                start = TimeHelper.ConvertLocalTimeToNonLocal(start, utcOffset);
                end = TimeHelper.ConvertLocalTimeToNonLocal(end, utcOffset);

                DateTime activeStartDate = opSchedule.ActiveStartDate;
                DateTime activeEndDate = opSchedule.ActiveEndDate;

                DateTime activeStart = activeStartDate.Subtract(activeStartDate.TimeOfDay);
                DateTime activeEnd = activeEndDate.Subtract(activeEndDate.TimeOfDay);

                if (activeStart > now)
                    return false;

                if (activeEnd.AddDays(1) <= now && opSchedule.HasEndDate)
                    return false;

                return (now >= start) && (now <= end);
            }
        }

        /// <summary>
        /// True when any secondary not yet opened for edit wants a copy-only initialization. Each
        /// secondary's getter already reports false while the primary is flagged with a changed
        /// recovery model.
        /// </summary>
        private bool InitializeDatabaseCopyOnly
        {
            get
            {
                foreach (SecondaryDatabaseModel secondaryDatabase in secondaryDatabases)
                    if (secondaryDatabase.InitializeDatabaseCopyOnly && !secondaryDatabase.OpenedForEdit)
                        return true;

                return false;
            }
        }

        private IoErrorRetrySettings ioRetrySettings;

        /// <summary>
        /// Null is treated as Disabled in both accessors.
        /// </summary>
        public IoErrorRetrySettings IoRetrySettings
        {
            get { return ioRetrySettings ?? IoErrorRetrySettings.Disabled; }
            set
            {
                if (ioRetrySettings != (value ?? IoErrorRetrySettings.Disabled))
                {
                    ioRetrySettings = value ?? IoErrorRetrySettings.Disabled;
                    changesSaved = false;
                }
            }
        }

        private Guid jobGuid;

        /// <summary>
        /// Id of the primary's SQL Agent backup job, used as the backup part's JobId.
        /// LoadHighLevelData searches for it with ScrapeJobId when the stored value is empty.
        /// </summary>
        public Guid JobGuid
        {
            get { return jobGuid; }
            set
            {
                if (!jobGuid.Equals(value))
                {
                    jobGuid = value;
                    changesSaved = false;
                }
            }
        }

        public PolicyNotificationEventSettings NotificationSettings
        {
            get { return notificationSettings; }
        }

        /// <summary>
        /// Set from the save procedure's output, or from the policy row on load. It is MinValue
        /// otherwise.
        /// </summary>
        public DateTime LastModified
        {
            get
            {
                return lastModified;
            }
        }

        /// <summary>
        /// Saved as two columns, so only the first two entries are kept across Save and Open.
        /// </summary>
        private readonly List<string> mirrorLocations;
        private TimeSpan mirrorLifetime;
        private bool failOnMirrorError;

        public TimeSpan MirrorLifetime
        {
            get { return mirrorLifetime; }
            set
            {
                if (!mirrorLifetime.Equals(value))
                {
                    mirrorLifetime = value;
                    changesSaved = false;
                }
            }
        }

        public IList<string> MirrorLocations
        {
            get { return mirrorLocations.AsReadOnly(); }
        }

        public bool FailOnMirrorError
        {
            get { return failOnMirrorError; }
            set
            {
                if (failOnMirrorError != value)
                {
                    failOnMirrorError = value;
                    changesSaved = false;
                }
            }
        }

        public void SetHostFipsState(string hostName, bool state)
        {
            if (secondaryHostFipsState.ContainsKey(hostName))
            {
                secondaryHostFipsState[hostName] = state;
            }
            else
            {
                secondaryHostFipsState.Add(hostName, state);
            }
        }

        /// <summary>
        /// A host that was never set reads as false.
        /// </summary>
        public bool GetHostFipsState(string hostName)
        {
            return secondaryHostFipsState.ContainsKey(hostName) ? secondaryHostFipsState[hostName] : false;
        }

        /// <summary>
        /// Drops every stored flag and adds false for each current secondary host.
        /// </summary>
        public void ResetFipsStates()
        {
            secondaryHostFipsState.Clear();

            foreach (string hostName in this.SecondaryHostNames)
            {
                secondaryHostFipsState.Add(hostName, false);
            }
        }

        #region Public

        /// <summary>
        /// Saves the policy in one repository transaction. The high-level row goes first because
        /// its returned policy id keys the secondary and recipient rows, and -1 there stops with a
        /// message. Any exception is logged and rolled back and returns false with an empty
        /// message. After commit the model counts as opened for edit and saved.
        /// </summary>
        public bool Save(out string message)
        {
            message = string.Empty;

            using (SqlConnection connection = RepositoryConnectionManager.OpenConnection())
            {
                SqlTransaction transaction = connection.BeginTransaction();

                try
                {
                    int result = SavePolicyHighLevelData(connection, transaction);
                    if (result == -1)
                    {
                        message = "Policy could not be saved.";
                        return false;
                    }

                    SaveSecondaries(connection, transaction, result);
                    notificationSettings.Save(connection, transaction);
                    SaveNotificationRecipients(connection, transaction, result);

                    transaction.Commit();

                    // Sets the field directly, so FixupCompatibleSettings does not run after a
                    // save.
                    openedForEdit = true;
                    changesSaved = true;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Debug("LogShippingWizardModel.Save: Error saving policy.  Reason: " + ex.Message);
                    transaction.Rollback();
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads the policy row, then its secondaries, then its recipients. openedForEdit is set
        /// first, so every loaded secondary reports OpenedForEdit. Any failure is logged and
        /// rethrown as ApplicationException, and values loaded so far stay in place. Recipients are
        /// appended to the existing list, while secondaries with the same database token replace
        /// earlier ones.
        /// </summary>
        public bool Open(int policyId)
        {
            try
            {
                using (SqlConnection connection = RepositoryConnectionManager.OpenConnection())
                {
                    openedForEdit = true;
                    backupDestinationsVerified = true;

                    LoadHighLevelData(connection, policyId);
                    LoadSecondaries(connection, policyId);
                    LoadNotificationRecipients(connection, (int)policyId);

                    // AddSecondaryDatabase clears changesSaved during loading, so this reset is
                    // what makes a freshly opened policy count as saved.
                    changesSaved = true;

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("LogShippingWizardModel.Open: Error opening policy.  Reason: " + ex.Message);
                throw new ApplicationException("Failed to open policy.  Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Copying is left entirely to ArgumentHelper.Clone.
        /// </summary>
        public LogShippingWizardModel Clone()
        {
            return ArgumentHelper.Clone(this);
        }

        /// <summary>
        /// Returns a secondary bound to this model but not in its list, with Added false, so edits
        /// made before AddSecondaryDatabase do not mark the policy unsaved.
        /// </summary>
        public SecondaryDatabaseModel CreateSecondaryDatabaseModel()
        {
            return new SecondaryDatabaseModel(this);
        }

        /// <summary>
        /// Requires a connection. A secondary with an equal DatabaseToken is replaced in place and
        /// keeps its list position; otherwise the new one is appended. The new secondary becomes
        /// Added, while a replaced instance keeps its own Added value.
        /// </summary>
        public void AddSecondaryDatabase(SecondaryDatabaseModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");
            ArgumentHelper.AssertNotNull(model.Connection, "model.Connection");

            int index = secondaryDatabases.FindIndex(m => m.Connection.DatabaseToken.Equals(model.Connection.DatabaseToken));
            if (index > -1)
            {
                secondaryDatabases[index] = model;
            }
            else
            {
                secondaryDatabases.Add(model);
            }

            model.Added = true;
            
            changesSaved = false;
        }

        /// <summary>
        /// Unknown databases are ignored. A removed secondary is detached, so later edits to it are
        /// not tracked.
        /// </summary>
        public void RemoveSecondaryDatabase(SqlServerDatabaseToken database)
        {
            SecondaryDatabaseModel secondary;
            if (TryGetSecondaryDatabase(database, out secondary))
            {
                secondaryDatabases.Remove(secondary);
                secondary.Added = false;
                changesSaved = false;
            }
        }

        public bool ContainsSecondaryDatabase(SqlServerDatabaseToken database)
        {
            SecondaryDatabaseModel junk;
            return TryGetSecondaryDatabase(database, out junk);
        }

        /// <summary>
        /// Linear search that compares each secondary's DatabaseToken with Equals. Each secondary
        /// needs a Connection.
        /// </summary>
        public bool TryGetSecondaryDatabase(SqlServerDatabaseToken database, out SecondaryDatabaseModel secondary)
        {
            foreach (var s in secondaryDatabases)
            {
                if (s.Connection.DatabaseToken.Equals(database))
                {
                    secondary = s;
                    return true;
                }
            }

            secondary = null;
            return false;
        }

        /// <summary>
        /// Builds the full backup that seeds secondaries using Full initialization. Encryption is
        /// reduced to a type the minimum log-shipping version supports. The target file combines
        /// the policy location with a macro file name. For each Full secondary with backup sets,
        /// the first stored set is filled in with this file name and the encryption values, which
        /// changes that stored set. IncludeLogins takes the value of the last secondary in the
        /// list.
        /// </summary>
        public BackupOperationConfig CreateFullBackupConfig()
        {
            var config = new BackupOperationConfig();

            if (PrimaryIsFipsEnabled)
            {
                config.InternalFipsEncryptionRequired = true;
            }

            // -m
            config.PolicyGuid = policyGuid;

            // -n
            config.BackupSetName = string.Format("Full backup to initialize log shipping policy {0}", policyName);

            // -e
            config.BackupSetDescription = policyDescription;

            // -b
            config.BackupType = BackupType.Database;

            // -v
            config.VerifyBackup = false;

            // -f
            config.InitBackupArchive = true;

            // -u { -w }
            NetworkCredential credential = tLogBackupLocationCredential ?? tLogBackupLocationCredentialLocal;
            if (credential != null)
            {
                config.WindowsUsername = ((AuthToken)credential).Username;
                config.WindowsPassword = credential.Password;
            }
            else
            {
                config.WindowsUsername = null;
                config.WindowsPassword = null;
            }
            
            // -cx
            config.CompressionLevel = compressionLevel;

            // -key
            // -p
            config.EncryptionType = OperationConfig.GetCompatibleEncryptionType(encryptionType, SQLsafeVersion.MinimumSupportedLogShipPolicy, backwardOnly: true, fipsEnabled: PrimaryIsFipsEnabled);
            if (config.EncryptionType != EncryptionType.None)
            {
                config.EncryptionPrivateKey = encryptionPassword;
            }

            config.BackupLogNoTruncate = false;

            // -threads
            config.NumberOfVirtualDevices = threadCount;

            // -a
            config.SecurityModel = connection.SecurityModel;

            // -a 1 -u -w
            if (config.SecurityModel == SecurityModel.SQLServer)
            {
                config.SqlServerUsername = connection.Username;
                config.SqlServerPassword = connection.Password;
            }

            // -i
                config.SqlServerInstanceName = SqlServerHelper.GetInstanceName(connection.InstanceName).Length > 0 ? SqlServerHelper.GetInstanceName(connection.InstanceName) : null;

            // -casesensitive
            config.SqlServerCaseSensitive = connection.IsCaseSensitive;

            // -s
            config.BackupServer = connection.Hostname;

            // Not shown in View, use CLI default (actually, don't even write it when we generate CLI)
            // Stored in repository as StorageDevice.Disk (0)
            // -tapedevice (no specific device)
            config.StorageType = StorageDevice.Disk;

            // -d
            config.BackupFilename = FilenameMacro.Apply(Path.Combine(tLogBackupLocation, "%instance%_%database%_LS_Init_%policyguid%.safe"),
                          DateTime.Now, 1, 1, connection.DatabaseName, connection.InstanceName, BackupType.Database, config.PolicyGuid);

            // If the config was from a real policy, initialization backup sets might be specified (eg opened for edit)
            // We need to populate the first config with the real backup filename for apply
            foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
            {
                if (secondary.InitializeDatabase == InitializationType.Full &&
                    secondary.InitializeDatabaseBackupSets.Length > 0)
                {
                    // Throws only when both conditions hold: there is more than one set and the
                    // first set is not a Database backup.
                    if (secondary.InitializeDatabaseBackupSets.Length != 1 &&
                        secondary.InitializeDatabaseBackupSets[0].BackupType != BackupType.Database)
                    {
                        throw new InvalidOperationException("Initialization backup set was not correctly initialized.");
                    }

                    RestorableDatabaseBackupsetInfo backupSet = secondary.InitializeDatabaseBackupSets[0];

                    // The idea is to update the existing config as needed
                    if (string.IsNullOrEmpty(backupSet.Filename))
                    {
                        backupSet.Filenames.Add(config.BackupFilename);
                        backupSet.EncryptionType = encryptionType;
                        backupSet.Password = EncryptionPassword;
                    }
                }

                // Assigned on every pass, so the last secondary wins: secondaries with
                // IncludeLogins true then false give false. With no secondaries it keeps the
                // config default.
                config.IncludeLogins = secondary.IncludeLogins;
            }

            // -database
            config.DatabaseName = connection.DatabaseName;

            // -ioretry
            config.IoRetrySettings = IoRetrySettings;

            // -checksum
            config.SqlChecksum = false;

            // -continue
            config.SqlContinueAfterError = false;

            // -copyonly
            config.SqlCopyOnlyBackup = InitializeDatabaseCopyOnly && primarySqlServerVersion.AsByte() > 80;

            // -partialbackup
            config.SqlReadWriteFilegroups = false;

            return config;
        }

        /// <summary>
        /// Returns one restore config per backup set of the secondary, chained in order through
        /// NextOperationConfigGuid. Three sets give c0→c1, c1→c2, and c2 with no next config; no
        /// sets give an empty list. Encryption type comes from the policy and the key from each
        /// set. Standby (ReadOnly) recovery throws unless an undo folder is set. Database files are
        /// moved to the target database's names.
        /// </summary>
        public IEnumerable<RestoreOperationConfig> CreateInitRestoreConfigs(SecondaryDatabaseModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");

            var configs = new List<RestoreOperationConfig>();

            DatabaseFilenameTransformer filenameTransformer = new DatabaseFilenameTransformer(model.Connection.DatabaseName);

            foreach (var bs in model.InitializeDatabaseBackupSets)
            {
                var config = new RestoreOperationConfig();

                if (this.GetHostFipsState(model.Connection.Hostname))
                {
                    config.InternalFipsEncryptionRequired = true;
                }

                // -m
                config.PolicyGuid = policyGuid;

                // -disconnect
                config.DisconnectBeforeRestore = true;

                // -database
                config.DatabaseName = model.Connection.DatabaseName;

                // -s
                config.BackupServer = model.Connection.Hostname;

                // -n
                config.BackupSetIndex = bs.BackupSetIndex;

                // -b - this information comes from the specified file
                config.BackupType = bs.BackupType;

                // N/A (-t is only for specifying LoadSafe AG service instance, N/A in this context)

                // -i
                config.SqlServerInstanceName = SqlServerHelper.GetInstanceName(model.Connection.InstanceName).Length > 0 ? SqlServerHelper.GetInstanceName(model.Connection.InstanceName) : null;

                // -casesensitive
                config.SqlServerCaseSensitive = model.Connection.IsCaseSensitive;

                // -to
                config.StorageType = StorageDevice.Disk;

                // -file
                config.BackupFilename = bs.Filename;

                // -p
                config.EncryptionType = model.Model.encryptionType;
                
                // -key
                config.EncryptionPrivateKey = bs.Password;

                // -recovery | -standby
                config.RecoveryMode = model.RestoreRecoveryState;
                if (config.RecoveryMode == RecoveryMode.ReadOnly)
                {
                    if (string.IsNullOrEmpty(model.UndoFileLocation))
                    {
                        throw new InvalidOperationException("Undo file location must be specified for standby (readonly) database.");
                    }
                    // GetFileNameWithoutExtension removes ".safe" from the macro name, and ".undo"
                    // is appended. The macros are left in the name.
                    config.UndoFilename = Path.Combine(model.UndoFileLocation, Path.GetFileNameWithoutExtension("%instance%_%database%_LS_%backuptype%_%utctimestamp%_%policyguid%.safe") + ".undo");
                }

                // -replace
                config.RestoreReplace = true;

                // -u { -w }
                NetworkCredential credential = tLogBackupLocationCredential ?? tLogBackupLocationCredentialLocal;
                if (credential != null)
                {
                    config.WindowsUsername = ((AuthToken)credential).Username;
                    config.WindowsPassword = credential.Password;
                }
                else
                {
                    config.WindowsUsername = null;
                    config.WindowsPassword = null;
                }

                // -a
                config.SecurityModel = model.Connection.SecurityModel;

                // -a 1 -u -w
                if (config.SecurityModel == SecurityModel.SQLServer)
                {
                    config.SqlServerUsername = model.Connection.Username;
                    config.SqlServerPassword = model.Connection.Password;
                }

                // apply -z if automatically generated policy db is different from me db

                config.DatabaseFiles.AddRange(ModelHelper.GetMovedDatabaseFiles(bs.Files, RestoreType.Database));
                // DatabaseFilenameTransformer was built with the target database name, so moved
                // files are renamed for that database.
                filenameTransformer.Transform(config.DatabaseFiles);

                // A full-backup set without an undo file, which means not standby, gets one in the
                // alternate log folder, named after the backup file.
                if (bs.BackupType == BackupType.Database && string.IsNullOrEmpty(config.UndoFilename))
                {
                    config.UndoFilename = Path.Combine(model.RestoreAlternateLogFileLocation, Path.GetFileNameWithoutExtension(config.BackupFilename) + ".undo");
                }

                // -logins
                if (config.BackupType == BackupType.Database)
                {
                    config.IncludeLogins = model.IncludeLogins;
                }

                configs.Add(config);
            }

            // build ring 'o chain
            for (int i = 1; i < configs.Count; i++)
            {
                configs[i - 1].NextOperationConfigGuid = configs[i].OperationConfigGuid;
            }

            return configs;
        }

        /// <summary>
        /// Builds the log backup that the primary job runs. The -d target is the policy location
        /// exactly as given. The delete interval uses the largest whole unit: 72 hours (4320
        /// minutes) gives 3 Days, 120 minutes gives 2 Hours, 90 minutes gives 90 Minutes, and 90.5
        /// minutes is truncated to 90 Minutes. Mirrors are written only when a non-blank path
        /// remains, and their lifetime follows the same unit rule.
        /// </summary>
        private BackupOperationConfig CreateLogBackupConfig()
        {
            var config = new BackupOperationConfig();

            if (PrimaryIsFipsEnabled)
            {
                config.InternalFipsEncryptionRequired = true;
            }

            // -m
            config.PolicyGuid = policyGuid;

            // -q
            config.IsLogShippingOperation = true;

            // -n
            config.BackupSetName = string.Format("Log backup for log shipping policy {0}", policyName);

            // -e
            config.BackupSetDescription = policyDescription;

            // -b
            config.BackupType = BackupType.Log;

            // -v
            config.VerifyBackup = false;

            // -f
            config.InitBackupArchive = true;

            // -u -w
            if (tLogBackupLocationCredential != null)
            {
                config.WindowsUsername = string.Format("{0}\\{1}", tLogBackupLocationCredential.Domain, tLogBackupLocationCredential.UserName);
                config.WindowsPassword = tLogBackupLocationCredential.Password;
            }
            else
            {
                config.WindowsUsername = null;
                config.WindowsPassword = null;
            }

            // -cx
            config.CompressionLevel = compressionLevel;
            
            // -delete, -delete_interval
            config.DeleteOldArchives = true;
            if (tLogBackupLifetime.TotalMinutes % 1440 == 0)
            {
                config.DeleteArchiveScalar = (int)tLogBackupLifetime.TotalDays;
                config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Days;
            }
            else if (tLogBackupLifetime.TotalMinutes % 60 == 0)
            {
                config.DeleteArchiveScalar = (int)tLogBackupLifetime.TotalHours;
                config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Hours;
            }
            else
            {
                config.DeleteArchiveScalar = (int)tLogBackupLifetime.TotalMinutes;
                config.DeleteArchiveTimeframe = DeleteArchiveTimeframe.Minutes;
            }

            // -key
            // -p
            config.EncryptionType = OperationConfig.GetCompatibleEncryptionType(encryptionType, SQLsafeVersion.MinimumSupportedLogShipPolicy, backwardOnly: true, fipsEnabled: PrimaryIsFipsEnabled);
            if (config.EncryptionType != EncryptionType.None)
            {
                config.EncryptionPrivateKey = encryptionPassword;
            }

            // Log backups set BackupLogNoTruncate; the initialization full backup sets it false.
            config.BackupLogNoTruncate = true;

            // -threads
            config.NumberOfVirtualDevices = threadCount;

            // -a
            config.SecurityModel = connection.SecurityModel;

            // -a 1 -u -w
            if (config.SecurityModel == SecurityModel.SQLServer)
            {
                config.SqlServerUsername = connection.Username;
                config.SqlServerPassword = connection.Password;
            }

            // -i
            config.SqlServerInstanceName = SqlServerHelper.GetInstanceName(connection.InstanceName).Length > 0 ? SqlServerHelper.GetInstanceName(connection.InstanceName) : null;

            // -casesensitive
            config.SqlServerCaseSensitive = connection.IsCaseSensitive;

            // -s
            config.BackupServer = SqlServerHelper.GetHostName(connection.InstanceName);

            // -to
            config.StorageType = StorageDevice.Disk;

            // -d (don't apply macros, use exactly what user specified)
            config.BackupFilename = tLogBackupLocation;

            // -database
            config.DatabaseName = connection.DatabaseName;

            // -ioretry
            config.IoRetrySettings = IoRetrySettings;

            // -checksum
            config.SqlChecksum = false;

            // -continue
            config.SqlContinueAfterError = false;

            // -copyonly
            config.SqlCopyOnlyBackup = false;

            // -partialbackup
            config.SqlReadWriteFilegroups = false;

            // This removes blank entries from the policy's own list, not from a copy, so a layout
            // such as ["", "X"] made by AddMirrorPath becomes ["X"] from this call on.
            mirrorLocations.RemoveAll(item => string.IsNullOrEmpty(item));
            if (mirrorLocations.Count > 0)
            {
                config.MirrorBackupFiles.AddRange(mirrorLocations);
                config.FailOnMirrorError = failOnMirrorError;
                config.DeleteOldMirrors = true;
                if (mirrorLifetime.TotalMinutes % 1440 == 0)
                {
                    config.DeleteMirrorScalar = (int)mirrorLifetime.TotalDays;
                    config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Days;
                }
                else if (mirrorLifetime.TotalMinutes % 60 == 0)
                {
                    config.DeleteMirrorScalar = (int)mirrorLifetime.TotalHours;
                    config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Hours;
                }
                else
                {
                    config.DeleteMirrorScalar = (int)mirrorLifetime.TotalMinutes;
                    config.DeleteMirrorTimeframe = DeleteArchiveTimeframe.Minutes;
                }
            }

            return config;
        }

        /// <summary>
        /// Builds the recurring log restore for one secondary. BackupSetIndex is 1 and the backup
        /// file is the effective log folder, with the credential taken from the same level as that
        /// folder. Standby (ReadOnly) recovery needs an undo folder, and RestoreReplace stays
        /// false. Alternate data and log folders become -move entries only for non-system
        /// databases.
        /// </summary>
        private RestoreOperationConfig CreateLogRestoreConfig(SecondaryDatabaseModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");

            var config = new RestoreOperationConfig();

            if (this.GetHostFipsState(model.Connection.Hostname))
            {
                config.InternalFipsEncryptionRequired = true;
            }

            // -m
            config.PolicyGuid = policyGuid;

            // -q
            config.IsLogShippingOperation = true;

            // -disconnect
            config.DisconnectBeforeRestore = model.RestoreDisconnectUsers;

            // -database
            config.DatabaseName = model.Connection.DatabaseName;

            // -s
            config.BackupServer = SqlServerHelper.GetHostName(model.Connection.InstanceName);

            // -n
            config.BackupSetIndex = 1;

            // -b
            config.BackupType = BackupType.Log;

            // N/A (-t is only for specifying LoadSafe AG service instance, N/A in this context)

            // -i
            config.SqlServerInstanceName = SqlServerHelper.GetInstanceName(model.Connection.InstanceName).Length > 0 ? SqlServerHelper.GetInstanceName(model.Connection.InstanceName) : null;

            // -casesensitive
            config.SqlServerCaseSensitive = model.Connection.IsCaseSensitive;

            // -to
            config.StorageType = StorageDevice.Disk;

            // -file
            config.BackupFilename = string.IsNullOrEmpty(model.TLogBackupLocation) ? model.Model.tLogBackupLocation : model.TLogBackupLocation;


            // -p
            config.EncryptionType = model.Model.encryptionType;

            // -key
            if (config.EncryptionType != EncryptionType.None)
            {
                config.EncryptionPrivateKey = model.Model.encryptionPassword;
            }

            // -recovery | -standby
            config.RecoveryMode = model.RestoreRecoveryState;
            if (config.RecoveryMode == RecoveryMode.ReadOnly)
            {
                if (string.IsNullOrEmpty(model.UndoFileLocation))
                {
                    throw new InvalidOperationException("Undo file location must be specified for standby (readonly) database.");
                }
                config.UndoFilename = Path.Combine(model.UndoFileLocation, Path.GetFileNameWithoutExtension("%instance%_%database%_LS_%backuptype%_%utctimestamp%_%policyguid%.safe") + ".undo");
            }

            // -noreplace
            config.RestoreReplace = false;

            // -delay
            config.LoadDelay = (int)model.TLogRestoreDelay.TotalMinutes;

            // -u -w (use same credentials as for backup location)
            NetworkCredential credential = string.IsNullOrEmpty(model.TLogBackupLocation) ? model.Model.tLogBackupLocationCredential : model.TLogBackupLocationCredential;
            if (credential != null)
            {
                config.WindowsUsername = ((AuthToken)credential).Username;
                config.WindowsPassword = credential.Password;
            }
            else
            {
                config.WindowsUsername = null;
                config.WindowsPassword = null;
            }

            if (!ArgumentHelper.AnyMatch(config.DatabaseName, SharedConstants.SqlServerSystemDatabases))
            {
                // -move "SQLSafe_ls_data.mdf" "alt_path"
                if (!string.IsNullOrEmpty(model.RestoreAlternateDataFileLocation))
                {
                    // restore database name cannot be determined since config.BackupFilename is pointer file
                    // fortunately we do not care about source database name we are technically always moving master db file to the user specified location
                    config.DatabaseFiles.Add(new DatabaseFile(null, CliOption.Move_DataMacro[0], null, model.RestoreAlternateDataFileLocation, DatabaseFileType.DataFile));
                }

                // -move "SQLSafe_ls_log.ldf" "alt_path"
                if (!string.IsNullOrEmpty(model.RestoreAlternateLogFileLocation))
                {
                    // restore database name cannot be determined since config.BackupFilename is pointer file
                    // fortunately we do not care about source database name we are technically always moving master db file to the user specified location
                    config.DatabaseFiles.Add(new DatabaseFile(null, CliOption.Move_LogMacro[0], null, model.RestoreAlternateLogFileLocation, DatabaseFileType.LogFile));
                }
            }

            // -a
            config.SecurityModel = model.Connection.SecurityModel;

            // -a 1 -u -w
            if (config.SecurityModel == SecurityModel.SQLServer)
            {
                config.SqlServerUsername = model.Connection.Username;
                config.SqlServerPassword = model.Connection.Password;
            }

            return config;
        }

        /// <summary>
        /// Callback set on each routed event. Under psmSyncRoot it rebuilds the config for the
        /// event's statistic type. Full and log backup events give the policy-wide config.
        /// Initialization events give the init restore chain, and replay events the log restore, of
        /// the first secondary whose SecondaryDatabaseId equals the event's DatabaseId. No matching
        /// secondary, or any other type, gives an empty list.
        /// </summary>
        private IEnumerable<OperationConfig> CreateConfig(IPolicyEventDatabase database)
        {
            var configList = new List<OperationConfig>();

            lock (psmSyncRoot)
            {
                switch (database.StatType)
                {
                    case DatabaseStatisticType.FullBackup:
                        // Always return complete full backup config regardless of event (database) source
                        configList.Add(CreateFullBackupConfig());
                        break;
                    case DatabaseStatisticType.LogBackup:
                        // Log backup is simple, just return the combined config
                        configList.Add(CreateLogBackupConfig());
                        break;
                    case DatabaseStatisticType.RestoreInitializationDownload:
                    case DatabaseStatisticType.RestoreInitializationPrepare:
                        // For now we only know about the secondary databases
                        foreach (var secondaryDatabase in secondaryDatabases)
                        {
                            if (secondaryDatabase.SecondaryDatabaseId == database.DatabaseId)
                            {
                                foreach (OperationConfig oc in CreateInitRestoreConfigs(secondaryDatabase))
                                {
                                    configList.Add(oc);
                                }
                                break;
                            }
                        }
                        break;
                    case DatabaseStatisticType.RestoreReplay:
                        // Find the secondary with the matching id, and return the config matching our current instance and database names
                        foreach (var secondaryDatabase in secondaryDatabases)
                        {
                            if (secondaryDatabase.SecondaryDatabaseId == database.DatabaseId)
                            {
                                configList.Add(CreateLogRestoreConfig(secondaryDatabase));
                                break;
                            }
                        }
                        break;
                }
            }

            return configList;
        }

        private LogShippingDatabaseStatusInfo statusInfo;

        public void AddJobStatus(SqlServerJobInfo status)
        {
            // Job status isn't recorded for log shipping policies
        }

        /// <summary>
        /// Maps the interface's virtual device count onto ThreadCount, so writes are tracked.
        /// </summary>
        int IBackupConfig.NumberOfVirtualDevices
        {
            get { return ThreadCount; }
            set { ThreadCount = value; }
        }

        /// <summary>
        /// Backup events go to the policy's status object. Initialization and replay events go to
        /// the first secondary whose SecondaryDatabaseId matches the event. A restore event with no
        /// matching secondary is neither recorded nor given a callback.
        /// </summary>
        void IPolicyStatusManager.RegisterEvent(EventInfo evt)
        {
            lock (psmSyncRoot)
            {
                if (evt.StatType == DatabaseStatisticType.FullBackup || evt.StatType == DatabaseStatisticType.LogBackup)
                {
                    statusInfo.RegisterEvent(evt);

                    // Set global event generator callback
                    evt.CreateOperationCallback = CreateConfig;
                }
                else if (evt.StatType == DatabaseStatisticType.RestoreInitializationDownload || evt.StatType == DatabaseStatisticType.RestoreInitializationPrepare || evt.StatType == DatabaseStatisticType.RestoreReplay)
                {
                    foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
                    {
                        if (secondary.SecondaryDatabaseId == evt.DatabaseId)
                        {
                            secondary.StatusInfo.RegisterEvent(evt);

                            // Set database-specific event generator callbacks
                            evt.CreateOperationCallback = CreateConfig;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the policy status and each secondary's status under the same lock used for event
        /// routing.
        /// </summary>
        void IPolicyStatusManager.Reset()
        {
            lock (psmSyncRoot)
            {
                statusInfo.Reset();

                foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
                {
                    secondary.StatusInfo.Reset();
                }
            }
        }

        /// <summary>
        /// A lower rank counts as more serious, so each secondary status with a rank below the
        /// current one replaces it. On equal ranks the earlier code stays, with the primary checked
        /// first.
        /// </summary>
        OperationStatusCode IPolicyStatusManager.GetMostSeriousStatus()
        {
            lock (psmSyncRoot)
            {
                OperationStatusCode code = statusInfo.LastStatus;
                int rank = OperationStatus.RankOperationStatusCode(code);

                foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
                {
                    int secondaryRank = OperationStatus.RankOperationStatusCode(secondary.StatusInfo.LastStatus);
                    if (rank > secondaryRank)
                    {
                        rank = secondaryRank;
                        code = secondary.StatusInfo.LastStatus;
                    }
                }

                return code;
            }
        }

        /// <summary>
        /// True on the first status object, primary or secondary, that has any event.
        /// </summary>
        bool IPolicyStatusManager.HasEvent()
        {
            lock (psmSyncRoot)
            {
                if (statusInfo.HasEvent())
                    return true;

                foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
                {
                    if (secondary.StatusInfo.HasEvent())
                        return true;
                }
            }

            return false;
        }

        bool IPolicyStatusManager.HasEvent(OperationStatusCode code)
        {
            lock (psmSyncRoot)
            {
                if (statusInfo.HasEvent(code))
                    return true;

                foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
                {
                    if (secondary.StatusInfo.HasEvent(code))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An iterator: the lock is taken only when enumeration starts and held until it ends or
        /// the enumerator is disposed, so a slow consumer holds psmSyncRoot for as long as it
        /// enumerates. Entries without a connection are skipped.
        /// </summary>
        IEnumerable<IPolicyEventDatabase> IPolicyStatusManager.GetEventDatabases(OperationStatusCode code)
        {
            lock (psmSyncRoot)
            {
                if (connection != null && statusInfo.HasEvent(code))
                {
                    yield return statusInfo.GetEvent(code);
                }

                foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
                {
                    if (secondary.Connection != null && secondary.StatusInfo.HasEvent(code))
                    {
                        yield return secondary.StatusInfo.GetEvent(code);
                    }
                }
            }
        }

        /// <summary>
        /// The same object the status methods lock on, so outside code can take the same lock
        /// around several calls.
        /// </summary>
        object IPolicyStatusManager.SyncRoot
        {
            get { return psmSyncRoot; }
        }

        /// <summary>
        /// Reads the status object's state set by UpdateSyncState, not outOfSyncMessages as the
        /// public SyncState does.
        /// </summary>
        PolicySyncState IPolicyStatusManager.SyncState
        {
            get { return statusInfo.SyncState; }
        }

        private SortedList<string, string> recentlyChangedRecoveryModel;

        /// <summary>
        /// Requires a primary connection. The guard tests the primary's database name but the key
        /// added is the argument, so passing a name that is already a key, while the primary's name
        /// is not, makes SortedList.Add throw.
        /// </summary>
        public void FlagChangedRecoveryModel(string databaseName)
        {
            if (!recentlyChangedRecoveryModel.ContainsKey(connection.DatabaseName))
            {
                recentlyChangedRecoveryModel.Add(databaseName, databaseName);
            }
        }

        /// <summary>
        /// False without a primary connection. The key is looked up with the current culture
        /// comparer.
        /// </summary>
        public bool IsFlagedChangedRecoveryModel()
        {
            return connection != null && recentlyChangedRecoveryModel.ContainsKey(connection.DatabaseName);
        }

        /// <summary>
        /// Resets backup configuration settings properties that we expose here to have valid values for current version of 
        /// SQLsafe. The idea is to deal with policies that were saved in previous version of SQLsafe that did/allowed 
        /// use more numbers of threads then current version does/allow or did not support some types encryption, compressions, ...  
        /// </summary>
        /// <remarks>Should be called when settings are loaded from repository.</remarks>
        private void FixupCompatibleSettings()
        {
            // According to log shipping wizard requirements all files on all instances are encrypted and compressed with DB version
            OperationConfig.FixupCompatibleSettings(this, SQLsafeVersion.Current, backwardOnly: false, fipsEnabled: EncryptionHelper.IsFipsEnabled());

            // according to log shipping wizard requirements thread count PDB version
            ThreadCount = OperationConfig.GetCompatibleThreadSetting(ThreadCount, SQLsafeVersion.Current, false);
        }

        #endregion Public

        #region Private

        /// <summary>
        /// Save policy settings.
        /// </summary>
        private int SavePolicyHighLevelData(SqlConnection connection, SqlTransaction transaction)
        {
            string encPassword = string.IsNullOrEmpty(encryptionPassword) ? "" : EncryptionHelper.QuickEncrypt(encryptionPassword);

            string encTLogBackupLocationCredentialDomain = string.Empty;
            string encTLogBackupLocationCredentialUsername = string.Empty;
            string encTLogBackupLocationCredentialPassword = string.Empty;
            if (tLogBackupLocationCredential != null)
            {
                encTLogBackupLocationCredentialDomain = string.IsNullOrEmpty(tLogBackupLocationCredential.Domain) ? "" : EncryptionHelper.QuickEncrypt(tLogBackupLocationCredential.Domain);
                encTLogBackupLocationCredentialUsername = string.IsNullOrEmpty(tLogBackupLocationCredential.UserName) ? "" : EncryptionHelper.QuickEncrypt(tLogBackupLocationCredential.UserName);
                encTLogBackupLocationCredentialPassword = string.IsNullOrEmpty(tLogBackupLocationCredential.Password) ? "" : EncryptionHelper.QuickEncrypt(tLogBackupLocationCredential.Password);
            }

			// catch version early on stored in a repository to avoid deferred repository inconsistency
		    var instanceNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(this.connection.InstanceName);
		    // A known version of the registered instance replaces the stored one before it is
		    // written.
		    if (instanceNode != null && (instanceNode.Version != SqlServerVersion.Unknown))
		    {
		        primarySqlServerVersion = instanceNode.Version;
		    }

            SqlParameter pLast_modified = SqlServerHelper.NewParameter("@last_modified", SqlDbType.DateTime, DateTime.MinValue, ParameterDirection.Output);
            SqlParameter pPolicy_uid = SqlServerHelper.NewParameter("@policy_uid", SqlDbType.Int, (int)policyUID, ParameterDirection.Output);

            var parameters = new List<SqlParameter>()
                {
                    SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, policyGuid),
                    SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, policyName),
                    SqlServerHelper.NewParameter("@description", SqlDbType.NVarChar, 512, policyDescription),
                    SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, this.connection.InstanceName),
					SqlServerHelper.NewParameter("@instance_version", SqlDbType.TinyInt, primarySqlServerVersion.AsByte()),
                    SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, this.connection.DatabaseName),
                    SqlServerHelper.NewParameter("@create_jobs", SqlDbType.Bit, true),
                    SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled),
                    SqlServerHelper.NewParameter("@backup_enabled", SqlDbType.Bit, backupJobEnabled),
                    SqlServerHelper.NewParameter("@notify_enabled", SqlDbType.Bit, AlertsEnabled),
                    SqlServerHelper.NewParameter("@compression_level", SqlDbType.Int, (int)compressionLevel),
                    SqlServerHelper.NewParameter("@encryption_type", SqlDbType.Int, (int)encryptionType),
                    SqlServerHelper.NewParameter("@encryption_password", SqlDbType.NVarChar, 128, encPassword),
                    SqlServerHelper.NewParameter("@thread_count", SqlDbType.Int, threadCount),
                    SqlServerHelper.NewParameter("@backup_location", SqlDbType.NVarChar, 1024, tLogBackupLocation),
                    SqlServerHelper.NewParameter("@backup_ncred_1", SqlDbType.NVarChar, 128, encTLogBackupLocationCredentialDomain),
                    SqlServerHelper.NewParameter("@backup_ncred_2", SqlDbType.NVarChar, 128, encTLogBackupLocationCredentialUsername),
                    SqlServerHelper.NewParameter("@backup_ncred_3", SqlDbType.NVarChar, 128, encTLogBackupLocationCredentialPassword),
                    SqlServerHelper.NewParameter("@backup_lifetime", SqlDbType.BigInt, tLogBackupLifetime.Ticks),
                    SqlServerHelper.NewParameter("@backup_graceperiod", SqlDbType.BigInt, tLogBackupGracePeriod.Ticks),
                    SqlServerHelper.NewParameter("@occurrence_type", SqlDbType.Int, (int)backupSchedule.Occurrence.OccurrenceType),
                    SqlServerHelper.NewParameter("@every", SqlDbType.Int, backupSchedule.Occurrence.Every),
                    SqlServerHelper.NewParameter("@days_of_week", SqlDbType.Int, (int)backupSchedule.Occurrence.DaysOfWeek),
                    SqlServerHelper.NewParameter("@use_same_day_per_month", SqlDbType.Bit, backupSchedule.Occurrence.UseSameDayPerMonth),
                    SqlServerHelper.NewParameter("@day_of_month", SqlDbType.Int, backupSchedule.Occurrence.DayOfMonth),
                    SqlServerHelper.NewParameter("@monthly_occurrence_ordinal", SqlDbType.Int, (int)backupSchedule.Occurrence.MonthlyOccurrenceOrdinal),
                    SqlServerHelper.NewParameter("@monthly_occurrence_ordinal_type", SqlDbType.Int, (int)backupSchedule.Occurrence.MonthlyOccurrenceOrdinalType),
                    SqlServerHelper.NewParameter("@once_per_day", SqlDbType.Bit, backupSchedule.Frequency.OncePerDay),
                    SqlServerHelper.NewParameter("@start_time", SqlDbType.DateTime, backupSchedule.Frequency.StartTime),
                    SqlServerHelper.NewParameter("@end_time", SqlDbType.DateTime, backupSchedule.Frequency.EndTime),
                    SqlServerHelper.NewParameter("@times_per_day", SqlDbType.Int, backupSchedule.Frequency.TimesPerDay),
                    SqlServerHelper.NewParameter("@times_per_day_timeframe", SqlDbType.Int, (int)backupSchedule.Frequency.TimesPerDayTimeframe),
                    SqlServerHelper.NewParameter("@has_end_date", SqlDbType.Bit, backupSchedule.HasEndDate),
                    SqlServerHelper.NewParameter("@active_start_date", SqlDbType.DateTime, backupSchedule.ActiveStartDate.ToUniversalTime()),
                    SqlServerHelper.NewParameter("@active_end_date", SqlDbType.DateTime, backupSchedule.ActiveEndDate.ToUniversalTime()),
                    SqlServerHelper.NewParameter("@last_compliance_state", SqlDbType.Int, -1 /* HasMinimumLicenses */),
                    SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, ioRetrySettings.ToInt64()),
                    SqlServerHelper.NewParameter("@job_guid", SqlDbType.UniqueIdentifier, (Guid)jobGuid),
                    SqlServerHelper.NewParameter("@mirror_location_1", SqlDbType.NVarChar, 1024, mirrorLocations.Count > 0 ? mirrorLocations[0] : ""),
                    SqlServerHelper.NewParameter("@mirror_location_2", SqlDbType.NVarChar, 1024, mirrorLocations.Count > 1 ? mirrorLocations[1] : ""),
                    SqlServerHelper.NewParameter("@mirror_lifetime", SqlDbType.BigInt, mirrorLifetime.Ticks),
                    SqlServerHelper.NewParameter("@fail_mirror_errors", SqlDbType.Bit, failOnMirrorError), 
                    pLast_modified,
                    pPolicy_uid
                };

            object result = SqlServerHelper.ExecuteScalarStoredProc(connection, transaction, 5, "mc_SaveLogShipPolicy", parameters.ToArray());
            if (result != null)
            {
                policyId = Convert.ToInt32(result);
                policyUID = (int)pPolicy_uid.Value;
                lastModified = (DateTime)pLast_modified.Value;
                return policyId;
            }

            return -1;
        }

        /// <summary>
        /// Save secondary settings.
        /// </summary>
        private void SaveSecondaries(SqlConnection connection, SqlTransaction transaction, int policyid)
        {
            foreach (SecondaryDatabaseModel secondary in secondaryDatabases)
            {
                string encTLogBackupLocationCredentialDomain = string.Empty;
                string encTLogBackupLocationCredentialUsername = string.Empty;
                string encTLogBackupLocationCredentialPassword = string.Empty;
                if (secondary.TLogBackupLocationCredential != null)
                {
                    // The credential getter falls back to the policy credential, so the
                    // IsTLogBackupLocationSet checks in the parameters below are what keep policy
                    // values out of secondary rows.
                    encTLogBackupLocationCredentialDomain = string.IsNullOrEmpty(secondary.TLogBackupLocationCredential.Domain) ? "" : EncryptionHelper.QuickEncrypt(secondary.TLogBackupLocationCredential.Domain);
                    encTLogBackupLocationCredentialUsername = string.IsNullOrEmpty(secondary.TLogBackupLocationCredential.UserName) ? "" : EncryptionHelper.QuickEncrypt(secondary.TLogBackupLocationCredential.UserName);
                    encTLogBackupLocationCredentialPassword = string.IsNullOrEmpty(secondary.TLogBackupLocationCredential.Password) ? "" : EncryptionHelper.QuickEncrypt(secondary.TLogBackupLocationCredential.Password);
                }

                var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid),
                        SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, secondary.Connection.InstanceName),
                        SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, secondary.Connection.DatabaseName),
                        SqlServerHelper.NewParameter("@restore_job_enabled", SqlDbType.Bit, secondary.RestoreJobEnabled),
                        SqlServerHelper.NewParameter("@restore_alternate_datafile_location", SqlDbType.NVarChar, 1024, secondary.RestoreAlternateDataFileLocation),
                        SqlServerHelper.NewParameter("@restore_alternate_logfile_location", SqlDbType.NVarChar, 1024, secondary.RestoreAlternateLogFileLocation),
                        SqlServerHelper.NewParameter("@undofile_location", SqlDbType.NVarChar, 1024, secondary.UndoFileLocation),
                        SqlServerHelper.NewParameter("@restore_disconnect_users", SqlDbType.Bit, secondary.RestoreDisconnectUsers),
                        SqlServerHelper.NewParameter("@restore_recovery_state", SqlDbType.Int, (int)secondary.RestoreRecoveryState),
                        SqlServerHelper.NewParameter("@restore_delay", SqlDbType.BigInt, secondary.TLogRestoreDelay.Ticks),
                        SqlServerHelper.NewParameter("@restore_grace_period", SqlDbType.BigInt, secondary.TLogRestoreGracePeriod.Ticks),
                        SqlServerHelper.NewParameter("@occurrence_type", SqlDbType.Int, (int)secondary.RestoreSchedule.Occurrence.OccurrenceType),
                        SqlServerHelper.NewParameter("@every", SqlDbType.Int, secondary.RestoreSchedule.Occurrence.Every),
                        SqlServerHelper.NewParameter("@days_of_week", SqlDbType.Int, (int)secondary.RestoreSchedule.Occurrence.DaysOfWeek),
                        SqlServerHelper.NewParameter("@use_same_day_per_month", SqlDbType.Bit, secondary.RestoreSchedule.Occurrence.UseSameDayPerMonth),
                        SqlServerHelper.NewParameter("@day_of_month", SqlDbType.Int, secondary.RestoreSchedule.Occurrence.DayOfMonth),
                        SqlServerHelper.NewParameter("@monthly_occurrence_ordinal", SqlDbType.Int, (int)secondary.RestoreSchedule.Occurrence.MonthlyOccurrenceOrdinal),
                        SqlServerHelper.NewParameter("@monthly_occurrence_ordinal_type", SqlDbType.Int, (int)secondary.RestoreSchedule.Occurrence.MonthlyOccurrenceOrdinalType),
                        SqlServerHelper.NewParameter("@once_per_day", SqlDbType.Bit, secondary.RestoreSchedule.Frequency.OncePerDay),
                        SqlServerHelper.NewParameter("@start_time", SqlDbType.DateTime, secondary.RestoreSchedule.Frequency.StartTime),
                        SqlServerHelper.NewParameter("@end_time", SqlDbType.DateTime, secondary.RestoreSchedule.Frequency.EndTime),
                        SqlServerHelper.NewParameter("@times_per_day", SqlDbType.Int, secondary.RestoreSchedule.Frequency.TimesPerDay),
                        SqlServerHelper.NewParameter("@times_per_day_timeframe", SqlDbType.Int, (int)secondary.RestoreSchedule.Frequency.TimesPerDayTimeframe),
                        SqlServerHelper.NewParameter("@has_end_date", SqlDbType.Bit, secondary.RestoreSchedule.HasEndDate),
                        SqlServerHelper.NewParameter("@active_start_date", SqlDbType.DateTime, secondary.RestoreSchedule.ActiveStartDate.ToUniversalTime()),
                        SqlServerHelper.NewParameter("@active_end_date", SqlDbType.DateTime, secondary.RestoreSchedule.ActiveEndDate.ToUniversalTime()),                        
                        SqlServerHelper.NewParameter("@job_guid", SqlDbType.UniqueIdentifier, secondary.JobGuid),
                        SqlServerHelper.NewParameter("@backup_location", SqlDbType.NVarChar, 1024, secondary.IsTLogBackupLocationSet ? secondary.TLogBackupLocation : string.Empty),
                        SqlServerHelper.NewParameter("@backup_ncred_1", SqlDbType.NVarChar, 128, secondary.IsTLogBackupLocationSet ? encTLogBackupLocationCredentialDomain : string.Empty),
                        SqlServerHelper.NewParameter("@backup_ncred_2", SqlDbType.NVarChar, 128, secondary.IsTLogBackupLocationSet ? encTLogBackupLocationCredentialUsername : string.Empty),
                        SqlServerHelper.NewParameter("@backup_ncred_3", SqlDbType.NVarChar, 128, secondary.IsTLogBackupLocationSet ? encTLogBackupLocationCredentialPassword : string.Empty)
                    };

                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_SaveLogShipPolicySecondary", parameters.ToArray());

                secondary.OpenedForEdit = true;
                secondary.TLogBackupLocationOrig = secondary.TLogBackupLocation;
                secondary.TLogBackupLocationCredentialOrig = secondary.TLogBackupLocationCredential;
            }

            // remove any secondaries that were in the repository that don't exist in the memory model (addendum to above SPROC behavior)
            List<string[]> databases = new List<string[]>();

            using (DataTable databaseEntries = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetLogShipPolicySecondaries", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid)))
            {
                if (databaseEntries != null && databaseEntries.Rows.Count != 0)
                {
                    foreach (DataRow row in databaseEntries.Rows)
                    {
                        databases.Add(new[] { row["instance_name"].ToString(), row["database_name"].ToString() });
                    }
                } 
                else 
                {
                    return;
                }

                bool keepEntry = false;
                foreach (string[] instanceName_databaseName in databases)
                {
                    // Rows are compared by "instance\database" strings with exact, case-sensitive
                    // equality. With repository rows SRV\Db1 and SRV\Db2 and only Db1 in memory,
                    // SRV\Db2 is deleted.
                    string secondaryRepoString = string.Format("{0}\\{1}", instanceName_databaseName[0], instanceName_databaseName[1]);
                    keepEntry = secondaryDatabases.Exists(x =>
                                                              {
                                                                  string secondaryModelString = string.Format("{0}\\{1}", x.Connection.InstanceName, x.Connection.DatabaseName);

                                                                  return secondaryModelString == secondaryRepoString;
                                                              });
                    if (!keepEntry)
                    {
                        var parameters = new[]
                            {
                                SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid),
                                SqlServerHelper.NewParameter("@instancename", SqlDbType.NVarChar, 128, instanceName_databaseName[0]),
                                SqlServerHelper.NewParameter("@databasename", SqlDbType.NVarChar, 128, instanceName_databaseName[1])
                            };

                        SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_DeleteLogShipPolicySecondary", parameters.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Save the email recipients settings.
        /// </summary>
        private void SaveNotificationRecipients(SqlConnection connection, SqlTransaction transaction, int policyid)
        {
            if (!AlertsEnabled)
                return;

            foreach (MailAddress address in alertEmailAddresses)
            {
                var parameters = new[]
                    {
                        SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid),
                        SqlServerHelper.NewParameter("@email_address", SqlDbType.NVarChar, 128, address.ToString())
                    };

                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_SaveLogShipPolicyEmailAddress", parameters.ToArray());
            }

            // remove any recipients that were in the repository that don't exist in the memory model
            using (DataTable recipients = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetLogShipPolicyEmailAddresses", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid)))
            {
                if (recipients == null || recipients.Rows.Count == 0)
                {
                    return;
                }

                List<object[]> recipientList = new List<object[]>();

                foreach (DataRow row in recipients.Rows)
                {
                    recipientList.Add(new object[] { row["email_address"].ToString(), Convert.ToInt32(row["email_address_id"].ToString()) });
                }

                int emailAddressId = 0;
                bool keepEntry = false;
                foreach (object[] addressListEntry in recipientList)
                {
                    string emailAddressRepo = (string)addressListEntry[0];
                    emailAddressId = (int)addressListEntry[1];
                    // Stored addresses are compared to what was saved, MailAddress.ToString(),
                    // case-sensitively. A stored row that matches none of them is deleted by its
                    // id.
                    keepEntry = alertEmailAddresses.Exists(x => emailAddressRepo == x.ToString());
                    if (!keepEntry)
                    {
                        var parameters = new[]
                                  {
                                      SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid),
                                      SqlServerHelper.NewParameter("@email_address_id", SqlDbType.Int, emailAddressId)
                                  };

                        SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_DeleteLogShipPolicyRecipient", parameters.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Load policy settings.
        /// </summary>
        private void LoadHighLevelData(SqlConnection connection, int policyId)
        {
            using (DataTable dataTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetLogShipPolicy", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId)))
            {
                if (dataTable == null || dataTable.Rows.Count == 0)
                {
                    Logger.Error("Failed to load data for log shipping policy id = " + policyId);
                    throw new ApplicationException("Failed to load data for log shipping policy id = " + policyId);
                }

                // initialized in multiple locations - make sure to empty here so that upon subsequent opens the list isn't duplicated
                mirrorLocations.Clear();

                DataRow dr = dataTable.Rows[0];
                this.policyId = policyId;
                // The loaded Guid replaces the one made in the constructor, and
                // notificationSettings.Load below receives it.
                policyGuid = new Guid(dr["policy_guid"].ToString());
                policyUID = (int)dr["policy_uid"];
                policyName = (string)dr["name"];
                if (string.IsNullOrEmpty(policyName)) policyName = string.Format("Untitled [{0}]", policyId);
                policyDescription = (string)dr["description"];
                string instanceName = (string)dr["instance_name"];
				primarySqlServerVersion = SqlServerVersion.FromByte((byte)dr["instance_version"]);
                string databaseName = (string)dr["database_name"];
                enabled = (bool)dr["enabled"];
                backupJobEnabled = (bool)dr["backup_enabled"];
                compressionLevel = (CompressionLevel)Convert.ToInt32(dr["compression_level"].ToString());
                encryptionType = (EncryptionType)Convert.ToInt32(dr["encryption_type"].ToString());
                string encPassword = (string)dr["encryption_password"];
                threadCount = Convert.ToInt32(dr["thread_count"].ToString());
                tLogBackupLocation = (string)dr["backup_location"];
                string encTLogBackupLocationCredentialDomain = (string)dr["backup_ncred_1"];
                string encTLogBackupLocationCredentialUsername = (string)dr["backup_ncred_2"];
                string encTLogBackupLocationCredentialPassword = (string)dr["backup_ncred_3"];
                tLogBackupLifetime = new TimeSpan(Convert.ToInt64(dr["backup_lifetime"].ToString()));
                tLogBackupGracePeriod = new TimeSpan(Convert.ToInt64(dr["backup_graceperiod"].ToString()));
                ioRetrySettings = IoErrorRetrySettings.FromInt64(Convert.ToInt64(dataTable.Rows[0]["retry_settings"].ToString()));
                jobGuid = dr.IsNull("job_guid") ? Guid.Empty : new Guid(dr["job_guid"].ToString());
                lastModified = dr.IsNull("last_modified") ? DateTime.MinValue : (DateTime)dr["last_modified"];

                mirrorLocations.Add((string)dr["mirror_location_1"]);
                mirrorLocations.Add((string)dr["mirror_location_2"]);
                mirrorLifetime = new TimeSpan(Convert.ToInt64(dr["mirror_lifetime"].ToString()));
                failOnMirrorError = Convert.ToBoolean(dr["fail_mirror_errors"].ToString());

                backupSchedule.Occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)Convert.ToInt32(dr["occurrence_type"].ToString());
                backupSchedule.Occurrence.Every = Convert.ToInt32(dr["every"].ToString());
                backupSchedule.Occurrence.DaysOfWeek = (DayOfWeek)Convert.ToInt32(dr["days_of_week"].ToString());
                backupSchedule.Occurrence.UseSameDayPerMonth = Convert.ToBoolean(dr["use_same_day_per_month"].ToString());
                backupSchedule.Occurrence.DayOfMonth = Convert.ToInt32(dr["day_of_month"].ToString());
                backupSchedule.Occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)Convert.ToInt32(dr["monthly_occurrence_ordinal"].ToString());
                backupSchedule.Occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)Convert.ToInt32(dr["monthly_occurrence_ordinal_type"].ToString());
                backupSchedule.Frequency.OncePerDay = Convert.ToBoolean(dr["once_per_day"].ToString());
                backupSchedule.Frequency.StartTime = DateTime.Parse(dr["start_time"].ToString());
                backupSchedule.Frequency.EndTime = DateTime.Parse(dr["end_time"].ToString());
                backupSchedule.Frequency.TimesPerDay = Convert.ToInt32(dr["times_per_day"].ToString());
                backupSchedule.Frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)Convert.ToInt32(dr["times_per_day_timeframe"].ToString());
                backupSchedule.HasEndDate = Convert.ToBoolean(dr["has_end_date"].ToString());
                backupSchedule.ActiveStartDate = DateTime.Parse(dr["active_start_date"].ToString()).ToLocalTime();
                backupSchedule.ActiveEndDate = DateTime.Parse(dr["active_end_date"].ToString()).ToLocalTime();

                /* Policy compliance state is calculated later on, treat as only a cache in this context.
                 * This is in contrast to view-only status which is based on cached state.
                 */
                Convert.ToInt32(dr["last_compliance_state"].ToString());

                var serverNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);
                if (serverNode != null)
                { 
                    // Uses the registered instance's auth token when the instance is known,
                    // otherwise default integrated security.
                    this.connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(instanceName, databaseName), serverNode.AuthToken);
                }
                else
                {
                    this.connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(instanceName, databaseName), SqlServerAuthToken.DefaultIntegrated);
                }

                if (!string.IsNullOrEmpty(encPassword))
                {
                    encryptionPassword = EncryptionHelper.QuickDecrypt(encPassword);
                }

                bool hasTLogBackupLocationCredential = false;
                // A credential is rebuilt only when the domain part is present, so a stored user
                // name and password without a domain leave the credential null.
                if (!string.IsNullOrEmpty(encTLogBackupLocationCredentialDomain))
                {
                    encTLogBackupLocationCredentialDomain = EncryptionHelper.QuickDecrypt(encTLogBackupLocationCredentialDomain);
                    hasTLogBackupLocationCredential = true;
                }
                if (!string.IsNullOrEmpty(encTLogBackupLocationCredentialUsername))
                {
                    encTLogBackupLocationCredentialUsername = EncryptionHelper.QuickDecrypt(encTLogBackupLocationCredentialUsername);
                }
                if (!string.IsNullOrEmpty(encTLogBackupLocationCredentialPassword))
                {
                    encTLogBackupLocationCredentialPassword = EncryptionHelper.QuickDecrypt(encTLogBackupLocationCredentialPassword);
                }
                if (hasTLogBackupLocationCredential)
                {
                    tLogBackupLocationCredential = new NetworkCredential(encTLogBackupLocationCredentialUsername, encTLogBackupLocationCredentialPassword, encTLogBackupLocationCredentialDomain);
                }

                if (jobGuid == Guid.Empty)
                {
                    jobGuid = ScrapeJobId(this.connection, true);
                    if (jobGuid != Guid.Empty)
                    {
                        UpdatePrimaryJobId(connection, this.policyId, jobGuid);
                    }
                }

                // clean up old data where mirrors were stored in two separate columns - legacy repos would
                // return a null item as the last entry in the list because the old default list size to 2
                mirrorLocations.RemoveAll(item => string.IsNullOrEmpty(item));

                // A zero lifetime would give a zero -delete interval for mirrors, so the default
                // lifetime is used instead.
                if (mirrorLifetime.Ticks == 0)
                {
                    mirrorLifetime = DefaultBackupLifetime;
                }
            }

            notificationSettings.Load(policyGuid, connection);
        }

        /// <summary>
        /// Searches the instance's msdb for the job of this policy. A job matches by name when its
        /// lowercased name contains the log-shipping backup or restore prefix written by
        /// GenerateJobInfoItems, the database name and the policy name, all as substrings.
        /// Otherwise each CMDEXEC step whose command contains the executable name is parsed, and it
        /// matches when its database and policy Guid equal this policy's, ignoring case. Every job
        /// that fails the name test costs another sp_help_job call. Errors are logged and give
        /// Guid.Empty.
        /// </summary>
        private Guid ScrapeJobId(SqlServerConnectionToken instance, bool isPrimary)
        {
            try
            {
                SqlServerConnectionInfo agentConnectionInfo = instance;
                agentConnectionInfo.DatabaseName = "msdb";
                using (SqlConnection agentConnection = SqlServerHelper.OpenConnection(agentConnectionInfo))
                {
                    SqlCommandBuilder sql = new SqlCommandBuilder(agentConnection);
                    using (DataTable jobList = sql.ExecuteStoredProc("msdb.dbo.sp_help_job"))
                    {
                        foreach (DataRow j in jobList.Rows)
                        {
                            string jobName = SqlServerHelper.GetColumnValue<string>("name", j);
                            Guid jobId = SqlServerHelper.GetColumnValue<Guid>("job_id", j);

                            if (!string.IsNullOrEmpty(jobName))
                            {
                                string checkName = jobName.ToLower();
                                // Substring tests also accept longer names, such as database "db"
                                // in a job for "db2".
                                if (checkName.Contains("sqlsafe ls " + (isPrimary ? "backup" : "restore")) &&
                                    checkName.Contains(instance.DatabaseName.ToLower()) &&
                                    checkName.Contains(policyName.ToLower()))
                                {
                                    return jobId;
                                }
                            }

                            // need to check the steps
                            sql.Clear();
                            sql.AddParam(jobName, "job_name");
                            sql.AddParam("STEPS", "job_aspect");

                            using (DataTable jobDetail = sql.ExecuteStoredProc("msdb.dbo.sp_help_job"))
                            {
                                CommandLineParser backupParser = isPrimary ? CliParsers.LogShipBackup : CliParsers.LogShipRestore;

                                foreach (DataRow row in jobDetail.Rows)
                                {
                                    string subsystem = SqlServerHelper.GetColumnValue<string>("subsystem", row);
                                    string command = SqlServerHelper.GetColumnValue<string>("command", row);

                                    if (string.IsNullOrEmpty(subsystem) || subsystem != "CMDEXEC" || string.IsNullOrEmpty(command))
                                    {
                                        continue;
                                    }

                                    int pos = command.IndexOf("sqlsafecmd", StringComparison.CurrentCultureIgnoreCase);
                                    if (pos <= -1)
                                    {
                                        continue;
                                    }

                                    string[] args = CommandLineParser.Split(command.Substring(pos));
                                    // The shared parser is cloned before each parse, so parse
                                    // state from one step does not carry into the next.
                                    CommandLineParser parser = ArgumentHelper.CloneSerializableObject(backupParser);
                                    CommandLineArgumentCollection arguments;
                                    string[] unknownArguments;

                                    if (parser.Parse(args, out arguments, out unknownArguments))
                                    {
                                        string pguid = string.Empty;
                                        arguments.ProcessFirst(CliOption.Policy, arg => pguid = arg.Value);

                                        string databaseName = string.Empty;
                                        arguments.ProcessFirst(CliOption.DatabaseName, arg => databaseName = arg.Value);

                                        if (databaseName.Equals(instance.DatabaseName, StringComparison.CurrentCultureIgnoreCase) &&
                                            pguid.Equals(policyGuid.ToString(), StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            return jobId;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Error on ScrapeForJobId: {0}, {1}", connection, ex);
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Writes the found id straight to the policy table on the repository connection. Errors
        /// are only logged.
        /// </summary>
        private void UpdatePrimaryJobId(SqlConnection connection, int policyId, Guid jobId)
        {
            try
            {
                SqlServerHelper.ExecuteNonQuery(connection, "UPDATE [policies_ls] SET [job_guid] = @job_guid WHERE [policy_id] = @policy_id",
                    SqlServerHelper.NewParameter("@job_guid", SqlDbType.UniqueIdentifier, jobId),
                    SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId)
                    );
            }
            catch (Exception ex) { Logger.Debug(ex); }
        }

        /// <summary>
        /// Instance names match ignoring case through UPPER, while the VARBINARY casts make the
        /// database name match only on exact bytes, case included.
        /// </summary>
        private void UpdateSecondaryJobId(SqlConnection connection, SecondaryDatabaseModel secondary)
        {
            try
            {
                SqlServerHelper.ExecuteNonQuery(connection, 
                    "UPDATE [policies_ls_secondaries] SET [job_guid] = @job_guid " +
                    "WHERE [policy_id] = @policy_id " + 
                    " AND UPPER(instance_name) = UPPER(@instance_name) AND CAST(database_name AS VARBINARY(256)) = CAST(@database_name AS VARBINARY(256))",
                    SqlServerHelper.NewParameter("@job_guid", SqlDbType.UniqueIdentifier, secondary.JobGuid),
                    SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, secondary.Model.policyId),
                    SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 256, secondary.Connection.InstanceName),
                    SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 256, secondary.Connection.DatabaseName)
                    );
            }
            catch (Exception ex) { Logger.Debug(ex); }
        }

        /// <summary>
        /// Load the secondaries settings.
        /// </summary>
        private void LoadSecondaries(SqlConnection connection, int policyId)
        {
            using (DataTable dataTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetLogShipPolicySecondaries", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId)))
            {
                if (dataTable == null || dataTable.Rows.Count == 0)
                {
                    Logger.Error("Failed to load secondaries for log shipping policy id = " + policyId);
                    throw new ApplicationException("Failed to load secondaries for log shipping policy id = " + policyId);
                }

                foreach (DataRow row in dataTable.Rows)
                {
                    SecondaryDatabaseModel secondary = new SecondaryDatabaseModel(this);

                    string instanceName = (string)row["instance_name"];
                    string databaseName = (string)row["database_name"];
                    secondary.RestoreJobEnabled = Convert.ToBoolean(row["restore_job_enabled"].ToString());
                    secondary.UndoFileLocation = (string)row["undofile_location"] ?? string.Empty;
                    secondary.RestoreAlternateDataFileLocation = (string)row["restore_alternate_datafile_location"];
                    secondary.RestoreAlternateLogFileLocation = (string)row["restore_alternate_logfile_location"];
                    secondary.RestoreDisconnectUsers = Convert.ToBoolean(row["restore_disconnect_users"].ToString());
                    secondary.RestoreRecoveryState = (RecoveryMode)Convert.ToInt32(row["restore_recovery_state"].ToString());
                    secondary.TLogRestoreDelay = new TimeSpan(Convert.ToInt64(row["restore_delay"].ToString()));
                    secondary.TLogRestoreGracePeriod = new TimeSpan(Convert.ToInt64(row["restore_grace_period"].ToString()));
                    secondary.JobGuid = row.IsNull("job_guid") ? Guid.Empty : new Guid(row["job_guid"].ToString());
                    secondary.TLogBackupLocation = SqlServerHelper.GetColumnValue<string>("backup_location", row);
                    // The location is read back through the getter, which falls back to the policy
                    // location when this secondary has none.
                    secondary.TLogBackupLocationOrig = secondary.TLogBackupLocation;
                    string encTLogBackupLocationCredentialDomain = SqlServerHelper.GetColumnValue<string>("backup_ncred_1", row);
                    string encTLogBackupLocationCredentialUsername = SqlServerHelper.GetColumnValue<string>("backup_ncred_2", row);
                    string encTLogBackupLocationCredentialPassword = SqlServerHelper.GetColumnValue<string>("backup_ncred_3", row);


                    secondary.RestoreSchedule.Occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)Convert.ToInt32(row["occurrence_type"].ToString());
                    secondary.RestoreSchedule.Occurrence.Every = Convert.ToInt32(row["every"].ToString());
                    secondary.RestoreSchedule.Occurrence.DaysOfWeek = (DayOfWeek)Convert.ToInt32(row["days_of_week"].ToString());
                    secondary.RestoreSchedule.Occurrence.UseSameDayPerMonth = Convert.ToBoolean(row["use_same_day_per_month"].ToString());
                    secondary.RestoreSchedule.Occurrence.DayOfMonth = Convert.ToInt32(row["day_of_month"].ToString());
                    secondary.RestoreSchedule.Occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)Convert.ToInt32(row["monthly_occurrence_ordinal"].ToString());
                    secondary.RestoreSchedule.Occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)Convert.ToInt32(row["monthly_occurrence_ordinal_type"].ToString());
                    secondary.RestoreSchedule.Frequency.OncePerDay = Convert.ToBoolean(row["once_per_day"].ToString());
                    secondary.RestoreSchedule.Frequency.StartTime = DateTime.Parse(row["start_time"].ToString());
                    secondary.RestoreSchedule.Frequency.EndTime = DateTime.Parse(row["end_time"].ToString());
                    secondary.RestoreSchedule.Frequency.TimesPerDay = Convert.ToInt32(row["times_per_day"].ToString());
                    secondary.RestoreSchedule.Frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)Convert.ToInt32(row["times_per_day_timeframe"].ToString());
                    secondary.RestoreSchedule.HasEndDate = Convert.ToBoolean(row["has_end_date"].ToString());
                    secondary.RestoreSchedule.ActiveStartDate = DateTime.Parse(row["active_start_date"].ToString()).ToLocalTime();
                    secondary.RestoreSchedule.ActiveEndDate = DateTime.Parse(row["active_end_date"].ToString()).ToLocalTime();

                    var serverNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);
                    if (serverNode != null)
                    {
                        DatabaseNode dbNode = serverNode.GetDatabase(databaseName);
                        if (dbNode != null)
                        {
                            databaseName = dbNode.DatabaseName;
                        }
                        secondary.Connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(instanceName, databaseName), serverNode.AuthToken);
                    }
                    else
                    {
                        secondary.Connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(instanceName, databaseName), SqlServerAuthToken.DefaultIntegrated);
                    }
                    // Set before attaching so the secondary counts as already initialized, which
                    // InitializationSummary and copy-only handling read.
                    secondary.OpenedForEdit = true;

                    if (secondary.JobGuid == Guid.Empty)
                    {
                        secondary.JobGuid = ScrapeJobId(secondary.Connection, false);
                        if (secondary.JobGuid != Guid.Empty)
                        {
                            UpdateSecondaryJobId(connection, secondary);
                        }
                    }

                    bool hasTLogBackupLocationCredential = false;
                    if (!string.IsNullOrEmpty(encTLogBackupLocationCredentialDomain))
                    {
                        encTLogBackupLocationCredentialDomain = EncryptionHelper.QuickDecrypt(encTLogBackupLocationCredentialDomain);
                        hasTLogBackupLocationCredential = true;
                    }
                    if (!string.IsNullOrEmpty(encTLogBackupLocationCredentialUsername))
                    {
                        encTLogBackupLocationCredentialUsername = EncryptionHelper.QuickDecrypt(encTLogBackupLocationCredentialUsername);
                    }
                    if (!string.IsNullOrEmpty(encTLogBackupLocationCredentialPassword))
                    {
                        encTLogBackupLocationCredentialPassword = EncryptionHelper.QuickDecrypt(encTLogBackupLocationCredentialPassword);
                    }
                    if (hasTLogBackupLocationCredential)
                    {
                        secondary.TLogBackupLocationCredential = new NetworkCredential(encTLogBackupLocationCredentialUsername, encTLogBackupLocationCredentialPassword, encTLogBackupLocationCredentialDomain);
                    }
                    // Assigned after the credential, so the snapshot holds what the getter
                    // returns, which is the policy credential when this secondary has no location.
                    secondary.TLogBackupLocationCredentialOrig = secondary.TLogBackupLocationCredential;

                    AddSecondaryDatabase(secondary);
                }
            }
        }

        /// <summary>
        /// Load the email notification settings.
        /// </summary>
        private void LoadNotificationRecipients(SqlConnection connection, int policyid)
        {
            using (DataTable dataTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetLogShipPolicyEmailAddresses", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid)))
            {
                if (dataTable == null)
                {
                    return;
                }

                foreach (DataRow row in dataTable.Rows)
                {
                    try
                    {
                        alertEmailAddresses.Add(new MailAddress(row["email_address"].ToString()));
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("LogShippingWizardModel.LoadNotificationRecipients: Error trying to add notification recipient.  Message: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Any change to the notification settings marks the policy unsaved.
        /// </summary>
        void notificationSettings_Changed(object sender, EventArgs e)
        {
            changesSaved = false;
        }

        #endregion Private

        /// <summary>
        /// Repository last-modified time, written by SavePolicyHighLevelData and LoadHighLevelData
        /// and exposed through LastModified.
        /// </summary>
        private DateTime lastModified;
    }
}
