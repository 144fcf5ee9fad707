/*
 * Models one database file inside a filegroup, holding its logical name, type, physical path and
 * size. The physical path and size can change. Each setter first asks BeforeChanged listeners
 * through OnBeforeChanged, stores the value only if none cancelled, then raises the change
 * notifications. Identity is the parent filegroup plus the logical name.
 */
using System.IO;
using Indispensable.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public sealed class DatabaseFileNode : RegistrationModelNode
    {
        private readonly string name;
        private readonly Synchronized<string> physicalName;
        private readonly Synchronized<ByteSize> size;
        private readonly ReadOnlySynchronized<DatabaseFileType> type;
        private volatile int hashcode;

        internal DatabaseFileNode(DatabaseFileGroupNode parentNode, string name, DatabaseFileType type) : base(parentNode)
        {
            this.name = name;
            this.physicalName = new Synchronized<string>(string.Empty);
            this.size = new Synchronized<ByteSize>(new ByteSize(0, ByteSizeUnit.Kilobyte));
            this.type = new ReadOnlySynchronized<DatabaseFileType>(type);
        }

        public string Name
        {
            get { return this.name; }
        }

        public string PhysicalName
        {
            get
            {
                return this.physicalName.Value;
            }
            set
            {
                string oldName = this.physicalName.Value;
                // The old value is passed with the new one so handlers can compare them. Setting
                // Cancel on the returned arguments leaves the path as it was and raises no Changed
                // event.
                if (!this.OnBeforeChanged("PhysicalName", oldName, value).Cancel)
                {
                    this.physicalName.Value = value;
                    this.OnChanged("PhysicalName");
                }
            }
        }

        public DatabaseFileGroupNode Filegroup
        {
            get { return (DatabaseFileGroupNode)this.ParentNode; }
        }

        public DatabaseNode Database
        {
            get { return this.Filegroup.Database; }
        }

        public ByteSize Size
        {
            get { return this.size.Value; }

            set
            {
                ByteSize oldSize = this.size.Value;
                // Same veto pattern as PhysicalName; the size stays at zero kilobytes until set.
                if (!this.OnBeforeChanged("Size", oldSize, value).Cancel)
                {
                    this.size.Value = value;
                    this.OnChanged("Size");
                }
            }
        }

        public DatabaseFileType Type
        {
            get { return this.type.Value; }
        }


        /// <summary>
        /// Shows only the file name part of the physical path, so C:\Data\db.mdf gives "db.mdf".
        /// Before a path is set the text is empty.
        /// </summary>
        protected override void BuildTextProperty(out string text)
        {
            text = Path.GetFileName(this.physicalName.Value);
        }

        #region Object Overrides

        /// <summary>
        /// Equality uses the parent filegroup and an ordinal comparison of the logical name; path,
        /// size and type are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is DatabaseFileNode && this.Filegroup.Equals(((DatabaseFileNode)obj).Filegroup) && this.name.Equals(((DatabaseFileNode)obj).name);
        }

        public override int GetHashCode()
        {
            // Cached like the filegroup's hash; both inputs are fixed at construction.
            if (this.hashcode == 0)
            {
                this.hashcode = ArgumentHelper.GetHashCode(this.Filegroup, this.name);
            }
            return this.hashcode;
        }

        public override string ToString()
        {
            return string.Format("[DatabaseFileNode] Name: {0} PhysicalName: {1}, Size: {2}", this.name, this.physicalName.Value, this.size.Value);
        }

        #endregion
    }
}
