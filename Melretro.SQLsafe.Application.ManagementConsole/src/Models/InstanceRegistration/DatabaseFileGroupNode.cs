/*
 * Models one filegroup of a database in the registration tree and owns the files that belong to
 * it. Files live in a name-keyed collection that ignores case, and most reads and writes through
 * the node's methods take the collection's lock. SyncRoot hands out that same lock so callers can
 * hold it across several calls. The collection links each file to this node, so removing the
 * filegroup removes its files, and adding or removing a file raises the child and model events.
 * Identity rests on the owning database and the dataspace id, not on the generated name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Indispensable.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public sealed class DatabaseFileGroupNode : RegistrationModelNodeParent
    {
        private readonly int dataspaceId;
        private readonly string name;
        private readonly bool isLogFileGroup;
        private readonly ReadOnlySynchronized<DatabaseFileNodeCollection> files;
        private readonly SynchronizationFacade syncRoot;
        private volatile int hashcode;

        internal DatabaseFileGroupNode(DatabaseNode parentNode, bool isLogFileGroup, int dataspaceId)
            : base(parentNode)
        {
            this.isLogFileGroup = isLogFileGroup;
            // The display name is built from the dataspace id; for example, id 3 gives
            // "FILEGROUP3".
            this.name = string.Format("FILEGROUP{0}", dataspaceId);
            this.dataspaceId = dataspaceId;
            this.files = new ReadOnlySynchronized<DatabaseFileNodeCollection>(new DatabaseFileNodeCollection(this));
            this.syncRoot = new SynchronizationFacade(this);
        }

        public SynchronizationFacade SyncRoot
        {
            get { return this.syncRoot; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public int DataspaceID
        {
            get { return this.dataspaceId; }
        }

        public DatabaseNode Database
        {
            get { return (DatabaseNode)this.ParentNode; }
        }

        /// <summary>
        /// Wraps the live collection rather than copying it, so later adds and removals show
        /// through, and it takes no lock. Hold SyncRoot.Files while enumerating if other threads
        /// may change the files.
        /// </summary>
        public ReadOnlyCollection<DatabaseFileNode> Files
        {
            get
            {
                return new ReadOnlyCollection<DatabaseFileNode>(this.files.Value);
            }
        }

        /// <summary>
        /// Copies the files under the lock and sums their sizes after releasing it, so no file's
        /// Size getter runs while the lock is held. An empty filegroup gives zero kilobytes.
        /// </summary>
        public ByteSize SpaceUsed
        {
            get
            {
                var total = new ByteSize(0, ByteSizeUnit.Kilobyte);
                IList<DatabaseFileNode> node;
                lock (this.files.SyncRoot)
                {
                    node = this.files.Value.ToList();
                }
                foreach (DatabaseFileNode file in node)
                {
                    total = total + file.Size;
                }
                return total;
            }
        }

        internal bool IsLogFileGroup
        {
            get { return this.isLogFileGroup; }
        }

        protected override void BuildTextProperty(out string text)
        {
            text = this.name;
        }

        #region Files

        public DatabaseFileNode AddDataFile(string name)
        {
            return this.AddFile(name, DatabaseFileType.Data);
        }

        public DatabaseFileNode AddCatalogFile(string name)
        {
            return this.AddFile(name, DatabaseFileType.FullTextCatalog);
        }

        internal DatabaseFileNode AddLogFile(string name)
        {
            return this.AddFile(name, DatabaseFileType.Log);
        }

        /// <summary>
        /// Null names are rejected before the node is built. If the name is already present
        /// (compared without case), the keyed collection throws and the new node is never added.
        /// </summary>
        private DatabaseFileNode AddFile(string name, DatabaseFileType type)
        {
            ArgumentHelper.AssertNotNull(name, "name");
            var file = new DatabaseFileNode(this, name, type);
            lock (this.files.SyncRoot)
            {
                this.files.Value.Add(file);
            }
            return file;
        }

        /// <summary>
        /// Iterates over a copy because each Remove raises the file's Removed event, which makes
        /// the collection drop that file. Enumerating the collection itself would see it change
        /// mid-loop.
        /// </summary>
        internal void ClearFiles()
        {
            foreach (DatabaseFileNode remove in new List<DatabaseFileNode>(this.files.Value))
            {
                remove.Remove();
            }
        }

        public bool HasFile(string name)
        {
            bool flag;
            lock (this.files.SyncRoot)
            {
                flag = this.files.Value.Contains(name);
            }
            return flag;
        }

        /// <summary>
        /// Returns null when no file has that name. The check and the lookup share one lock, so the
        /// file cannot vanish between them.
        /// </summary>
        public DatabaseFileNode GetFile(string name)
        {
            DatabaseFileNodeCollection files;
            DatabaseFileNode file;
            lock (this.files.SyncRoot)
            {
                files = this.files.Value;
                file = (files.Contains(name) ? files[name] : null);
            }
            return file;
        }

        public int FileCount
        {
            get
            {
                int count;
                lock (this.files.SyncRoot)
                {
                    count = this.files.Value.Count;
                }
                return count;
            }
        }

        #endregion

        #region Object Overrides

        /// <summary>
        /// Two filegroups are equal when they belong to equal databases and have the same dataspace
        /// id; the generated name and the files are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DatabaseFileGroupNode)
            {
                if (this.Database.Equals(((DatabaseFileGroupNode)obj).Database))
                {
                    return this.dataspaceId.Equals(((DatabaseFileGroupNode)obj).dataspaceId);
                }
                return false;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash is computed once and cached. The database and id do not change after
            // construction, so the cache stays valid, though a computed value of zero is
            // recomputed on each call.
            if (this.hashcode == 0)
            {
                this.hashcode = ArgumentHelper.GetHashCode(this.Database, this.dataspaceId);
            }
            return this.hashcode;
        }

        public override string ToString()
        {
            return string.Format("[DatabaseFileGroupNode] DataspaceID: {0}", this.dataspaceId);
        }

        #endregion

        #region Nested type: DatabaseFileNodeCollection

        private sealed class DatabaseFileNodeCollection : RegistrationModelNodeCollection<DatabaseFileNode, DatabaseFileGroupNode, string>
        {
            /// <summary>
            /// Keys are file names compared with the current culture ignoring case, so "Data1" and
            /// "DATA1" collide.
            /// </summary>
            public DatabaseFileNodeCollection(DatabaseFileGroupNode owner) : base(owner, StringComparer.CurrentCultureIgnoreCase) { }
            protected override string GetKeyForItem(DatabaseFileNode item)
            {
                return item.Name;
            }
        }

        #endregion

        #region Nested type: SynchronizationFacade

        /// <summary>
        /// Exposes the file collection's lock object so outside code can lock it around a sequence
        /// of calls, such as enumerating Files. While it holds the lock, the node's own locked
        /// sections must wait.
        /// </summary>
        public sealed class SynchronizationFacade
        {
            private readonly DatabaseFileGroupNode databaseFileGroupNode;

            internal SynchronizationFacade(DatabaseFileGroupNode databaseFileGroupNode)
            {
                this.databaseFileGroupNode = databaseFileGroupNode;
            }

            public object Files
            {
                get { return this.databaseFileGroupNode.files.SyncRoot; }
            }
        }

        #endregion
    }
}
