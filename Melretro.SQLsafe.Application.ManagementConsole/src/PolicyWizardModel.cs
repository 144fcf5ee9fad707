/*
 * Holds the editable state of a database backup policy: its name and description, its member
 * instances and their databases, one backup operation each for full, differential and log backups,
 * notification settings, and records of the SQL Server jobs created for it. Save calls the
 * repository's delete procedure with its save flag set and then writes the header, membership,
 * recipients and job records, followed by each enabled operation, all in one transaction; Open
 * reads the same data back. From the instances and enabled operations, GenerateJobInfo builds the
 * job each instance should have, and its step carries a command line built by GenerateCliScript.
 * UpdateSyncState compares those expected jobs with the server and records the out-of-sync ones,
 * which GetResyncTasks turns into tasks. The edit-state methods compare this model with a newer
 * copy so that only the jobs affected by a change are regenerated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Net.Mail;
using System.Threading;

using Indispensable.Collections;

using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models;
using InstanceRegistration = Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// An in-memory container for information managed by the Policy Wizard.
    /// </summary>
    public class PolicyWizardModel : IPolicyModel, IPolicyStatusManager
    {
        #region Fields

        /// <summary>
        /// The maximum number of characters allowed in a generated CmdExec script.
        /// </summary>
        private const int MaximumCliScriptSize = 3200;

        /// <summary>
        /// The unique identifier of the policy stored in the repository (0 if it has never been saved).
        /// </summary>
        /// <remarks>
        /// The benefit of this field is that if the policy object has not been saved, saving it for the first
        /// time will provide the repository a way to link the jobs to this policy module and allow that information
        /// to be be stored properly. 
        /// </remarks>
        private int id;

        /// <summary>
        /// The unique identifier of the policy within the entire repository.
        /// </summary>
        private int policyUID = -1;
        /// <summary>
        /// Identifies the policy to the repository and to the notification settings. A new model
        /// generates a fresh value, LoadHighLevelPolicyData replaces it when the stored row has
        /// one, and Clone copies it, so a clone refers to the same policy.
        /// </summary>
        private Guid policyGuid;

        public long validateAsyncThreadCount;
        /// <summary>
        /// Backing delegate for PolicyChanged; only SetPolicyChanged invokes it.
        /// </summary>
        private EventHandler changed;
        /// <summary>
        /// Becomes true after a committed Save, or when OpenedForEdit is set to true, and becomes
        /// false in SetPolicyChanged. Both ChangesSaved and IsSaved report it.
        /// </summary>
        private bool changesSaved;
        private bool openedForEdit;
        /// <summary>
        /// Backing delegate for PolicyDeleted; Delete invokes it only when its notify argument is
        /// true, and Save always passes false.
        /// </summary>
        private EventHandler deleted;
        /// <summary>
        /// Guards reads and writes of deleting that go through the Deleting property.
        /// </summary>
        private readonly object jobDeletingLock = new object();
        private bool deleting;
        /// <summary>
        /// JobDeletionMessageString joins these messages into one HTML fragment.
        /// </summary>
        private List<string> jobDeletionMessages;
        /// <summary>
        /// Maps each backup mode other than SpecifiedList to the command-line database keyword that
        /// CreateBackupConfig sets as the database name. SpecifiedList has no entry, and
        /// CreateBackupConfig never looks it up.
        /// </summary>
        private readonly Dictionary<DatabaseBackupMode, string> backupModeMacroKeywords;
        /// <summary>
        /// When false, both job generators return empty lists, SyncState reports InSync,
        /// UpdateSyncState returns without work, and job records are neither saved nor loaded.
        /// </summary>
        private bool autoCreateBackupJobs;
        private bool monitorOnlyDeleteJobs;
        /// <summary>
        /// Records of the server jobs created for this policy, looked up by instance name and
        /// backup type in GetJobInfo and by SqlServerJobInfo.Matches in AddJobStatus and LoadJobs.
        /// </summary>
        private List<SqlServerJobInfo> jobs;
        private string name;
        private string description;
        /// <summary>
        /// Member instances, looked up by SqlServerName. Callers see them read-only through
        /// Instances; UpdateInstanceMembership, Clone and LoadDatabases add or remove entries.
        /// </summary>
        private readonly List<PolicyInstanceInfo> instances;
        private readonly UniqueItemCollection<InstanceRegistration.InstanceNode> instances_old;
        /// <summary>
        /// Each backup type has its own operation object, and none of these fields is ever null.
        /// The operation's Enabled flag decides whether it takes part in saving, loading, job
        /// generation and script-length checks.
        /// </summary>
        private BackupPolicyOperation fullBackupOperation;
        private BackupPolicyOperation diffBackupOperation;
        private BackupPolicyOperation logBackupOperation;
        private bool sql2005OptionsAvailable;
        /// <summary>
        /// UpdateSyncState takes this lock with TryEnter, so a call that arrives while another is
        /// running returns at once instead of waiting.
        /// </summary>
        private readonly object updateSyncLock = new object();
        /// <summary>
        /// Parent jobs of the parts that UpdateSyncState found missing or needing an update, each
        /// stored once. GetResyncTasks draws its tasks from this list when not forced.
        /// </summary>
        private readonly List<PolicyJobInfo> outOfSyncJobInfoItems;
        /// <summary>
        /// One human-readable line for each instance and backup type pair found out of sync;
        /// cleared at the start of each sync pass.
        /// </summary>
        private readonly List<string> outOfSyncMessages;
        /// <summary>
        /// FIPS flag per host, keyed by server name. A host with no entry reads as false.
        /// CreateBackupConfig passes the flag for the instance's host into each backup config.
        /// </summary>
        private readonly Dictionary<string, bool> hostFipsState;
        /// <summary>
        /// Built with this model as its owner. It supplies the last success and failure times, and
        /// it holds the sync state that UpdateSyncState writes.
        /// </summary>
        private readonly PolicyStatusInfo statusInfo;
        /// <summary>
        /// Written to the repository only when Notify is true, and loaded back under the same
        /// condition.
        /// </summary>
        private readonly List<MailAddress> notificationEmailAddresses;
        private bool enabled;
        /// <summary>
        /// Created for the initial GUID. Notify is true whenever any event in it is set, and that
        /// decides whether recipients are saved and loaded.
        /// </summary>
        private readonly PolicyNotificationEventSettings notificationSettings;

        /// <summary>
        /// The time this policy was last saved.
        /// </summary>
        private DateTime lastModified;

        /// <summary>
        /// The instance to require.  Set to a non-null value to enable required instance mode.
        /// </summary>
        private string requiredInstance;

        /// <summary>
        /// The database to require.  Set to a non-null value to enable required database mode.
        /// </summary>
        private string requiredDatabase;

        #endregion

        /// <summary>
        /// Builds an unsaved policy. The id stays 0 and policyUID stays -1; the policy is enabled,
        /// jobs are auto-created, and only the full backup operation is enabled. Each operation
        /// starts from the user's backup preferences.
        /// </summary>
        public PolicyWizardModel()
        {
            // Generated before notificationSettings is constructed below, because that object is
            // built with this GUID.
            policyGuid = Guid.NewGuid();
            name = String.Empty;
            // Passes this model to PolicyStatusInfo, so the status object is tied to this policy
            // instance.
            statusInfo = new PolicyStatusInfo(this);
            instances = new List<PolicyInstanceInfo>();
            instances_old = new UniqueItemCollection<InstanceRegistration.InstanceNode>();
            autoCreateBackupJobs = true;
            // FixupOperationDefaultSettings reads ApplicationModel.Instance.UserPreferences, so
            // the application model must exist before any policy model is constructed.
            fullBackupOperation = FixupOperationDefaultSettings(new BackupPolicyOperation(BackupType.Database));
            diffBackupOperation = FixupOperationDefaultSettings(new BackupPolicyOperation(BackupType.DatabaseDifferential));
            logBackupOperation = FixupOperationDefaultSettings(new BackupPolicyOperation(BackupType.TransactionLog));
            jobDeletionMessages = new List<string>();
            jobs = new List<SqlServerJobInfo>();
            backupModeMacroKeywords = new Dictionary<DatabaseBackupMode, string>();
            outOfSyncMessages = new List<string>();
            outOfSyncJobInfoItems = new List<PolicyJobInfo>();
            enabled = true;
            monitorOnlyDeleteJobs = true;
            hostFipsState = new Dictionary<string, bool>();            
            notificationSettings = new PolicyNotificationEventSettings(policyGuid);
            notificationEmailAddresses = new List<MailAddress>();
            // Of the three operations, only the full backup is on for a new policy; differential
            // and log stay disabled until the wizard enables them.
            fullBackupOperation.Enabled = true;
            // Null here means neither required-instance mode nor required-database mode is active.
            requiredDatabase = null;
            requiredInstance = null;

            // These are used to support SQL 2005 command line arguments
            backupModeMacroKeywords.Add(DatabaseBackupMode.AllDatabases, CliOption.DatabaseKeyword_All);
            // AllDatabases and AllDatabasesExcept share one keyword. The excluded names are passed
            // separately, because GenerateCliScript sends the Exclude list whenever the mode is
            // not SpecifiedList.
            backupModeMacroKeywords.Add(DatabaseBackupMode.AllDatabasesExcept, CliOption.DatabaseKeyword_All);
            backupModeMacroKeywords.Add(DatabaseBackupMode.AllUserDatabases, CliOption.DatabaseKeyword_AllUser);
            backupModeMacroKeywords.Add(DatabaseBackupMode.AllSystemDatabases, CliOption.DatabaseKeyword_AllSystem);
        }

        /// <summary>
        /// Create a new <see cref="PolicyWizardModel"/>.
        /// </summary>
        /// <param name="server">The instance to require.</param>
        /// <param name="database">The database to require.</param>
        public PolicyWizardModel(string server, string database)
            : this()
        {
            // Clone acts on these only when both are non-null. It then pins the instance to a
            // specified list that holds just this database.
            requiredInstance = server;
            requiredDatabase = database;
        }

        /// <summary>
        /// Occurs when the policy is changed.
        /// </summary>
        public event EventHandler PolicyChanged
        {
            add { changed += value; }
            remove { changed -= value; }
        }

        /// <summary>
        /// Occurs when the policy is deleted.
        /// </summary>
        public event EventHandler PolicyDeleted
        {
            add { deleted += value; }
            remove { deleted -= value; }
        }

        public IList<string> OutOfSyncMessages
        {
            // AsReadOnly wraps the live list, so callers see the messages that UpdateSyncState
            // writes later but cannot change them.
            get { return outOfSyncMessages.AsReadOnly(); }
        }

        public int PolicyUID
        {
            // -1 until SaveHighLevelPolicyData or LoadHighLevelPolicyData sets it from the
            // repository.
            get { return policyUID; }
        }

        public Guid PolicyGuid
        {
            get { return policyGuid; }
            // Setting this does not rebuild notificationSettings, which keeps the GUID it was
            // created with.
            set { policyGuid = value; }
        }

        public bool ChangesSaved
        {
            get { return changesSaved; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not this policy is being modified
        /// via an OpenedForEdit policy.
        /// </summary>
        /// <value><c>true</c> if this policy is being modified via
        /// an OpenedForEdit policy; otherwise, <c>false</c>.</value>
        public bool OpenedForEdit
        {
            get { return openedForEdit; }
            set
            {
                openedForEdit = value;
                // Setting true first marks the state as saved and then upgrades older settings.
                // FixupCompatibleSettings may call SetPolicyChanged, which clears changesSaved
                // again, so any upgrade it makes shows as an unsaved change.
                if (openedForEdit)
                {
                    changesSaved = true;

                    FixupCompatibleSettings();
                }
            }
        }

        public bool Deleting
        {
            get
            {
                // Reads under the same lock the setter uses, so a caller sees a complete value.
                lock (jobDeletingLock)
                {
                    return deleting;
                }
            }
            set
            {
                lock (jobDeletingLock)
                {
                    deleting = value;
                }
            }
        }

        public List<string> JobDeletionMessages
        {
            // The setter replaces the list object itself. JobDeletionMessageString then reads
            // whichever list was set last.
            get { return jobDeletionMessages; }
            set { jobDeletionMessages = value; }
        }

        public string JobDeletionMessageString
        {
            get
            {
                // Appends two HTML line breaks after each message. For example, messages A and B
                // give "A<br><br>B<br><br>", and an empty list gives an empty string.
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < jobDeletionMessages.Count; i++)
                {
                    builder.Append(jobDeletionMessages[i] + "<br><br>");
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Gets the type of this policy.
        /// </summary>
        public PolicyType PolicyType
        {
            // Fixed: this model only ever represents database policies.
            get { return PolicyType.Database; }
        }

        /// <summary>
        /// Gets whether or not to automatically create jobs when the policy is saved.
        /// </summary>
        public bool AutoCreateBackupJobs
        {
            // Same field as AutoCreateJobs. The two setters are interchangeable.
            get { return autoCreateBackupJobs; }
            set { autoCreateBackupJobs = value; }
        }

        /// <summary>
        /// Gets or sets whether or not auto-created jobs have their delete job setting set to monitor,
        /// as a fail safe that they will never be accidentally deleted.
        /// </summary>
        /// <value>
        /// <c>true</c> if convert delete jobs to 'monitor only':
        /// auto-created jobs have their enabled states set to false,
        /// and their replace existing job flag set to false.
        /// </value>
        public bool ConvertToMonitorOnlyDeleteJobs
        {
            // Stored and exposed here only; none of the code in this class reads it.
            get { return monitorOnlyDeleteJobs; }
            set { monitorOnlyDeleteJobs = value; }
        }

        /// <summary>
        /// Gets a list of SqlServerJobInfo for all jobs previously created based on this policy.
        /// </summary>
        /// <value>The jobs.</value>
        public List<SqlServerJobInfo> Jobs
        {
            // The setter swaps the list that GetJobInfo, AddJobStatus, Clone and SaveJobs all use.
            get { return jobs; }
            set { jobs = value; }
        }

        /// <summary>
        /// The name of the policy.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The description of the policy.
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public IList<PolicyInstanceInfo> Instances
        {
            // A read-only wrapper over the live list, so membership changes go through
            // UpdateInstanceMembership.
            get { return instances.AsReadOnly(); }
        }

        public string[] HostNames
        {
            get
            {
                // Used as a set, with the default case-sensitive string comparer, to skip server
                // names already seen.
                Dictionary<string, bool> names = new Dictionary<string, bool>();
                List<string> list = new List<string>();
                // Keeps the first-seen order. Several instances sharing one ServerName give a
                // single entry, so the array can be shorter than Instances.
                foreach (PolicyInstanceInfo info in instances)
                {
                    if (!names.ContainsKey(info.ServerName))
                    {
                        names.Add(info.ServerName, true);

                        list.Add(info.ServerName);
                    }
                }

                return list.ToArray();
            }
        }

        public UniqueItemCollection<InstanceRegistration.InstanceNode> Instances_Old
        {
            get { return instances_old; }
        }

        public BackupPolicyOperation FullBackupOperation
        {
            get { return fullBackupOperation; }
        }

        public BackupPolicyOperation DiffBackupOperation
        {
            get { return diffBackupOperation; }
        }

        public BackupPolicyOperation LogBackupOperation
        {
            get { return logBackupOperation; }
        }

        /// <summary>
        /// Gets true if SQL 2005 instances are present in the policy setup.
        /// </summary>
        public bool Sql2005OptionsAvailable
        {
            get { return sql2005OptionsAvailable; }
            set { sql2005OptionsAvailable = value; }
        }

        public bool Notify
        {
            // Derived rather than stored. Turning on any notification event is enough to make
            // recipients part of a save.
            get { return notificationSettings.IsAnyEventSet(); }
        }

        public List<MailAddress> NotificationEmailAddresses
        {
            get { return notificationEmailAddresses; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // Only a real change clears changesSaved and raises PolicyChanged. Assigning the
                // current value does nothing.
                if (enabled != value)
                {
                    enabled = value;
                    SetPolicyChanged();
                }
            }
        }

        public PolicyNotificationEventSettings NotificationSettings
        {
            get { return notificationSettings; }
        }

        public DateTime LastModified
        {
            // DateTime.MinValue until the policy has been saved, or when the stored value is null
            // on load.
            get { return lastModified; }
        }

        public string RequiredInstance
        {
            get { return requiredInstance; }
            set { requiredInstance = value; }
        }

        public string RequiredDatabase
        {
            get { return requiredDatabase; }
            set { requiredDatabase = value; }
        }

        #region IPolicyModel Members

        /// <summary>
        /// Sums the Include names of every instance. An instance with no Include entries
        /// contributes 0, so the total can be 0 even when instances exist.
        /// </summary>
        int IPolicyModel.DatabaseCount
        {
            get
            {
                int count = 0;
                foreach (PolicyInstanceInfo instance in instances)
                {
                    List<string> databses = instance.GetDatabaseNames(PolicyMembershipType.Include);
                    count += databses.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Always true for this model.
        /// </summary>
        public bool IsCompliant { get { return true; } }

        public DateTime LastBackupTime { get { return statusInfo.LastSuccess; } }

        public string LastBackupTimeString { get { return statusInfo.LastSuccessString; } }

        public DateTime LastFailureTime { get { return statusInfo.LastFailure; } }

        public string LastFailureTimeString { get { return statusInfo.LastFailureString; } }

        /// <summary>
        /// Without auto-created jobs there is nothing to compare, so InSync is reported whatever
        /// statusInfo holds. The IPolicyStatusManager version returns statusInfo's value without
        /// this check.
        /// </summary>
        public PolicySyncState SyncState
        {
            get
            {
                if (!autoCreateBackupJobs)
                {
                    return PolicySyncState.InSync;
                }

                return statusInfo.SyncState;
            }
        }

        /// <summary>
        /// Alias of AutoCreateBackupJobs over the same field. GetPolicyMembershipEditStates
        /// compares this value across two models.
        /// </summary>
        public bool AutoCreateJobs
        {
            get { return autoCreateBackupJobs; }
            set { autoCreateBackupJobs = value; }
        }

        public bool IsSaved { get { return ChangesSaved; } }

        /// <summary>
        /// 0 for a policy that has never been saved. The delete procedure also receives this value
        /// during the first save.
        /// </summary>
        public int PolicyId { get { return id; } }

        /// <summary>
        /// Lists the enabled types as integers in full, differential, log order. For example, with
        /// full and log enabled the result is the Database and TransactionLog values, and with all
        /// disabled it is an empty array.
        /// </summary>
        int[] IPolicyModel.BackupTypes
        {
            get
            {
                List<int> backupTypes = new List<int>(3);
                if (fullBackupOperation.Enabled) backupTypes.Add((int)BackupType.Database);
                if (diffBackupOperation.Enabled) backupTypes.Add((int)BackupType.DatabaseDifferential);
                if (logBackupOperation.Enabled) backupTypes.Add((int)BackupType.TransactionLog);
                return backupTypes.ToArray();
            }
        }

        #endregion

        #region IPolicyStatusManager Members

        /// <summary>
        /// Every IPolicyStatusManager member takes this lock before calling into statusInfo. It is
        /// also exposed as SyncRoot, so callers can hold it across several calls.
        /// </summary>
        private readonly object psmSyncRoot = new object();

        object IPolicyStatusManager.SyncRoot { get { return psmSyncRoot; } }

        PolicySyncState IPolicyStatusManager.SyncState { get { return statusInfo.SyncState; } }

        /// <summary>
        /// Records the event in statusInfo and installs CreateConfig as its callback. The event can
        /// then build a backup config for its own database from this policy's operations at the
        /// time of the call.
        /// </summary>
        void IPolicyStatusManager.RegisterEvent(EventInfo evt)
        {
            lock (psmSyncRoot)
            {
                statusInfo.RegisterEvent(evt);
                // Assigned inside the lock, so the event is registered and wired before another
                // status call can observe it.
                evt.CreateOperationCallback = CreateConfig;
            }
        }

        void IPolicyStatusManager.Reset()
        {
            lock (psmSyncRoot)
            {
                statusInfo.Reset();
            }
        }

        OperationStatusCode IPolicyStatusManager.GetMostSeriousStatus()
        {
            lock (psmSyncRoot)
            {
                return statusInfo.GetMostSeriousStatus();
            }
        }

        bool IPolicyStatusManager.HasEvent()
        {
            lock (psmSyncRoot)
            {
                return statusInfo.HasEvent();
            }
        }

        bool IPolicyStatusManager.HasEvent(OperationStatusCode code)
        {
            lock (psmSyncRoot)
            {
                return statusInfo.HasEvent(code);
            }
        }

        IEnumerable<InstanceRegistration.IPolicyEventDatabase> IPolicyStatusManager.GetEventDatabases(OperationStatusCode code)
        {
            lock (psmSyncRoot)
            {
                return statusInfo.GetEventDatabases(code);
            }
        }

        /// <summary>
        /// An iterator, so nothing in its body runs, including taking the lock, until the result is
        /// enumerated. It yields exactly one item: a config for the event's database, or null when
        /// the statistic type is not one of the three backup types.
        /// </summary>
        private IEnumerable<OperationConfig> CreateConfig(InstanceRegistration.IPolicyEventDatabase evt)
        {
            lock (psmSyncRoot)
            {
                BackupOperationConfig config = null;
                BackupPolicyOperation policyOperation = null;

                // Maps the event's statistic type to the matching operation; the operation is used
                // even if it is disabled.
                switch (evt.StatType)
                {
                    case DatabaseStatisticType.FullBackup:
                        policyOperation = FullBackupOperation;
                        break;
                    case DatabaseStatisticType.DiffBackup:
                        policyOperation = DiffBackupOperation;
                        break;
                    case DatabaseStatisticType.TransactionLogBackup:
                        policyOperation = LogBackupOperation;
                        break;
                }

                if (policyOperation != null)
                {
                    // Uses a throwaway instance in SpecifiedList mode, so CreateBackupConfig does
                    // not replace the database name with a keyword. The auth token and case
                    // sensitivity come from the registered instance with the same name.
                    PolicyInstanceInfo instance = new PolicyInstanceInfo(evt.InstanceName, DatabaseBackupMode.SpecifiedList);
                    InstanceRegistration.InstanceNode instanceNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(evt.InstanceName);
                    instance.AuthToken = instanceNode.AuthToken;
                    instance.IsCaseSensitive = instanceNode.IsCaseSensitive;
                    config = CreateBackupConfig(instance, policyOperation);
                    // Narrows the config to the one database the event is about, overriding
                    // whatever name CreateBackupConfig set.
                    config.DatabaseName = evt.DatabaseName; // Specify the database to backup.
                }

                yield return config;
            }
        }

        #endregion // IPolicyStatusManager Members

        #region Public Methods

        /// <summary>
        /// Merges one job status into jobs. If an existing entry Matches it, only that entry's
        /// JobId is refreshed and its other fields are kept. Otherwise the given object itself is
        /// appended.
        /// </summary>
        public void AddJobStatus(SqlServerJobInfo status)
        {
            SqlServerJobInfo jobInfo = jobs.Find(delegate(SqlServerJobInfo test) { return status.Matches(test); });

            if (jobInfo != null)
            {
                if (jobInfo.JobId != status.JobId)
                {
                    jobInfo.JobId = status.JobId;
                }
            }
            else
            {
                jobs.Add(status);
            }
        }

        /// <summary>
        /// Include adds each named instance that is not already present, in AllDatabases mode, and
        /// leaves existing ones untouched. Exclude removes the first instance with each name and
        /// ignores unknown names. Names are compared to SqlServerName by exact, case-sensitive
        /// equality.
        /// </summary>
        public void UpdateInstanceMembership(List<string> instanceNames, PolicyMembershipType membership)
        {
            switch (membership)
            {
                case PolicyMembershipType.Include:

                    for (int i = 0; i < instanceNames.Count; i++)
                    {
                        // The predicate runs inside Find during this iteration, so the captured
                        // loop index refers to the current name.
                        PolicyInstanceInfo tempInstance = instances.Find(delegate(PolicyInstanceInfo info) { return info.SqlServerName == instanceNames[i]; });
                        if (tempInstance == null)
                        {
                            // we don't remove instances since 
                            // that is a user initiated action.
                            tempInstance = new PolicyInstanceInfo(instanceNames[i], DatabaseBackupMode.AllDatabases);
                            instances.Add(tempInstance);

                            // The registered node supplies case sensitivity, auth token and the
                            // list of databases for the newly added instance.
                            InstanceRegistration.InstanceNode instanceNode = PolicyModelHelper.GetRegisteredInstanceNode(tempInstance);
                            // An unregistered name still stays in the policy, but with no
                            // databases or auth token; the problem is only logged.
                            if (instanceNode == null)
                            {
                                Logger.Error(string.Format("PolicyWizardModel:UpdateInstanceMembership(): Added instance {0} to policy {1}, but could not find a registered server by that name.  Can't load databases.", instanceNames[i], name));
                            }
                            else
                            {
                                tempInstance.IsCaseSensitive = instanceNode.IsCaseSensitive;
                                tempInstance.AuthToken = instanceNode.AuthToken;
                                // Every database known to registration becomes an Include entry on
                                // the new instance.
                                tempInstance.UpdateDatabases(ListHelper.Map2(instanceNode.Databases, delegate(InstanceRegistration.DatabaseNode d) { return d.DatabaseName; }), PolicyMembershipType.Include);
                            }
                        }
                    }

                    break;
                case PolicyMembershipType.Exclude:

                    for (int i = 0; i < instanceNames.Count; i++)
                    {
                        int index = instances.FindIndex(delegate(PolicyInstanceInfo info) { return info.SqlServerName == instanceNames[i]; });
                        if (index >= 0)
                        {
                            // Removes by index, so only the first instance with that name goes.
                            // Instance names are expected to be unique anyway.
                            instances.RemoveAt(index);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Runs the whole save in one transaction. It calls the delete procedure, writes the header
        /// and its child rows, writes each enabled operation, and commits. Any exception is logged,
        /// its text goes into message, the transaction is rolled back and false is returned. A -1
        /// id from the header save returns false without a commit.
        /// </summary>
        public bool Save(out string message)
        {
            message = string.Empty;

            using (SqlConnection connection = RepositoryConnectionManager.OpenConnection())
            {
                SqlTransaction transaction = connection.BeginTransaction();

                try
                {
                    int lastState;
                    // notify is false, so PolicyDeleted is not raised during a save. lastState
                    // receives the state stored for this id, or -1 when the procedure returns no
                    // row, and it is handed to the header save.
                    Delete(connection, transaction, false, true, out lastState);

                    // Also writes membership, recipients, notification settings and job records.
                    // On success it sets id, policyUID and lastModified.
                    int policyId = SaveHighLevelPolicyData(connection, transaction, lastState);
                    if (policyId == -1)
                    {
                        message = "Policy could not be saved.";
                        return false;
                    }

                    // Disabled operations are not written. Open likewise loads only those that the
                    // stored header marks as enabled.
                    if (fullBackupOperation.Enabled) fullBackupOperation.Save(connection, transaction, policyId);
                    if (diffBackupOperation.Enabled) diffBackupOperation.Save(connection, transaction, policyId);
                    if (logBackupOperation.Enabled) logBackupOperation.Save(connection, transaction, policyId);

                    transaction.Commit();
                    // Set only after the commit succeeds. A failed save therefore leaves
                    // ChangesSaved as it was.
                    changesSaved = true;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("Policy save failure.", ex);
                    message = "Failed to save policy.  Reason: " + ex.Message;
                    transaction.Rollback();
                }

                return false;
            }
        }

        /// <summary>
        /// Opens an existing policy and loads it in this model.
        /// </summary>
        public bool Open(int policyId)
        {
            // Loads the header first, because its enabled flags decide which operations are loaded
            // next. The operation loads receive no transaction. Any failure is logged at debug
            // level and rethrown as ApplicationException, so the method either returns true or
            // throws.
            try
            {
                using (SqlConnection connection = RepositoryConnectionManager.OpenConnection())
                {
                    LoadHighLevelPolicyData(connection, policyId);

                    if (fullBackupOperation.Enabled) fullBackupOperation.Load(connection, null, policyId);
                    if (diffBackupOperation.Enabled) diffBackupOperation.Load(connection, null, policyId);
                    if (logBackupOperation.Enabled) logBackupOperation.Load(connection, null, policyId);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug("Policy open failure.", ex);
                throw new ApplicationException("Failed to open policy.  Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens an existing policy and loads its attributes.
        /// </summary>
        public static PolicyWizardModel OpenPolicy(int policyId)
        {
            // Returns a fresh model that Open has already filled. Open's exception passes through
            // to the caller.
            PolicyWizardModel model = new PolicyWizardModel();
            model.Open(policyId);
            return model;
        }

        /// <summary>
        /// The single place that marks the model unsaved and notifies subscribers of the change.
        /// </summary>
        public void SetPolicyChanged()
        {
            changesSaved = false;
            if (changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns null for a disabled operation or an unknown type, so callers can test the result
        /// instead of checking Enabled.
        /// </summary>
        public PolicyOperationSchedule GetOperationSchedule(BackupType backupType)
        {
            switch (backupType)
            {
                case BackupType.Database:
                    return fullBackupOperation.Enabled ? fullBackupOperation.Schedule : null;
                case BackupType.DatabaseDifferential:
                    return diffBackupOperation.Enabled ? diffBackupOperation.Schedule : null;
                case BackupType.TransactionLog:
                    return logBackupOperation.Enabled ? logBackupOperation.Schedule : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the operation even when it is disabled, unlike GetOperationSchedule and
        /// GetOperations.
        /// </summary>
        public BackupPolicyOperation GetOperation(BackupType backupType)
        {
            switch (backupType)
            {
                case BackupType.Database:
                    return fullBackupOperation;
                case BackupType.DatabaseDifferential:
                    return diffBackupOperation;
                case BackupType.TransactionLog:
                    return logBackupOperation;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns only the enabled operations, in full, differential, log order; the list is empty
        /// when none are enabled.
        /// </summary>
        public List<BackupPolicyOperation> GetOperations()
        {
            List<BackupPolicyOperation> operations = new List<BackupPolicyOperation>();
            if (fullBackupOperation.Enabled) operations.Add(fullBackupOperation);
            if (diffBackupOperation.Enabled) operations.Add(diffBackupOperation);
            if (logBackupOperation.Enabled) operations.Add(logBackupOperation);
            return operations;
        }

        /// <summary>
        /// Copies this model into a fresh one. Setting OpenedForEdit first runs its fixups against
        /// the clone's default operations, which are then replaced at the end by clones of this
        /// model's operations. Instances, jobs and operations are cloned individually; mail
        /// addresses are added as the same objects; notification settings are applied into the
        /// clone's own settings object.
        /// </summary>
        public PolicyWizardModel Clone()
        {
            PolicyWizardModel clone = new PolicyWizardModel();

            clone.OpenedForEdit = openedForEdit;
            clone.id = id;
            clone.policyGuid = policyGuid;
            // The clone receives its own string instance of the name.
            clone.Name = string.Copy(name);
            clone.AutoCreateBackupJobs = autoCreateBackupJobs;
            clone.Description = description;
            clone.enabled = enabled;
            clone.requiredInstance = requiredInstance;
            clone.requiredDatabase = requiredDatabase;

            // Copy instances and jobs using their clone interfaces
            for (int i = 0; i < instances.Count; i++)
            {
                // Each instance is cloned, so edits to the clone's membership do not reach this
                // model.
                clone.instances.Add(instances[i].Clone());
            }

            // Fixup the policy instances if this is a required instance policy
            if (requiredInstance != null && requiredDatabase != null)
            {
                // Adds the required instance to the clone if it is absent. If it is already
                // present, its mode is forced to SpecifiedList below, and the required database is
                // passed to UpdateDatabases as an Include entry.
                clone.UpdateInstanceMembership(new List<string>(new string[] { requiredInstance }), PolicyMembershipType.Include);

                PolicyInstanceInfo requiredInstanceInfo = clone.instances.Find(delegate(PolicyInstanceInfo info) { return info.SqlServerName == requiredInstance; });
                requiredInstanceInfo.BackupMode = DatabaseBackupMode.SpecifiedList;
                requiredInstanceInfo.UpdateDatabases(new List<string>(new string[] { requiredDatabase }), PolicyMembershipType.Include);
            }

            // Job records are copied only when jobs are auto-created; otherwise the clone starts
            // with an empty list.
            if (autoCreateBackupJobs)
            {
                for (int i = 0; i < jobs.Count; i++)
                {
                    clone.Jobs.Add(jobs[i].Clone());
                }
            }

            clone.NotificationEmailAddresses.AddRange(this.notificationEmailAddresses);

            // Applied into the clone's own settings object rather than sharing this model's
            // object.
            clone.NotificationSettings.Apply(notificationSettings);

            clone.fullBackupOperation = fullBackupOperation.Clone();
            clone.diffBackupOperation = diffBackupOperation.Clone();
            clone.logBackupOperation = logBackupOperation.Clone();

            return clone;
        }

        /// <summary>
        /// Returns the first instance whose SqlServerName matches exactly, or null when none
        /// matches.
        /// </summary>
        public PolicyInstanceInfo GetInstance(string sqlServerName)
        {
            return instances.Find(delegate(PolicyInstanceInfo test) { return test.SqlServerName == sqlServerName; });
        }

        /// <summary>
        /// Check for differences between what the model and database think jobs should look like
        /// </summary>
        /// <param name="autofix">if set to <c>true</c> the jobs that are out of sync are fixed.</param>
        /// <remarks>
        /// This method does some of the bookkeeping for the policy, and needs to be called after the policy job
        /// objects have loaded during registration.  Alternatively this method can be called
        /// with autofix enabled to correct any de-synchronization issue.
        /// </remarks>
        public void UpdateSyncState(bool autofix)
        {
            // The early return sits before the try block, so the finally block's Exit only ever
            // runs after a successful TryEnter.
            if (!Monitor.TryEnter(updateSyncLock))
            {
                // It's OK to just return since only the last sync state handler thread will update the UI,
                // so the first thread take will always cover up the other threads.
                return;
            }

            try
            {
                // Returning inside the try still releases the lock through finally. The previous
                // out-of-sync lists and sync state stay as they were.
                if (!autoCreateBackupJobs)
                {
                    return;
                }

                // clear the out of sync info
                outOfSyncJobInfoItems.Clear();
                outOfSyncMessages.Clear();

                // Generate the job infos that this policy "should" have
                List<PolicyJobInfo> jobInfoItems = GenerateJobInfoItems();

                // Convert that into a list of the jobs not including their owners.
                List<PolicyJobPart> jobParts = new List<PolicyJobPart>();
                // Each expected job contributes three parts, meta, step and schedule, and each
                // part is checked on its own.
                foreach (PolicyJobInfo jobInfo in jobInfoItems)
                {
                    jobParts.Add(jobInfo.Meta);
                    jobParts.Add(jobInfo.Step);
                    jobParts.Add(jobInfo.Schedule);
                }

                // now walk the SQL Server jobs and see if each part lines up with what you think it should
                // be. autofix the ones that line up, but mark the job are out of sync.

                PolicyJobExistenceType existenceType;
                string instanceName;
                BackupType backupType;

                try
                {
                    // a list of the present state of a policy.. used to prevent logging an ouf of sync message more than once.
                    Dictionary<string, Dictionary<BackupType, bool>> existingPolicyInfo = new Dictionary<string, Dictionary<BackupType, bool>>();
                    bool isOutOfSync = false;

                    foreach (PolicyJobPart jobPart in jobParts)
                    {
                        existenceType = jobPart.CheckExistence();

                        // With autofix, a part that needs an update is updated and a missing part
                        // is saved; step parts get their command path adjusted first. Existence is
                        // checked again afterwards, so a successful repair counts as in sync.
                        if (autofix)
                        {
                            switch (existenceType)
                            {
                                case PolicyJobExistenceType.NeedsUpdate:

                                    // an init was required since this is not configured with
                                    // the current policy information.
                                    if (jobPart is PolicyJobStepInfo)
                                    {
                                        // A step's command path is adjusted before the update, so
                                        // the stored command matches the expected one.
                                        PolicyModelHelper.FixupPolicyJobStepInfoCommandPath(jobPart as PolicyJobStepInfo);
                                    }

                                    jobPart.Update();
                                    existenceType = jobPart.CheckExistence();
                                    break;

                                case PolicyJobExistenceType.DontExist:

                                    // update the existence type here so the user know
                                    // jobs are out of sync since we had to update/ a replace one.

                                    if (jobPart is PolicyJobStepInfo)
                                    {
                                        PolicyModelHelper.FixupPolicyJobStepInfoCommandPath(jobPart as PolicyJobStepInfo);
                                    }

                                    // Save creates the missing part on the server. The check below
                                    // then decides whether the part still counts as out of sync.
                                    jobPart.Save();
                                    existenceType = jobPart.CheckExistence();
                                    break;

                                default:
                                    break;
                            }
                        }

                        // end of autofix

                        if ((existenceType == PolicyJobExistenceType.NeedsUpdate) || (existenceType == PolicyJobExistenceType.DontExist))
                        {
                            // out of sync messages can be several messages since a job can have several
                            // types of issues
                            instanceName = jobPart.InstanceInfo.SqlServerName;
                            backupType = jobPart.BackupOperationType;

                            // if the policy is not in the policy state list,
                            // or if the backup type is not checked  for this instance.
                            if (!existingPolicyInfo.ContainsKey(instanceName) || !existingPolicyInfo[instanceName].ContainsKey(backupType))
                            {
                                // add the names if missing
                                if (!existingPolicyInfo.ContainsKey(instanceName))
                                {
                                    existingPolicyInfo.Add(instanceName,
                                        new Dictionary<BackupType, bool>());
                                }

                                if (!existingPolicyInfo[instanceName].ContainsKey(backupType))
                                {
                                    existingPolicyInfo[instanceName].Add(backupType, true);
                                }

                                // Builds a line of the form: part type, then "of", the quoted job
                                // name, "on" the instance, and the existence text in lower case,
                                // ending in a period.
                                outOfSyncMessages.Add(String.Format(
                                    "{0} of \"{1}\" on {2} {3}.",
                                    jobPart.JobDataTypeString, jobPart.JobName, instanceName, jobPart.ExistenceTypeString.ToLower()));

                                PolicyJobInfo parentJob = jobPart.Parent;
                                // Duplicates are decided by Equals<PolicyJobBase>, so a parent job
                                // reached from more than one part is listed once.
                                if ((parentJob != null) && !outOfSyncJobInfoItems.Exists(delegate(PolicyJobInfo x) { return x.Equals<PolicyJobBase>(parentJob); }))
                                {
                                    outOfSyncJobInfoItems.Add(parentJob);
                                }

                                // Set only when a message was added, which happens for every
                                // out-of-sync pair, so one such pair is enough for OutOfSync.
                                isOutOfSync = true;
                            }
                        }
                    }

                    // Written only after the whole loop finishes. An exception leaves the previous
                    // state and partly filled lists, and it is logged at debug level.
                    statusInfo.SyncState = isOutOfSync ? PolicySyncState.OutOfSync : PolicySyncState.InSync;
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
        /// Gets the tasks that need to be performed to bring the SQL server jobs in sync with
        /// the policy.
        /// </summary>
        /// <param name="forceResync">If set to <c>true</c> [force resync].</param>
        /// <returns></returns>
        public List<PolicyTask> GetResyncTasks(bool forceResync, bool forceNoCurrentAgent)
        {
            // if we're not forcing.. if we are in sync and the 
            // out of sync jobInfo items exist... return no tasks. 
            if (!forceResync)
            {
                // When not forced, there is nothing to do if no out-of-sync jobs were recorded or
                // the state is already InSync.
                if (outOfSyncJobInfoItems.Count == 0 || statusInfo.SyncState == PolicySyncState.InSync)
                {
                    return new List<PolicyTask>();
                }
            }

            if (forceResync)
            {
                // A forced resync regenerates every expected job, not just the recorded ones. The
                // third argument is always true on both paths.
                return PolicyTaskGenerator.GenerateTasksForItems(this, GenerateJobInfoItems(), true, forceNoCurrentAgent);
            }
            else
            {
                return PolicyTaskGenerator.GenerateTasksForItems(this, outOfSyncJobInfoItems, true, forceNoCurrentAgent);
            }
        }

        /// <summary>
        /// Gets the resync tasks.
        /// </summary>
        /// <returns></returns>
        public List<PolicyTask> GetResyncTasks()
        {
            // The same as an unforced call with forceNoCurrentAgent set to true.
            return GetResyncTasks(false, true);
        }

        /// <summary>
        /// Generate a list of job info items contained within a policy to test existance.
        /// </summary>
        public List<PolicyJobInfo> GenerateJobInfoItems()
        {
            if (!autoCreateBackupJobs)
            {
                return new List<PolicyJobInfo>();
            }

            List<PolicyJobInfo> jobInfos = new List<PolicyJobInfo>();
            foreach (PolicyInstanceInfo instanceInfo in instances)
            {
                // Creates one job per instance for each enabled type, grouped by instance. For
                // example, two instances with full and log enabled give I1-full, I1-log, I2-full,
                // I2-log.
                if (fullBackupOperation.Enabled) jobInfos.Add(GenerateJobInfo(instanceInfo, FullBackupOperation));
                if (diffBackupOperation.Enabled) jobInfos.Add(GenerateJobInfo(instanceInfo, DiffBackupOperation));
                if (logBackupOperation.Enabled) jobInfos.Add(GenerateJobInfo(instanceInfo, LogBackupOperation));
            }
            return jobInfos;
        }

        /// <summary>
        /// Generate a list of job info items contained within a policy to test existance where only a speciific log type is needed
        /// </summary>
        public List<PolicyJobInfo> GenerateJobInfoItems(BackupType type)
        {
            if (!autoCreateBackupJobs)
            {
                return new List<PolicyJobInfo>();
            }
            
            List<PolicyJobInfo> jobInfos = new List<PolicyJobInfo>();
            foreach (PolicyInstanceInfo instanceInfo in instances)
            {
                // Unlike the overload above, this one ignores Enabled. An unknown type adds
                // nothing, so the result is empty.
                switch (type)
                {
                    case BackupType.Database:
                        jobInfos.Add(GenerateJobInfo(instanceInfo, FullBackupOperation));
                        break;
                    case BackupType.DatabaseDifferential:
                        jobInfos.Add(GenerateJobInfo(instanceInfo, DiffBackupOperation));
                        break;
                    case BackupType.TransactionLog:
                        jobInfos.Add(GenerateJobInfo(instanceInfo, LogBackupOperation));
                        break;
                }
            }
            return jobInfos;
        }

        /// <summary>
        /// Generates jobs for only the jobs that have changed between a policy and the current policy
        /// </summary>
        /// <param name="comparePolicy">The newer policy model</param>
        public List<PolicyJobInfo> GenerateJobInfoItems(IPolicyModel comparePolicy)
        {
            // newPolicy supplies the description, instances and operations compared below.
            PolicyWizardModel newPolicy = comparePolicy as PolicyWizardModel;

            bool bypassBackupIdUpdate = false;
            // A changed description is copied into this model and later forces every otherwise
            // Unchanged job to Edited, since the description goes into each job's meta data.
            if (this.description != newPolicy.description)
            {
                this.description = newPolicy.description;
                bypassBackupIdUpdate = true;
            }

            List<PolicyJobInfo> jobInfos = new List<PolicyJobInfo>();
            // Both helpers change EditState on the objects they return, which are drawn from this
            // model and from newPolicy.
            List<PolicyInstanceInfo> tempInstances = GetPolicyMembershipEditStates(newPolicy);
            List<BackupPolicyOperation> tempBackupOperation = GetPolicyOperationEditStates(newPolicy);

            // Produces one job for each pair of instance and operation. The instance's state
            // combines with the operation's in the order Removed, then New, then Edited. For
            // example, an Unchanged instance with a New operation gives New, and a New instance
            // with a Removed operation gives Removed.
            foreach (PolicyInstanceInfo tempInstance in tempInstances)
            {
                foreach (BackupPolicyOperation tempBackupOp in tempBackupOperation)
                {
                    // Works on a clone, so the combined state set here does not affect the other
                    // operations paired with the same instance.
                    PolicyInstanceInfo updatedInstanceInfo = tempInstance.Clone();

                    if (tempInstance.EditState == PolicyEditState.Removed || tempBackupOp.EditState == PolicyEditState.Removed)
                    {
                        updatedInstanceInfo.EditState = PolicyEditState.Removed;
                    }

                    else if (tempInstance.EditState == PolicyEditState.New || tempBackupOp.EditState == PolicyEditState.New)
                    {
                        updatedInstanceInfo.EditState = PolicyEditState.New;
                    }

                    else if (tempInstance.EditState == PolicyEditState.Edited || tempBackupOp.EditState == PolicyEditState.Edited)
                    {
                        updatedInstanceInfo.EditState = PolicyEditState.Edited;
                    }

                    // A changed description is the only reason this pair would be regenerated, so
                    // Unchanged is raised to Edited.
                    if (bypassBackupIdUpdate && updatedInstanceInfo.EditState == PolicyEditState.Unchanged)
                    {
                        updatedInstanceInfo.EditState = PolicyEditState.Edited;
                    }

                    jobInfos.Add(GenerateJobInfo(updatedInstanceInfo, tempBackupOp));
                }
            }

            return jobInfos;
        }

        internal void SyncInstanceAuthTokens()
        {
            // Refreshes each instance's auth token through PolicyModelHelper; the instances
            // themselves stay in place.
            foreach (PolicyInstanceInfo info in instances)
            {
                PolicyModelHelper.SyncPolicyInstanceInfoAuthToken(info);
            }
        }

        /// <summary>
        /// Builds each enabled script per instance and adds a message for every script longer than
        /// MaximumCliScriptSize. For example, a 3,500-character full script on SRV1 adds one
        /// message. Returns true when any message was added. A failed generation yields an empty
        /// string, which never exceeds the limit.
        /// </summary>
        public bool CharacterLimitsExceeded(out string[] msgLimitsExceeded)
        {
            List<string> msgLimitsExceededList = new List<string>();
            
            // Set once before the loop and overwritten only for enabled operations, so a disabled
            // operation's script stays empty for every instance.
            string fullScript = String.Empty;
            string diffScript = String.Empty;
            string logScript = String.Empty;
            bool unused;

            foreach (PolicyInstanceInfo tempInstance in instances)
            {
                if (fullBackupOperation.Enabled)
                {
                    fullScript = GenerateCliScript(tempInstance, fullBackupOperation, out unused);
                }
                    
                if (diffBackupOperation.Enabled)
                {
                    diffScript = GenerateCliScript(tempInstance, diffBackupOperation, out unused);
                }

                if (logBackupOperation.Enabled)
                {
                    logScript = GenerateCliScript(tempInstance, logBackupOperation, out unused);
                }

                if (fullScript.Length > MaximumCliScriptSize)
                {
                    msgLimitsExceededList.Add(string.Format(
                             "The CmdExec script to be generated for the Full backup job on {0} exceeds the maximum of {1} characters"
                             , tempInstance.SqlServerName, MaximumCliScriptSize));
                }

                if (diffScript.Length > MaximumCliScriptSize)
                {
                    msgLimitsExceededList.Add(string.Format(
                             "The CmdExec script to be generated for the Differential backup job on {0} exceeds the maximum of {1} characters"
                             , tempInstance.SqlServerName, MaximumCliScriptSize));
                }

                if (logScript.Length > MaximumCliScriptSize)
                {
                    msgLimitsExceededList.Add(string.Format(
                             "The CmdExec script to be generated for the Log backup job on {0} exceeds the maximum of {1} characters"
                             , tempInstance.SqlServerName, MaximumCliScriptSize));
                }                
            }


            // return filled list.
            msgLimitsExceeded = msgLimitsExceededList.ToArray();
            // The out array is filled even when no limits are exceeded; it is then empty.
            return msgLimitsExceededList.Count > 0;
            
        }

        public void SetHostFipsState(string hostName, bool state)
        {
            // Inserts the host or overwrites its flag, so a repeated call keeps only the latest
            // value.
            if (hostFipsState.ContainsKey(hostName))
            {
                hostFipsState[hostName] = state;
            }
            else
            {
                hostFipsState.Add(hostName, state);
            }
        }

        public bool GetHostFipsState(string hostName)
        {
            // A host with no entry reads as false.
            return hostFipsState.ContainsKey(hostName) && hostFipsState[hostName];
        }

        public bool IsAtLeastOneHostFipsEnabled()
        {
            // Returns true as soon as one host is flagged, and false when the map is empty.
            foreach (bool val in hostFipsState.Values)
            {
                if (val)
                    return true;
            }
            return false;
        }

        public void ResetFipsStates()
        {
            // Rebuilds the map so that every current host is set to false and hosts no longer in
            // the policy are dropped.
            hostFipsState.Clear();

            foreach (string name in HostNames)
            {
                hostFipsState.Add(name, false);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Uses default backup settings when creating a new <see cref="PolicyWizardModel"/>.
        /// </summary>
        private static BackupPolicyOperation FixupOperationDefaultSettings(BackupPolicyOperation operation)
        {
            // The preferences are application-wide, so every new operation starts from the same
            // user defaults.
            UserPreferences preferences = ApplicationModel.Instance.UserPreferences;
            operation.CompressionLevel = preferences.BackupCompressionLevel.Value;
            operation.EncryptionType = preferences.BackupEncryptionType.Value;
            operation.ThreadCount = preferences.BackupAgentThreads.Value;
            operation.UseCrossBlade = preferences.BackupUseCrossBlade.Value;
            operation.IoRetrySettings = preferences.BackupIoErrorRetrySettings.Value;

            // Only allow a create 'create logins' policy for full backups.
            operation.IncludeLogins = (operation.BackupType == BackupType.Database) ? preferences.BackupIncludeLogins.Value : false;

            // The archive location and each existing path become the preferred folder joined with
            // the file-name template, with built-in defaults when either is null. For example,
            // folder D:\Bak and template x.safe give D:\Bak\x.safe. The percent tokens are kept
            // literally here.
            operation.Location.ArchiveLocation = System.IO.Path.Combine(preferences.BackupLocation.Value ?? @"C:\Backup", preferences.BackupFilenameTemplate.Value ?? @"%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe");
            for (int i = 0; i < operation.Location.Paths.Count; i++)
                operation.Location.Paths[i] = System.IO.Path.Combine(preferences.BackupLocation.Value ?? @"C:\Backup", preferences.BackupFilenameTemplate.Value ?? @"%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe");

            // High- and low-level name patterns fall back to fixed token patterns when the
            // preference is null.
            operation.Location.HighLevel = preferences.BackupTsmHighLevel.Value ?? @"\%Instance%\%Database%\";
            operation.Location.LowLevel = preferences.BackupTsmLowLevel.Value ?? @"%instance%_%database%_%backuptype%_%timestamp%.safe";

            // Falls back to a fixed client options file path when the preference is null.
            operation.Location.ConfigurationFileLocation = preferences.BackupTsmConfigurationFile.Value ?? @"c:\program files\tivoli\tsm\baclient\dsm.opt";
            // Appending is the inverse of the overwrite preference, so overwrite on means each
            // backup replaces the archive.
            operation.Location.AppendArchive = !preferences.BackupOverwrite.Value;

            return operation;
        }

        /// <summary>
        /// Compares this model's instances with newPolicy's by SqlServerName. Returns this model's
        /// instance objects, followed by the ones that exist only in newPolicy. Each is marked
        /// Removed when missing from newPolicy, Edited when its mode or either database list
        /// differs, Unchanged otherwise, and New when it exists only in newPolicy. Edited instances
        /// take newPolicy's settings through SyncWith.
        /// </summary>
        private List<PolicyInstanceInfo> GetPolicyMembershipEditStates(PolicyWizardModel newPolicy)
        {
            List<PolicyInstanceInfo> tempInstances = new List<PolicyInstanceInfo>();
            Dictionary<string, bool> keys = new Dictionary<string, bool>();

            foreach (PolicyInstanceInfo instance in Instances)
            {
                // Dictionary.Add throws ArgumentException on a repeated key, so instance names
                // must be unique within this model.
                keys.Add(instance.SqlServerName, true);
                tempInstances.Add(instance);

                PolicyInstanceInfo newInstance = newPolicy.GetInstance(instance.SqlServerName);
                if (newInstance != null)
                {
                    if (instance.BackupMode != newInstance.BackupMode)
                    {
                        // A changed backup mode alone is enough to mark the instance Edited.
                        instance.EditState = PolicyEditState.Edited;
                    }

                    List<string> instanceInclude = instance.GetDatabaseNames(PolicyMembershipType.Include);
                    List<string> newInstanceInclude = newInstance.GetDatabaseNames(PolicyMembershipType.Include);

                    List<string> instanceExlucde = instance.GetDatabaseNames(PolicyMembershipType.Exclude);
                    List<string> newInstanceExlucde = newInstance.GetDatabaseNames(PolicyMembershipType.Exclude);

                    // Each check below runs only while the state is not yet Edited. The count
                    // checks catch databases added or removed; the membership checks then catch
                    // lists of equal size holding different names, such as {a,b} against {a,c}.
                    if (instance.EditState != PolicyEditState.Edited)
                    {
                        if (instanceInclude.Count != newInstanceInclude.Count)
                        {
                            instance.EditState = PolicyEditState.Edited;
                        }
                    }

                    if (instance.EditState != PolicyEditState.Edited)
                    {
                        if (instanceExlucde.Count != newInstanceExlucde.Count)
                        {
                            instance.EditState = PolicyEditState.Edited;
                        }
                    }

                    if (instance.EditState != PolicyEditState.Edited)
                    {
                        // Checks one direction only. With equal counts and no repeated names, a
                        // name missing from the new list means the two sets differ.
                        if (!instanceInclude.TrueForAll(delegate(string s) { return newInstanceInclude.Contains(s); }))
                        {
                            instance.EditState = PolicyEditState.Edited;
                        }
                    }

                    if (instance.EditState != PolicyEditState.Edited)
                    {
                        if (!instanceExlucde.TrueForAll(delegate(string s) { return newInstanceExlucde.Contains(s); }))
                        {
                            instance.EditState = PolicyEditState.Edited;
                        }
                    }

                    if (instance.EditState == PolicyEditState.Edited)
                    {
                        // Copies newPolicy's membership into this model's instance object, so the
                        // returned object already reflects the edit.
                        instance.SyncWith(newInstance);
                    }
                    else
                    {
                        instance.EditState = PolicyEditState.Unchanged;
                    }
                }
                else
                {
                    instance.EditState = PolicyEditState.Removed;
                }
            }

            foreach (PolicyInstanceInfo instance in newPolicy.Instances)
            {
                if (!keys.ContainsKey(instance.SqlServerName))
                {
                    // Marks the object that belongs to newPolicy and returns it as is.
                    instance.EditState = PolicyEditState.New;
                    tempInstances.Add(instance);
                }
            }

            // Fixup EditState if the policy AutoCreate has changed since the last save
            if (newPolicy.AutoCreateJobs != this.AutoCreateJobs)
            {
                // When auto-create changes, every job must be dropped (turned off) or created
                // (turned on), so each instance's state is overridden accordingly.
                bool setToRemoved = !newPolicy.AutoCreateJobs;
                foreach (PolicyInstanceInfo instance in tempInstances)
                {
                    instance.EditState = setToRemoved ? PolicyEditState.Removed : PolicyEditState.New;
                }
            }

            return tempInstances;
        }

        /// <summary>
        /// Compares each backup type's current operation with newPolicy's. Turned off gives a
        /// Removed clone of the current one; turned on gives the new one as New; both on but
        /// unequal gives the new one as Edited; both on and equal gives the new one as Unchanged;
        /// both off adds nothing. A change in AutoCreateJobs then overrides every state, as in the
        /// instance method.
        /// </summary>
        private List<BackupPolicyOperation> GetPolicyOperationEditStates(PolicyWizardModel newPolicy)
        {
            List<BackupPolicyOperation> allOperations = new List<BackupPolicyOperation>();
            List<BackupPolicyOperation> tempOperations = new List<BackupPolicyOperation>();

            allOperations.Add(newPolicy.GetOperation(BackupType.Database));
            allOperations.Add(newPolicy.GetOperation(BackupType.DatabaseDifferential));
            allOperations.Add(newPolicy.GetOperation(BackupType.TransactionLog));

            foreach (BackupPolicyOperation tempOperation in allOperations)
            {
                BackupPolicyOperation currentOperation = GetOperation(tempOperation.BackupType);

                if (currentOperation.Enabled && !tempOperation.Enabled)
                {
                    currentOperation.EditState = PolicyEditState.Removed;
                    // EditState is set before cloning, so both the stored operation and the
                    // returned copy read Removed. The copy keeps the old settings, which identify
                    // the jobs to remove.
                    tempOperations.Add(currentOperation.Clone());
                }

                else if (!currentOperation.Enabled && tempOperation.Enabled)
                {
                    tempOperation.EditState = PolicyEditState.New;
                    tempOperations.Add(tempOperation);

                }
                else if (currentOperation.Enabled && tempOperation.Enabled && !currentOperation.Equals(tempOperation))
                {
                    tempOperation.EditState = PolicyEditState.Edited;
                    tempOperations.Add(tempOperation);

                }
                else if (currentOperation.Enabled || tempOperation.Enabled)
                {
                    tempOperation.EditState = PolicyEditState.Unchanged;
                    tempOperations.Add(tempOperation);
                }
            }

            // Fixup EditState if the policy AutoCreate has changed since the last save
            if (newPolicy.AutoCreateJobs != this.AutoCreateJobs)
            {
                // The same override as for instances: turning auto-create off removes every
                // operation's job, and turning it on creates them.
                bool setToRemoved = !newPolicy.AutoCreateJobs;
                foreach (BackupPolicyOperation operation in tempOperations)
                {
                    operation.EditState = setToRemoved ? PolicyEditState.Removed : PolicyEditState.New;
                }
            }

            return tempOperations;
        }

        /// <summary>
        /// Creates a new job need to backup a SQL Server.
        /// </summary>
        private PolicyJobInfo GenerateJobInfo(PolicyInstanceInfo instanceInfo, BackupPolicyOperation backupOperation)
        {
            SqlServerConnectionInfo connectionInfo = PolicyModelHelper.GetPolicyInstanceInfoConnectionInfo(instanceInfo);
            // GetJobInfo returns the stored record for this instance and type, adding a new one to
            // jobs when there is none, so generating jobs can make the jobs list grow.
            PolicyJobInfo backupCmdJob = new PolicyJobInfo(connectionInfo, GetJobInfo(instanceInfo.SqlServerName, backupOperation.BackupType));

            // The job name combines the operation's type text and the policy name, so renaming the
            // policy changes every expected job name.
            backupCmdJob.JobName = String.Format("SQLsafe {0} backup for policy {1}", backupOperation.BackupTypeString, name);
            backupCmdJob.InstanceInfo = instanceInfo;
            backupCmdJob.BackupOperationType = backupOperation.BackupType;

            // fill in the job meta data
            PolicyJobMetaInfo backupMetaInfo = backupCmdJob.Meta;
            backupMetaInfo.Description = description;
            // Job meta data follows the policy's description and enabled flag, so changing either
            // one puts existing jobs out of sync.
            backupMetaInfo.Enabled = enabled;

            // fill in the job step data
            PolicyJobStepInfo backupCmdJobStep = backupCmdJob.Step;
            bool keepCommandPath = false;

            backupCmdJobStep.StepName = backupOperation.GetJobStepName(instanceInfo.BackupMode);
            // GenerateCliScript reports through keepCommandPath whether the executable was left
            // without a folder. The step carries that flag.
            backupCmdJobStep.Command = GenerateCliScript(instanceInfo, backupOperation, out keepCommandPath);
            backupCmdJobStep.KeepExistingCommandPath = keepCommandPath;
            // Copies the operation's schedule into the job's schedule part.
            backupOperation.Schedule.UpdateJobScheduleInfo(backupCmdJob.Schedule);

            return backupCmdJob;
        }

        /// <summary>
        /// Returns the command line for one instance and operation. It returns an empty string when
        /// a specified-list instance has no included databases or when anything throws, and the
        /// error is logged. keepPath comes back true when the registered instance's service folder
        /// is unknown, leaving the executable name unqualified.
        /// </summary>
        public string GenerateCliScript(PolicyInstanceInfo instanceInfo, BackupPolicyOperation operation, out bool keepPath)
        {
            keepPath = false;
            try
            {
                // For example, a specified-list instance with no ticked databases produces no step
                // text, rather than a command with nothing to back up.
                if (instanceInfo.BackupMode == DatabaseBackupMode.SpecifiedList && instanceInfo.GetDatabaseNames(PolicyMembershipType.Include).Count == 0)
                {
                    // We don't allow creating empty job steps for the backup commandline.  
                    // This will occur when a user creates a policy but hasn't selected any databases yet.
                    return String.Empty;
                }

                InstanceRegistration.InstanceNode instanceNode = PolicyModelHelper.GetRegisteredInstanceNode(instanceInfo);

                BackupOperationConfig config = CreateBackupConfig(instanceInfo, operation);
                
                CliScriptGenerator generator = new CliScriptGenerator();
                // Determine the path to the backup service executable, if possible
                if (instanceNode != null && instanceNode.Server.BackupServiceSystemMetrics != null)
                {
                    generator.Executable = System.IO.Path.Combine(instanceNode.Server.BackupServiceSystemMetrics.ApplicationFolder, generator.Executable);
                }
                else
                {
                    // trust that the backup service executable is in the path.
                    keepPath = true;
                }
                
                if (instanceNode != null)
                {
                    // A side effect: the instance's case sensitivity is refreshed from
                    // registration before the script is built.
                    instanceInfo.IsCaseSensitive = instanceNode.IsCaseSensitive;
                }

                // The no-prompt option is always added to the command.
                generator.ManditoryArguments.Add(CliOption.NoPrompt);
                // A specified-list instance passes its Include names and no exclusions. Any other
                // mode passes no list plus its Exclude names, and the keyword set by
                // CreateBackupConfig chooses the base set. For example, AllUserDatabases excluding
                // db1 passes the user keyword with db1 excluded.
                return generator.GetScript(config,
                    (instanceInfo.BackupMode == DatabaseBackupMode.SpecifiedList ? instanceInfo.GetDatabaseNames(PolicyMembershipType.Include) : null),
                    (instanceInfo.BackupMode == DatabaseBackupMode.SpecifiedList ? null : instanceInfo.GetDatabaseNames(PolicyMembershipType.Exclude)));
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("PolicyWizardModel.GenerateCliScript: Caught exception when generating script for instance [{0}] and operation [{1}].  Exception message(s): {2}", instanceInfo.SqlServerName, operation.BackupType, ExceptionHelper.GetAllMessages(ex)));
                return String.Empty;
            }
        }

        /// <summary>
        /// Builds the operation's config, using the FIPS state of the instance's host. For any mode
        /// other than SpecifiedList, the database name becomes that mode's keyword; a mode with no
        /// entry in backupModeMacroKeywords would make the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        internal BackupOperationConfig CreateBackupConfig(PolicyInstanceInfo instanceInfo, BackupPolicyOperation operation)
        {
            bool hostFipsState = GetHostFipsState(instanceInfo.ServerName);
            BackupOperationConfig config = operation.CreateConfig(instanceInfo, policyGuid, name, hostFipsState);
            
            if (instanceInfo.BackupMode != DatabaseBackupMode.SpecifiedList)
            {
                // For SQL 2005 backups, we want to instruct the CLI to parse the database list differently
                // rather than just passing a long list of database names to it, we pass it '%' s or similiar.
                config.DatabaseName = backupModeMacroKeywords[instanceInfo.BackupMode];
            }

            return config;
        }

        private SqlServerJobInfo GetJobInfo(string sqlServerName, BackupType backupType)
        {
            // Instance names are matched case-insensitively with the current culture, unlike the
            // case-sensitive lookups on SqlServerName elsewhere in this class.
            SqlServerJobInfo info = jobs.Find(delegate(SqlServerJobInfo js) { return js.InstanceName.Equals(sqlServerName, StringComparison.CurrentCultureIgnoreCase) && js.BackupType == backupType; });
            if (info == null)
            {
                info = new SqlServerJobInfo(sqlServerName, backupType);
                jobs.Add(info);
            }
            return info;
        }

        private void FixupCompatibleSettings()
        {
            // This loop checks for several old conditions and updates the policy to a compatible 
            // state.
            BackupPolicyOperation[] operations = { fullBackupOperation, diffBackupOperation, logBackupOperation };

            // Each operation goes through three upgrades in turn. Two of them report a change
            // through SetPolicyChanged, so ChangesSaved turns false whenever they alter something.
            foreach (BackupPolicyOperation operation in operations)
            {
                // Object level recovery for SQL 2000 has been removed.  If this configuration
                // is being edited, remove the object level recovery setting.
                if (operation.UseObjectLevelRecovery)
                {
                    // Turning off object level recovery also zeroes the thread count. The thread
                    // check below then replaces 0 with whatever setting is compatible.
                    operation.UseObjectLevelRecovery = false;
                    operation.ThreadCount = 0;
                }

                // Older SQLsafe versions support fewer encryption types, 
                // so we'll fix them up here if necessary.
                if (BackupOperationConfig.FixupCompatibleSettings(operation, SQLsafeVersion.Current, false, EncryptionHelper.IsFipsEnabled()))
                {
                    // Settings were modified, so mark the policy as changed.
                    this.SetPolicyChanged();
                }

                // Check for agent thread setting support
                int compatibleThreadSetting = BackupOperationConfig.GetCompatibleThreadSetting(operation.ThreadCount, SQLsafeVersion.Current, false);
                // Only a value that differs from the compatible setting is replaced and reported
                // as a change.
                if (operation.ThreadCount != compatibleThreadSetting)
                {
                    operation.ThreadCount = compatibleThreadSetting;
                    this.SetPolicyChanged();
                }
            }
        }

        /// <summary>
        /// Deletes this policy from the repository.
        /// </summary>
        /// <remarks>Database links and child operations are also removed.</remarks>
        /// <param name="connection">
        /// The SQL database connection to use when querying the database.  Can be null.
        /// </param>
        /// <param name="transaction">An optional SQL transaction to perform the save on.</param>
        /// <param name="notify">Set to false to suppress the Deleted event.</param>
        /// <param name="save">True if the policy will be saved.</param>
        /// <param name="lastState">Returns the last policy state of the policy if it was previously saved.</param>
        private void Delete(SqlConnection connection, SqlTransaction transaction, bool notify, bool save, out int lastState)
        {
            // Stays -1 unless the procedure returns a row; the first column of that row becomes
            // the prior state.
            lastState = -1;
            // Raised only for the duration of the procedure call, and lowered before the event is
            // considered.
            deleting = true;

            // id is 0 for a policy that has never been saved. The save flag tells the procedure
            // that the policy is about to be rewritten.
            using (DataTable stateTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction,
                                                                                      "mc_DeleteBackupPolicy",
                                                                                      SqlServerHelper.NewParameter(
                                                                                          "@policy_id",
                                                                                          SqlDbType.Int, id),
                                                                                      SqlServerHelper.NewParameter(
                                                                                          "@save",
                                                                                          SqlDbType.Bit, save)))
            {
                if (stateTable != null && stateTable.Rows.Count > 0) lastState = (int)stateTable.Rows[0][0];
            }
            deleting = false;

            // Fires only when there are subscribers and notify is true.
            if (deleted != null)
                if (notify) deleted(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves the high level data of the policy.
        /// </summary>
        /// <returns>The id of the saved policy, or -1 if it could not be saved.</returns>
        /// <param name="connection">
        /// The SQL database connection to use when querying the database.  Can be null.
        /// </param>
        /// <param name="transaction">An optional SQL transaction to perform the save on.</param>
        /// <param name="lastState">last policy state.</param>
        /// <remarks>
        /// This stored proc saves basic meta data about a policy.  It also serves to flag old policies
        /// to be deleted by the service.  This is because non-monitor-only jobs need to be deleted by
        /// the management console, so stored procedures are insufficient.
        /// </remarks>
        private int SaveHighLevelPolicyData(SqlConnection connection, SqlTransaction transaction, int lastState)
        {
            // Both are output parameters, read back after the call. policyUID is passed in so that
            // the procedure receives any UID already assigned.
            SqlParameter lastModifiedParam = SqlServerHelper.NewParameter("@last_modified", SqlDbType.DateTime, DateTime.MinValue, ParameterDirection.Output);
            SqlParameter policyUIDParam = SqlServerHelper.NewParameter("@policy_uid", SqlDbType.Int, policyUID, ParameterDirection.Output);

            // The scalar result is the policy id. @backup_mode is always sent as AllDatabases, and
            // each instance's actual mode is written later by SaveDatabases.
            object result = SqlServerHelper.ExecuteScalarStoredProc(connection, transaction, 5, "mc_SaveBackupPolicy",
                                                    SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, this.name),
                                                    SqlServerHelper.NewParameter("@type", SqlDbType.Int, PolicyType.Database),
                                                    SqlServerHelper.NewParameter("@create_jobs", SqlDbType.Bit, this.autoCreateBackupJobs),
                                                    SqlServerHelper.NewParameter("@description", SqlDbType.NVarChar, 1024, this.description ?? string.Empty),
                                                    SqlServerHelper.NewParameter("@backup_mode", SqlDbType.Int, (int)DatabaseBackupMode.AllDatabases),
                                                    SqlServerHelper.NewParameter("@user_name", SqlDbType.NVarChar, 128, string.Empty),
                                                    SqlServerHelper.NewParameter("@full_enabled", SqlDbType.Bit, fullBackupOperation.Enabled),
                                                    SqlServerHelper.NewParameter("@diff_enabled", SqlDbType.Bit, diffBackupOperation.Enabled),
                                                    SqlServerHelper.NewParameter("@log_enabled", SqlDbType.Bit, logBackupOperation.Enabled),
                                                    SqlServerHelper.NewParameter("@notify_enabled", SqlDbType.Bit, Notify),
                                                    SqlServerHelper.NewParameter("@last_state", SqlDbType.Int, lastState),
                                                    SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled),
                                                    SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, policyGuid),
                                                    lastModifiedParam, // don't assign the value to null, or it gets rid of it's prevous value
                                                    policyUIDParam);

            // A null result returns -1. Otherwise the child rows are written under the returned id
            // in this order: membership, recipients when Notify, notification settings, then job
            // records when auto-create is on.
            if (result != null)
            {
                id = Convert.ToInt32(result);
                // The output values are only read on this path, after the procedure has produced a
                // result.
                policyUID = (int)policyUIDParam.Value;
                lastModified = (DateTime)lastModifiedParam.Value;

                SaveDatabases(connection, transaction, id);
                if (Notify) SaveNotificationRecipients(connection, transaction, id);
                // Notification settings are saved under the transaction even when no event is set,
                // unlike the recipients.
                this.notificationSettings.Save(connection, transaction);

                if (autoCreateBackupJobs) SaveJobs(connection, transaction, id);

                return id;
            }

            return -1;
        }

        private void SaveNotificationRecipients(SqlConnection connection, SqlTransaction transaction, int id)
        {
            // create notification recipients
            foreach (MailAddress addr in NotificationEmailAddresses)
            {
                // Writes one row per address, storing its ToString form under the policy id.
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_SavePolicyEmailAddress",
                                                        SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, id),
                                                        SqlServerHelper.NewParameter("@email_address", SqlDbType.NVarChar, 128, addr.ToString()));
            }
        }

        /// <summary>
        /// Clears the stored memberships and then, for each instance: makes sure each database has
        /// an id (looked up when it is -1 and the instance is registered), writes an include link,
        /// and reads the returned id back. It then sends a comma-separated id list and finally
        /// records the instance's backup mode.
        /// </summary>
        private void SaveDatabases(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            // Drop all database entries for this policy.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, SqlServerHelper.DefaultCommandTimout,
                                                    "mc_DeleteBackupPolicyMembership",
                                                    SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId));

            // Add all database membership entries
            foreach (PolicyInstanceInfo instance in instances)
            {
                InstanceRegistration.InstanceNode instanceNode = PolicyModelHelper.GetRegisteredInstanceNode(instance);

                foreach (PolicyDatabaseInfo db in instance.Databases)
                {
                    // Get the ID of this database from the dbs table
                    if (db.ID == -1 && instanceNode != null)
                    {
                        db.ID = StatusManager.GetDatabaseId(instanceNode.SqlHostName, instanceNode.InstanceName, db.Name);
                    }

                    // Create a link in the policy_dbs table
                    SqlParameter dbParam = SqlServerHelper.NewParameter("@dbid", SqlDbType.Int, ((db.ID > -1) ? (object)(db.ID) : null), ParameterDirection.Output);
                    // The UTC offset and the system-database test come from the registered
                    // instance when it exists, and otherwise from the stored database info.
                    SqlServerHelper.ExecuteNonQueryStoredProc(
                        connection, transaction, 5,
                        "mc_SaveBackupPolicyDatabaseInclude",
                        SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId),
                        SqlServerHelper.NewParameter("@serverName", SqlDbType.NVarChar, instance.ServerName),
                        SqlServerHelper.NewParameter("@instanceName", SqlDbType.NVarChar, instance.InstanceName),
                        SqlServerHelper.NewParameter("@databaseName", SqlDbType.NVarChar, db.Name),
                        SqlServerHelper.NewParameter("@utc_offset", SqlDbType.Int, ((instanceNode == null) ? db.UtcOffset : instanceNode.UtcOffset.Hours)),
                        SqlServerHelper.NewParameter("@sysdb", SqlDbType.Bit, db.IsSystemDatabase((instanceNode == null) ? instance.SqlServerName : instanceNode.SqlServerName)),
                        dbParam
                        );

                    // Update the id for the instance
                    db.ID = (int)dbParam.Value;
                }


                StringBuilder ids = new StringBuilder();
                foreach (PolicyDatabaseInfo db in instance.Databases)
                {
                    // build the data element csv
                    // add the excluded dbs, or the included ones when backing up a specified list
                    if (db.PolicyMembership != PolicyMembershipType.Include || instance.BackupMode == DatabaseBackupMode.SpecifiedList)
                    {
                        if (instance.BackupMode != DatabaseBackupMode.SpecifiedList ||
                            db.PolicyMembership != PolicyMembershipType.Exclude)
                        {
                            ids.Append(db.ID);
                            ids.Append(",");
                        }
                    }
                }

                if (ids.Length > 0)
                {
                    // Drops the trailing comma, so "4,7," becomes "4,7". Nothing is sent when no
                    // database qualifies.
                    ids.Length -= 1;
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, SqlServerHelper.DefaultCommandTimout,
                                                               "mc_SaveBackupPolicyDatabase",
                                                               SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId),
                                                               SqlServerHelper.NewParameter("@ids", SqlDbType.NVarChar, -1, ids.ToString()));
                }

                // Written for every instance, even one with no databases, so that its mode is
                // stored.
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, SqlServerHelper.DefaultCommandTimout,
                                                               "mc_SaveBackupPolicyInstanceMode",
                                                               SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId),
                                                               SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, instance.ServerName),
                                                               SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, instance.InstanceName),
                                                               SqlServerHelper.NewParameter("@backup_mode", SqlDbType.Int, (int)instance.BackupMode));
            }
        }

        /// <summary>
        /// Writes one row per job record. A job for which the procedure returns no id throws
        /// ApplicationException, which makes Save roll back the whole transaction.
        /// </summary>
        private void SaveJobs(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            for (int i = 0; i < jobs.Count; i++)
            {
                List<SqlParameter> parms = new List<SqlParameter>();

                parms.Add(new SqlParameter("@policy_id", DbType.Int32));
                parms.Add(new SqlParameter("@creation_status_type", DbType.Int32));
                parms.Add(new SqlParameter("@status_message", DbType.String));
                parms.Add(new SqlParameter("@job_guid", DbType.Guid));
                parms.Add(new SqlParameter("@instance_name", DbType.String));
                parms.Add(new SqlParameter("@backup_type", DbType.Int32));
                parms.Add(new SqlParameter("@job_name", DbType.String));
                parms.Add(new SqlParameter("@description", DbType.String));

                parms[0].Value = policyId;
                parms[1].Value = (int)jobs[i].CreationStatus;
                parms[2].Value = SqlServerHelper.EscapeQuotes(jobs[i].StatusMessage);
                parms[3].Value = jobs[i].JobId;
                parms[4].Value = SqlServerHelper.EscapeQuotes(jobs[i].InstanceName);
                parms[5].Value = (int)jobs[i].BackupType;
                parms[6].Value = SqlServerHelper.EscapeQuotes(jobs[i].JobName);
                // The description column is always sent empty for job records.
                parms[7].Value = string.Empty;

                int insertId = -1;

                using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyJob", parms.ToArray()))
                {
                    if (table != null && table.Rows.Count != 0)
                    {
                        insertId = Convert.ToInt32(table.Rows[0][0].ToString());
                    }
                }

                if (insertId == -1)
                {
                    Logger.Error("Failed to save policy job '" + jobs[i].JobName + "'.");
                    throw new ApplicationException("Failed to save policy job '" + jobs[i].JobName + "'.");
                }
            }
        }

        /// <summary>
        /// Reads the header row; an empty result throws. An empty name becomes "Untitled [id]", for
        /// example "Untitled [12]" for id 12. Notification settings, jobs, recipients and
        /// membership are loaded afterwards.
        /// </summary>
        private void LoadHighLevelPolicyData(SqlConnection connection, int policyId)
        {
            using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetBackupPolicy", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId)))
            {
                if (table == null || table.Rows.Count == 0)
                {
                    Logger.Error("Failed to load data for policy id = " + policyId);
                    throw new ApplicationException("Failed to load data for policy id = " + policyId);
                }

                // Every row writes the same fields, so if several rows come back, the last one
                // wins.
                foreach (DataRow row in table.Rows)
                {
                    id = policyId;
                    name = (string)row["name"];
                    if (String.IsNullOrEmpty(name))
                    {
                        name = String.Format("Untitled [{0}]", policyId);
                    }
                    autoCreateBackupJobs = (bool)row["create_jobs"];
                    description = (string)row["description"];
                    fullBackupOperation.Enabled = (bool)row["full_enabled"];
                    diffBackupOperation.Enabled = (bool)row["diff_enabled"];
                    logBackupOperation.Enabled = (bool)row["log_enabled"];
                    enabled = (bool)row["enabled"];
                    lastModified = row.IsNull("last_modified") ? DateTime.MinValue : (DateTime)row["last_modified"];
                    // A null GUID in the row keeps the GUID generated by the constructor.
                    if (!(row["policy_guid"] is DBNull))
                    {
                        policyGuid = new Guid(row["policy_guid"].ToString());
                    }
                    policyUID = (int)row["policy_uid"];
                }
            }

            // Must run before the Notify test below, because Notify reads these settings.
            this.notificationSettings.Load(policyGuid, connection);

            // Uses the auto-create flag just read from the row, so job records are skipped for
            // policies that do not create jobs.
            if (autoCreateBackupJobs)
            {
                LoadJobs(connection, policyId);
            }

            if (Notify)
            {
                LoadNotificationRecipients(connection, policyId);
            }

            LoadDatabases(connection, policyId);
        }

        /// <summary>
        /// Rows that Match each other collapse to the last one read. An empty result returns early
        /// and leaves jobs as they were, rather than clearing the list.
        /// </summary>
        private void LoadJobs(SqlConnection connection, int policyId)
        {
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@policy_id", DbType.String));
            parms[0].Value = policyId;

            using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetBackupPolicyJobs", parms.ToArray()))
            {
                if (table == null || table.Rows.Count == 0)
                {
                    return;
                }

                List<SqlServerJobInfo> jobInfoCollection = new List<SqlServerJobInfo>();

                for (int i = 0; i < table.Rows.Count; i++)
                {
                    string instanceName = table.Rows[i]["instance_name"].ToString();
                    BackupType type = (BackupType)Convert.ToInt32(table.Rows[i]["backup_type"].ToString());
                    SqlServerJobInfo jobStatus = new SqlServerJobInfo(instanceName, type);
                    jobStatus.CreationStatus = (JobCreationStatus)Convert.ToInt32(table.Rows[i]["creation_status_type"].ToString());
                    jobStatus.StatusMessage = table.Rows[i]["status_message"].ToString();
                    jobStatus.JobId = new Guid(table.Rows[i]["job_guid"].ToString());
                    jobStatus.JobName = table.Rows[i]["job_name"].ToString();
                    jobStatus.JobDescription = table.Rows[i]["description"].ToString();

                    int jobCollectionIndex = jobInfoCollection.FindIndex(delegate(SqlServerJobInfo o) { return o.Matches(jobStatus); });
                    if (jobCollectionIndex == -1)
                    {
                        jobInfoCollection.Add(jobStatus);
                    }
                    else
                    {
                        jobInfoCollection[jobCollectionIndex] = jobStatus;
                    }
                }

                // Replaces the contents of the existing list object, so references to jobs
                // obtained earlier see the loaded records.
                jobs.Clear();
                jobs.AddRange(jobInfoCollection);
            }
        }

        /// <summary>
        /// Load the databases and instance associated with a policy from the repo.
        /// </summary>
        private void LoadDatabases(SqlConnection connection, int policyId)
        {
            // Maps each database id to its instance. When two instances report the same id, the
            // first one keeps it.
            Dictionary<int, PolicyInstanceInfo> dbIds = new Dictionary<int, PolicyInstanceInfo>();

            // Create parameters for use with stored procedures later
            SqlParameter policyIdParam1 = new SqlParameter();
            SqlParameter instanceIdParam = new SqlParameter();
            SqlParameter policyIdParam2 = new SqlParameter();
            policyIdParam1.DbType = DbType.Int32;
            instanceIdParam.DbType = DbType.Int32;
            policyIdParam2.DbType = DbType.Int32;
            policyIdParam1.ParameterName = "@policy_id";
            instanceIdParam.ParameterName = "@instance_id";
            policyIdParam2.ParameterName = "@policy_id";
            policyIdParam1.Value = policyId;
            policyIdParam2.Value = policyId;

            // Cleared before the query, so a policy with no instance rows ends up with no
            // instances.
            instances.Clear();

            // Populate array of PolicyInstanceInfo.
            using (DataTable policyInstanceTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetBackupPolicyInstances", policyIdParam1))
            {
                if (policyInstanceTable == null || policyInstanceTable.Rows.Count == 0)
                {
                    Logger.DebugFormat("[!] No instances found for policy \"{0}\"", name);
                    return;
                }

                for (int i = 0; i < policyInstanceTable.Rows.Count; i++)
                {
                    // Add an instance with no databases
                    int instanceID = int.Parse(policyInstanceTable.Rows[i]["instance_id"].ToString());
                    string instanceName = policyInstanceTable.Rows[i]["instance_name"].ToString();
                    string serverName = policyInstanceTable.Rows[i]["server_name"].ToString();
                    DatabaseBackupMode mode = (DatabaseBackupMode)int.Parse(policyInstanceTable.Rows[i]["mode"].ToString());
                    PolicyInstanceInfo thisInstance = new PolicyInstanceInfo(serverName, instanceName, mode);
                    thisInstance.ID = instanceID;
                    // The instance starts empty; its databases are attached in the next pass using
                    // the repository instance id.
                    instances.Add(thisInstance);
                }
            }

            // Load included database names that are associated with instances.
            foreach (PolicyInstanceInfo thisInstance in instances)
            {
                // Make sure we've got the right instance ID
                instanceIdParam.Value = thisInstance.ID;

                // Get the database names included with the policy and link them with the proper instance
                using (DataTable policyDatabaseTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetBackupPolicyInstanceDatabases", instanceIdParam))
                {
                    if (policyDatabaseTable == null || policyDatabaseTable.Rows.Count == 0)
                    {
                        Logger.DebugFormat("[!] No databases for \"{0}\" found for policy \"{1}\"", thisInstance.SqlServerName, name);
                        continue;
                    }

                    // The repository's local offset is the default when a row has no stored offset
                    // and the instance is not registered.
                    int repoUTCOffset = TimeHelper.GetUtcOffsetHours();
                    for (int j = 0; j < policyDatabaseTable.Rows.Count; j++)
                    {
                        // Add the database with the policy ID
                        int dbId = (int)policyDatabaseTable.Rows[j]["database_id"];
                        string dbName = (string)policyDatabaseTable.Rows[j]["name"];
                        bool sysdb = (bool)policyDatabaseTable.Rows[j]["sysdb"];
                        int dbUTCOffset = repoUTCOffset;
                        if (!(policyDatabaseTable.Rows[j]["utc_offset"] is DBNull))
                        {
                            dbUTCOffset = int.Parse(policyDatabaseTable.Rows[j]["utc_offset"].ToString());
                        }
                        else
                        {
                            // time offset is stored as DBNull.  That's OK.  Just check to see if we've got
                            // it in the registration model and use that if possible.
                            InstanceRegistration.InstanceNode instanceNode = PolicyModelHelper.GetRegisteredInstanceNode(thisInstance);
                            if (instanceNode != null)
                            {
                                // The cast truncates fractional offsets; for example, 5 hours 30
                                // minutes gives 5.
                                dbUTCOffset = (int)instanceNode.UtcOffset.TotalHours;
                            }
                        }

                        PolicyDatabaseInfo info = new PolicyDatabaseInfo(dbName);
                        info.ID = dbId;
                        info.UtcOffset = dbUTCOffset;
                        info.SetIsSystemDatabase(sysdb);
                        // Specified-list databases start as Exclude, and only those later found
                        // among the policy's included ids become Include. For other modes,
                        // membership is left as constructed, and ids found later become Exclude.
                        if (thisInstance.BackupMode == DatabaseBackupMode.SpecifiedList)
                        {
                            info.PolicyMembership = PolicyMembershipType.Exclude;
                        }
                        thisInstance.AddDatabase(info);

                        // Create a lookup of database IDs to Instances (above)
                        if (!dbIds.ContainsKey(info.ID))
                        {
                            dbIds.Add(info.ID, thisInstance);
                        }
                    }
                }
            }

            // Load all included databases and move them to the proper instance
            List<int> dbsFound = new List<int>();
            // The policy's stored database ids. For specified lists these are the included
            // databases, and for other modes the excluded ones, matching the list that
            // SaveDatabases wrote.
            using (DataTable policyDatabaseTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetBackupPolicyDatabases", policyIdParam2))
            {
                if (policyDatabaseTable != null && policyDatabaseTable.Rows.Count > 0)
                {
                    for (int j = 0; j < policyDatabaseTable.Rows.Count; j++)
                    {
                        // Add the database ID to the list
                        int dbId = int.Parse(policyDatabaseTable.Rows[j]["database_id"].ToString());
                        dbsFound.Add(dbId);
                    }
                }
            }

            // Move databases to the appropriate membership list
            for (int j = 0; j < dbsFound.Count; j++)
            {
                // Ids that belong to no loaded instance are ignored.
                if (dbIds.ContainsKey(dbsFound[j]))
                {
                    if (dbIds[dbsFound[j]].BackupMode == DatabaseBackupMode.SpecifiedList)
                    {
                        dbIds[dbsFound[j]].UpdateDatabase(dbsFound[j], PolicyMembershipType.Include);
                    }
                    else
                    {
                        dbIds[dbsFound[j]].UpdateDatabase(dbsFound[j], PolicyMembershipType.Exclude);
                    }
                }
            }
        }

        private void LoadNotificationRecipients(SqlConnection connection, int policyId)
        {
            // Cleared first, so the list reflects only the stored rows, even when the query
            // returns nothing.
            notificationEmailAddresses.Clear();

            using (DataTable stateTable = SqlServerHelper.ExecuteStoredProcedureQuery(
                connection, "mc_GetBackupPolicyEmailAddresses", SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId)))
            {
                if (stateTable != null)
                {
                    foreach (DataRow row in stateTable.Rows)
                    {
                        // A row whose text MailAddress rejects is skipped; the remaining addresses
                        // still load.
                        try
                        {
                            notificationEmailAddresses.Add(new MailAddress(row["email_address"].ToString()));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        #endregion
    }
}
