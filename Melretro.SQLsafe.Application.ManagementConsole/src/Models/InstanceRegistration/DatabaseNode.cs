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
    #region DatabaseNode

    /// <summary>
    /// Represents a database on a SQL Server instance.
    /// </summary>
    public sealed class DatabaseNode : RegistrationModelNodeParent, INodeStatusKeeper
    {
        #region Declarations

        private readonly int database_id;
        private readonly string databaseName;
        private readonly ReadOnlySynchronized<DatabaseFileGroupNodeCollection> fileGroups;
        private readonly ReadOnlySynchronized<DatabaseFileGroupNode> logFileGroup;

        private readonly DateTime createdDate;
        private readonly Synchronized<string> ownerName;
        private readonly Synchronized<DateTime> lastBackupDate;
        private readonly Synchronized<DatabaseStatus> databaseStatus;
        private readonly ReadOnlySynchronized<RequestStatus> nodeStatus;

        private readonly SynchronizationFacade syncRoot;
        private readonly Synchronized<bool> isRecoveryModeSimple;
        private readonly Synchronized<bool> isDistributionDatabase;

        /// <summary>
        /// Hash code is computed lazily and cached. Zero means "not yet computed", so a computed
        /// value of zero is simply recomputed on the next call. The field is volatile so other
        /// threads see the stored value.
        /// </summary>
        private volatile int hashcode;

        #endregion

        /// <summary>
        /// The name must be non-null and non-empty. The owner starts as an empty string, the last
        /// backup date as default(DateTime), and the status as the default with no flags set.
        /// </summary>
        internal DatabaseNode(InstanceNode parentNode, int database_id, string name, DateTime createdDate)
            : base(parentNode)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            this.database_id = database_id;
            this.databaseName = name;

            this.createdDate = createdDate;
            this.ownerName = new Synchronized<string>("");
            this.lastBackupDate = new Synchronized<DateTime>();
            this.databaseStatus = new Synchronized<DatabaseStatus>(default(DatabaseStatus));
            this.nodeStatus = new ReadOnlySynchronized<RequestStatus>(new RequestStatus(this, "NodeStatus"));
            this.fileGroups = new ReadOnlySynchronized<DatabaseFileGroupNodeCollection>(new DatabaseFileGroupNodeCollection(this));
            // The log file group is kept apart from the data file groups. It is built with the log
            // flag set and a dataspace ID of 0, so it is never part of fileGroups.
            this.logFileGroup = new ReadOnlySynchronized<DatabaseFileGroupNode>(new DatabaseFileGroupNode(this, true, 0));

            this.syncRoot = new SynchronizationFacade(this);
            this.isRecoveryModeSimple = new Synchronized<bool>(false);
            this.isDistributionDatabase = new Synchronized<bool>(false);
        }

        #region Properties

        /// <summary>
        /// Returns the objects used for synchronization.
        /// </summary>
        public SynchronizationFacade SyncRoot
        {
            get { return this.syncRoot; }
        }

        /// <summary>
        /// Gets the Database ID.
        /// </summary>
        public int SqlDatabaseID
        {
            get { return database_id; }
        }

        /// <summary>
        /// Gets the name of the database.
        /// </summary>
        public string DatabaseName
        {
            get { return databaseName; }
        }

        /// <summary>
        /// Gets the file groups of the database.
        /// </summary>
        public ReadOnlyCollection<DatabaseFileGroupNode> FileGroups
        {
            // ReadOnlyCollection wraps the live collection rather than copying it, so later adds
            // and removes show through. Callers iterating it should hold SyncRoot.FileGroups.
            get { return new ReadOnlyCollection<DatabaseFileGroupNode>(fileGroups.Value); }
        }

        /// <summary>
        /// Gets the log files of the database.
        /// </summary>
        public ReadOnlyCollection<DatabaseFileNode> LogFiles
        {
            get { return this.logFileGroup.Value.Files; }
        }

        /// <summary>
        /// Gets the data files of the database.
        /// </summary>
        public ReadOnlyCollection<DatabaseFileNode> DataFiles
        {
            get
            {
                // Builds a new list on every call, so the result is a snapshot of the data files
                // at that moment. No lock is taken here.
                List<DatabaseFileNode> files = new List<DatabaseFileNode>();
                for (int i = 0; i < this.fileGroups.Value.Count; i++)
                {
                    // The cast to IList indexes by position, because the collection's own indexer
                    // takes a dataspace ID key.
                    files.AddRange(((IList<DatabaseFileGroupNode>)this.fileGroups.Value)[i].Files);
                }
                return files.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets the date the database was created.
        /// </summary>
        public DateTime CreatedDate
        {
            get { return createdDate; }
        }

        /// <summary>
        /// Gets/sets the name of the database owner.
        /// </summary>
        public string OwnerName
        {
            get { return ownerName.Value; }
            set
            {
                // Null is rejected, but an empty string is allowed and is the initial value.
                ArgumentHelper.AssertNotNull(value, "OwnerName");

                // A before-change handler may cancel. The value is stored and the change event
                // raised only when it does not.
                BeforePropertyChangeEventArgs args = this.OnBeforeChanged("OwnerName", this.ownerName.Value, value);
                if (!args.Cancel)
                {
                    ownerName.Value = value;
                    this.OnChanged("OwnerName");
                }
            }
        }

        /// <summary>
        /// Gets the instance the database belongs to.
        /// </summary>
        public InstanceNode Instance
        {
            get { return (InstanceNode)this.ParentNode; }
        }

        /// <summary>
        /// Gets/sets the date of the last backup of the database.
        /// </summary>
        public DateTime LastBackupDate
        {
            get { return lastBackupDate.Value; }
            set
            {
                BeforePropertyChangeEventArgs args = this.OnBeforeChanged("LastBackupDate", this.lastBackupDate.Value, value);
                if (!args.Cancel)
                {
                    lastBackupDate.Value = value;
                    this.OnChanged("LastBackupDate");
                }
            }
        }

        /// <summary>
        /// Gets the size of the database space used.
        /// </summary>
        public ByteSize SpaceUsed
        {
            get
            {
                // get size of all database files.
                ByteSize byteUsed = new ByteSize(0, ByteSizeUnit.KB);
                // Sums over a copied list rather than the live collection.
                IList<DatabaseFileGroupNode> groupList = this.fileGroups.Value.ToList();
                foreach (var fgn in groupList)
                {
                    byteUsed += fgn.SpaceUsed;
                }
                // The log group is not in fileGroups, so its space is added separately.
                byteUsed += this.logFileGroup.Value.SpaceUsed;

                return byteUsed;
            }
        }

        /// <summary>
        /// Gets the current status of the database.
        /// </summary>
        public DatabaseStatus DatabaseStatus
        {
            get { return databaseStatus.Value; }
            set
            {
                BeforePropertyChangeEventArgs args = this.OnBeforeChanged("DatabaseStatus", this.databaseStatus.Value, value);
                if (!args.Cancel)
                {
                    databaseStatus.Value = value;
                    this.OnChanged("DatabaseStatus");
                }
            }
        }

        /// <summary>
        /// Indicates that the database is one of the system databases.
        /// </summary>
        public bool IsSystemDatabase
        {
            get
            {
                // A database counts as a system database if its name matches one of the shared
                // system names, using the instance's case sensitivity, or if it is flagged as a
                // distribution database.
                return ArgumentHelper.AnyMatch(databaseName, this.Instance.IsCaseSensitive, SharedConstants.SqlServerSystemDatabases) ||
                       this.IsDistributionDatabase;
            }
        }

        /// <summary>
        /// Indicates the database is designated as read-only.
        /// </summary>
        public bool IsReadOnly
        {
            // DatabaseStatus is a flags value. Each check like this tests for one flag, whatever
            // other flags are set.
            get { return (DatabaseStatus & DatabaseStatus.ReadOnly) == DatabaseStatus.ReadOnly; }
        }

        /// <summary>
        /// Indicates the database is designated offline.
        /// </summary>
        public bool IsOffline
        {
            get { return (DatabaseStatus & DatabaseStatus.Offline) == DatabaseStatus.Offline; }
        }

        /// <summary>
        /// Indiciates that the database is recovering.
        /// </summary>
        public bool IsRecovering
        {
            get
            {
                // Either of the two recovery flags makes the database count as recovering.
                return (DatabaseStatus & DatabaseStatus.InRecovery) == DatabaseStatus.InRecovery ||
                       (DatabaseStatus & DatabaseStatus.Recovering) == DatabaseStatus.Recovering;
            }
        }

        /// <summary>
        /// Indiciates that the database is loading.
        /// </summary>
        public bool IsLoading
        {
            get { return (DatabaseStatus & DatabaseStatus.Loading) == DatabaseStatus.Loading; }
        }

        /// <summary>
        /// Indicates that recovery mode of database is simple.
        /// </summary>
        public bool IsRecoveryModeSimple
        {
            get { return this.isRecoveryModeSimple.Value; }
            set
            {
                BeforePropertyChangeEventArgs args = this.OnBeforeChanged("IsRecoveryModeSimple", this.isRecoveryModeSimple.Value, value);
                if (!args.Cancel)
                {
                    this.isRecoveryModeSimple.Value = value;
                    this.OnChanged("IsRecoveryModeSimple");
                }
            }
        }

        /// <summary>
        /// Indicates whether the database is a distribution database.
        /// </summary>
        public bool IsDistributionDatabase
        {
            get { return this.isDistributionDatabase.Value; }
            set
            {
                BeforePropertyChangeEventArgs args = this.OnBeforeChanged("IsDistributionDatabase", this.isDistributionDatabase.Value, value);
                if (!args.Cancel)
                {
                    this.isDistributionDatabase.Value = value;
                    this.OnChanged("IsDistributionDatabase");
                }
            }
        }

        public bool IsStandby
        {
            get { return (this.DatabaseStatus & DatabaseStatus.Standby) == DatabaseStatus.Standby; }
        }

        /// <summary>
        /// Indicates the database is available.
        /// </summary>
        public bool IsAvailable
        {
            // Read-only and standby do not make a database unavailable. Offline, loading,
            // recovering or single-user do, and so does any last node request that did not
            // succeed.
            get { return !this.IsOffline && !this.IsLoading && !this.IsRecovering && !this.IsSingleUser && this.NodeStatus.RequestState == RequestState.Success; }
        }

        /// <summary>
        /// Indicates that the database is in single user mode.
        /// </summary>
        public bool IsSingleUser
        {
            get { return (this.DatabaseStatus & DatabaseStatus.SingleUser) == DatabaseStatus.SingleUser; }
        }

        /// <summary>
        /// Returns the formatted name to be displayed on UI for the database.
        /// </summary>
        public string FormattedString
        {
            get
            {
                string databaseNodeText = this.databaseName;

                // Only one suffix is ever added, and the order decides which. Standby and
                // read-only win over loading and offline. For example, a database "Sales" that is
                // both standby and read-only shows as "Sales (Standby / Read-Only)".
                if (this.IsStandby && this.IsReadOnly)
                {
                    databaseNodeText += " (Standby / Read-Only)";
                }
                else if (this.IsStandby)
                {
                    databaseNodeText += " (Standby)";
                }
                else if (this.IsReadOnly)
                {
                    databaseNodeText += " (Read-Only)";
                }
                else if (this.IsLoading)
                {
                    databaseNodeText += " (Restoring...)";
                }
                else if (this.IsOffline)
                {
                    databaseNodeText += " (Offline)";
                }

                return databaseNodeText;
            }
        }

        /// <summary>
        /// Gets the text to display to users.
        /// </summary>
        protected override void BuildTextProperty(out string text)
        {
            // The tree text is the bare name. The status suffix is only in FormattedString.
            text = this.databaseName;
        }

        /// <summary>
        /// Gets the status of the node.
        /// </summary>
        public RequestStatus NodeStatus
        {
            get { return this.nodeStatus.Value; }
        }
        #endregion

        /// <summary>
        /// Gets a file by name from any of the file groups or, failing that, from the log files.
        /// </summary>
        /// <param name="name">The name of the file to get.</param>
        /// <returns>The instance specified by <paramref name="name"/> or <c>null</c> if the file isn't found.</returns>
        public DatabaseFileNode GetAnyFile(string name)
        {
            // Only the file group lock is held during this search. The log lookup takes its own
            // lock afterwards, so the two locks are never held together here.
            lock (this.fileGroups.SyncRoot)
            {
                foreach (DatabaseFileGroupNode fg in this.fileGroups.Value)
                {
                    if (fg.HasFile(name))
                        return fg.GetFile(name);
                }
            }

            return this.GetLogFile(name);
        }

        #region File Group Methods

        /// <summary>
        /// Adds a database file group to the collection.
        /// </summary>
        /// <param name="dataspaceID">The ID number of the file group.</param>
        /// <returns>The newly added <see cref="DatabaseFileGroupNode"/>.</returns>
        public DatabaseFileGroupNode AddFileGroup(int dataspaceID)
        {
            // The node is built outside the lock, as a data group with the given dataspace ID.
            // Only the add itself is guarded.
            DatabaseFileGroupNode node = new DatabaseFileGroupNode(this, false, dataspaceID);
            lock (this.fileGroups.SyncRoot)
            {
                this.fileGroups.Value.Add(node);
            }
            return node;
        }


        internal void ClearFileGroups()
        {
            // Iterates over a copy so the collection can change while each group is removed.
            foreach (DatabaseFileGroupNode filegroup in new List<DatabaseFileGroupNode>(fileGroups.Value))
                filegroup.Remove();
        }

        /// <summary>
        /// Returns a value indicating whether a node with the given ID exists.
        /// </summary>
        /// <param name="dataspaceId">The ID of the file group.</param>
        /// <returns><c>true</c> if a file group of that ID exists, otherwise <c>false</c>.</returns>
        public bool HasFileGroup(int dataspaceId)
        {
            lock (this.fileGroups.SyncRoot)
                return this.fileGroups.Value.Contains(dataspaceId);
        }

        /// <summary>
        /// Gets a file group node.
        /// </summary>
        /// <param name="dataspaceId">The ID of the file group.</param>
        /// <returns>The <see cref="DatabaseFileGroupNode"/> specified by <paramref name="dataspaceId"/>, or <c>null</c> if not found.</returns>
        public DatabaseFileGroupNode GetFileGroup(int dataspaceId)
        {
            lock (this.fileGroups.SyncRoot)
            {
                DatabaseFileGroupNodeCollection coll = this.fileGroups.Value;
                // Contains and the indexer run under the same lock, so the entry cannot vanish
                // between them. A missing ID returns null instead of throwing.
                return coll.Contains(dataspaceId) ? coll[dataspaceId] : null;
            }
        }
        #endregion

        #region Log Files Methods

        /// <summary>
        /// Adds a log file to the database.
        /// </summary>
        /// <param name="name">The name of the file to add.</param>
        /// <returns>The newly added <see cref="DatabaseFileNode"/>.</returns>
        public DatabaseFileNode AddLogFile(string name)
        {
            // The log file name must be non-null and non-empty.
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            lock (this.logFileGroup.SyncRoot)
                return this.logFileGroup.Value.AddLogFile(name);
        }

        internal void ClearLogFiles()
        {
            this.logFileGroup.Value.ClearFiles();
        }

        /// <summary>
        /// Returns a value indicating if a log file exists with the specified name.
        /// </summary>
        /// <param name="name">The name of the log file to check.</param>
        /// <returns><c>true</c> if the file if found, otherwise <c>false</c>.</returns>
        public bool HasLogFile(string name)
        {
            lock (this.logFileGroup.SyncRoot)
                return this.logFileGroup.Value.HasFile(name);
        }

        /// <summary>
        /// Gets a log file node.
        /// </summary>
        /// <param name="name">The name of the log file.</param>
        /// <returns>The <see cref="DatabaseFileNode"/> specified by <paramref name="name"/>, or <c>null</c> if not found.</returns>
        public DatabaseFileNode GetLogFile(string name)
        {
            lock (this.logFileGroup.SyncRoot)
                return this.logFileGroup.Value.GetFile(name);
        }
        #endregion

        /// <summary>
        /// Builds a connection token to this database.
        /// </summary>
        /// <returns></returns>
        public SqlServerConnectionToken GetConnectionToken()
        {
            // The token pairs the instance's server name and this database's name with the
            // instance's authentication token.
            SqlServerConnectionToken token = new SqlServerConnectionToken(new SqlServerDatabaseToken(this.Instance.SqlServerName, this.DatabaseName), this.Instance.AuthToken);
            return token;
        }

        #region Object Formatting

        /// <summary>
        /// Indicates whether the current System.Object is equal to another System.Object.
        /// </summary>
        /// <param name="obj">An System.Object to compare with this instance.</param>
        /// <returns>true if the current System.Object is equal to the other System.Object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // The database name is compared using the instance's case sensitivity, while the
            // server name always ignores case. The database ID plays no part in equality.
            DatabaseNode test = obj as DatabaseNode;
            if (test != null)
                return databaseName.Equals(test.databaseName, this.Instance.IsCaseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase) &&
                        this.Instance.SqlServerName.Equals(test.Instance.SqlServerName, StringComparison.CurrentCultureIgnoreCase);

            return false;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A System.Int32 that is the hash code for this System.Object.</returns>
        public override int GetHashCode()
        {
            // Names are upper-cased here to match the case-insensitive parts of Equals. Equal
            // nodes must give equal hash codes.
            if (hashcode == 0)
            {
                if (this.Instance.IsCaseSensitive)
                {
                    hashcode = ArgumentHelper.GetHashCode(databaseName, this.Instance.SqlServerName.ToUpper());
                }
                else
                {
                    hashcode = ArgumentHelper.GetHashCode(databaseName.ToUpper(), this.Instance.SqlServerName.ToUpper());
                }
            }

            return hashcode;
        }

        /// <summary>
        /// Return a string that describes the node.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("[DatabaseNode] Instance: {0}, DatabaseName: {1}", this.Instance.SqlServerName, databaseName);
        }
        #endregion

        #region SynchronizationFacade

        /// <summary>
        /// Used to synchronize collections of the database node.
        /// </summary>
        public sealed class SynchronizationFacade
        {
            #region Declarations

            private readonly DatabaseNode databaseNode;

            #endregion

            /// <summary>
            /// The facade exposes the collection lock objects so callers can hold one across
            /// several calls.
            /// </summary>
            internal SynchronizationFacade(DatabaseNode databaseNode)
            {
                this.databaseNode = databaseNode;
            }

            #region Properties

            /// <summary>
            /// Returns the object used to synchronize all file group access.
            /// </summary>
            public object FileGroups
            {
                get { return this.databaseNode.fileGroups.SyncRoot; }
            }

            /// <summary>
            /// Returns the object used to synchronize all log file access.
            /// </summary>
            public object LogFiles
            {
                get { return this.databaseNode.logFileGroup.SyncRoot; }
            }
            #endregion
        }
        #endregion

        #region Collections
        private sealed class DatabaseFileGroupNodeCollection : RegistrationModelNodeCollection<DatabaseFileGroupNode, DatabaseNode, int>
        {
            public DatabaseFileGroupNodeCollection(DatabaseNode owner) : base(owner) { }

            protected override int GetKeyForItem(DatabaseFileGroupNode item)
            {
                // File groups are keyed by their dataspace ID.
                return item.DataspaceID;
            }
        }

        private sealed class DatabaseFileNodeCollection : RegistrationModelNodeCollection<DatabaseFileNode, DatabaseNode, string>
        {
            public DatabaseFileNodeCollection(DatabaseNode owner)
                : base(owner, StringComparer.CurrentCultureIgnoreCase)
            {
            }

            protected override string GetKeyForItem(DatabaseFileNode item)
            {
                return item.Name;
            }
        }
        #endregion
    }
    #endregion
}
