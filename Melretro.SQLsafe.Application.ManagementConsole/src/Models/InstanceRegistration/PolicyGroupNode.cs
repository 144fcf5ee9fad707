namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Melretro.SQLsafe.Shared;
    using Melretro.SQLsafe.Shared.Application.Policy;
    using Indispensable.Threading;
    using Melretro.SQLsafe.Shared.Service.Backup;

    /// <summary>
    /// Describes a newly created policy-group node, which contains policy rules.
    /// </summary>
    public class PolicyGroupNode : RegistrationModelNodeParent, IPolicyNode {
        private readonly string name;
        private readonly PolicyType policyType;
        private readonly ReadOnlySynchronized<PolicyNodeCollection> policies;

        /// <summary>
        /// An empty node used to identify the absense of real policy nodes.
        /// </summary>
        public readonly PolicyNode EmptyNode;

        [NonSerialized()]
        private EventHandler<PropertyChangedEventArgs> ChildChangedEventHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyGroupNode"/> class.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="name">Name of the <see cref="PolicyGroupNode"/>.</param>
        /// <param name="policyType">The type of policy to which this node's children belong.</param>
        public PolicyGroupNode(RegistrationModelNodeParent parentNode, string name, PolicyType policyType)
            : base(parentNode) {
                this.name = name;
                this.policyType = policyType;
                this.policies = new ReadOnlySynchronized<PolicyNodeCollection>(new PolicyNodeCollection(this));
                this.EmptyNode = new PolicyNode(this, Guid.Empty, -1, "No policies exist", policyType);
        }

        /// <summary>
        /// Gets the name of the <see cref="PolicyGroupNode"/>.
        /// </summary>
        public string Name {
            get { return this.name; }
        }

        /// <summary>
        /// The type of policy to which this node's children belong.
        /// </summary>
        public PolicyType PolicyType {
            get { return this.policyType; }
        }

        /// <summary>
        /// Gets the list of <see cref="PolicyNode"/> in this <see cref="PolicyGroupNode"/>.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<PolicyNode> Policies {
            get {
                System.Collections.ObjectModel.ReadOnlyCollection<PolicyNode> nodes;
                lock (this.policies.SyncRoot)
                {
                    nodes = new System.Collections.ObjectModel.ReadOnlyCollection<PolicyNode>(new List<PolicyNode>(this.policies.Value));
                }
                return nodes;
            }
        }

        public event EventHandler<PropertyChangedEventArgs> ChildChanged {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.ChildChangedEventHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this.ChildChangedEventHandler -= value; }
        }

        protected internal void OnChildChanged(object sender, PropertyChangedEventArgs e) {
            if (this.ChildChangedEventHandler != null) {
                this.ChildChangedEventHandler(sender, e);
            }
        }
        /// <summary>
        /// Gets the text used to display the item in the tree view in the management model.
        /// </summary>
        protected override void BuildTextProperty(out string text) {
            text = this.name;
        }

        protected internal override void OnChildAdded(RegistrationModelNode node) {
            node.Changed += this.OnChildChanged;
            base.OnChildAdded(node);

            // The placeholder is dropped once the first real policy arrives; comparing by
            // reference keeps the placeholder's own add from removing itself.
            if (!Object.ReferenceEquals(node, this.EmptyNode)
             && this.policies.Value.Count == 1) {
                this.OnChildRemoved(this.EmptyNode);
            }
        }

        protected internal override void OnChildRemoved(RegistrationModelNode node) {
            node.Changed -= this.OnChildChanged;
            base.OnChildRemoved(node);

            // When the last real policy leaves, the placeholder is put back so the group never
            // shows as empty; removing the placeholder itself does not re-add it.
            if (!Object.ReferenceEquals(node, this.EmptyNode)
             && this.policies.Value.Count == 0) {
                this.OnChildAdded(this.EmptyNode);
            }
        }

        /// <summary>
        /// Returns a string representation of this object's state.
        /// </summary>
        /// <returns>Useful, human readable string describing this instance.</returns>
        public override string ToString() {
            return string.Format("PolicyGroupNode [Name={0}, PolicyType={1}]", this.name, this.policyType);
        }

        public PolicyNode AddPolicy(Guid policyGuid, int policyUID, string name) {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            // The node takes this group's policy type, while the model overload takes the type
            // from the model.
            PolicyNode policyNode = new PolicyNode(this, policyGuid, policyUID, name, this.PolicyType);
            lock (this.policies.SyncRoot)
            {
                this.policies.Value.Add(policyNode);
            }
            return policyNode;
        }

        public PolicyNode AddPolicy(IPolicyModel policyModel) {
            ArgumentHelper.AssertNotNull(policyModel, "policyModel");

            PolicyNode policyNode = new PolicyNode(this, policyModel.PolicyGuid, policyModel.PolicyUID, policyModel.Name, policyModel.PolicyType);
            policyNode.PolicyModel = policyModel;
            lock (this.policies.SyncRoot)
            {
                this.policies.Value.Add(policyNode);
            }
            return policyNode;
        }

        /// <summary>
        /// Removes every <see cref="PolicyNode"/> from this <see cref="PolicyGroupNode"/>.
        /// </summary>
        internal void ClearPolicies() {
            // Iterates a copy because each Remove changes the collection through the child-removed
            // path.
            foreach (PolicyNode node in new List<PolicyNode>(this.policies.Value)) {
                node.Remove();
            }
        }

        public bool HasPolicy(Guid policyGuid) {
            // Up to five attempts with a 10 ms pause each, so a concurrent change costs at most
            // about 50 ms before giving up and reporting false.
            for (int i = 0; i < 5; i++) {
                try {
                    return this.policies.Value.Contains(policyGuid);
                }
                catch (Exception) {
                    // avoid failing due to synchronization issues A collision while enumerating the list
                    // could occur occassionally reported as Index out if range errors or
                    // object is currentl in use: it maybe being used in another thread
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
            }
            return false;
        }

        public bool HasPolicy(string policyName) {
            for (int i = 0; i < 5; i++) {
                try {
                    // The list is copied first so the name lookup runs over a snapshot rather than
                    // the live collection.
                    var p = new List<PolicyNode>(this.policies.Value);
                    return ListHelper.Exists<PolicyNode>(p, node => node.Name.Equals(policyName, StringComparison.CurrentCultureIgnoreCase));
                }
                catch (Exception) {
                    // avoid failing due to synchronization issues A collision while enumerating the list
                    // could occur occassionally reported as Index out if range errors or
                    // object is currentl in use: it maybe being used in another thread
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
            }
            return false;
        }

        public PolicyNode GetPolicy(Guid policyGuid) {
            for (int i = 0; i < 5; i++) {
                try {
                    // Contains and the indexer are two separate reads; a removal between them
                    // throws, which the retry loop absorbs.
                    return this.policies.Value.Contains(policyGuid) ? this.policies.Value[policyGuid] : null;
                }
                catch (Exception) {
                    // avoid failing due to synchronization issues A collision while enumerating the list 
                    // could occur occassionally reported as Index out if range errors or 
                    // object is currentl in use: it maybe being used in another thread
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Name matching ignores case under the current culture, so "Nightly" and "NIGHTLY" find
        /// the same node; the first match wins.
        /// </summary>
        public PolicyNode GetPolicy(string policyName) {
            for (int i = 0; i < 5; i++) {
                try {
                    var p = new List<PolicyNode>(this.policies.Value);
                    return ListHelper.Find<PolicyNode>(p, node => node.Name.Equals(policyName, StringComparison.CurrentCultureIgnoreCase));
                }
                catch (Exception) {
                    // avoid failing due to synchronization issues A collision while enumerating the list 
                    // could occur occassionally reported as Index out if range errors or 
                    // object is currentl in use: it maybe being used in another thread
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Unknown policies are ignored, so nothing is refreshed or raised for a policy not in this
        /// group.
        /// </summary>
        public void FlagPolicyChanged(IPolicyModel policyModel) {
            PolicyNode policyNode = this.GetPolicy(policyModel.PolicyGuid);
            if (policyNode == null)
                return;

            //When policy is changed, refresh Policy node and other related nodes under Policy node!
            PolicyRegistrationHelper.RefreshPolicyStatusAsync();
            PolicyRegistrationHelper.UpdatePolicyJobStatusAsync(policyNode, false, null);

            // "*" marks every property of the node, and then of the group, as changed.
            policyNode.OnChanged("*");
            this.OnChanged("*");
        }


        /// <summary>
        /// A group with no policies counts as enabled; with policies, it is enabled only if at
        /// least one has a loaded model that is enabled.
        /// </summary>
        public bool IsEnabled() {
            // This locks the collection object itself rather than the SyncRoot used by AddPolicy
            // and Policies.
            lock (this.policies.Value) {
                List<PolicyNode> policyNodeList = new List<PolicyNode>(this.policies.Value);

                if (policyNodeList.Count > 0) {
                    foreach (PolicyNode n in policyNodeList) {
                        if ((n.PolicyModel != null && n.PolicyModel.Enabled)
                            || (n.PolicyModel != null && n.PolicyModel.Enabled)) {
                            return true;
                        }
                    }
                    return false;
                }
            }
            return true;
        }

        public bool HasEvent() {
            foreach (PolicyNode node in new List<PolicyNode>(this.policies.Value)) {
                IPolicyStatusManager policy = node.PolicyModel;
                if (policy != null && policy.HasEvent()) {
                    return true;
                }
            }
            return false;
        }

        public bool HasEvent(OperationStatusCode code) {
            foreach (PolicyNode node in new List<PolicyNode>(this.policies.Value)) {
                IPolicyStatusManager policy = node.PolicyModel;
                if (policy != null && policy.HasEvent(code)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lower rank means more serious; starting at 1000 lets any ranked code replace the
        /// default, and with no loaded models the result stays ExecutedSuccess.
        /// </summary>
        public OperationStatusCode GetMostSeriousStatus() {
            int importance = 1000;
            OperationStatusCode worstCode = OperationStatusCode.ExecutedSuccess;

            foreach (PolicyNode node in new List<PolicyNode>(this.policies.Value)) {
                IPolicyStatusManager policy = node.PolicyModel;
                if (policy == null) {
                    continue;
                }
                OperationStatusCode code = policy.GetMostSeriousStatus();
                int rank = OperationStatus.RankOperationStatusCode(code);
                // Strictly greater, so on a tie the first policy met keeps its code.
                if (importance > rank) {
                    importance = rank;
                    worstCode = code;
                }
            }

            return worstCode;
        }

        /// <summary>
        /// Deferred iterator: the node snapshot is taken when enumeration starts, not when this
        /// method is called.
        /// </summary>
        public IEnumerable<IPolicyEventDatabase> GetEventDatabases(OperationStatusCode code) {
            foreach (PolicyNode node in new List<PolicyNode>(this.policies.Value)) {
                IPolicyStatusManager policy = node.PolicyModel;
                if (policy == null) {
                    continue;
                }
                foreach (IPolicyEventDatabase database in policy.GetEventDatabases(code)) {
                    yield return database;
                }
            }
        }

        #region Related Types
        private sealed class PolicyNodeCollection : RegistrationModelNodeCollection<PolicyNode, PolicyGroupNode, Guid> {
            public PolicyNodeCollection(RegistrationModelNodeParent owner)
                : base(owner) {
            }

            protected override void ClearItems() {
                base.ClearItems();
            }

            protected override void RemoveItem(int index) {
                base.RemoveItem(index);
            }

            /// <summary>
            /// Policies are keyed by their Guid, so two nodes with the same Guid cannot coexist in
            /// one group.
            /// </summary>
            protected override Guid GetKeyForItem(PolicyNode item) {
                return item.PolicyGuid;
            }
        }
        #endregion
    }
}
