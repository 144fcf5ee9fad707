/*
 * Holds the editable state of a restore policy that restores one database on one SQL Server
 * instance, and turns that state into a single agent job whose step runs the command-line restore
 * tool. Open fills the model from the repository through stored procedures, and Save writes it
 * back in one transaction together with notification settings and e-mail recipients. Public
 * setters raise the dirty flag only when a value really changes, and IsSaved is simply the inverse
 * of that flag. UpdateSyncState regenerates the job description, checks each part against the
 * agent, optionally repairs it, and records the messages and jobs that SyncState and
 * GetResyncTasks later read. Status events are filtered and kept under a separate lock, and each
 * accepted event gets a callback that rebuilds the restore configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Indispensable;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// The class acts as the policy model, the owner of the policy's single job GUID, and the
    /// status manager for restore events; all of its fields are declared at the end of the class.
    /// </summary>
    [Serializable]
    public sealed class RestorePolicyWizardModel : IPolicyModel, IPolicyJobOwner, IPolicyStatusManager
    {
        public RestorePolicyWizardModel() {
            // A fresh model gets its own GUID, and policyUID stays -1 until LoadHighLevelData or
            // SavePolicyHighLevelData reads the real value from the repository.
            policyGuid = Guid.NewGuid();
            policyUID = -1;
            policyName = string.Empty;
            policyDescription = string.Empty;
            target = new RestorePolicyTarget(this);
            source = new RestorePolicySource(this);
            restoreSchedule = new PolicyOperationSchedule();
            // The default schedule runs daily, every 1 day, once per day; the 15-per-hour values
            // only fill in the times-per-day fields so they hold a value if OncePerDay is later
            // cleared.
            restoreSchedule.Frequency.OncePerDay = true;
            restoreSchedule.Frequency.TimesPerDay = 15;
            restoreSchedule.Frequency.TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Hours;
            restoreSchedule.HasEndDate = false;
            restoreSchedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Daily;
            restoreSchedule.Occurrence.Every = 1;
            // Notification settings are keyed by the GUID created above; LoadHighLevelData later
            // calls Load with the GUID read from the row, and any Changed event marks the model
            // dirty.
            notificationSettings = new PolicyNotificationEventSettings(policyGuid);
            notificationSettings.Changed += notificationSettings_Changed;
            notificationEmailAddresses = new List<MailAddress>();
            // Clearing dirty last makes a new model count as saved through IsSaved until the first
            // real edit.
            dirty = false;
            enabled = true;
            openedForEdit = true;
            outOfSyncJobInfoItems = new List<PolicyJobInfo>();
            outOfSyncMessages = new List<string>();
            lastEventInfo = null;
        }

        #region IPolicyModel Members

        public string PolicyName {
            get {
                return policyName;
            }
            set {
                // The setter compares before assigning, so setting the same name does not raise
                // dirty; a null value is stored as an empty string, and because Equals(null) is
                // false, passing null always raises dirty even when the name is already empty.
                if (!policyName.Equals(value)) {
                    policyName = (value ?? string.Empty);
                    dirty = true;
                }
            }
        }

        public string PolicyDescription {
            get {
                return policyDescription;
            }
            set {
                // Same rule as PolicyName: the value is compared first, null is stored as an empty
                // string, and dirty is raised only on a change or a null.
                if (!policyDescription.Equals(value)) {
                    policyDescription = (value ?? string.Empty);
                    dirty = true;
                }
            }
        }

        public bool AlertsEnabled {
            get {
                // True as soon as any notification event is selected; this value is saved as
                // @notify_enabled and also decides whether SaveNotificationRecipients writes
                // anything.
                return notificationSettings.IsAnyEventSet();
            }
        }

        public PolicyNotificationEventSettings NotificationSettings {
            get {
                return notificationSettings;
            }
        }

        public List<MailAddress> NotificationEmailAddresses {
            get {
                // The live list is returned, so callers that edit it directly do not raise dirty,
                // unlike AddAlertEmailAddress and ClearAlertEmailAddresses.
                return notificationEmailAddresses;
            }
        }

        public PolicyOperationSchedule RestoreSchedule {
            get {
                return restoreSchedule;
            }
            set {
                // Null is rejected; a schedule equal to the current one is ignored, and otherwise
                // the caller's object itself becomes the stored schedule.
                ArgumentHelper.AssertNotNull(value, "RestoreSchedule");
                if (!restoreSchedule.Equals(value)) {
                    restoreSchedule = value;
                    dirty = true;
                }
            }
        }

        public RestorePolicyTarget RestoreTarget {
            get {
                return target;
            }
        }

        public RestorePolicySource RestoreSource {
            get {
                return source;
            }
        }

        public bool Dirty {
            get {
                return dirty;
            }
            set {
                dirty = value;
            }
        }

        public SqlServerConnectionToken Connection {
            get {
                return connection;
            }
            set {
                // Four cases: old non-null and different value (null included) replaces the token
                // and raises dirty; old null and new non-null does the same; equal tokens and
                // null-to-null leave everything untouched.
                if (connection != null && !connection.Equals(value)) {
                    connection = value;
                    dirty = true;
                } else if (connection == null && value != null) {
                    connection = value;
                    dirty = true;
                }
            }
        }

        string IPolicyModel.Name {
            get {
                // Unlike PolicyName, this interface path stores the value as given and leaves the
                // dirty flag alone.
                return policyName;
            }
            set {
                policyName = value;
            }
        }

        IList<PolicyInstanceInfo> IPolicyModel.Instances {
            get {
                // The list holds zero entries when no connection is set and exactly one otherwise,
                // describing the connection's instance with its auth token and case sensitivity.
                List<PolicyInstanceInfo> l = new List<PolicyInstanceInfo>();
                if (connection != null) {
                    PolicyInstanceInfo i = new PolicyInstanceInfo(connection.InstanceName, DatabaseBackupMode.All);
                    i.AuthToken = connection.AuthToken;
                    i.IsCaseSensitive = connection.IsCaseSensitive;
                    l.Add(i);
                }
                return l;
            }
        }

        public bool Enabled {
            get {
                return enabled;
            }
            set {
                if (!enabled.Equals(value)) {
                    enabled = value;
                    dirty = true;
                }
            }
        }

        PolicyType IPolicyModel.PolicyType {
            get {
                return PolicyType.Restore;
            }
        }

        public Guid PolicyGuid {
            get {
                return policyGuid;
            }
            set {
                policyGuid = value;
            }
        }

        public int PolicyUID {
            get {
                return policyUID;
            }
        }

        public int PolicyId {
            get {
                return policyId;
            }
            set {
                policyId = value;
            }
        }

        int IPolicyModel.DatabaseCount {
            get {
                //  must be a single database
                return 1;
            }
        }

        int[] IPolicyModel.BackupTypes {
            get {
                // Returns a one-element array whose only entry is 0.
                return new int[1];
            }
        }

        PolicySyncState IPolicyModel.SyncState {
            get {
                // The state depends only on the messages that the last UpdateSyncState collected;
                // until it runs, the list is empty and the policy reports InSync.
                if (outOfSyncMessages.Count != 0) {
                    return PolicySyncState.OutOfSync;
                } else {
                    return PolicySyncState.InSync;
                }
            }
        }


        DateTime IPolicyModel.LastBackupTime {
            get {
                // The field is read once into a local so a concurrent RegisterEvent or Reset
                // cannot swap it between the null check and the read.
                EventInfo e = lastEventInfo;
                if (e == null) {
                    return DateTime.MinValue;
                } else {
                    return e.LastSuccess;
                }
            }
        }

        string IPolicyModel.LastBackupTimeString {
            get {
                EventInfo e = lastEventInfo;
                // The stored success time is converted with TimeHelper.ToLocalTime and printed
                // with the culture's general "G" date/time pattern; "None" is returned when there
                // is no event or the time equals DateTime.MinValue.
                DateTime lastLocalSuccess = (e != null) ? TimeHelper.ToLocalTime(e.LastSuccess) : DateTime.MinValue;
                if (lastLocalSuccess != DateTime.MinValue) {
                    return lastLocalSuccess.ToString("G");
                } else {
                    return "None";
                }
            }
        }

        DateTime IPolicyModel.LastFailureTime {
            get {
                EventInfo e = lastEventInfo;
                if (e == null) {
                    return DateTime.MinValue;
                } else {
                    return e.LastFailure;
                }
            }
        }

        string IPolicyModel.LastFailureTimeString {
            get {    
                EventInfo e = lastEventInfo;
                // Same approach as LastBackupTimeString, applied to the last failure time of the
                // stored event.
                DateTime lastLocalFailure = (e != null) ? TimeHelper.ToLocalTime(e.LastFailure) : DateTime.MinValue;
                if (lastLocalFailure != DateTime.MinValue) {
                    return lastLocalFailure.ToString("G");
                } else {
                    return "None";
                }
            }
        }

        bool IPolicyModel.AutoCreateJobs {
            get {
                // Jobs for this policy type are always created automatically, and the setter
                // throws NotSupportedException for any value.
                return true;
            }
            set {
                throw new NotSupportedException();
            }
        }

        public bool OpenedForEdit {
            get {
                return openedForEdit;
            }
            set {
                openedForEdit = value;
            }
        }

        bool IPolicyModel.IsSaved {
            get {
                // Derived entirely from the dirty flag, so anything that sets Dirty directly also
                // changes what IsSaved reports.
                return !dirty;
            }
        }

        bool IPolicyModel.ConvertToMonitorOnlyDeleteJobs {
            get {
                return false;
            }
            set {
//              this policy type does not support monitor-only mode
            }
        }

        void IPolicyModel.AddJobStatus(SqlServerJobInfo job) {
        }

        /// <summary>
        /// Returns an empty list when no connection is set; otherwise it builds exactly one job
        /// containing metadata, one step and the schedule.
        /// </summary>
        List<PolicyJobInfo> IPolicyModel.GenerateJobInfoItems() {
            List<PolicyJobInfo> jobInfoItems = new List<PolicyJobInfo>();
            if (connection == null) {
                return jobInfoItems;
            }
            CliScriptGenerator gen = new CliScriptGenerator();
            PolicyInstanceInfo instanceInfo = new PolicyInstanceInfo(connection.InstanceName, DatabaseBackupMode.All);
            // The stored connection is replaced by one rebuilt with the instance auth token from
            // PolicyModelHelper, so later saves and configs use that token; this replacement does
            // not raise dirty.
            connection = new SqlServerConnectionToken(connection.DatabaseToken, PolicyModelHelper.GetInstanceAuthToken(connection.InstanceName));
            instanceInfo.AuthToken = connection.AuthToken;
            instanceInfo.IsCaseSensitive = connection.IsCaseSensitive;
            instanceInfo.LicenseRequired = false;
            PolicyJobInfo job = new PolicyJobInfo(connection, this);
            // For database "Sales" and policy "Nightly" the job is named "SQLsafe restore Sales
            // for policy Nightly", and GenerateJobInfoItems(IPolicyModel) matches old and new jobs
            // by this name.
            job.JobName = string.Format("SQLsafe restore {0} for policy {1}", connection.DatabaseName, policyName);
            // The job id comes from the JobGuid owned by this model, which Guid.Empty represents
            // when the repository row has none.
            job.JobId = jobGuid;
            job.InstanceInfo = instanceInfo;
            job.OperationType = PolicyOperationType.Restore;
            PolicyJobMetaInfo jobMeta = job.Meta;
            jobMeta.Description = policyDescription;
            jobMeta.Enabled = enabled;
            PolicyJobStepInfo jobStep = job.Step;
            bool keepPath = false;
            jobStep.StepName = "SQLsafe restore";
            // keepPath comes back true when the tool folder is unknown; the step then keeps the
            // command path already present in the existing job instead of using the empty
            // executable path.
            gen.Executable = GetSqlSafeCmdPath(connection.InstanceName, out keepPath);
            // The step command is the script the generator produces for one restore config built
            // from the current target and source settings.
            jobStep.Command = gen.GetScript(new RestoreOperationConfig[] { CreateRestoreConfig() });
            jobStep.KeepExistingCommandPath = keepPath;
            // The policy schedule is copied into the job's own schedule object instead of being
            // shared with it.
            restoreSchedule.UpdateJobScheduleInfo(job.Schedule);
            jobInfoItems.Add(job);
            return jobInfoItems;
        }

        /// <summary>
        /// Compares this model's jobs with those of newPolicy and returns only the differences,
        /// each tagged with an edit state. Example: renaming a policy from "A" to "B" changes the
        /// job name, so the old job is returned as Deleted and the new one as New.
        /// </summary>
        List<PolicyJobInfo> IPolicyModel.GenerateJobInfoItems(IPolicyModel newPolicy) {
            List<PolicyJobInfo> initial = ((IPolicyModel)this).GenerateJobInfoItems();
            List<PolicyJobInfo> final = newPolicy.GenerateJobInfoItems();
            PolicyJobInfo oldJobInfo;
            PolicyJobInfo newJobInfo;
            int index;
            List<PolicyJobInfo> jobInfoItems = new List<PolicyJobInfo>();
            for (int iInitialJob = 0; iInitialJob < initial.Count; ++iInitialJob) {
                oldJobInfo = initial[iInitialJob];
                // Old and new jobs are matched on job name and SQL Server name, both
                // case-insensitively; a match that is not equal is returned in its new form marked
                // Modified.
                index = final.FindIndex(delegate (PolicyJobInfo x) {
                    return oldJobInfo.Meta.JobName.Equals(x.Meta.JobName, StringComparison.CurrentCultureIgnoreCase) && oldJobInfo.InstanceInfo.SqlServerName.Equals(x.InstanceInfo.SqlServerName, StringComparison.CurrentCultureIgnoreCase);
                });
                if (index >= 0) {
                    if (!oldJobInfo.Equals<PolicyJobBase>(final[index])) {
                        final[index].InstanceInfo.EditState = PolicyEditState.Modified;
                        jobInfoItems.Add(final[index]);
                    }
                } else {
                    // An old job with no counterpart in the new policy is returned in its old form
                    // marked Deleted.
                    oldJobInfo.InstanceInfo.EditState = PolicyEditState.Deleted;
                    jobInfoItems.Add(oldJobInfo);
                }
            }
            // The second pass finds new jobs; it matches on exact name only, so a job with the
            // same name but on a different server, whose old twin the first pass already marked
            // Deleted, is also returned as New.
            for (int jInitialJob = 0; jInitialJob < final.Count; ++jInitialJob) {
                newJobInfo = final[jInitialJob];
                int initialIndex = initial.FindIndex(delegate (PolicyJobInfo x) {
                    return newJobInfo.Meta.JobName == x.Meta.JobName;
                });
                if (initialIndex < 0 || initial[initialIndex].InstanceInfo.EditState == PolicyEditState.Deleted) {
                    newJobInfo.InstanceInfo.EditState = PolicyEditState.New;
                    jobInfoItems.Add(newJobInfo);
                }
            }
            return jobInfoItems;
        }

        List<PolicyTask> IPolicyModel.GetResyncTasks(bool forceResync, bool forceNoCurrentAgent) {
            // With no force and an in-sync state, nothing is scheduled; forcing rebuilds tasks for
            // all freshly generated jobs, and otherwise only the jobs recorded by the last
            // UpdateSyncState are used.
            if (!forceResync && ((IPolicyModel)this).SyncState == PolicySyncState.InSync) {
                return new List<PolicyTask>();
            } else if (forceResync) {
                return PolicyTaskGenerator.GenerateTasksForItems(this, ((IPolicyModel)this).GenerateJobInfoItems(), true, forceNoCurrentAgent);
            } else {
                return PolicyTaskGenerator.GenerateTasksForItems(this, outOfSyncJobInfoItems, true, forceNoCurrentAgent);
            }
        }

        void IPolicyModel.UpdateSyncState(bool autofix) {
            // TryEnter does not wait: a call made while another thread is inside returns at once,
            // and the lists keep whatever the running call leaves in them.
            if (!Monitor.TryEnter(updateSyncLock)) {
                return;
            }
            try {
                // Both lists are cleared before checking, so during a run SyncState can read
                // InSync until the first out-of-sync part is added again.
                outOfSyncJobInfoItems.Clear();
                outOfSyncMessages.Clear();
                List<PolicyJobInfo> jobInfoItems = ((IPolicyModel)this).GenerateJobInfoItems();
                try {
                    Dictionary<string, Dictionary<BackupType, bool>> outOfSyncIndicies = new Dictionary<string, Dictionary<BackupType, bool>>();
                    // Each job is broken into its parts (metadata, step, schedule and similar),
                    // and each part is checked against the agent on its own.
                    foreach (PolicyJobPart part in PolicyJobInfo.EnumerateParts(jobInfoItems)) {
                        PolicyJobExistenceType status = part.CheckExistence();
                        // With autofix, a differing part is updated and a missing part is saved; a
                        // step part first gets its command path fixed, and the status is checked
                        // again so a repaired part is not reported.
                        if (autofix) {
                            switch (status) {
                                // if job exists on agent and differs then fix it
                                case PolicyJobExistenceType.ExistsOnAgentAndDiffers:
                                    if (part is PolicyJobStepInfo) {
                                        PolicyModelHelper.FixupPolicyJobStepInfoCommandPath((PolicyJobStepInfo)part);
                                    }
                                    part.Update();
                                    status = part.CheckExistence();
                                    break;
                                // if job doesn't exist on agent then fix it
                                case PolicyJobExistenceType.MissingFromAgent:
                                    if (part is PolicyJobStepInfo) {
                                        PolicyModelHelper.FixupPolicyJobStepInfoCommandPath((PolicyJobStepInfo)part);
                                    }
                                    part.Save();
                                    status = part.CheckExistence();
                                    break;
                            }
                        }
                        // Only parts that still differ or are still missing after any repair are
                        // reported.
                        if (status == PolicyJobExistenceType.ExistsOnAgentAndDiffers
                                || status == PolicyJobExistenceType.MissingFromAgent) {
                            string instanceName = part.InstanceInfo.SqlServerName;
                            BackupType type = part.BackupOperationType;
                            if (!outOfSyncIndicies.ContainsKey(instanceName)) {
                                outOfSyncIndicies.Add(instanceName, new Dictionary<BackupType, bool>());
                            }
                            if (!outOfSyncIndicies[instanceName].ContainsKey(type)) {
                                outOfSyncIndicies[instanceName].Add(type, true);
                            }
                            // The message reads '<data type> of "<job name>" on <instance>
                            // <existence text in lower case>.', with one message added per failing
                            // part.
                            outOfSyncMessages.Add(string.Format("{0} of \"{1}\" on {2} {3}.", part.JobDataTypeString, part.JobName, instanceName, part.ExistenceTypeString.ToLower()));
                            // The owning job is added once even when several of its parts fail,
                            // using PolicyJobBase equality, so GetResyncTasks handles each job
                            // only once.
                            if (part.Parent != null
                                    && !outOfSyncJobInfoItems.Exists(x => x.Equals<PolicyJobBase>(part.Parent))) {
                                outOfSyncJobInfoItems.Add(part.Parent);
                            }
                        }
                    }
                }
                catch (Exception e) {
                    // Any failure while checking is logged and swallowed; the lists keep whatever
                    // was collected before the exception.
                    Logger.Debug("PolicyWizardModel.UpdateSyncState: caught exception: " + e.Message);
                }
            }
            finally {
                // The lock is released in finally, so an exception thrown before the inner try
                // still frees it for the next call.
                Monitor.Exit(updateSyncLock);
            }
        }

        IList<string> IPolicyModel.OutOfSyncMessages {
            get {
                // Callers get a read-only wrapper over the live list, so later UpdateSyncState
                // runs change what they see.
                return outOfSyncMessages.AsReadOnly();
            }
        }

        DateTime IPolicyModel.LastModified {
            get {
                return lastModified;
            }
        }

        /// <summary>
        /// Loads the policy row and then the recipients on one repository connection, and clears
        /// dirty last so that changes raised while loading do not count as edits.
        /// </summary>
        bool IPolicyModel.Open(int policyId) {
            try {
                using (SqlConnection connection = RepositoryConnectionManager.OpenConnection()) {
                    openedForEdit = true;
                    // The loaded backup location is marked as verified before the source settings
                    // are filled from the row.
                    source.LocationVerified = true;
                    LoadHighLevelData(connection, policyId);
                    LoadNotificationRecipients(connection, policyId);
                    dirty = false;
                    return true;
                }
            }
            catch (Exception e) {
                // The failure is logged and rethrown as an ApplicationException that carries only
                // the original message text, without the original exception attached.
                Logger.Debug("RestorePolicyWizardModel.Open: Error opening policy.  Reason: " + e.Message);
                throw new ApplicationException("Failed to open policy.  Reason: " + e.Message);
            }
        }

        /// <summary>
        /// Policy row, notification settings and recipients are written in one transaction, so
        /// either all of them are committed or, on an exception, all are rolled back.
        /// </summary>
        bool IPolicyModel.Save(out string message) {
            message = string.Empty;
            using (SqlConnection repoConnection = RepositoryConnectionManager.OpenConnection()) {
                SqlTransaction transaction = repoConnection.BeginTransaction();
                try {
                    int policyId = SavePolicyHighLevelData(repoConnection, transaction);
                    // A -1 id means the save procedure returned no result; the method reports this
                    // through message and returns without committing.
                    if (policyId == -1) {
                        message = "Policy could not be saved.";
                        return false;
                    }
                    notificationSettings.Save(repoConnection, transaction);
                    SaveNotificationRecipients(repoConnection, transaction, policyId);
                    transaction.Commit();
                    // dirty is cleared only after Commit succeeds, so a failed save leaves the
                    // model marked as changed; on an exception, message stays empty.
                    openedForEdit = true;
                    dirty = false;
                    return true;
                } catch (Exception e) {
                    Logger.Debug("RestorePolicyWizardModel.Save: Error saving policy.  Reason: " + e.Message);
                    transaction.Rollback();
                    return false;
                } 
            }
        }
        #endregion

        #region IPolicyStatusManager Members

        object IPolicyStatusManager.SyncRoot {
            get {
                // Exposes the same object that the status methods lock, so callers can group
                // several status calls into one atomic step.
                return psmSyncRoot;
            }
        }

        void IPolicyStatusManager.RegisterEvent(EventInfo evt) {
            lock (psmSyncRoot) {
                // The connection is read once into a local so a concurrent Connection change
                // cannot mix two tokens in the comparisons below.
                SqlServerConnectionToken connection = this.connection;
                if (connection != null && evt.InstanceName.Equals(connection.InstanceName, StringComparison.CurrentCultureIgnoreCase)) {
                    // Only LastRestoreError events for this policy's database are kept; the
                    // instance name is compared case-insensitively, and the database name follows
                    // the case sensitivity of the connection.
                    if (evt.DatabaseName.Equals(connection.DatabaseName, connection.IsCaseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase) && evt.StatType == DatabaseStatisticType.LastRestoreError) {
                        // A later LastStatusTime replaces the stored event, while an older or
                        // equal one is ignored; the kept event gets CreateConfig as its callback
                        // for rebuilding the restore operation.
                        if (lastEventInfo == null || lastEventInfo.LastStatusTime < evt.LastStatusTime) {
                            lastEventInfo = evt;
                            evt.CreateOperationCallback = CreateConfig;
                        }
                    }
                }
            }
        }

        void IPolicyStatusManager.Reset() {
            lock (psmSyncRoot) {
                lastEventInfo = null;
            }
        }

        OperationStatusCode IPolicyStatusManager.GetMostSeriousStatus() {
            lock(psmSyncRoot) {
                EventInfo eventInfo = lastEventInfo;
                // When no event is stored, the status is the cast value -1 rather than a defined
                // status code.
                return ((eventInfo != null) ? eventInfo.LastStatus : (OperationStatusCode)(-1));
            }
        }

        bool IPolicyStatusManager.HasEvent() {
            lock (psmSyncRoot) {
                return (lastEventInfo != null);
            }
        }

        bool IPolicyStatusManager.HasEvent(OperationStatusCode code) {
            lock (psmSyncRoot) {
                EventInfo eventInfo = lastEventInfo;
                // False when no event is stored; otherwise true only when its last status equals
                // the given code.
                return ((eventInfo != null) ? (eventInfo.LastStatus == code) : false);
            }
        }

        PolicySyncState IPolicyStatusManager.SyncState {
            get {
                return ((IPolicyModel)this).SyncState;
            }
        }

        /// <summary>
        /// This is an iterator, so the lock is taken when enumeration starts and held while the
        /// caller handles the yielded item; at most one database is returned.
        /// </summary>
        IEnumerable<IPolicyEventDatabase> IPolicyStatusManager.GetEventDatabases(OperationStatusCode code) {
            lock (psmSyncRoot) {
                EventInfo eventInfo = lastEventInfo;
                if (connection != null && eventInfo != null && eventInfo.LastStatus == code) {
                    yield return eventInfo;
                }
            }
        }

        Guid IPolicyJobOwner.JobGuid {
            get {
                return jobGuid;
            }
            set {
                // The job GUID is used as the job id in GenerateJobInfoItems and saved as
                // @job_guid; only a real change raises dirty.
                if (!jobGuid.Equals(value)) {
                    jobGuid = value;
                    dirty = true;
                }
            }
        }

        #endregion

        public void AddAlertEmailAddress(MailAddress address) {
            // Null is rejected, and duplicates are not checked, so adding the same address twice
            // stores it twice in the list.
            ArgumentHelper.AssertNotNull(address, "address");
            notificationEmailAddresses.Add(address);
            dirty = true;
        }

        public void ClearAlertEmailAddresses() {
            notificationEmailAddresses.Clear();
            dirty = true;
        }

        public RestorePolicyWizardModel Clone() {
            // The copy is made by ArgumentHelper.Clone from this whole instance, including its
            // lists and sync state.
            return ArgumentHelper.Clone(this);
        }

        private string GetSqlSafeCmdPath(string instanceName, out bool keepPath) {
            // The tool path comes from the registered instance's backup service metrics; the
            // folder is combined with the generator's default executable name.
            InstanceNode instanceNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);
            CliScriptGenerator gen = new CliScriptGenerator();
            keepPath = false;
            if (instanceNode != null && instanceNode.Server.BackupServiceSystemMetrics != null) {
                return Path.Combine(instanceNode.Server.BackupServiceSystemMetrics.ApplicationFolder, gen.Executable);
            } else {
                // With no registered instance or no metrics, an empty path is returned and
                // keepPath tells the job step to keep its existing command path.
                keepPath = true;
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the restore operation for both the job script and the status callback; it
        /// dereferences connection, so it requires a connection to be set.
        /// </summary>
        private RestoreOperationConfig CreateRestoreConfig() {
            RestoreOperationConfig config = new RestoreOperationConfig();
            config.IoRetrySettings = RestoreSource.IORetrySettings;
            config.PolicyGuid = policyGuid;
            config.IsLogShippingOperation = false;
            config.IsRestorePolicyOperation = true;
            // Each flag in RestoreOptions becomes one config switch: disconnect users, keep
            // replication, restore logins and continue after errors.
            config.DisconnectBeforeRestore = target.RestoreOptions.GetFlags(RestorePolicyDatabaseOptions.DisconnectUsers);
            config.KeepReplication = target.RestoreOptions.GetFlags(RestorePolicyDatabaseOptions.PreserveRepSettings);
            config.IncludeLogins = target.RestoreOptions.GetFlags(RestorePolicyDatabaseOptions.RestoreLogins);
            config.SqlContinueAfterError = target.RestoreOptions.GetFlags(RestorePolicyDatabaseOptions.ContinueAfterErrors);
            config.DatabaseName = connection.DatabaseName;
            config.BackupServer = SqlServerHelper.GetHostName(connection.InstanceName);
            // Always restores the first backup set as a full database restore.
            config.BackupSetIndex = 1;
            config.BackupType = BackupType.Database;
            // When SqlServerHelper.GetInstanceName returns an empty string, null is stored instead
            // of the empty name.
            config.SqlServerInstanceName = (SqlServerHelper.GetInstanceName(connection.InstanceName).Length > 0) ? SqlServerHelper.GetInstanceName(connection.InstanceName) : null;
            config.SqlServerCaseSensitive = connection.IsCaseSensitive;
            // The backup password is passed as the encryption key only when one is set.
            if (!string.IsNullOrEmpty(source.BackupPassword)) {
                config.EncryptionPrivateKey = source.BackupPassword;
            }
            config.RecoveryMode = target.DBState;
            if (config.RecoveryMode == RecoveryMode.Standby) {
                // In standby mode the undo file goes to the log folder; for database "Sales" it is
                // named "Sales_RP_<policy GUID>.undo" after any invalid filename characters are
                // replaced.
                config.UndoFilename = Path.Combine(target.LogFileLocation, string.Format("{0}_RP_{1}.undo", FilenameMacro.ReplaceInvalidCharacters(connection.DatabaseName), policyGuid));
            }
            // The restore always overwrites the existing target database.
            config.RestoreReplace = true;
            if (source.BackupLocationCredentials != null) {
                config.WindowsUsername = source.BackupLocationCredentials.UserName;
                config.WindowsPassword = source.BackupLocationCredentials.Password;
            } else {
                //  explicitly set to null since remote storage and local logging could be enabled at the same time
                //  if this weren't set to null then the Restore.UpdateSqlOperation() logic would automatically reset
                //  the value to the one from the SQL Server
                config.WindowsUsername = null;
                config.WindowsPassword = null;
            }
            // File and striped locations both use file storage, the striped case adding every
            // stripe path; TSM uses the fixed name "TSM" and writes its options into the config,
            // and any other type throws.
            switch (source.LocationType) {
                case PolicyLocationType.File:
                    config.StorageType = StorageDevice.File;
                    config.BackupFilename = source.Location;
                    break;
                case PolicyLocationType.TSM:
                    config.StorageType = StorageDevice.TSM;
                    config.BackupFilename = "TSM";
                    source.TsmConfig.Write(config.StorageConfigOptions);
                    break;
                case PolicyLocationType.Striped:
                    config.StorageType = StorageDevice.File;
                    config.BackupFilename = source.Location;
                    config.StripedBackupFiles.AddRange(source.LocationStripes);
                    break;
                default:
                    throw new InvalidOperationException("Unknown PolicyLocationType");
            }
            config.SecurityModel = connection.SecurityModel;
            // SQL login credentials are copied only for SQL authentication; with other security
            // models they stay unset.
            if (config.SecurityModel == SecurityModel.SQLSecurity) {
                config.SqlServerUsername = connection.Username;
                config.SqlServerPassword = connection.Password;
            }
            // For non-system databases, data and log files are moved to the target folders, plus
            // any per-file moves; system databases keep their file layout.
            if (!ArgumentHelper.AnyMatch(config.DatabaseName, SharedConstants.SqlServerSystemDatabases)) {
                config.DatabaseFiles.Add(new DatabaseFile(null, CliOption.Move_DataMacro[0], null, target.DataFileLocation, DatabaseFileType.Data));
                config.DatabaseFiles.Add(new DatabaseFile(null, CliOption.Move_LogMacro[0], null, target.LogFileLocation, DatabaseFileType.Log));
                config.DatabaseFiles.AddRange(ModelHelper.GetMovedDatabaseFiles(target.Files, RestoreType.Database));
            }
            return config;
        }

        /// <summary>
        /// Reads the single policy row into the model; every column except job_guid, last_modified
        /// and move_data is cast directly, so a DBNull in any other column throws
        /// InvalidCastException.
        /// </summary>
        private void LoadHighLevelData(SqlConnection connection, int policyId) {
            //  load high-level info
            DataTable data = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetRestorePolicy", 
                                                 SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId));
            try {
                // A null table or no rows throws, and Open wraps this in its own
                // ApplicationException.
                if (data == null || data.Rows.Count == 0) {
					Logger.Error("Failed to load data for log shipping policy id = " + policyId);
                    throw new ApplicationException("Failed to load data for log shipping policy id = " + policyId);
                } else {
                    DataRow row = data.Rows[0];
                    this.policyId = policyId;
                    policyGuid = (Guid)row["policy_guid"];
                    policyUID = (int)row["policy_uid"];
                    policyName = (string)row["name"];
                    if (string.IsNullOrEmpty(policyName)) {
                        // An empty stored name is replaced, so policy id 7 opens as "Untitled
                        // [7]".
                        policyName = string.Format("Untitled [{0}]", policyId);
                    }
                    policyDescription = (string)row["description"];
                    string instanceName = (string)row["instance_name"];
                    string databaseName = (string)row["database_name"];
                    enabled = (bool)row["enabled"];
                    string encPassword = (string)row["encryption_password"];
                    source.LocationType = (PolicyLocationType)row["backup_location_type"];
                    source.SetLocationSingleString(source.LocationType, (string)row["backup_location"]);
                    string netDomain = (string)row["backup_ncred_1"];
                    string netUser = (string)row["backup_ncred_2"];
                    string netPassword = (string)row["backup_ncred_3"];
                    jobGuid = (row.IsNull("job_guid")) ? Guid.Empty : (Guid)row["job_guid"];
                    target.DataFileLocation = (string)row["datafile_location"];
                    target.LogFileLocation = (string)row["logfile_location"];
                    target.RestoreOptions = (RestorePolicyDatabaseOptions)row["restore_options"];
                    target.DBState = (RecoveryMode)row["recovery_mode"];
                    source.Instance = (string)row["source_instance"];
                    source.Database = new BackupPolicyDatabaseInfo(Convert.ToInt32(row["source_database_id"]), (string)row["source_database_name"]);
                    source.BackupPolicyGuid = (Guid)row["backup_policy_guid"];
                    lastModified = (row.IsNull("last_modified")) ? DateTime.MinValue : (DateTime)row["last_modified"];
                    // The retry settings go through a string before Convert.ToInt64, then
                    // IoErrorRetrySettings.FromInt64 rebuilds them from that number.
                    RestoreSource.IORetrySettings = IoErrorRetrySettings.FromInt64(Convert.ToInt64(data.Rows[0]["retry_settings"].ToString()));
                    target.SetMoveData((row.IsNull("move_data")) ? null : (string)row["move_data"]);

                    // The schedule reads its own columns from the same row.
                    restoreSchedule.Load(row);

                    // A registered instance supplies its auth token; otherwise the connection
                    // falls back to integrated authentication.
                    InstanceNode instanceNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);
                    if (instanceNode != null) {
                        this.connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(instanceName, databaseName), instanceNode.AuthToken);
                    } else {
                        this.connection = new SqlServerConnectionToken(new SqlServerDatabaseToken(instanceName, databaseName), SqlServerAuthToken.DefaultIntegrated);
                    }
                    
                    // An empty stored password means the backup is not encrypted; otherwise the
                    // password is decrypted into the source settings.
                    source.BackupEncrypted = !string.IsNullOrEmpty(encPassword);
                    if (source.BackupEncrypted) {
                        source.BackupPassword = EncryptionHelper.QuickDecrypt(encPassword);
                    }
                    // Network credentials are created only when a domain is stored; a user and
                    // password saved without a domain are decrypted but not used.
                    bool hasCreds = false;
                    if (!string.IsNullOrEmpty(netDomain)) {
                        netDomain = EncryptionHelper.QuickDecrypt(netDomain);
                        hasCreds = true;
                    }
                    if (!string.IsNullOrEmpty(netUser)) {
                        netUser = EncryptionHelper.QuickDecrypt(netUser);
                    }
                    if (!string.IsNullOrEmpty(netPassword)) {
                        netPassword = EncryptionHelper.QuickDecrypt(netPassword);
                    }
                    if (hasCreds) {
                        source.BackupLocationCredentials = new NetworkCredential(netUser, netPassword, netDomain);
                    }
                }
            } finally {
                // The table is disposed in finally, whether the row loaded or the method threw.
                if (data != null) data.Dispose();
            }
            // Runs after the row is read, so the notification settings load with the GUID from the
            // repository rather than the one made in the constructor; it is not reached when the
            // row load throws.
            notificationSettings.Load(policyGuid, connection);
        }

        /// <summary>
        /// Appends the stored recipients to the existing list; a null table adds nothing.
        /// </summary>
        private void LoadNotificationRecipients(SqlConnection connection, int policyid) {
            DataTable data = SqlServerHelper.ExecuteStoredProcedureQuery(
                                    connection, 
                                    "mc_GetRestorePolicyEmailAddresses",
                                    SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid));
            try {
                if (data == null) {
                    return;
                }
                foreach (DataRow row in data.Rows) {
                    try {
                        // An address that MailAddress rejects is logged and skipped, so one bad
                        // row does not stop the rest from loading.
                        notificationEmailAddresses.Add(new MailAddress(row["email_address"].ToString()));
                    } catch (Exception e) {
                        Logger.Debug("RestorePolicyWizardModel.LoadNotificationRecipients: Error trying to add notification recipient.  Message: " + e.Message);
                    }
                }
            } finally {
                if (data != null) data.Dispose();
            }
        }

        private int SavePolicyHighLevelData(SqlConnection connection, SqlTransaction transaction) {
            // Empty secrets are stored as empty strings, and only non-empty ones are encrypted
            // with EncryptionHelper.QuickEncrypt; LoadHighLevelData relies on this to tell empty
            // from encrypted.
            string encPassword = (string.IsNullOrEmpty(source.BackupPassword)) ? "" : EncryptionHelper.QuickEncrypt(source.BackupPassword);
            string netDomain = string.Empty;
            string netUser = string.Empty;
            string netPassword = string.Empty;
            if (source.BackupLocationCredentials != null) {
                NetworkCredential networkCreds = source.BackupLocationCredentials;
                netDomain = (string.IsNullOrEmpty(networkCreds.Domain)) ? "" : EncryptionHelper.QuickEncrypt(networkCreds.Domain);
                netUser = (string.IsNullOrEmpty(networkCreds.UserName)) ? "" : EncryptionHelper.QuickEncrypt(networkCreds.UserName);
                netPassword = (string.IsNullOrEmpty(networkCreds.Password)) ? "" : EncryptionHelper.QuickEncrypt(networkCreds.Password);
            }
            // Both output parameters are filled by the procedure; policyUID is also sent in, so a
            // new model passes -1.
            SqlParameter param_last_modified = SqlServerHelper.NewParameter("@last_modified", SqlDbType.DateTime, DateTime.MinValue, ParameterDirection.Output);
            SqlParameter param_uid = SqlServerHelper.NewParameter("@policy_uid", SqlDbType.Int, policyUID, ParameterDirection.Output);
            object result = SqlServerHelper.ExecuteScalarStoredProc(connection, transaction,
                                                                    5,
                                                                    "mc_SaveRestorePolicy",
                                                                    SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, policyGuid),
                                                                    SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, policyName),
                                                                    SqlServerHelper.NewParameter("@description", SqlDbType.NVarChar, 512, policyDescription),
                                                                    SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, this.connection.InstanceName),
                                                                    SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, this.connection.DatabaseName),
                                                                    SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled),
                                                                    SqlServerHelper.NewParameter("@notify_enabled", SqlDbType.Bit, AlertsEnabled),
                                                                    SqlServerHelper.NewParameter("@encryption_password", SqlDbType.NVarChar, 128, encPassword),
                                                                    SqlServerHelper.NewParameter("@backup_location", SqlDbType.NVarChar, 1024, source.GetLocationSingleString()),
                                                                    SqlServerHelper.NewParameter("@backup_location_type", SqlDbType.Int, (int)source.LocationType),
                                                                    SqlServerHelper.NewParameter("@backup_ncred_1", SqlDbType.NVarChar, 128, netDomain),
                                                                    SqlServerHelper.NewParameter("@backup_ncred_2", SqlDbType.NVarChar, 128, netUser),
                                                                    SqlServerHelper.NewParameter("@backup_ncred_3", SqlDbType.NVarChar, 128, netPassword),
                                                                    SqlServerHelper.NewParameter("@occurrence_type", SqlDbType.Int, (int)restoreSchedule.Occurrence.OccurrenceType),
                                                                    SqlServerHelper.NewParameter("@every", SqlDbType.Int, restoreSchedule.Occurrence.Every),
                                                                    SqlServerHelper.NewParameter("@days_of_week", SqlDbType.Int, (int)restoreSchedule.Occurrence.DaysOfWeek),
                                                                    SqlServerHelper.NewParameter("@use_same_day_per_month", SqlDbType.Bit, restoreSchedule.Occurrence.UseSameDayPerMonth),
                                                                    SqlServerHelper.NewParameter("@day_of_month", SqlDbType.Int, restoreSchedule.Occurrence.DayOfMonth),
                                                                    SqlServerHelper.NewParameter("@monthly_occurrence_ordinal", SqlDbType.Int, (int)restoreSchedule.Occurrence.MonthlyOccurrenceOrdinal),
                                                                    SqlServerHelper.NewParameter("@monthly_occurrence_ordinal_type", SqlDbType.Int, (int)restoreSchedule.Occurrence.MonthlyOccurrenceOrdinalType),
                                                                    SqlServerHelper.NewParameter("@once_per_day", SqlDbType.Bit, restoreSchedule.Frequency.OncePerDay),
                                                                    SqlServerHelper.NewParameter("@start_time", SqlDbType.DateTime, restoreSchedule.Frequency.StartTime),
                                                                    SqlServerHelper.NewParameter("@end_time", SqlDbType.DateTime, restoreSchedule.Frequency.EndTime),
                                                                    SqlServerHelper.NewParameter("@times_per_day", SqlDbType.Int, restoreSchedule.Frequency.TimesPerDay),
                                                                    SqlServerHelper.NewParameter("@times_per_day_timeframe", SqlDbType.Int, (int)restoreSchedule.Frequency.TimesPerDayTimeframe),
                                                                    SqlServerHelper.NewParameter("@has_end_date", SqlDbType.Bit, restoreSchedule.HasEndDate),
                                                                    SqlServerHelper.NewParameter("@active_start_date", SqlDbType.DateTime, restoreSchedule.ActiveStartDate.ToUniversalTime()),
                                                                    SqlServerHelper.NewParameter("@active_end_date", SqlDbType.DateTime, restoreSchedule.ActiveEndDate.ToUniversalTime()),
                                                                    SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, RestoreSource.IORetrySettings.ToInt64()),
                                                                    SqlServerHelper.NewParameter("@job_guid", SqlDbType.UniqueIdentifier, jobGuid),
                                                                    SqlServerHelper.NewParameter("@datafile_location", SqlDbType.NVarChar, 256, target.DataFileLocation),
                                                                    SqlServerHelper.NewParameter("@logfile_location", SqlDbType.NVarChar, 256, target.LogFileLocation),
                                                                    SqlServerHelper.NewParameter("@move_data", SqlDbType.NText, target.GetMoveData()),
                                                                    SqlServerHelper.NewParameter("@restore_options", SqlDbType.Int, target.RestoreOptions),
                                                                    SqlServerHelper.NewParameter("@source_instance", SqlDbType.NVarChar, 128, source.Instance),
                                                                    SqlServerHelper.NewParameter("@source_database_name", SqlDbType.NVarChar, 128, source.Database.DatabaseName),
                                                                    SqlServerHelper.NewParameter("@source_database_id", SqlDbType.Int, source.Database.DatabaseId),
                                                                    SqlServerHelper.NewParameter("@recovery_mode", SqlDbType.Int, target.DBState),
                                                                    SqlServerHelper.NewParameter("@backup_policy_guid", SqlDbType.UniqueIdentifier, source.BackupPolicyGuid),
                                                                    param_last_modified,
                                                                    param_uid
                                                                    );
            // A non-null scalar is the policy id, which is stored along with the new UID and
            // last-modified time; a null result gives -1, which Save treats as failure.
            if (result != null) {
                policyId = Convert.ToInt32(result);
                policyUID = (int)param_uid.Value;
                lastModified = (DateTime)param_last_modified.Value;
                return policyId;
            } else {
                return -1;
            }
        }

        private void SaveNotificationRecipients(SqlConnection connection, SqlTransaction transaction, int policyid) {
            // With no alert events selected, recipients are neither saved nor deleted, so
            // addresses already stored stay untouched.
            if (!AlertsEnabled) {
                return;
            }
            // Each address is written as MailAddress.ToString(), the same text the removal pass
            // below compares against.
            foreach (MailAddress address in notificationEmailAddresses) {
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_SaveRestorePolicyEmailAddress",
                                     SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid),
                                     SqlServerHelper.NewParameter("@email_address", SqlDbType.NVarChar, 128, address.ToString()));
            }
            //  delete removed email recipients
            List<object[]> savedAddresses = new List<object[]>();
            // The query runs inside the same transaction, so it sees the rows just written.
            using (DataTable emailData = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetRestorePolicyEmailAddresses",
                                                                                     SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid))) {
                // No stored rows means there is nothing to remove.
                if (emailData == null || emailData.Rows.Count == 0) {
                    return;
                } else {
                    foreach (DataRow row in emailData.Rows) {
                        // Each entry pairs the stored address text with its row id, used for the
                        // deletion call below.
                        savedAddresses.Add(new object[] { row["email_address"].ToString(), Convert.ToInt32(row["email_address_id"].ToString()) });
                    }
                }
            }
            // keepEntry is true when the stored address is still in the list. Rows whose address was
            // removed from the list are deleted.
            bool keepEntry = false;
            foreach (object[] recipient in savedAddresses) {
                string emailAddressRepo = (string)recipient[0];
                int emailAddressId = (int)recipient[1];
                keepEntry = notificationEmailAddresses.Exists(delegate(MailAddress x) {
                    // This compares the same value that was saved, MailAddress.ToString(), which
                    // can include a display name.
                    return (emailAddressRepo == x.ToString());
                });
                if (!keepEntry) {
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_policies_r_delete_recipient",
                                             SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyid),
                                             SqlServerHelper.NewParameter("@email_address_id", SqlDbType.Int, emailAddressId));
                }
            }
        }

        private void notificationSettings_Changed(object sender, EventArgs e) {
            // Any change to the notification settings marks the whole policy as unsaved.
            dirty = true;
        }


        /// <summary>
        /// The database argument is ignored; the config is rebuilt from current policy state under
        /// the status lock, so it is built consistently with RegisterEvent and Reset.
        /// </summary>
        private IEnumerable<OperationConfig> CreateConfig(IPolicyEventDatabase database) {
            lock (psmSyncRoot) {
                return new List<OperationConfig> { CreateRestoreConfig() };
            }
        }

        /// <summary>
        /// Repository id, set by Open and by a successful save.
        /// </summary>
        private int policyId;
        private Guid policyGuid;
        /// <summary>
        /// -1 until loaded or saved; sent to and read back from mc_SaveRestorePolicy.
        /// </summary>
        private int policyUID;
        private string policyName;
        private string policyDescription;
        private bool enabled;
        private bool openedForEdit;
        /// <summary>
        /// Null until set or loaded; job generation then returns no jobs and Instances is empty.
        /// </summary>
        private SqlServerConnectionToken connection;
        private readonly RestorePolicyTarget target;
        private readonly RestorePolicySource source;
        private PolicyOperationSchedule restoreSchedule;
        private readonly PolicyNotificationEventSettings notificationSettings;
        private readonly List<MailAddress> notificationEmailAddresses;
        /// <summary>
        /// Guid.Empty when the repository row has no job GUID.
        /// </summary>
        private Guid jobGuid;
        /// <summary>
        /// Raised by setters and by notification changes, cleared by Open and after a committed
        /// save.
        /// </summary>
        private bool dirty;

        //  sync support
        private DateTime lastModified;
        /// <summary>
        /// Jobs that had an out-of-sync part in the last UpdateSyncState; GetResyncTasks uses them
        /// when no resync is forced.
        /// </summary>
        private readonly List<PolicyJobInfo> outOfSyncJobInfoItems;
        private readonly List<string> outOfSyncMessages;
        /// <summary>
        /// Guards only UpdateSyncState and is separate from psmSyncRoot, so status calls are not
        /// blocked during a sync check.
        /// </summary>
        private readonly object updateSyncLock = new object();

        //  status manager support
        private EventInfo lastEventInfo;
        /// <summary>
        /// Guards lastEventInfo; status methods and CreateConfig lock it, and SyncRoot hands it out
        /// to callers.
        /// </summary>
        private readonly object psmSyncRoot = new object();
    }
}
