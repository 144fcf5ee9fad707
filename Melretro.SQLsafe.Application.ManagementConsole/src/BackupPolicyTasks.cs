/*
 * Defines policy tasks that each carry out one primary step and then report success through a
 * post-condition check, both overriding members of PolicyTask. AgentUpgradeTask prompts once per
 * instance whose SQL Server is still undecided and records an authorization for each SQL Server in
 * the settings passed by reference, setting Abort when the user declines. CreateJobTask and
 * UpdateJobTask write the meta, step and schedule parts of one job and then confirm that each
 * exists. DeleteJobTask removes a job, and DeletePolicyTask removes a policy from the registration
 * model by its GUID.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using System;
    using System.Collections.Generic;
    using Melretro.SQLsafe.Application.ManagementConsole.Models;
    using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
    using Melretro.SQLsafe.Shared.Application.Policy;
    using System.Security;
    using Melretro.SQLsafe.Shared.Service.Backup;
    using Melretro.SQLsafe.Shared;
    using Melretro.SQLsafe.Shared.Licensing;
    using System.Windows.Forms;
    using System.Security.Principal;


    /// <summary>
    /// Compares the assembly version of the agent running on a set of machines against
    /// the known version.  If they don't match, it prompts the user to upgrade each that
    /// is obsolete.
    /// </summary>
    public class AgentUpgradeTask : PolicyTask {
        /// <summary>
        /// A private copy of the constructor's list, so later changes to the caller's list do not
        /// change which instances are checked.
        /// </summary>
        private readonly List<PolicyInstanceInfo> instances;
        /// <summary>
        /// False until a run reaches the end of ExecutePrimaryTask, including a run that was
        /// canceled partway; a run that returns early on Abort leaves it unchanged.
        /// </summary>
        private bool agentsTested;

        public AgentUpgradeTask(IList<PolicyInstanceInfo> instances)
            : base(null, string.Empty) {
            Name = "Check Backup Agent versions";
            this.instances = new List<PolicyInstanceInfo>();
            alwaysAuthorized = true;

            this.instances.AddRange(instances);
        }

        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings) {
            if (settings.Abort) {
                return;
            }

            agentsTested = false;
            Dictionary<string, Boolean> tested = new Dictionary<string, bool>();

            foreach (PolicyInstanceInfo info in instances) {
                UpdateState(State, "Validating version of backup agent on " + info.ServerName);
                // Once authorizations are initialized, any SQL Server that already has a decision
                // other than Unknown is skipped, so a rerun prompts only for undecided servers.
                if (settings.AuthorizationsInitialized && settings.GetSqlServerTaskAuthorization(info.SqlServerName) != PolicyTaskAuthType.Unknown)
                    continue;
                if (tested.ContainsKey(info.ServerName)) {
                    settings.SetSqlServerTaskAuthorization(info.SqlServerName, PolicyTaskAuthType.SkipRequested);
                    continue;
                }
                InstanceNode instanceNode = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(info.SqlServerName);
                // An instance not found in the registration model is authorized without prompting.
                if (instanceNode == null) {
                    settings.SetSqlServerTaskAuthorization(info.SqlServerName, PolicyTaskAuthType.Authorized);
                    continue;
                }
                PolicyPromptResult result = OnAgentUpgradeRequest(info.ServerName, info.LicenseRequired, instanceNode);
                if (result != PolicyPromptResult.Ok) {
                    // Any answer other than Ok marks every instance in the list as Canceled,
                    // overwriting those authorized earlier in this loop, and the loop stops.
                    SetAuthorizations(ref settings, PolicyTaskAuthType.Canceled);
                    settings.Abort = true;
                    break;
                }
                else {
                    settings.SetSqlServerTaskAuthorization(info.SqlServerName, PolicyTaskAuthType.Authorized);
                }
            }

            // Set even after a cancel, so a later run skips servers that are already marked
            // Canceled or Authorized.
            settings.AuthorizationsInitialized = true;

            agentsTested = true;
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings) {
            return agentsTested;
        }

        private void SetAuthorizations(ref PolicyTaskSettings settings, PolicyTaskAuthType authType) {
            foreach (PolicyInstanceInfo info in instances) {
                settings.SetSqlServerTaskAuthorization(info.SqlServerName, authType);
            }
        }
    }

    /// <summary>
    /// Writes the meta, step and schedule parts of one job to a single SQL Server, in that order,
    /// and records each part's resulting job info in the model.
    /// </summary>
    public class CreateJobTask : PolicyTask {
        private PolicyJobInfo parentJob;
        protected List<PolicyJobPart> jobInfoItems;

        public CreateJobTask(IPolicyModel model, PolicyJobInfo jobInfo)
            : base(model, jobInfo.InstanceInfo.SqlServerName) {

            // For a backup, the operation type's enum name is lowercased, so the task name reads
            // "Create <type> backup job on <server>"; any other operation type gives "Create
            // restore job on <server>".
            string extra = (jobInfo.OperationType == PolicyOperationType.Backup)
                         ? jobInfo.BackupOperationType.ToString().ToLower() + " backup"
                         : "restore";
            Name = string.Format("Create {0} job on {1}", extra, jobInfo.InstanceInfo.SqlServerName);
            jobInfoItems = new List<PolicyJobPart>();
            parentJob = jobInfo;
            jobInfoItems.Add(jobInfo.Meta);
            jobInfoItems.Add(jobInfo.Step);
            jobInfoItems.Add(jobInfo.Schedule);

            this.RequiresCurrentAgent = true;
        }

        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings) {
            // The edition check runs only when the instance is registered. An edition that does
            // not support policies stops the task before any part is written, but an Unknown
            // product type does not block it.
            InstanceNode instanceNode = base.GetRegisteredInstanceNode();
            if (instanceNode != null) {
                SqlSafeLicenseToken license = instanceNode.AgentLicense;
                if (!license.IsSupportedByPolicies && license.ProductType != SQLsafeProductType.Unknown) {
                    settings.LastErrorMessage = string.Format("SQLsafe {0} Edition does not support policies.", license.ProductType);
                    return;
                }
            }

            foreach (PolicyJobPart jobPart in jobInfoItems) {
                // If the user refuses to overwrite a modified job, the loop stops. Parts already
                // written keep their changes, and later parts are neither written nor recorded.
                if (jobPart.ExistenceType == PolicyJobExistenceType.ExistsWasModified
                    && !OnPromptUser(string.Format("A job with the name \"{0}\" already exists on {1}.  Do you wish to overwrite?", jobPart.JobName, jobPart.InstanceInfo.SqlServerName), false)) {
                    settings.LastErrorMessage = "Job of same name already exists.";
                    break;
                }

                // Existing parts are updated and newly created ones are saved. Any other existence
                // type is left untouched but still recorded below.
                if (jobPart.ExistenceType == PolicyJobExistenceType.ExistsWasUnmodified
                    || jobPart.ExistenceType == PolicyJobExistenceType.ExistsWasModified) {
                    jobPart.Update();
                }
                else if (jobPart.ExistenceType == PolicyJobExistenceType.NoExistsWasCreated) {
                    jobPart.Save();
                }

                // Record job info
                model.AddJobStatus(jobPart.GetSqlServerJobInfo());
            }
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings) {
            bool jobPartsAreGood = true;

            // Every part is checked without stopping early, and a single part that does not report
            // Exists fails the whole task.
            foreach (PolicyJobPart jobPart in this.jobInfoItems) {
                if (jobPart.CheckExistence() != PolicyJobExistenceType.Exists) {
                    jobPartsAreGood = false;
                }
            }

            return jobPartsAreGood;
        }
    }

    /// <summary>
    /// Behaves exactly like CreateJobTask. Only the task name differs, replacing the name set by
    /// the base constructor.
    /// </summary>
    public class UpdateJobTask : CreateJobTask {
        public UpdateJobTask(IPolicyModel model, PolicyJobInfo jobInfo)
            : base(model, jobInfo) {
            string extra;
            if (jobInfo.OperationType == PolicyOperationType.Backup) {
                extra = jobInfo.BackupOperationType.ToString().ToLower() + " backup";
            }
            else {
                extra = "restore";
            }
            Name = String.Format("Update {0} job on {1}",
                extra, jobInfo.InstanceInfo.SqlServerName);
        }
    }

    /// <summary>
    /// Deletes a job through the parent of its meta part.
    /// </summary>
    public class DeleteJobTask : PolicyTask {
        private readonly PolicyJobMetaInfo jobInfo;

        public DeleteJobTask(IPolicyModel model, PolicyJobInfo jobInfo)
            : base(model, jobInfo.InstanceInfo.SqlServerName) {
            string extra;
            if (jobInfo.OperationType == PolicyOperationType.Backup) {
                extra = jobInfo.BackupOperationType.ToString().ToLower() + " backup";
            }
            else {
                extra = "restore";
            }
            Name = String.Format("Delete {0} job on {1}",
                extra, jobInfo.InstanceInfo.SqlServerName);

            this.jobInfo = jobInfo.Meta;
            this.RequiresCurrentAgent = false;
        }

        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings) {
            // NoExistsWasCreated serves here as the sign that the job is absent, so the delete
            // runs only when the check reports anything else.
            if (jobInfo.CheckExistence() != PolicyJobExistenceType.NoExistsWasCreated) {
                jobInfo.Parent.Delete();
            }
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings) {
            // Succeeds only when the existence check reports the job as absent.
            return jobInfo.CheckExistence() == PolicyJobExistenceType.NoExistsWasCreated;
        }
    }


    public class DeletePolicyTask : PolicyTask {
        public DeletePolicyTask(IPolicyModel policyModel)
            : base(policyModel, String.Empty) {
            Name = "Delete policy from repository.";
            alwaysAuthorized = true;
        }

        protected override void ExecutePrimaryTask(ref PolicyTaskSettings settings) {
            // A null node means the policy is already absent, so nothing is deleted and the
            // post-condition still holds.
            PolicyNode policyNode = ApplicationModel.Instance.RegistrationModel.GetPolicy(model.PolicyGuid);

            if (policyNode != null) {
                policyNode.DeletePolicy();
            }
        }

        protected override bool IsPostConditionTrue(PolicyTaskSettings settings) {
            return !ApplicationModel.Instance.RegistrationModel.HasPolicy(model.PolicyGuid);
        }
    }
}
