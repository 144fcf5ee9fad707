/*
 * Answers questions about the policy nodes held in the backup, log-shipping and restore groups of
 * ApplicationModel.Instance.RegistrationModel. It covers lookup by name, model lists, counts,
 * compliance counts and the latest failure time, and each call reads the groups afresh. Other
 * helpers resolve the registered instance and auth token for a PolicyInstanceInfo and rewrite a
 * job step's executable path. The static constructor installs the system-database check used by
 * PolicyDatabaseInfo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public static class PolicyModelHelper
    {
        #region Constructors
        /// <summary>
        /// Runs before the first use of this class, so the check is installed only once some code
        /// touches PolicyModelHelper.
        /// </summary>
        static PolicyModelHelper()
        {
            PolicyDatabaseInfo.SystemDatabaseCheck = delegate(string instanceName, string databaseName)
            {
                // A registered database's own flag wins. Otherwise only these four exact names
                // count, and the comparison is case-sensitive, so "Master" on an unregistered
                // instance returns false.
                DatabaseNode node = ApplicationModel.Instance.RegistrationModel.GetDatabaseByName(instanceName, databaseName);
                if (node != null)
                    return node.IsSystemDatabase;

                return databaseName == @"master" ||
                       databaseName == @"model" ||
                       databaseName == @"msdb" ||
                       databaseName == @"tempdb";
            };
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true if the given status is applicable to the given policy type.
        /// </summary>
        /// <param name="policyType"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        public static bool IsEventApplicable(PolicyType policyType, OperationStatusCode statusCode)
        {
            // Backup and LogShip accept the same six codes. Restore accepts the same codes except
            // LoginFailure. Any other policy type returns false.
            switch (policyType)
            {
                case PolicyType.Backup:
                    switch (statusCode)
                    {
                        case OperationStatusCode.Success:
                        case OperationStatusCode.Warning:
                        case OperationStatusCode.ServiceFailure:
                        case OperationStatusCode.LoginFailure:
                        case OperationStatusCode.JobCancelled:
                        case OperationStatusCode.MissingJob:
                            return true;

                        default:
                            return false;
                    }

                case PolicyType.LogShip:
                    switch (statusCode)
                    {
                        case OperationStatusCode.Success:
                        case OperationStatusCode.Warning:
                        case OperationStatusCode.ServiceFailure:
                        case OperationStatusCode.LoginFailure:
                        case OperationStatusCode.JobCancelled:
                        case OperationStatusCode.MissingJob:
                            return true;

                        default:
                            return false;
                    }

                case PolicyType.Restore:
                    switch (statusCode)
                    {
                        case OperationStatusCode.Success:
                        case OperationStatusCode.Warning:
                        case OperationStatusCode.ServiceFailure:
                        case OperationStatusCode.JobCancelled:
                        case OperationStatusCode.MissingJob:
                            return true;

                        default:
                            return false;
                    }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the policy models of all backup, log shipping and restore policies.
        /// </summary>
        public static IEnumerable<IPolicyModel> GetPolicyModels()
        {
            RegistrationModel model = ApplicationModel.Instance.RegistrationModel;
            List<PolicyNode> policyNodes = new List<PolicyNode>();

            // An exception while reading one group is swallowed, so the other groups still
            // contribute their nodes.
            try { policyNodes.AddRange(model.BackupPolicyGroup.Policies); }
            catch (Exception ) { }
            try { policyNodes.AddRange(model.LogShippingPolicyGroup.Policies); }
            catch (Exception ) { }
            try { policyNodes.AddRange(model.RestorePolicyGroup.Policies); }
            catch (Exception ) { }

            foreach (PolicyNode node in policyNodes)
            {
                // Placeholders are not filtered here; only nodes with no model are skipped. The
                // method body runs lazily, when the result is first enumerated.
                if (node.PolicyModel != null)
                    yield return node.PolicyModel;
            }
        }

        public static IPolicyModel GetPolicyModel(string policyName)
        {
            // Returns null both for an unknown name and for a node that has no model.
            PolicyNode policyNode = GetPolicyNode(policyName);
            if (policyNode == null)
                return null;

            return policyNode.PolicyModel;
        }

        /// <summary>
        /// Looks in the backup, log-shipping and restore groups, in that order. It returns null when no
        /// node there has the name.
        /// </summary>
        public static PolicyNode GetPolicyNode(string policyName)
        {
            PolicyNode policyNode = ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.GetPolicy(policyName);
            if (policyNode != null)
                return policyNode;

            policyNode = ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.GetPolicy(policyName);
            if (policyNode != null)
                return policyNode;

            policyNode = ApplicationModel.Instance.RegistrationModel.RestorePolicyGroup.GetPolicy(policyName);
            if (policyNode != null)
                return policyNode;

            return null;
        }

        /// <summary>
        /// Returns backup policies for all registered instances.
        /// </summary>
        public static IEnumerable<PolicyWizardModel> GetAllBackupPolicyModels()
        {
            // Iterates over a copy taken when enumeration starts, so later changes to the group do
            // not disturb the loop.
            List<PolicyNode> nodes = new List<PolicyNode>(ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.Policies);

            foreach (PolicyNode node in nodes)
            {
                if (node.IsPlaceholder)
                    continue;

                // The type test also skips nodes whose model is null.
                if (node.PolicyModel is PolicyWizardModel)
                    yield return (PolicyWizardModel)node.PolicyModel;
            }
        }

        /// <summary>
        /// Returns log shipping policies for all registered instances.
        /// </summary>
        public static IEnumerable<LogShippingWizardModel> GetAllLogShippingPolicyModels()
        {
            List<PolicyNode> nodes = new List<PolicyNode>(ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.Policies);

            foreach (PolicyNode node in nodes)
            {
                if (node.IsPlaceholder)
                    continue;

                if (node.PolicyModel is LogShippingWizardModel)
                    yield return (LogShippingWizardModel)node.PolicyModel;
            }
        }

        public static int GetPolicyCount()
        {
            return GetPolicyCount(PolicyType.Backup) + GetPolicyCount(PolicyType.LogShip) + GetPolicyCount(PolicyType.Restore);
        }

        /// <summary>
        /// Any type other than Backup or LogShip counts the restore group. Placeholder nodes are
        /// counted too.
        /// </summary>
        public static int GetPolicyCount(PolicyType policyType)
        {
            if (policyType == PolicyType.Backup)
                return ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.Policies.Count;

            if (policyType == PolicyType.LogShip)
                return ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.Policies.Count;

            return ApplicationModel.Instance.RegistrationModel.RestorePolicyGroup.Policies.Count;
        }

        public static int GetCompliantPolicyCount()
        {
            return GetCompliantPolicyCount(PolicyType.Backup) + GetCompliantPolicyCount(PolicyType.LogShip) + GetCompliantPolicyCount(PolicyType.Restore);
        }

        /// <summary>
        /// Warning, JobCancelled, LoginFailure, MissingJob and the failures are skipped. Success and
        /// every other status add one, and a node with no events counts as NotExecuted, which adds one.
        /// </summary>
        public static int GetCompliantPolicyCount(PolicyType policyType)
        {
            int compliant = 0;
            ReadOnlyCollection<PolicyNode> policies = null;
            if (policyType == PolicyType.Backup)
                policies = ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.Policies;
            else if (policyType == PolicyType.LogShip)
                policies = ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.Policies;
            else
                policies = ApplicationModel.Instance.RegistrationModel.RestorePolicyGroup.Policies;
            
            foreach (PolicyNode node in policies)
            {
                // For example, three nodes whose worst statuses are Success, Error and none give a
                // count of 2.
                OperationStatusCode statusCode = node.HasEvent() ? node.GetMostSeriousStatus() : OperationStatusCode.NotExecuted;
                switch (statusCode)
                {
                    case OperationStatusCode.Warning:
                        continue; // Warnings are ok, don't count toward compliance.

                    case OperationStatusCode.JobCancelled:
                        continue; // Job cancellations are ok, don't count toward compliance.

                    case OperationStatusCode.LoginFailure:
                        continue; // Login failures don't count toward compliance.

                    case OperationStatusCode.Success:
                        break;

                    case OperationStatusCode.MissingJob:
                        continue; // Missing jobs don't count toward compliance.

                    case OperationStatusCode.Error:
                    case OperationStatusCode.ERROR_ZERO_BYTE_FILE:
                    case OperationStatusCode.ServiceFailure:
                    case OperationStatusCode.ConnectionFailed:
                    case OperationStatusCode.ValidationFailed:
                        continue; // Failures don't count toward compliance.
                }

                compliant++;
            }

            return compliant;
        }

        public static IPolicyModel GetSelectedPolicyModel()
        {
            // Returns null when the selected node is not a policy node.
            PolicyNode node = ApplicationModel.Instance.SelectedRegistrationNode as PolicyNode;
            if (node != null)
                return node.PolicyModel;

            return null;
        }

        public static void SetSelectedPolicyNode(string policyName)
        {
            ApplicationModel.Instance.ApplicationMode = ApplicationMode.Policies;
            // An unknown name yields null, which clears the selection after the mode has already
            // been switched.
            ApplicationModel.Instance.SelectedRegistrationNode = GetPolicyNode(policyName);
        }

        /// <summary>
        /// LogShip is searched in the log-shipping group and any other type in the restore group. Returns "None" when no
        /// model has a failure later than MinValue.
        /// </summary>
        public static string GetLastFailureTimeString(PolicyType policyType)
        {
            DateTime lastFailure = DateTime.MinValue;
            IPolicyModel failingPolicy = null;
            if (policyType == PolicyType.Backup)
            {
                var backupPolicies = ApplicationModel.Instance.RegistrationModel.BackupPolicyGroup.Policies;
                foreach (var node in backupPolicies)
                {
                    // Only a strictly later time replaces the current one, so on a tie the earlier
                    // node in the group wins.
                    if (node.PolicyModel != null && node.PolicyModel.LastFailureTime > lastFailure)
                    {
                        lastFailure = node.PolicyModel.LastFailureTime;
                        failingPolicy = node.PolicyModel;
                    }
                }
            }
            else
            {
                var logshipPolicies = policyType == PolicyType.LogShip ? ApplicationModel.Instance.RegistrationModel.LogShippingPolicyGroup.Policies : ApplicationModel.Instance.RegistrationModel.RestorePolicyGroup.Policies;
                foreach (var node in logshipPolicies)
                {
                    if (node.PolicyModel != null && node.PolicyModel.LastFailureTime > lastFailure)
                    {
                        lastFailure = node.PolicyModel.LastFailureTime;
                        failingPolicy = node.PolicyModel;
                    }
                }
            }

            if (failingPolicy == null)
                return "None";

            return failingPolicy.LastFailureTimeString;
        }
        #endregion

        #region Policy Helpers

        public static InstanceNode GetRegisteredInstanceNode(PolicyInstanceInfo instance)
        {
            ArgumentHelper.AssertNotNull(instance, "instance");

            // Returns null when no registered instance has that server name.
            return ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instance.SqlServerName);
        }

        public static void SyncPolicyInstanceInfoAuthToken(PolicyInstanceInfo policyInfo)
        {
            // Writes into policyInfo: the registered instance's token, or DefaultIntegrated when
            // the instance is not registered.
            InstanceNode instance = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(policyInfo.SqlServerName);
            if (instance == null)
                policyInfo.AuthToken = SqlServerAuthToken.DefaultIntegrated;
            else
                policyInfo.AuthToken = instance.AuthToken;
        }

        public static SqlServerAuthToken GetInstanceAuthToken(string instanceName)
        {
            InstanceNode instance = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(instanceName);

            if (instance == null)
                return SqlServerAuthToken.DefaultIntegrated;

            return instance.AuthToken;
        }

        public static SqlServerConnectionInfo GetPolicyInstanceInfoConnectionInfo(PolicyInstanceInfo policyInfo)
        {
            // Also updates policyInfo's token, so both the caller's object and the new connection
            // info carry the current registered credentials.
            SyncPolicyInstanceInfoAuthToken(policyInfo);

            SqlServerConnectionInfo connInfo = new SqlServerConnectionInfo(policyInfo.SqlServerName, policyInfo.AuthToken);

            return connInfo;
        }

        public static void FixupPolicyJobStepInfoCommandPath(PolicyJobStepInfo stepInfo)
        {
            // The path is taken from ExistingCommand and written into the new Command. If nothing
            // can be scraped, Command is left unchanged.
            if (stepInfo.KeepExistingCommandPath)
            {
                string executablePath = CliScriptGenerator.ScrapeExecutablePath(stepInfo.ExistingCommand);
                if (!String.IsNullOrEmpty(executablePath))
                    stepInfo.Command = CliScriptGenerator.UpdateExecutablePath(stepInfo.Command, executablePath);
            }
        }
        #endregion
    }
}
