#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Indispensable;
using Indispensable.Threading;
using Melretro.SQLsafe.Shared;

#endregion

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	#region InstanceGroupNode

    /// <summary>
    /// A group in the registration tree. It holds nested groups and server instances, and its
    /// parent is either the model or another group.
    /// </summary>
    public sealed class InstanceGroupNode : RegistrationModelNodeParent
	{
        #region Constructor

        /// <summary>
        /// Shared setup for both public constructors. Each of them then replaces the default group
        /// name with the given name.
        /// </summary>
        private InstanceGroupNode(RegistrationModelNodeParent parentNode)
            : base(parentNode)
        {
            this.instanceGroups = new ReadOnlySynchronized<InstanceGroupNodeCollection>(new InstanceGroupNodeCollection(this));
            this.instances = new ReadOnlySynchronized<InstanceNodeCollection>(new InstanceNodeCollection(this));
            this.syncRoot = new SynchronizationFacade(this);
        }

        internal InstanceGroupNode(RegistrationModel parentNode, string name)
            : this((RegistrationModelNodeParent)parentNode)
        {
            this.name = new Synchronized<string>(name);
        }

        internal InstanceGroupNode(InstanceGroupNode parentNode, string name)
            : this((RegistrationModelNodeParent)parentNode)
        {
            this.name = new Synchronized<string>(name);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns the objects used for synchronization.
        /// </summary>
        public SynchronizationFacade SyncRoot
        {
            get { return syncRoot; }
        }

        /// <summary>
        /// Returns the name of the InstaneGroup.
        /// </summary>
        public string Name
        {
            get { return this.name.Value; }
            set
            {
                // The group name must be non-null and non-empty.
                ArgumentHelper.AssertNotNullOrEmpty(value, "Name");
                BeforePropertyChangeEventArgs args = this.OnBeforeChanged("Name", this.name.Value, value);
                if (!args.Cancel)
                {
                    // When the parent is a group, its collection is re-keyed before the new name
                    // is stored. Groups directly under the model are not re-keyed here.
                    if (this.ParentNode is InstanceGroupNode)
                        ((InstanceGroupNode)this.ParentNode).ChangeInstanceGroupNameInternal(this, value);

                    this.name.Value = value;
                    this.OnChanged("Name");
                }
            }
        }

        /// <summary>
        /// Returns a collection of the InstanceGroups.
        /// </summary>
        public ReadOnlyCollection<InstanceGroupNode> InstanceGroups
        {
            // Returns a copied array, so later changes to the groups do not show through this
            // collection.
            get { return new ReadOnlyCollection<InstanceGroupNode>(this.instanceGroups.Value.ToArray()); }
        }

        /// <summary>
        /// Returns a collection of the Instances.
        /// </summary>
        public ReadOnlyCollection<InstanceNode> Instances
        {
            get { return new ReadOnlyCollection<InstanceNode>(this.instances.Value.ToArray()); }
        }

        /// <summary>
        /// Gets the text to display to users.
        /// </summary>
        protected override void BuildTextProperty(out string text)
        {
            text = this.name.Value;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Internal wrapper so the parent can re-key a child group when its name changes.
        /// </summary>
        internal void ChangeInstanceGroupNameInternal(InstanceGroupNode group, string name)
        {
            // This causes the key to be changed in the collection.
            this.instanceGroups.Value.ChangeItemKey(group, name);
        }
        #endregion

        #region InstanceGroup Methods

        /// <summary>
        /// Adds an InstanceGroup to this group.
        /// </summary>
        /// <param name="name">The name of the InstanceGroup.</param>
        /// <returns>The InstanceGroup node that was added, or the existing one.</returns>
        public InstanceGroupNode AddInstanceGroup(string name)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            // The lock is held across the check and the add, so two callers with the same name get
            // one node. Monitor locks are reentrant, so the nested locks taken by the inner calls
            // do not block.
            lock (this.instanceGroups.SyncRoot)
            {
                if (!this.HasInstanceGroup(name)) // case-insensitive
                {
                    InstanceGroupNode node = new InstanceGroupNode(this, name);
                    lock (this.instanceGroups.SyncRoot)
                        this.instanceGroups.Value.Add(node);
                    return node;
                }

                // An existing group with this name is returned instead of adding a duplicate.
                return this.GetInstanceGroup(name);
            }
        }

        /// <summary>
        /// Returns a value indicating whether there exists an InstanceGroup with the given SQL Server instance name.
        /// </summary>
        /// <param name="name">The name of the InstanceGroup to search for (case-insensitive).</param>
        /// <returns><c>true</c> if the InstanceGroup exists, otherwise <c>false</c>.</returns>
        public bool HasInstanceGroup(string name)
        {
            lock (this.instanceGroups.SyncRoot)
                return this.instanceGroups.Value.Contains(name);
        }

        /// <summary>
        /// Gets the InstanceGroup node of a given instance name.
        /// </summary>
        /// <param name="name">The name of the InstanceGroup to search for (case-insensitive).</param>
        /// <returns>The <see cref="InstanceGroupNode"/> node.</returns>
        public InstanceGroupNode GetInstanceGroup(string name)
        {
            lock (this.instanceGroups.SyncRoot)
            {
                InstanceGroupNodeCollection coll = this.instanceGroups.Value;
                return coll.Contains(name) ? coll[name] : null;
            }
        }
        #endregion

        #region Instance Methods

        /// <summary>
        /// Adds a Instance to this group.
        /// </summary>
        /// <param name="sqlServerName">The SQL Server instance name.</param>
        /// <param name="networkName">The name of the host machine for the instance of SQL Server.</param>
        /// <remarks>
        /// This creates and adds a new <see cref="InstanceNode"/>.
        /// </remarks>
        /// <returns>
        /// The <see cref="InstanceNode"/> node that was added, or the existing one.
        /// </returns>
        public InstanceNode AddInstance(string sqlServerName, string networkName)
        {
            return this.AddInstance(sqlServerName, networkName, SqlServerVersion.Unknown);
        }

        /// <summary>
        /// Adds a Instance to this group.
        /// </summary>
        /// <param name="sqlServerName">The SQL Server instance name.</param>
        /// <param name="networkName">The name of the host machine for the instance of SQL Server.</param>
        /// <param name="version">The version of the instance.</param>
        /// <remarks>
        /// This creates and adds a new <see cref="InstanceNode"/>.
        /// </remarks>
        /// <returns>
        /// The <see cref="InstanceNode"/> node that was added, or the existing one.
        /// </returns>
        public InstanceNode AddInstance(string sqlServerName, string networkName, SqlServerVersion version)
        {
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");

            lock (this.instances.SyncRoot)
            {
                // Normalize the SQL Server instance name before processing.
                sqlServerName = SqlServerHelper.NormalizeSqlServerInstanceName(sqlServerName, false);

                // The lookup spans the whole model, so an instance lives in only one group. If it
                // is found in another group, it is removed there and a fresh node is created here.
                InstanceNode instance = this.Model.GetInstanceByName(sqlServerName);
                if (instance != null)
                    if (instance.ParentNode == this)
                        return instance;
                    else // try to move it
                        instance.Remove();

                InstanceNode node = new InstanceNode(this, sqlServerName, networkName, version);
                this.instances.Value.Add(node);
                return node;
            }
        }

        /// <summary>
        /// Returns a value indicating whether there exists an Instance with the given SQL Server instance name.
        /// </summary>
        /// <param name="sqlServerName">The SQL Server instance name to search for (case-insensitive).</param>
        /// <returns><c>true</c> if the Instance exists, otherwise <c>false</c>.</returns>
        public bool HasInstance(string sqlServerName)
        {
            lock (this.instances.SyncRoot)
                return this.instances.Value.Contains(sqlServerName);
        }

        /// <summary>
        /// Gets the Instance of a given SQL Server instance name.
        /// </summary>
        /// <param name="sqlServerName">The SQL Server instance name to search for (case-insensitive).</param>
        /// <returns>The <see cref="InstanceNode"/> node.</returns>
        public InstanceNode GetInstance(string sqlServerName)
        {
            lock (this.instances.SyncRoot)
            {
                InstanceNodeCollection coll = this.instances.Value;
                return coll.Contains(sqlServerName) ? coll[sqlServerName] : null;
            }
        }
        #endregion

        #region Object Formatting

        /// <summary>
        /// Indicates whether the current System.Object is equal to another System.Object.
        /// </summary>
        /// <param name="obj">An System.Object to compare with this instance.</param>
        /// <returns>true if the current System.Object is equal to the other System.Object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            InstanceGroupNode test = obj as InstanceGroupNode;
            // Identity is a per-object Guid, so two groups with the same name are never equal.
            if (test != null)
                return this.id.Equals(test.id);

            return false;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A System.Int32 that is the hash code for this System.Object.</returns>
        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Return a string that describes the node.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("[InstanceGroupNode] Name: {0}", this.name.Value);
        }
        #endregion

        #region Declarations

        private readonly Guid id = Guid.NewGuid();
        private readonly Synchronized<string> name = new Synchronized<string>("New Instance Group");

        private readonly ReadOnlySynchronized<InstanceGroupNodeCollection> instanceGroups;
        private readonly ReadOnlySynchronized<InstanceNodeCollection> instances;

        private readonly SynchronizationFacade syncRoot;

        #endregion

        #region SynchronizationFacade

        /// <summary>
        /// Used to synchronize collections of the node.
        /// </summary>
        public sealed class SynchronizationFacade
        {
            #region Declarations

            private readonly InstanceGroupNode instanceGroupNode;

            #endregion

            internal SynchronizationFacade(InstanceGroupNode instanceGroupNode)
            {
                this.instanceGroupNode = instanceGroupNode;
            }

            #region Properties

            /// <summary>
            /// Returns the object used to synchronize all InstanceGroup access.
            /// </summary>
            public object InstanceGroups
            {
                get { return this.instanceGroupNode.instanceGroups.SyncRoot; }
            }

            /// <summary>
            /// Returns the object used to synchronize all Instance access.
            /// </summary>
            public object Instances
            {
                get { return this.instanceGroupNode.instances.SyncRoot; }
            }
            #endregion
        }
        #endregion

        #region Collections

        private sealed class InstanceGroupNodeCollection : RegistrationModelNodeCollection<InstanceGroupNode, InstanceGroupNode, string>
        {
            public InstanceGroupNodeCollection(InstanceGroupNode owner) : base(owner) { }

            protected override string GetKeyForItem(InstanceGroupNode item)
            {
                return item.Name;
            }

            internal new void ChangeItemKey(InstanceGroupNode group, string name)
            {
                base.ChangeItemKey(group, name);
            }
        }

        private sealed class InstanceNodeCollection : RegistrationModelNodeCollection<InstanceNode, InstanceGroupNode, string>
        {
            /// <summary>
            /// Instance names are keyed case-insensitively, using the current culture.
            /// </summary>
            public InstanceNodeCollection(RegistrationModelNodeParent owner)
                : base(owner, StringComparer.CurrentCultureIgnoreCase)
            {
            }

            protected override void ClearItems()
            {
                base.ClearItems();
            }

            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
            }

            protected override string GetKeyForItem(InstanceNode item)
            {
                return item.SqlServerName;
            }
        }
        #endregion
    }

	#endregion
}
