using System;
using System.Data;
using System.Collections.Generic;

using Indispensable.Collections;

using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Represents information about a backup policy that exists for
    /// a specific database.
    /// </summary>
    [Serializable]
    public sealed class BackupPolicyDatabaseInfo
    {
        /// <summary>
        /// The database_id for the target policy.
        /// </summary>
        public readonly int DatabaseId;

        /// <summary>
        /// The database name for the target policy.
        /// </summary>
        public readonly string DatabaseName;

        /// <summary>
        /// Constructs a new BackupPolicyDatabaseInfo based on the DatabaseId and DatabaseName
        /// parameters.
        /// </summary>
        /// <param name="databaseId">DatabaseId Parameter</param>
        /// <param name="databaseName">DatabaseName Parameter</param>
        public BackupPolicyDatabaseInfo(int databaseId, string databaseName)
        {
            DatabaseId = databaseId;
            DatabaseName = databaseName;
        }

        /// <summary>
        /// Constructs a new BackupPolicyDatabaseInfo based on a data row.
        /// </summary>
        /// <param name="row">The data row.</param>
        public BackupPolicyDatabaseInfo(DataRow row)
        {
            // Both casts throw if the row lacks either column or holds DBNull there, so the query
            // feeding this must always return a non-null database_id and database_name.
            DatabaseId = (int)row["database_id"];
            DatabaseName = (string)row["database_name"];
        }

        /// <summary>
        /// Constructs a new BackupPolicyDatabaseInfo that represents no policy
        /// for a database.  This is by no means for general use.
        /// </summary>
        public static readonly BackupPolicyDatabaseInfo Empty = new BackupPolicyDatabaseInfo(-1, string.Empty);

        /// <summary>
        /// Computes an equality between similar BackupPolicyDatabaseInfo objects.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Equality and the hash use only DatabaseId; two infos with the same id but different
            // names count as the same key in the policies dictionary.
            var dbInfo = obj as BackupPolicyDatabaseInfo;
            if (dbInfo != null)
            {
                return dbInfo.DatabaseId.Equals(DatabaseId);
            }

            return false;
        }

        /// <summary>
        /// Computes the hash code for this object.
        /// </summary>
        /// <returns>Returns the hash for this object.</returns>
        public override int GetHashCode()
        {
            return DatabaseId.GetHashCode();
        }

        /// <summary>
        /// The formatted version of the name.
        /// </summary>
        public string FormattedName
        {
            get { return DatabaseName; }
        }

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>Returns a string representation of the object.</returns>
        public override string ToString()
        {
            return string.Format(
                "BackupPolicyDatabaseInfo [DatabaseId={0}, DatabaseName={1}]",
                DatabaseId, DatabaseName);
        }
    }

    /// <summary>
    /// Represents the location for a single backup policy.
    /// </summary>
    public sealed class BackupPolicyLocationInfo
    {
        /// <summary>
        /// The policy guid of the target policy.
        /// </summary>
        public Guid PolicyGuid;

        /// <summary>
        /// The simple name of the backup policy
        /// </summary>
        public readonly string PolicyName;

        /// <summary>
        /// Represents the policy's schedule.
        /// </summary>
        public readonly PolicySchedule Schedule;

        private string location;

        /// <summary>
        /// Represents the policy's stripe locations.
        /// If empty, no stripe locations exist.
        /// </summary>
        public readonly string[] LocationStripes;

        /// <summary>
        /// Represents the type of location for this policy.
        /// </summary>
        public PolicyLocationType LocationType;

        /// <summary>
        /// The encryption type.
        /// </summary>
        public EncryptionType EncryptionType;

        /// <summary>
        /// The backup type.
        /// </summary>
        public BackupType BackupType;

        /// <summary>
        /// Constructs a root policy location object.
        /// </summary>
        /// <param name="row">Constructs a new BackupPolicyLocationInfo based on an incoming
        /// data row.</param>
        public BackupPolicyLocationInfo( DataRow row )
        {
            PolicyGuid = (Guid) row["policy_guid"];
            PolicyName = (string) row["policy_name"];
            LocationType = (PolicyLocationType) row["location_type"];
            switch (LocationType)
            {
                case PolicyLocationType.Disk:
                case PolicyLocationType.Tape:
                    Location = (string)row["locations"];
                    LocationStripes = new string[0];
                    break;
                case PolicyLocationType.Multiple:
                    // Empty entries are dropped, so "a||b" gives two pieces and a leading or
                    // trailing pipe adds no blank stripe. The first piece becomes Location and the
                    // rest become stripes: "a|b|c" gives Location "a" and stripes { "b", "c" }.
                    string[] pieces = ((string)row["locations"])
                        .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    Location = ( pieces.Length > 0 ) ? pieces[0] : string.Empty;
                    // With zero or one piece this is an empty array, never null, so callers can
                    // always read LocationStripes.Length.
                    LocationStripes = pieces.Length > 1 ? new string[pieces.Length - 1] : new string[0];
                    if( LocationStripes.Length > 0 )
                    {
                        Array.Copy(pieces, 1, LocationStripes, 0, LocationStripes.Length);
                    }
                    break;
                // Any other location type keeps no path, so Location is empty and there are no
                // stripes.
                default:
                    Location = string.Empty;
                    LocationStripes = new string[0];
                    break;
            }
            BackupType = (BackupType) row["backup_type"];
            EncryptionType = (EncryptionType) row["encryption_type"];
            // Schedule.Load reads from the same row, so the row must also carry the schedule
            // columns.
            Schedule = new PolicySchedule();
            Schedule.Load( row );
        }

        /// <summary>
        /// Gets the location.
        /// </summary>
        public string Location
        {
            get { return location; }
            private set
            {
                location = value;
            }
        }

        /// <summary>
        /// Returns a new TsmConfigModel constructed from the contents
        /// of Location.  This method can only be called for policies created
        /// for tape media.
        /// </summary>
        /// <returns>Returns a TsmConfigModel object constructed from the contents of Location.</returns>
        /// <exception cref="InvalidOperationException">If the policy is not for SQL Backup (tape) throws
        /// InvalidOperationException.</exception>
        public TsmConfigModel GetTsmConfig()
        {
            if( LocationType != PolicyLocationType.Tape )
            {
                throw new InvalidOperationException("TSM Configuration is only available for tape locations.");
            }

            return TsmConfigModel.Parse(Location);
        }

        /// <summary>
        /// Returns an expanded version of the location for this policy.  If this policy uses stripes only the first stripe
        /// will be returned and normal macros will be expanded.
        /// </summary>
        /// <param name="instanceName">The instance name.</param>
        /// <param name="databaseName">The database name.</param>
        /// <returns>Returns an expanded version of the location for this policy.</returns>
        public string GetExpandedLocation(string instanceName, string databaseName)
        {
            // Location is stripe 1 of a total of stripe count plus one. With two extra stripes it
            // expands as stripe 1 of 3.
            return FilenameMacro.ApplyForRestorePolicy(Location, 1,
                                                       LocationStripes.Length + 1, databaseName, instanceName, BackupType, PolicyGuid);
        }

        /// <summary>
        /// Returns an array of expanded locations for each stripe in this policy.  If this policy uses stripes, it will return an array
        /// of the expanded stripes with normal macros expanded.  Otherwise it will return an array of length 0.
        /// </summary>
        /// <param name="instanceName">The instance name.</param>
        /// <param name="databaseName">The database name.</param>
        /// <returns>Returns an expanded version of the location for each stripe in this policy.</returns>
        public string[] GetExpandedLocationStripes(string instanceName, string databaseName)
        {
            string[] expandedStripes = new string[LocationStripes.Length];
            for (int index = 0; index < LocationStripes.Length; index++)
            {
                // Stripe numbering continues after Location: index 0 is stripe 2, so with two
                // extra stripes they expand as 2 of 3 and 3 of 3.
                expandedStripes[index] = FilenameMacro.ApplyForRestorePolicy(LocationStripes[index], index + 2, LocationStripes.Length + 1, databaseName, instanceName, BackupType, PolicyGuid);
            }

            return expandedStripes;
        }

        /// <summary>
        /// Returns a new TsmConfigModel constructed from the expanded contents of Location.  This method can only be called for policies created
        /// for tape media.
        /// </summary>
        /// <param name="instanceName">The instance name.</param>
        /// <param name="databaseName">The database name.</param>
        /// <returns>Returns a TsmConfigModel object constructed from the expanded contents of Location.</returns>
        /// <exception cref="InvalidOperationException">If the policy is not for SQL Backup (tape) throws
        /// InvalidOperationException.</exception>
        public TsmConfigModel GetExpandedTsmConfig(string instanceName, string databaseName)
        {
            if (LocationType != PolicyLocationType.Tape)
            {
                throw new InvalidOperationException("TSM Configuration is only available for tape locations.");
            }

            // A tape location is never striped, so it expands as stripe 1 of 1.
            return TsmConfigModel.Parse(FilenameMacro.ApplyForRestorePolicy(Location, 1,
                                                                             1, databaseName, instanceName, BackupType, PolicyGuid));
        }

        /// <summary>
        /// Sets the location for this policy.
        /// </summary>
        /// <param name="location">The policy location to use.</param>
        public void SetLocation(string location)
        {
            this.location = location;
        }

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>Returns a string representation of this object.</returns>
        public override string ToString()
        {
            // A null Location gives an empty builder instead of an exception.
            var locationInfo = new System.Text.StringBuilder(Location);

            if(LocationType == PolicyLocationType.Multiple)
            {
                // The count shown is the number of extra stripes and does not include Location. It
                // is appended even when that count is zero.
                locationInfo.AppendFormat(" (and {0} more)", LocationStripes.Length);
            }

            return string.Format(
                "BackupPolicyLocationInfo [PolicyName={0}, LocationType={1}, Location={2}]",
                PolicyName, LocationType, locationInfo);
        }
    }

    /// <summary>
    /// Backup Policy models that represent where backups are for policies.
    /// </summary>
    public sealed class BackupPoliciesLocationModel
    {
        /// <summary>
        /// Database infos.
        /// </summary>
        private readonly MultiDictionary<string, BackupPolicyDatabaseInfo> databases;

        /// <summary>
        /// Policies associated with the databases.
        /// </summary>
        private readonly MultiDictionary<BackupPolicyDatabaseInfo, BackupPolicyLocationInfo> policies;

        /// <summary>
        /// Constructs a BackupPolicyLocationModel.
        /// </summary>
        public BackupPoliciesLocationModel()
        {
            // Instance names are matched ignoring case, so names that differ only in case share
            // one entry.
            databases = new MultiDictionary<string, BackupPolicyDatabaseInfo>(StringComparer.CurrentCultureIgnoreCase);
            policies = new MultiDictionary<BackupPolicyDatabaseInfo, BackupPolicyLocationInfo>();
        }

        /// <summary>
        /// Loads the latest Backup Policy information.
        /// </summary>
        public void Load()
        {
            // Clearing first makes Load replace the cached data instead of adding to it, which
            // would otherwise duplicate entries on every reload.
            Clear();

            int databaseId;
            foreach (InstanceNode instance in ApplicationModel.Instance.RegistrationModel.GetAllInstances())
            {
                foreach (DatabaseNode database in instance.Databases)
                {
                    databaseId = StatusManager.GetDatabaseId(database);
                    // Databases with no id (-1 or lower) are left out, so they never show up under
                    // their instance.
                    if (databaseId > -1)
                    {
                        databases.Add(instance.SqlServerName, new BackupPolicyDatabaseInfo(databaseId, database.DatabaseName));
                    }
                }
            }

            DataTable repositoryPolicies;
            // If the query fails, policies stays empty while databases stays filled, so each
            // database then has no policies.
            if (RepositoryConnectionManager.TryExecQuerySP("mc_EnumPolicyLocations", out repositoryPolicies))
            {
                using (repositoryPolicies)
                {
                    foreach (DataRow policyRow in repositoryPolicies.Rows)
                    {
                        string instance = (string)policyRow["instance_name"];
                        var db = new BackupPolicyDatabaseInfo(policyRow);
                        var policyInfo = new BackupPolicyLocationInfo(policyRow);
                        // Policies are keyed by database id alone, so each policy is found through
                        // any BackupPolicyDatabaseInfo with the same id, whatever its instance.
                        // The instance name read above does not take part in the key.
                        policies.Add(db, policyInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all cached model data from this object.
        /// </summary>
        public void Clear()
        {
            databases.Clear();
            policies.Clear();
        }

        /// <summary>
        /// Returns a collection of the instances that have policies.
        /// This method cannot be called until Load has been called.
        /// </summary>
        public IEnumerable<string> GetInstances()
        {
            return databases.Keys;
        }

        /// <summary>
        /// Gets all the databases associated with a specific instance.
        /// This method cannot be called until Load has been called.
        /// </summary>
        /// <param name="instance">The name of the instance to retrieve the
        /// database information for.</param>
        /// <returns>Returns all the databases, if any, an instance has.</returns>
        public IEnumerable<BackupPolicyDatabaseInfo> GetDatabases(string instance)
        {
            ICollection<BackupPolicyDatabaseInfo> instanceDbs = null;
            // An unknown instance gives an empty sequence instead of an exception.
            if (databases.TryGetValues(instance, ref instanceDbs))
            {
                foreach (BackupPolicyDatabaseInfo entry in instanceDbs)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Gets all the policies associated with a specific database.
        /// This method cannot be called until Load has been called.
        /// </summary>
        /// <param name="database">The name of the database to retrieve the policy information for.</param>
        /// <returns>Returns all the policies associated with the target
        /// database.</returns>
        public IEnumerable<BackupPolicyLocationInfo> GetPolicies(BackupPolicyDatabaseInfo database)
        {
            ICollection<BackupPolicyLocationInfo> databasePolicies = null;
            if (policies.TryGetValues(database, ref databasePolicies))
            {
                foreach (BackupPolicyLocationInfo entry in databasePolicies)
                {
                    yield return entry;
                }
            }
        }
    }
}
