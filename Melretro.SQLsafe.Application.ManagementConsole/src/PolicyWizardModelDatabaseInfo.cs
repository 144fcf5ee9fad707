/*
 * Holds one database's entry in a policy wizard: a name fixed at construction, an ID that starts
 * at -1, an included or excluded membership, and a UTC offset. Whether the database is a system
 * one is resolved once and then cached. It can be set directly or looked up in the registration
 * model, with a fixed list of names used when no registered node is found.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class PolicyWizardModelDatabaseInfo
    {
        /// <summary>
        /// Stays null until first resolved, either by SetIsSystemDatabase or by either
        /// IsSystemDatabase overload; after that every call returns this value with no further
        /// lookup.
        /// </summary>
        private bool? isSystemDatabase;
        private int id;
        private readonly string name;
        private PolicyMembershipType membership;
        private int utcOffset;

        /// <summary>
        /// Tells whether a database (instance name, database name) is a system database; the
        /// console sets it from its registration model.
        /// </summary>
        public static System.Func<string, string, bool> SystemDatabaseCheck;

        public PolicyWizardModelDatabaseInfo(string name):this(name,PolicyMembershipType.Included)
        {
        }

        public PolicyWizardModelDatabaseInfo(string name, PolicyMembershipType membership)
        {
            this.name = name;
            this.membership = membership;
            // -1 marks an entry that has not been given an ID yet; UpdateDatabase finds records by
            // this value.
            id = -1;
        }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
        }

        public PolicyMembershipType PolicyMembership
        {
            get { return membership; }
            set { membership = value; }
        }

        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        public PolicyWizardModelDatabaseInfo Clone()
        {
            return null;
        }

        public void SetIsSystemDatabase(bool value)
        {
            isSystemDatabase = value;
        }

        /// <summary>
        /// The instance name matters only on the first call, because later calls return the cached
        /// answer whatever name is passed. With no registered node, "master", "model", "msdb" and
        /// "tempdb" count as system databases, compared case-sensitively, so "Master" would not.
        /// </summary>
        public bool IsSystemDatabase(string parentInstanceName)
        {
            if (isSystemDatabase == null)
            {
                var dbNode = ApplicationModel.Instance.RegistrationModel.GetDatabaseByName(parentInstanceName, name);
                if (dbNode != null)
                {
                    isSystemDatabase = dbNode.IsSystemDatabase;
                }
                else
                {
                    isSystemDatabase = (name == "master" || name == "model" || name == "msdb"
                        || name == "tempdb");
                }
            }
            return isSystemDatabase.Value;
        }

        /// <summary>
        /// Resolves the same way as the overload above but takes the node directly; a null instance
        /// skips the lookup and goes straight to the name list.
        /// </summary>
        public bool IsSystemDatabase(Models.InstanceRegistration.InstanceNode instance)
        {
            if (isSystemDatabase == null)
            {
                Models.InstanceRegistration.DatabaseNode dbNode = null;
                if (instance != null)
                {
                    dbNode = instance.GetDatabase(name);
                }
                if (dbNode != null)
                {
                    isSystemDatabase = dbNode.IsSystemDatabase;
                }
                else
                {
                    isSystemDatabase = (name == "master" || name == "model" || name == "msdb"
                        || name == "tempdb");
                }
            }
            return isSystemDatabase.Value;
        }
    }
}
