using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Indispensable.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    /// <summary>
    /// Describes a node in our object model for policy execution.
    /// The node can be in any node type and contain anything, even invalid, if the policy node
    /// type is invalid.
    /// </summary>
    public class PolicyNode: RegistrationModelNodeParent, INodeStatusKeeper, IPolicyNode
    {
        /// <summary>
        /// The ID of this policy
        /// </summary>
        private readonly Synchronized<int> policyId;

        /// <summary>
        /// The type of this policy
        /// </summary>
        private readonly PolicyType policyType;

        /// <summary>
        /// The GUID of this policy.
        /// </summary>
        private readonly Guid policyGuid;

        /// <summary>
        /// The network UID of this policy
        /// </summary>
        private readonly int policyUID;

        /// <summary>
        /// Policy name.
        /// </summary>
        private readonly Synchronized<string> name;

        /// <summary>
        /// When the details (name, status) of this policy were last modified.
        /// This persists between sessions.
        /// Effectively, this a sort of serial number.
        /// </summary>
        private readonly Synchronized<DateTime> lastModified;

        /// <summary>
        /// Describes the status of this node.
        /// We have this here because otherwise data services would have to create a node
        /// for any request remotely made about the state of the node.  Because this derives
        /// from IStatusKeeper, all it needs is to have it's status changed.
        /// This is in addition to the summary status slot the base node class has.
        /// </summary>
        private readonly ReadOnlySynchronized<RequestStatus> nodeStatus;

        /// <summary>
        /// If true, the policy's details need to be updated on the repository.
        /// We could have this occur on exit/regular intervals but it's very flexable
        /// to have it as a request status.
        /// </summary>
        private readonly ReadOnlySynchronized<RequestStatus> outOfSyncStatus;

        /// <summary>
        /// Record of the last time notifications for this policy were read to display the
        /// toolstrip.
        /// </summary>
        private readonly ReadOnlySynchronized<RequestStatus> notificationStatus;

        /// <summary>
        /// The model of the policy being tracked.
        /// Some PolicyNodes expose a PolicyModel, some don't.
        /// </summary>
        private readonly Synchronized<IPolicyModel> policyModel;

        /// <summary>
        /// Constructs a Policy node model.
        /// </summary>
        /// <param name="parentNode">Node parent to assign</param>
        /// <param name="policyGuid">The GUID of the policy we will represent.</param>
        /// <param name="policyUID">The network UID of the policy we will represent.</param>
        /// <param name="name">The policy's name.</param>
        /// <param name="policyType">Type of policy we represent.</param>
        public PolicyNode(RegistrationModelNodeParent parentNode, Guid policyGuid, int policyUID, string name, PolicyType policyType)
            : base(parentNode)
        {
            // -1 marks "no policy object yet"; valid policy IDs are positive, so callers can test
            // for a real ID with a sign check.
            this.policyId = new Synchronized<int>(-1);
            this.policyType = policyType;
            this.policyGuid = policyGuid;
            this.policyUID = policyUID;
            this.name = new Synchronized<string>(name);
            // MinValue stands for "never modified", so any real timestamp compares later than it.
            this.lastModified = new Synchronized<DateTime>(DateTime.MinValue);
            // Each status slot is created once with this node as owner and never replaced; only
            // its inner state changes, which is why the holders are read-only.
            this.nodeStatus = new ReadOnlySynchronized<RequestStatus>(new RequestStatus(this, "NodeStatus"));
            this.outOfSyncStatus = new ReadOnlySynchronized<RequestStatus>(new RequestStatus(this, "SyncStatus"));
            this.notificationStatus = new ReadOnlySynchronized<RequestStatus>(new RequestStatus(this, "NotificationStatus"));
            // Starts with no model; the members below treat a null model as enabled, event-free
            // and successful.
            this.policyModel = new Synchronized<IPolicyModel>();
        }

        #region IPolicyNode implementation

        /// <summary>
        /// Name of the policy
        /// </summary>
        public string Name
        {
            get { return this.name.Value; }
            set
            {
                // An empty or null name is rejected before listeners are asked, so a cancelled
                // change never sees an invalid value.
                ArgumentHelper.AssertNotNullOrEmpty(value, "Name");
                // Listeners may veto the change; on cancel neither the value nor the Changed
                // notification is touched.
                Indispensable.BeforePropertyChangeEventArgs args = OnBeforeChanged("Name", this.name.Value, value);
                if (!args.Cancel)
                {
                    this.name.Value = value;
                    OnChanged("Name");
                }
            }
        }

        /// <summary>
        /// Type of the policy.
        /// This is established on policy construction and neither a part of
        /// the policy's life nor necessarily useful after instantiation, but
        /// is exposed for components that wish to know the implementation type
        /// of what we're working on.
        /// </summary>
        public PolicyType PolicyType
        {
            get { return policyType; }
        }

        /// <summary>
        /// The GUID of the policy associated with this node.
        /// </summary>
        internal Guid PolicyGuid
        {
            get { return policyGuid; }
        }

        /// <summary>
        /// The network UID of the policy associated with this node.
        /// </summary>
        internal int PolicyUID
        {
            get { return policyUID; }
        }

        /// <summary>
        /// The unique ID of the software-defined policy associated with this node.
        /// </summary>
        /// <value>
        /// An integer.  Valid policy IDs are positive.
        /// If not set, this value will be -1.  This indicates that there is no corresponding policy object.
        /// </value>
        public int PolicyId
        {
            get { return policyId.Value; }
            set
            {
                // Unlike Name, no range check is made here, so -1 or any other value can be set
                // back.
                Indispensable.BeforePropertyChangeEventArgs args = OnBeforeChanged("PolicyId", this.policyId.Value, value);
                if (!args.Cancel)
                {
                    this.policyId.Value = value;
                    OnChanged("PolicyId");
                }
            }
        }

        /// <summary>
        /// When the details (name, status) of this policy were last modified.
        /// This persists between sessions.
        /// Effectively, this a sort of serial number.
        /// </summary>
        public DateTime LastModified
        {
            get { return this.lastModified.Value; }
            set
            {
                Indispensable.BeforePropertyChangeEventArgs args = OnBeforeChanged("LastModified", this.lastModified.Value, value);
                if (!args.Cancel)
                {
                    this.lastModified.Value = value;
                    OnChanged("LastModified");
                }
            }
        }

        /// <summary>
        /// Track out of sync state
        /// </summary>
        public RequestStatus OutOfSyncStatus
        {
            get { return this.outOfSyncStatus.Value; }
        }

        /// <summary>
        /// Track when we last got notifications for this policy.
        /// </summary>
        public RequestStatus NotificationStatus
        {
            get { return this.notificationStatus.Value; }
        }

        /// <summary>
        /// The model that tracks this policy's configuration.
        /// Setting this replaces the existing model; it may not be set to null.
        /// </summary>
        public IPolicyModel PolicyModel
        {
            get { return this.policyModel.Value; }
            set
            {
                // Null is refused, so once a model is set the node can never return to the "no
                // model" state through this setter.
                ArgumentHelper.AssertNotNull(value, "PolicyModel");
                Indispensable.BeforePropertyChangeEventArgs args = OnBeforeChanged("PolicyModel", this.policyModel.Value, value);
                if (!args.Cancel)
                {
                    this.policyModel.Value = value;
                    OnChanged("PolicyModel");
                }
            }
        }

        #endregion IPolicyNode implementation

        /// <summary>
        /// True if this is a placeholder node only, and doesn't have a real policy behind it.
        /// </summary>
        public bool IsPlaceholder
        {
            get
            {
                // An empty GUID is the only marker of a placeholder; such nodes still compare
                // equal to each other when their policy types match.
                return this.policyGuid == Guid.Empty;
            }
        }

        /// <summary>
        /// Returns true if the load of the policy we're representing failed.
        /// </summary>
        public bool LoadFailed
        {
            // Reads the per-node status, not the summary status kept by the base class.
            get { return NodeStatus.RequestState == RequestState.Failure; }
        }

        #region Custom text property builder

        /// <summary>
        /// Custom builder for the text property for policies.
        /// </summary>
        /// <param name="text"></param>
        protected override void BuildTextProperty(out string text)
        {
            // The display text is the name alone, so renaming through Name changes what the tree
            // shows.
            text = this.name.Value;
        }
        #endregion

        #region Equals+hashing+printing overrides
        /// <summary>
        /// Equality uses only type and GUID, which never change after construction, so renames or
        /// ID changes keep a node stable in hash sets and dictionaries.
        /// </summary>
        public override bool Equals(object obj)
        {
            PolicyNode pn = obj as PolicyNode;

            if (pn != null)
            {
                return pn.policyType.Equals(policyType) && pn.policyGuid.Equals(policyGuid);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Must hash the same two fields that Equals compares, or equal nodes would land in
            // different buckets.
            return ArgumentHelper.GetHashCode(policyType, policyGuid);
        }

        public override string ToString()
        {
            return string.Format(
                @"PolicyNode [Name={0}, PolicyType={1}, PolicyGuid={2}]",
                this.name.Value, this.policyType, this.policyGuid);
        }

        #endregion

        /// <summary>
        /// Delete the policy represented by this object.
        /// </summary>
        /// <remarks>
        /// Our caller is responsible for informing the UI of this change however it may normally do.
        /// </remarks>
        public void DeletePolicy()
        {
            PolicyRegistrationHelper.DeletePolicy(this);
        }

        public RequestStatus NodeStatus
        {
            get { return this.nodeStatus.Value; }
        }

        public bool IsEnabled()
        {
            var policyModel = this.policyModel.Value;
            // With no model loaded, the node is shown as enabled rather than disabled.
            return policyModel == null || policyModel.Enabled;
        }

        public bool HasEvent()
        {
            var policyModel = this.policyModel.Value;
            // The cast assumes every model assigned here also implements IPolicyStatusManager; one
            // that does not throws InvalidCastException.
            return policyModel != null && ((IPolicyStatusManager)policyModel).HasEvent();
        }

        public bool HasEvent(OperationStatusCode code)
        {
            var policyModel = this.policyModel.Value;
            return policyModel != null && ((IPolicyStatusManager)policyModel).HasEvent(code);
        }

        public OperationStatusCode GetMostSeriousStatus()
        {
            var policyModel = this.policyModel.Value;
            // No model means no recorded events, so Success is reported.
            return policyModel == null? OperationStatusCode.Success: policyModel.GetMostSeriousStatus();
        }

        public IEnumerable<IPolicyEventDatabase> GetEventDatabases(OperationStatusCode code)
        {
            var policyModel = this.policyModel.Value;
            // An empty array is returned instead of null so callers can enumerate without a check.
            return policyModel == null ? new EventInfo[] { } : policyModel.GetEventDatabases(code);
        }
    }
}
