/*
 * Reconciles the console's policy tree with the repository and refreshes the status shown on each
 * policy node. UpdatePolicyGroupNodes reads policy rows from a stored procedure and maps each row
 * to the backup, log-shipping or restore group by its type. It then adds, updates or removes
 * nodes, and reloads a node's wizard model when the row is newer than the model.
 * RefreshPolicyStatus attaches event rows to each node's model. UpdatePolicyJobStatusAsync checks
 * each policy's job sync state on background threads. Both tree passes take the shared updateLock
 * with TryEnter and wrap their changes in BeginUpdate/EndUpdate on all three groups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Indispensable.Collections;
using PolicyType = Melretro.SQLsafe.Application.ManagementConsole.PolicyType;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public static class PolicyRegistrationHelper
    {
        #region Update Policy Tree

        /// <summary>
        /// Every known node starts in removedNodes, and each matching row takes its node out of
        /// that list. Whatever is left afterwards no longer exists in the repository and is removed
        /// from the tree, except placeholders. Rows are matched to nodes by policy_guid, within the
        /// group chosen by the row's type.
        /// </summary>
        public static void UpdatePolicyGroupNodes()
        {
            // Waits at most two seconds for the lock it shares with RefreshPolicyStatus. A caller
            // that cannot get it in that time does nothing, so this pass can be skipped while
            // another one runs.
            if (!Monitor.TryEnter(updateLock, TimeSpan.FromSeconds(2))) // Make it non-blocking
                return; // Cannot update at this time, exit silently.

            try
            {
                // The three groups stay in update mode until the finally block, which ends them
                // even when loading throws.
                registrationModel.BackupPolicyGroup.BeginUpdate();
                registrationModel.LogShippingPolicyGroup.BeginUpdate();
                registrationModel.RestorePolicyGroup.BeginUpdate();

                // A copy, so taking matched nodes out of this list leaves the registration model's
                // own collections unchanged.
                List<PolicyNode> removedNodes = new List<PolicyNode>(registrationModel.GetAllPolicies());
                try
                {
                    // A null table skips the row loop. Every non-placeholder node then stays in
                    // removedNodes and is removed below.
                    using (DataTable data = RepositoryConnectionManager.ExecQuerySP("mc_GetPolicies"))
                    {
                        if (data != null)
                        {
                            foreach (DataRow row in data.Rows)
                            {
                                int policyId = (int)row["policy_id"];
                                Guid policyGuid = (Guid)row["policy_guid"];
                                int policyUid = (int)row["policy_uid"];
                                string name = (string)row["name"];
                                // For example, a row with policy_id 42 and an empty name shows as
                                // "Untitled [42]".
                                if (String.IsNullOrEmpty(name))
                                    name = String.Format("Untitled [{0}]", policyId);

                                // A type value other than Backup, LogShip or Restore makes
                                // GetPolicyGroup throw ArgumentException, which the outer catch
                                // handles.
                                PolicyType policyType = (PolicyType) row["type"];
                                // A missing date becomes MinValue. MinValue is never greater than
                                // the model's LastModified, so such a row never causes the model
                                // to be reopened below.
                                DateTime lastModified = row.IsNull("last_modified") ? DateTime.MinValue: (DateTime) row["last_modified"];

                                PolicyGroupNode policyGroup = GetPolicyGroup(policyType);
                                PolicyNode policyNode = policyGroup.HasPolicy(policyGuid)
                                                ? policyGroup.GetPolicy(policyGuid)
                                                : policyGroup.AddPolicy(policyGuid, policyUid, name);
                                // The matching EndUpdate(true) for this node runs in the final
                                // loop, or in the catch block if the pass fails first.
                                policyNode.BeginUpdate();
                                // Pending here is turned into Success by the final loop unless
                                // loading the model below sets Failure first.
                                policyNode.NodeStatus.Clear(RequestState.Pending);
                                policyNode.Name = name;
                                policyNode.LastModified = lastModified;
                                policyNode.PolicyId = policyId;
                                removedNodes.Remove(policyNode);

                                // Create policy wizard model
                                if (policyNode.PolicyModel == null)
                                {
                                    // A new model holds only the guid and name. The date
                                    // comparison that follows decides whether its content gets
                                    // loaded from the repository.
                                    policyNode.PolicyModel = CreateWizardModel(policyNode.PolicyType);
                                    policyNode.PolicyModel.PolicyGuid = policyGuid;
                                    policyNode.PolicyModel.Name = name;
                                }

                                // Open policy if outdated
                                if (policyNode.LastModified > policyNode.PolicyModel.LastModified)
                                {
                                    // The policy is opened into a separate model object and
                                    // assigned only at the end. If Open or the instance scan
                                    // throws, the node keeps its previous model and is only marked
                                    // failed.
                                    try
                                    {
                                        IPolicyModel policyModel = CreateWizardModel(policyNode.PolicyType);
                                        policyModel.Open(policyId);

                                        // Update unknown instances, this will trigger not register dialog later.
                                        foreach (PolicyInstanceInfo instance in policyModel.Instances)
                                        {
                                            InstanceNode instanceNode;
                                            // Only a newly added unknown instance node gets an
                                            // asynchronous refresh; instances that are already
                                            // known are left alone.
                                            if (policyNode.Model.TryAddUnknownInstance(instance.SqlServerName, out instanceNode))
                                                RegistrationHelper.RefreshInstanceNodeAsync(instanceNode, true);
                                        }

                                        policyNode.PolicyModel = policyModel;
                                    }
                                    catch (Exception openEx)
                                    {
                                        // The full exception is logged only when exception
                                        // debugging is enabled; otherwise only its type name and
                                        // message are logged.
                                        if (Logger.IsEnabled(DebugFlag.Exception))
                                            Logger.DebugFormat("Error occured loading policy \"{0}\".  {1}", policyNode, openEx);
                                        else
                                            Logger.DebugFormat("Error occured loading policy \"{0}\".  {1}: {2}", policyNode, openEx.GetType().Name, openEx.Message);

                                        // Failure is not Pending, so the final loop leaves it in
                                        // place and the node keeps its critical message.
                                        policyNode.NodeStatus.RequestState = RequestState.Failure;
                                        policyNode.NodeStatus.AddCriticalMessage(openEx.Message);
                                    }
                                }
                            }
                        }

                        // Delete removed policies
                        foreach (PolicyNode node in removedNodes)
                        {
                            if (node.IsPlaceholder)
                                continue;

                            // These nodes had no BeginUpdate in this pass. Their update is ended
                            // with false, unlike the true that surviving nodes get, and then they
                            // are dropped from the tree.
                            node.EndUpdate(false);
                            node.Remove();
                        }

                        // Runs after nodes have been added and removed, but before the surviving
                        // nodes' updates are ended.
                        ApplicationModel.Instance.RefreshPolicies();

                        // At this point every non-placeholder node came from a row in this pass,
                        // so each of them has a BeginUpdate from above that this EndUpdate closes.
                        foreach (PolicyNode node in registrationModel.GetAllPolicies())
                        {
                            if (node.IsPlaceholder)
                                continue;

                            if (node.NodeStatus.RequestState == RequestState.Pending)
                                node.NodeStatus.RequestState = RequestState.Success;

                            node.EndUpdate(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from the query, a column cast or the group lookup, and also
                    // from the removal and refresh steps above.
                    if (Logger.IsEnabled(DebugFlag.Exception))
                        Logger.DebugFormat("Error occured loading policies.  {0}", ex);
                    else
                        Logger.DebugFormat("Error occured loading policies.  {0}: {1}", ex.GetType().Name, ex.Message);

                    // Only nodes not yet matched by a row get marked here. They are kept in the
                    // tree as failed rather than removed, because the row list is incomplete.
                    foreach (PolicyNode node in removedNodes)
                    {
                        if (node.IsPlaceholder)
                            continue;

                        node.NodeStatus.RequestState = RequestState.Failure;
                        node.NodeStatus.AddCriticalMessage(ex.Message);

                        node.EndUpdate(true);
                    }
                }
            }
            finally
            {
                try
                {
                    // Exceptions from ending the group updates are logged and swallowed, so the
                    // lock below is always released.
                    registrationModel.BackupPolicyGroup.EndUpdate(true);
                    registrationModel.LogShippingPolicyGroup.EndUpdate(true);
                    registrationModel.RestorePolicyGroup.EndUpdate(true);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex);
                }

                Monitor.Exit(updateLock);
            }
        }
        #endregion

        #region Other - Policy Status

        /// <summary>
        /// Refreshes policy status.
        /// </summary>
        public static void RefreshPolicyStatusAsync()
        {
            // Only forwards to the application model's RefreshPolicies; it takes no lock and does
            // not touch the tree itself.
            ApplicationModel.Instance.RefreshPolicies();
        }

        public static void RefreshPolicyStatus()
        {
            // TryEnter with no timeout returns at once when UpdatePolicyGroupNodes or another
            // status pass holds the lock.
            if(!Monitor.TryEnter(updateLock)) // Make it non-blocking
                return; // Cannot update at this time, exit silently.

            try
            {
                registrationModel.BackupPolicyGroup.BeginUpdate();
                registrationModel.LogShippingPolicyGroup.BeginUpdate();
                registrationModel.RestorePolicyGroup.BeginUpdate();

                // Gather policies
                LookupTable policies = new LookupTable();
                // The lookup table stores each node under its guid, and the EventInfo objects
                // below are added under the same guid. GetValues then separates the two by type.
                foreach (PolicyNode policy in registrationModel.GetAllPolicies())
                {
                    if (policy.IsPlaceholder)
                        continue;

                    // Notification status is reset to Pending and becomes Success after the node's
                    // events are registered, or Failure in the catch block.
                    policy.NotificationStatus.Clear(RequestState.Pending);
                    policies.Add(policy.PolicyGuid, policy);
                }

                // Update event info for all policies.
                try
                {
                    using (DataTable data = RepositoryConnectionManager.ExecQuerySP("mc_EnumPolicyStatus"))
                    {
                        // A null or empty table adds no events. The loop below still resets every
                        // status manager, so each policy ends with no events and a status of
                        // Success.
                        if (data != null && data.Rows.Count > 0)
                        {
                            foreach (DataRow row in data.Rows)
                            {
                                Guid policyGuid = (Guid) row["policy_guid"];

                                // Rows with no stat_id, and rows for guids not gathered above such
                                // as placeholders, are skipped.
                                if (row.IsNull("stat_id") || !policies.Contains(policyGuid))
                                    continue;

                                PolicyNode policy = policies.GetSingleValue(policyGuid) as PolicyNode;
                                if (policy != null && policy.PolicyModel != null)
                                {
                                    // The event is stored under the policy's guid next to its
                                    // node, so the registration loop can pick it up later.
                                    EventInfo eventInfo = new EventInfo(row, policy.PolicyModel);

                                    policies.Add(policyGuid, eventInfo);
                                }
                                else
                                {
                                    Logger.Debug("Failed to get policy node or its policy model is not set");
                                }
                            }
                        }
                    }

                    // Notify policy groups to refresh status display
                    foreach (PolicyNode policyNode in policies.GetValues(typeof (PolicyNode)))
                    {
                        // Reset and all of the registrations happen under the model's SyncRoot.
                        // Code that locks the same root never sees a partly rebuilt event list.
                        IPolicyStatusManager statusManager = policyNode.PolicyModel;
                        lock (statusManager.SyncRoot)
                        {
                            statusManager.Reset();
                            foreach (EventInfo eventInfo in policies.GetValues(policyNode.PolicyGuid, typeof (EventInfo)))
                            {
                                statusManager.RegisterEvent(eventInfo);
                            }

                        }

                        if (policyNode.NotificationStatus.RequestState == RequestState.Pending)
                            policyNode.NotificationStatus.RequestState = RequestState.Success;
                    }
                }
                catch (Exception ex)
                {
                    // Every gathered node is marked failed. This includes nodes whose events were
                    // already registered before the exception.
                    foreach (PolicyNode policyNode in policies.GetValues(typeof (PolicyNode)))
                    {
                        policyNode.NotificationStatus.AddCriticalMessage(ex.Message);
                        policyNode.NotificationStatus.RequestState = RequestState.Failure;
                    }
                }
            }
            finally
            {
                try
                {
                    registrationModel.BackupPolicyGroup.EndUpdate(true);
                    registrationModel.LogShippingPolicyGroup.EndUpdate(true);
                    registrationModel.RestorePolicyGroup.EndUpdate(true);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex);
                }
                Monitor.Exit(updateLock);
            }
        }

        #endregion

        #region Delete/Remove Policy

        /// <summary>
        /// The repository row is deleted by the stored procedure for the node's type, using its
        /// PolicyId, and only then is the node removed. If the procedure throws, the node stays in
        /// the tree. An unknown type throws ArgumentException before anything is deleted.
        /// </summary>
        public static void DeletePolicy(PolicyNode policy)
        {
            switch (policy.PolicyType)
            {
                case PolicyType.Backup:
                    RepositoryConnectionManager.ExecNonQuerySP("mc_DeleteBackupPolicy",
                        SqlServerHelper.NewParameter(@"@policy_id", SqlDbType.Int, policy.PolicyId));
                    break;

                case PolicyType.LogShip:
                    RepositoryConnectionManager.ExecNonQuerySP("mc_DeleteLogShipPolicy",
                        SqlServerHelper.NewParameter(@"@policy_id", SqlDbType.Int, policy.PolicyId));
                    break;
                
                case PolicyType.Restore:
                    RepositoryConnectionManager.ExecNonQuerySP("mc_DeleteRestorePolicy",
                        SqlServerHelper.NewParameter(@"@policy_id", SqlDbType.Int, policy.PolicyId));
                    break;

                default:
                    throw new ArgumentException();
            }

            policy.Remove();
        }

        #endregion

        #region Policy Maintenance

        /// <summary>
        /// The flag limits the all-policies refresh to one running thread. The counter tracks how
        /// many per-policy refresh threads are running.
        /// </summary>
        static volatile bool policyJobStatusRefreshActive = false;
        static volatile int policyJobStatusRefreshCount = 0;

        /// <summary>
        /// Updates policy out-of-sync status for all policies.
        /// </summary>
        public static void UpdatePolicyJobStatusAsync(bool autofix)
        {
            if (policyJobStatusRefreshActive)
                return; // Only one refresh thread at a time.

            policyJobStatusRefreshActive = true;
            // After starting each policy's thread, the loop waits while more than 10 are running,
            // polling every 10 ms. It moves on after 5 seconds regardless. For example, with 11
            // running it waits until one finishes or 5 seconds pass.
            ThreadSpawner.StartBackground(
                @"UpdatePolicyJobStatus [ALL]",
                delegate()
                    {
                        try
                        {
                            foreach (PolicyNode policy in registrationModel.GetAllPolicies())
                            {
                                if (policy.IsPlaceholder)
                                    continue;

                                UpdatePolicyJobStatusAsync(policy, autofix, null);

                                // Prevent too many requests
                                DateTime started = DateTime.Now;
                                while (policyJobStatusRefreshCount > 10)
                                {
                                    Thread.Sleep(10);
                                    if ((DateTime.Now - started) > TimeSpan.FromSeconds(5))
                                        break; // No more than 5 seconds
                                }
                            }
                        }
                        finally
                        {
                            // Cleared in finally, so a later call can start again even if
                            // enumerating the policies throws.
                            policyJobStatusRefreshActive = false;
                        }
                    });
        }

        /// <summary>
        /// Each call starts its own background thread and does not wait for it. The callback runs
        /// on that thread after OutOfSyncStatus has been set to Success or Failure.
        /// </summary>
        public static void UpdatePolicyJobStatusAsync(PolicyNode policy, bool autofix, RegistrationNodeAsyncComplete callBack)
        {
            ArgumentHelper.AssertNotNull(policy, "policy");

            if (policy.IsPlaceholder)
                return; // Nothing to refresh

            ThreadSpawner.StartBackground(
                String.Format("UpdatePolicyJobStatus [{0}]", policy.Name),
                delegate
                    {
                        try
                        {
                            policyJobStatusRefreshCount++;
                            policy.OutOfSyncStatus.Clear(RequestState.Pending);
                            try
                            {
                                // If PolicyModel is null, the exception this raises is caught
                                // below and recorded as a failure.
                                policy.PolicyModel.UpdateSyncState(autofix);
                                policy.OutOfSyncStatus.RequestState = RequestState.Success;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(@"Update Policy Job Status [{0}]: {2}, {1}", ex.GetType().Name, ex.Message, policy);
                                policy.OutOfSyncStatus.RequestState = RequestState.Failure;
                                policy.OutOfSyncStatus.AddCriticalMessage(ex.Message);
                            }
                            // The callback runs for both success and failure. An exception it
                            // throws still lets the counter be decremented.
                            if (callBack != null)
                                callBack.Invoke(policy);
                        }
                        finally
                        {
                            policyJobStatusRefreshCount--;
                        }
                    });
        }
        #endregion

        /// <summary>
        /// Builds an empty model matching the policy type; the caller fills it in or calls Open on
        /// it. An unknown type throws ArgumentException.
        /// </summary>
        private static IPolicyModel CreateWizardModel(PolicyType policyType)
        {
            switch (policyType)
            {
                case PolicyType.Backup:
                    return new PolicyWizardModel();

                case PolicyType.LogShip:
                    return new LogShippingWizardModel();

                case PolicyType.Restore:
                    return new RestorePolicyWizardModel();

                default:
                    throw new ArgumentException();
            }
        }

        private static PolicyGroupNode GetPolicyGroup(PolicyType policyType)
        {
            switch (policyType)
            {
                case PolicyType.Backup:
                    return registrationModel.BackupPolicyGroup;

                case PolicyType.LogShip:
                    return registrationModel.LogShippingPolicyGroup;

                case PolicyType.Restore:
                    return registrationModel.RestorePolicyGroup;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Read once when the type is initialized, so every method here works on the same
        /// registration model.
        /// </summary>
        private static RegistrationModel registrationModel = ApplicationModel.Instance.RegistrationModel;

        /// <summary>
        /// Shared by UpdatePolicyGroupNodes and RefreshPolicyStatus, so at most one of them changes
        /// the groups at a time.
        /// </summary>
        private static readonly object updateLock = new object();
    }
}
