/*
 * Models one SQL Server instance inside a policy wizard: its server and instance names,
 * authentication token, edit state, backup mode, and a list of per-database entries sorted by
 * name. Entries are added and changed through AddDatabase, UpdateDatabase and UpdateDatabases. The
 * name-list form of UpdateDatabases forces any entry the current backup mode does not cover to
 * Excluded. Changing BackupMode resets every membership to fit the new mode. Several members look
 * up the application's registration model by the combined server\instance name, both to resolve
 * authentication and to decide whether a database is a system one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class PolicyWizardModelInstanceInfo
    {
        private int id;
        private PolicyEditState editState;
        private SqlServerAuthToken authToken;
        private readonly string instanceName;
        private readonly string serverName;
        private readonly List<PolicyWizardModelDatabaseInfo> databases;
        private DatabaseBackupMode backupMode;

        private static readonly IComparer<string> databaseNameComparer = StringComparer.CurrentCulture;
        /// <summary>
        /// Orders entries by name using the current culture; a null entry sorts before a non-null
        /// one.
        /// </summary>
        private static readonly Comparison<PolicyWizardModelDatabaseInfo> databaseComparer =
            (x, y) => x != null ? (y != null ? databaseNameComparer.Compare(x.Name, y.Name) : 1) : -1;

        /// <summary>
        /// Defaults to true; only the setter changes it.
        /// </summary>
        private bool licenseRequired = true;

        public PolicyWizardModelInstanceInfo(string sqlservername, DatabaseBackupMode backupMode)
        {
            if (string.IsNullOrEmpty(sqlservername))
            {
                throw new ApplicationException("PolicyWizardModelInstanceInfo: " +
                                               "sqlservername cannot be null or empty!");
            }
            // Splits on the backslash, so "SRV\SQL01" gives server "SRV" and instance "SQL01".
            // "SRV" alone gives an empty instance name, which SqlServerName then renders without a
            // backslash.
            var instanceInfo = sqlservername.Split(new char[] { '\\' });
            instanceName = instanceInfo.Length > 1 ? instanceInfo[1] : string.Empty;
            serverName = instanceInfo[0];
            databases = new List<PolicyWizardModelDatabaseInfo>();
            this.backupMode = backupMode;
            editState = PolicyEditState.Create;
            authToken = SqlServerAuthToken.DefaultIntegrated;
        }

        public PolicyWizardModelInstanceInfo(string serverName, string instanceName, DatabaseBackupMode backupMode)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                throw new ApplicationException("PolicyWizardModelInstanceInfo: " +
                                               "serverName cannot be null or empty!");
            }
            // A null instance name is stored as empty, so SqlServerName and the registration
            // lookups treat it like the single-part form.
            this.instanceName = instanceName ?? string.Empty;
            this.serverName = serverName;
            databases = new List<PolicyWizardModelDatabaseInfo>();
            this.backupMode = backupMode;
            editState = PolicyEditState.Create;
            authToken = SqlServerAuthToken.DefaultIntegrated;
        }

        public bool LicenseRequired
        {
            get { return licenseRequired; }
            set { licenseRequired = value; }
        }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public PolicyEditState EditState
        {
            get { return editState; }
            set { editState = value; }
        }

        public SqlServerAuthToken AuthToken
        {
            get { return authToken; }
            set { authToken = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the instance compares names case-sensitively.
        /// </summary>
        public bool IsCaseSensitive { get; set; }

        public DatabaseBackupMode BackupMode
        {
            get { return backupMode; }
            set
            {
                // Assigning the current mode again returns early, so existing memberships survive.
                // A real change falls through to InitializeDatabasesForMode, which overwrites them
                // all.
                if (value == backupMode)
                {
                    return;
                }
                backupMode = value;
                InitializeDatabasesForMode();
            }
        }

        public string InstanceName
        {
            get { return instanceName; }
        }

        public string ServerName
        {
            get { return serverName; }
        }

        public string SqlServerName
        {
            get { return serverName + (string.IsNullOrEmpty(instanceName) ? string.Empty : @"\" + instanceName); }
        }

        public IList<PolicyWizardModelDatabaseInfo> Databases
        {
            // Returns a read-only wrapper, so callers cannot add or remove entries directly and
            // must use the Add and Update methods. The entries themselves stay mutable.
            get { return databases.AsReadOnly(); }
        }

        public List<string> GetDatabaseNames(PolicyMembershipType membership)
        {
            var list = new List<string>();

            for (int i = 0; i < databases.Count; i++)
            {
                // Entries with the right membership are still left out if the backup mode does not
                // cover them, for example an Included "master" under AllUserDatabases.
                if (databases[i].PolicyMembership == membership && DatabaseValidForMode(databases[i]))
                {
                    list.Add(databases[i].Name);
                }
            }

            return list;
        }

        public string GetDatabaseNamesString(PolicyMembershipType membership)
        {
            var list = GetDatabaseNames(membership);
            var sb = new StringBuilder();
            list.ForEach(s => sb.Append(s + ", "));
            if (sb.Length == 0)
            {
                return string.Empty;
            }
            // Every name is followed by ", ", so cutting the last two characters removes the
            // trailing separator: "a, b, " becomes "a, b". The empty case returns before this cut,
            // because with length 0 the cut would ask for a negative length.
            return sb.ToString().Substring(0, sb.Length - 2);
        }

        public void AddDatabase(PolicyWizardModelDatabaseInfo databaseInfo)
        {
            // Names are matched with ordinal, case-sensitive equality. On a match the existing
            // object keeps its place and only takes the new ID and membership.
            var foundDB = databases.Find(dbInfo => dbInfo.Name == databaseInfo.Name);
            if (foundDB == null)
            {
                databases.Add(databaseInfo);
                // Re-sorting after each insert keeps the list in name order.
                databases.Sort(databaseComparer);
            }
            else
            {
                foundDB.ID = databaseInfo.ID;
                foundDB.PolicyMembership = databaseInfo.PolicyMembership;
            }
        }

        public void UpdateDatabase(int dbid, PolicyMembershipType membership)
        {
            // Passing an empty name means an unknown ID is ignored rather than added.
            UpdateDatabase(dbid, string.Empty, membership);
        }

        public void UpdateDatabase(int dbId, string name, PolicyMembershipType membership)
        {
            // Entries built by the constructor carry ID -1 until assigned, so a dbId of -1 matches
            // the first such entry.
            var record = databases.Find(dbInfo => dbInfo.ID == dbId);
            if (record != null)
            {
                record.PolicyMembership = membership;
            }
            else
            {
                // add new even if already in list. This will resolve issues from renaming databases and selecting
                // them again
                if (!string.IsNullOrEmpty(name))
                {
                    record = new PolicyWizardModelDatabaseInfo(name, membership);
                    record.ID = dbId;
                    databases.Add(record);
                    databases.Sort(databaseComparer);
                }
            }
        }

        public void UpdateDatabases(ReadOnlyCollection<DatabaseNode> databaseNodes, PolicyMembershipType membership)
        {
            List<string> names = new List<string>();
            foreach (DatabaseNode db in databaseNodes)
            {
                names.Add(db.DatabaseName);
            }
            UpdateDatabases(names, membership);
        }

        public void UpdateDatabases(List<string> names, PolicyMembershipType membership)
        {
            for (int i = 0; i < names.Count; i++)
            {
                // Unlike UpdateDatabase, this matches by name and leaves IDs untouched, so entries
                // it creates keep ID -1.
                var record = databases.Find(dbInfo => dbInfo.Name == names[i]);
                if (record == null)
                {
                    record = new PolicyWizardModelDatabaseInfo(names[i], membership);
                    databases.Add(record);
                    databases.Sort(databaseComparer);
                }
                else
                {
                    record.PolicyMembership = membership;
                }
                // The mode check runs after the membership is set, so it overrides the requested
                // value. Under AllSystemDatabases, asking to include a user database still leaves
                // it Excluded.
                if (!DatabaseValidForMode(record))
                {
                    record.PolicyMembership = PolicyMembershipType.Excluded;
                }
            }
        }

        public SqlServerConnectionInfo GetSqlServerConnectionInfo()
        {
            // The token is refreshed from the registration model first. The connection therefore
            // uses the instance's registered credentials, or default integrated authentication
            // when the instance is not registered.
            SyncAuthToken();
            return new SqlServerConnectionInfo(SqlServerName, AuthToken);
        }

        public void SyncAuthToken()
        {
            var instance = ApplicationModel.Instance.RegistrationModel.GetInstanceByName(SqlServerName);
            if (instance == null)
            {
                AuthToken = SqlServerAuthToken.DefaultIntegrated;
                return;
            }
            AuthToken = instance.AuthToken;
        }

        public InstanceNode GetRegisteredInstanceNode()
        {
            return ApplicationModel.Instance.RegistrationModel.GetInstanceByName(SqlServerName);
        }

        public PolicyWizardModelInstanceInfo Clone()
        {
            // Building through the constructor copies the backup mode without triggering the
            // membership reset. The auth token and LicenseRequired take the constructor defaults.
            var result = new PolicyWizardModelInstanceInfo(ServerName, instanceName, backupMode);
            result.id = id;
            result.editState = editState;
            for (int i = 0; i < databases.Count; ++i)
            {
                var dbClone = new PolicyWizardModelDatabaseInfo(databases[i].Name, databases[i].PolicyMembership);
                dbClone.ID = databases[i].ID;
                // Each database is copied into a new object, so edits to the clone's entries do
                // not reach this instance; AddDatabase sorts them as they go in.
                result.AddDatabase(dbClone);
            }
            return result;
        }

        public void SyncWith(PolicyWizardModelInstanceInfo other)
        {
            // Assigns the field rather than the BackupMode property, so InitializeDatabasesForMode
            // does not run and the copied memberships are kept as given.
            backupMode = other.BackupMode;
            databases.Clear();
            foreach (PolicyWizardModelDatabaseInfo db in other.Databases)
            {
                // The new entries take only the name and membership; their IDs start at -1 and
                // their system-database flag is resolved afresh.
                databases.Add(new PolicyWizardModelDatabaseInfo(db.Name, db.PolicyMembership));
            }
        }

        private bool DatabaseValidForMode(PolicyWizardModelDatabaseInfo database)
        {
            // AllDatabases and SelectedDatabases accept every entry. The two system/user modes ask
            // the entry whether it is a system database, which may query the registration model on
            // first use. Any other mode accepts none.
            switch (backupMode)
            {
                case DatabaseBackupMode.AllDatabases:
                    return true;
                case DatabaseBackupMode.AllUserDatabases:
                    if (database.IsSystemDatabase(SqlServerName))
                    {
                        return false;
                    }
                    return true;
                case DatabaseBackupMode.AllSystemDatabases:
                    if (database.IsSystemDatabase(SqlServerName))
                    {
                        return true;
                    }
                    return false;
                case DatabaseBackupMode.SelectedDatabases:
                    return true;
                default:
                    return false;
            }
        }

        private void InitializeDatabasesForMode()
        {
            foreach (var database in databases)
            {
                // In SelectedDatabases mode every entry becomes Excluded. In the other modes,
                // covered entries become Included and the rest Excluded; switching to
                // AllUserDatabases, for example, includes user databases and excludes the system
                // ones.
                if (DatabaseValidForMode(database)
                    && backupMode != DatabaseBackupMode.SelectedDatabases)
                {
                    database.PolicyMembership = PolicyMembershipType.Included;
                }
                else
                {
                    database.PolicyMembership = PolicyMembershipType.Excluded;
                }
            }
        }
    }
}
