/*
 * Models where one policy operation writes its backups and how old backups and mirrors are pruned,
 * and moves that model to and from the database. The constructor seeds every setting from the
 * user's preferences, falling back to built-in literals where a preference is null. Save writes
 * the location row through a stored procedure inside the caller's transaction and reads back the
 * generated location id. For mirrored or striped locations it then writes one row per path, and
 * Load reads the data back in the same order. Clone copies the settings onto another operation,
 * Equals compares the settings, and LocationChanged fires when ArchiveLocation, HighLevel or
 * LowLevel is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public class DatabasePolicyOperationLocation
    {
        private int id;
        private DatabasePolicyOperation operation;
        private bool enableMirroring;
        private bool failOnMirrorError;

        #region Public Properties

        public DatabasePolicyOperation Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        public bool EnableMirroring
        {
            get { return enableMirroring; }
            set { enableMirroring = value; }
        }

        public bool FailOnMirrorError
        {
            get { return failOnMirrorError; }
            set { failOnMirrorError = value; }
        }

        /// <summary>
        /// Changing the type trims Paths to its first two entries, while setting the same value
        /// leaves the list alone. For example, five striped paths become the first two after a
        /// switch to Disk. Unlike ArchiveLocation, this setter does not raise LocationChanged.
        /// </summary>
        public PolicyLocationType Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    if (paths.Count > 2)
                    {
                        paths.RemoveRange(2, paths.Count - 2);
                    }
                    type = value;
                }
            }
        }

        public string ArchiveLocation
        {
            get { return archiveLocation; }
            // Raises LocationChanged on every set, even when the value is unchanged. The setter
            // does not touch the entries already in Paths.
            set
            {
                archiveLocation = value;
                RaiseLocationChanged();
            }
        }

        /// <summary>
        /// Returns the live list, so callers add and remove paths in place. The field is readonly,
        /// so this reference never changes for the life of the object.
        /// </summary>
        public List<string> Paths
        {
            get { return paths; }
        }

        public bool AppendArchive
        {
            get { return appendArchive; }
            set { appendArchive = value; }
        }

        public bool CreateFolder
        {
            get { return createFolder; }
            set { createFolder = value; }
        }

        public string FileExtension
        {
            get { return fileExtension; }
            set { fileExtension = value; }
        }

        public bool RemoveOldFiles
        {
            get { return removeOldFiles; }
            set { removeOldFiles = value; }
        }

        public bool RemoveOldMirrors
        {
            get { return removeOldMirrors; }
            set { removeOldMirrors = value; }
        }

        /// <summary>
        /// Paired with DeleteOldFilesTimeframe to give a retention age, e.g. the constructor's
        /// defaults of 1 and Months.
        /// </summary>
        public int DeleteOldFilesScalar
        {
            get { return deleteOldFilesScalar; }
            set { deleteOldFilesScalar = value; }
        }

        public int DeleteOldMirrorsScalar
        {
            get { return deleteOldMirrorsScalar; }
            set { deleteOldMirrorsScalar = value; }
        }

        public DeleteArchiveTimeframe DeleteOldFilesTimeframe
        {
            get { return deleteOldFilesTimeframe; }
            set { deleteOldFilesTimeframe = value; }
        }

        public DeleteArchiveTimeframe DeleteOldMirrorsTimeframe
        {
            get { return deleteOldMirrorsTimeframe; }
            set { deleteOldMirrorsTimeframe = value; }
        }

        public string HighLevel
        {
            get { return highLevel; }
            // Like ArchiveLocation and LowLevel, this setter raises LocationChanged on every
            // assignment.
            set
            {
                highLevel = value;
                RaiseLocationChanged();
            }
        }

        public string LowLevel
        {
            get { return lowLevel; }
            set
            {
                lowLevel = value;
                RaiseLocationChanged();
            }
        }

        public string ConfigurationFileLocation
        {
            get { return configurationFileLocation; }
            set { configurationFileLocation = value; }
        }

        public string ManagementClass
        {
            get { return managementClass; }
            set { managementClass = value; }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Creates a Disk location for the given operation, with defaults taken from
        /// ApplicationModel.Instance.UserPreferences. Each string preference that is null is
        /// replaced by the literal beside it.
        /// </summary>
        public DatabasePolicyOperationLocation(DatabasePolicyOperation operation)
        {
            var prefs = ApplicationModel.Instance.UserPreferences;
            this.operation = operation;

            this.type = PolicyLocationType.Disk;

            // The archive path is the preferred backup folder joined with the preferred filename
            // template. For example, the fallbacks give the folder "C:\Backup" with the template
            // file inside it.
            archiveLocation = System.IO.Path.Combine(prefs.BackupLocation.Value ?? "C:\\Backup",
                                                      prefs.BackupFilenameTemplate.Value ??
                                                      "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe");
            this.fileExtension = ".safe";
            this.deleteOldFilesScalar = 1;
            this.deleteOldFilesTimeframe = DeleteArchiveTimeframe.Months;
            this.deleteOldMirrorsScalar = 1;
            this.deleteOldMirrorsTimeframe = DeleteArchiveTimeframe.Months;
            this.highLevel = prefs.BackupTsmHighLevel.Value ?? "\\%Instance%\\%Database%\\";
            this.lowLevel = prefs.BackupTsmLowLevel.Value ?? "%instance%_%database%_%backuptype%_%timestamp%.safe";
            this.configurationFileLocation = prefs.BackupTsmConfigurationFile.Value ?? "c:\\program files\\tivoli\\tsm\\baclient\\dsm.opt";
            this.managementClass = string.Empty;
            // Appending is the inverse of the overwrite preference.
            this.appendArchive = !prefs.BackupOverwrite.Value;
            this.enableMirroring = false;
            this.failOnMirrorError = false;

            // Seeds the list with two copies of the starting archive location, giving it the two
            // entries that the Type setter keeps. Later changes to ArchiveLocation are not copied
            // into these entries.
            this.paths = new List<string>();
            paths.Add(archiveLocation);
            paths.Add(archiveLocation);
        }

        /// <summary>
        /// Copy used by Clone. Paths gets its own list, so adding or removing paths on the copy
        /// leaves the original unchanged. The id and any LocationChanged subscribers are not
        /// carried over, so the copy has id 0 until it is saved or loaded.
        /// </summary>
        private DatabasePolicyOperationLocation(DatabasePolicyOperationLocation original, DatabasePolicyOperation newOperation)
        {
            this.operation = newOperation;
            this.appendArchive = original.appendArchive;
            this.archiveLocation = original.archiveLocation;
            this.configurationFileLocation = original.configurationFileLocation;
            this.managementClass = original.managementClass;
            this.createFolder = original.createFolder;
            this.deleteOldFilesScalar = original.deleteOldFilesScalar;
            this.deleteOldFilesTimeframe = original.deleteOldFilesTimeframe;
            this.deleteOldMirrorsScalar = original.deleteOldMirrorsScalar;
            this.deleteOldMirrorsTimeframe = original.deleteOldMirrorsTimeframe;
            this.fileExtension = original.fileExtension;
            this.highLevel = original.highLevel;
            this.lowLevel = original.lowLevel;
            this.removeOldFiles = original.removeOldFiles;
            this.removeOldMirrors = original.removeOldMirrors;
            this.type = original.type;
            this.enableMirroring = original.enableMirroring;
            this.failOnMirrorError = original.failOnMirrorError;

            this.paths = new List<string>(original.paths);
        }
        #endregion        

        #region Internal Methods

        /// <summary>
        /// Expects an open connection and a transaction owned by the caller, which commits or rolls
        /// back. The location row is written first because its returned id keys the path rows
        /// written afterwards.
        /// </summary>
        internal void Save(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
        {
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
            parameters.Add(new SqlParameter("@operation_id", DbType.Int32));
            parameters.Add(new SqlParameter("@location_type", DbType.Int32));
            parameters.Add(new SqlParameter("@archive_location", DbType.String));
            parameters.Add(new SqlParameter("@create_folder", DbType.Boolean));
            parameters.Add(new SqlParameter("@append_archive", DbType.Boolean));
            parameters.Add(new SqlParameter("@file_extension", DbType.String));
            parameters.Add(new SqlParameter("@delete_old_files", DbType.Boolean));
            parameters.Add(new SqlParameter("@delete_old_files_scalar", DbType.Int32));
            parameters.Add(new SqlParameter("@delete_old_files_timeframe", DbType.Int32));
            parameters.Add(new SqlParameter("@high_level", DbType.String));
            parameters.Add(new SqlParameter("@low_level", DbType.String));
            parameters.Add(new SqlParameter("@configuration_file_location", DbType.String));
            parameters.Add(new SqlParameter("@management_class", DbType.String));
            parameters.Add(new SqlParameter("@enableMirrors", DbType.Boolean));
            parameters.Add(new SqlParameter("@ignoreMirrorFailures", DbType.Boolean));
            parameters.Add(new SqlParameter("@delete_old_mirrors", DbType.Boolean));
            parameters.Add(new SqlParameter("@delete_old_mirrors_scalar", DbType.Int32));
            parameters.Add(new SqlParameter("@delete_old_mirrors_timeframe", DbType.Int32));
            parameters.Add(new SqlParameter("@location_id", DbType.Int32));

            // Values are assigned by list index, so each index here must match the position of its
            // parameter in the Add sequence above. Reordering one list without the other sends
            // values to the wrong parameters.
            parameters[0].Value = policyId;
            parameters[1].Value = operationId;
            parameters[2].Value = (int)Type;
            parameters[3].Value = archiveLocation;
            parameters[4].Value = createFolder;
            parameters[5].Value = appendArchive;
            parameters[6].Value = fileExtension;
            parameters[7].Value = removeOldFiles;
            parameters[8].Value = deleteOldFilesScalar;
            parameters[9].Value = (int)deleteOldFilesTimeframe;
            parameters[10].Value = highLevel;
            parameters[11].Value = lowLevel;
            parameters[12].Value = configurationFileLocation;
            parameters[13].Value = managementClass;
            parameters[14].Value = this.enableMirroring;
            parameters[15].Value = this.failOnMirrorError;
            parameters[16].Value = this.removeOldMirrors;
            parameters[17].Value = this.deleteOldMirrorsScalar;
            parameters[18].Value = (int) this.deleteOldMirrorsTimeframe;
            
            // @location_id is an output parameter, and its value is read once the procedure has
            // run. That value becomes this.id.
            parameters[19].Value = 0;
            parameters[19].Direction = ParameterDirection.Output;

            using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_save_policy_operation_location", parameters.ToArray()))
            {
                id = (int) parameters[19].Value;
            }

            // Paths are persisted only for mirrored or DiskStriped locations, and for any other
            // location the list is not written. Load checks the same condition, so the two must
            // change together.
            if (enableMirroring || type == PolicyLocationType.DiskStriped)
            {
                // Reuses the list for the four path parameters. Only @path changes between calls,
                // so the procedure runs once per entry in Paths, in list order.
                parameters.Clear();
                parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
                parameters.Add(new SqlParameter("@operation_id", DbType.Int32));
                parameters.Add(new SqlParameter("@location_id", DbType.Int32));
                parameters.Add(new SqlParameter("@path", DbType.String));

                parameters[0].Value = policyId;
                parameters[1].Value = operationId;
                parameters[2].Value = id;
                for (int i = 0; i < paths.Count; i++)
                {
                    parameters[3].Value = paths[i];

                    using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_save_policy_operation_location_path", parameters.ToArray()))
                    { }
                }
            }
        }

        /// <summary>
        /// Reads the location for the given policy and operation without a transaction. If no row
        /// comes back, the method logs the error and throws ApplicationException before any field
        /// is changed.
        /// </summary>
        public void Load(SqlConnection connection, int operationId, int policyId)
        {
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
            parameters.Add(new SqlParameter("@operation_id", DbType.Int32));

            parameters[0].Value = policyId;
            parameters[1].Value = operationId;

            using (var dataTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_get_policy_operation_location", parameters.ToArray()))
            {
                if (dataTable == null || dataTable.Rows.Count == 0)
                {
                    Logger.Error("Failed to load location for policy id = " + policyId + ", operation id = " + operationId);
                    throw new ApplicationException("Failed to load location for policy id = " + policyId + ", operation id = " + operationId);
                }

                // Only the first row is used. Each value goes through ToString, so a NULL column
                // becomes an empty string, which the Convert calls for numbers and booleans reject
                // with a FormatException.
                id = Convert.ToInt32(dataTable.Rows[0]["location_id"]);
                type = (PolicyLocationType)Convert.ToInt32(dataTable.Rows[0]["location_type"].ToString());
                archiveLocation = dataTable.Rows[0]["archive_location"].ToString();
                createFolder = Convert.ToBoolean(dataTable.Rows[0]["create_folder"].ToString());
                appendArchive = Convert.ToBoolean(dataTable.Rows[0]["append_archive"].ToString());
                fileExtension = dataTable.Rows[0]["file_extension"].ToString();
                removeOldFiles = Convert.ToBoolean(dataTable.Rows[0]["delete_old_files"].ToString());
                deleteOldFilesScalar = Convert.ToInt32(dataTable.Rows[0]["delete_old_files_scalar"].ToString());
                deleteOldFilesTimeframe = (DeleteArchiveTimeframe)Convert.ToInt32(dataTable.Rows[0]["delete_old_files_timeframe"].ToString());
                highLevel = dataTable.Rows[0]["high_level"].ToString();
                lowLevel = dataTable.Rows[0]["low_level"].ToString();
                configurationFileLocation = dataTable.Rows[0]["configuration_file_location"].ToString();
                managementClass = dataTable.Rows[0]["management_class"].ToString();
                enableMirroring = Convert.ToBoolean(dataTable.Rows[0]["enable_mirrors"].ToString());
                // The ignore_mirror_failures column fills failOnMirrorError, matching Save, which
                // writes this field as @ignoreMirrorFailures.
                failOnMirrorError = Convert.ToBoolean(dataTable.Rows[0]["ignore_mirror_failures"].ToString());
                removeOldMirrors = Convert.ToBoolean(dataTable.Rows[0]["delete_old_mirrors"].ToString());
                deleteOldMirrorsScalar = Convert.ToInt32(dataTable.Rows[0]["delete_old_mirrors_scalar"].ToString());
                deleteOldMirrorsTimeframe = (DeleteArchiveTimeframe)Convert.ToInt32(dataTable.Rows[0]["delete_old_mirrors_timeframe"].ToString());
            }

            // Same condition as in Save. Locations that are not mirrored or striped keep whatever
            // Paths already held, such as the constructor's two entries.
            if (enableMirroring || type == PolicyLocationType.DiskStriped)
            {
                // Appends @location_id as the third parameter, while @policy_id and @operation_id
                // keep their values from the first query.
                parameters.Add(new SqlParameter("@location_id", DbType.Int32));

                parameters[2].Value = id;

                using (var dataTable = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_get_policy_operation_location_paths", parameters.ToArray()))
                {
                    if (dataTable == null || dataTable.Rows.Count == 0)
                    {
                        Logger.Error("Failed to load location paths for policy id = " + policyId + ", operation id = " + operationId + ", location id = " + id);
                        throw new ApplicationException("Failed to load location paths for policy id = " + policyId + ", operation id = " + operationId + ", location id = " + id);
                    }
                    // Clearing happens only after the result is known to have rows, so a failed
                    // path query leaves the previous paths in place.
                    paths.Clear();
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        paths.Add(dataTable.Rows[i]["path"].ToString());
                    }
                }
            }

        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with a null sender and EventArgs.Empty, so handlers cannot tell which location
        /// changed from the arguments.
        /// </summary>
        public event EventHandler LocationChanged;

        /// <summary>
        /// Public, so other code can also signal a change, and it does nothing when there are no
        /// subscribers.
        /// </summary>
        public void RaiseLocationChanged()
        {
            if (LocationChanged != null)
            {
                LocationChanged(null, EventArgs.Empty);
            }
        }

        #endregion


        /// <summary>
        /// Returns an independent copy of the settings bound to parent instead of the current
        /// operation.
        /// </summary>
        public DatabasePolicyOperationLocation Clone(DatabasePolicyOperation parent)
        {
            return new DatabasePolicyOperationLocation(this, parent);
        }

        /// <summary>
        /// Compares settings only, and neither the owning operation nor the database id. Paths are
        /// matched by count and membership, so order is ignored: ["x","y"] equals ["y","x"].
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is DatabasePolicyOperationLocation))
            {
                return false;
            }

            var other = obj as DatabasePolicyOperationLocation;

            if (paths.Count != other.Paths.Count)
            {
                return false;
            }

            if (!paths.TrueForAll((s) => other.Paths.Contains(s)))
            {
                return false;
            }

            return
                appendArchive == other.AppendArchive &&
                archiveLocation == other.ArchiveLocation &&
                configurationFileLocation == other.ConfigurationFileLocation &&
                createFolder == other.CreateFolder &&
                deleteOldFilesScalar == other.DeleteOldFilesScalar &&
                deleteOldFilesTimeframe == other.DeleteOldFilesTimeframe &&
                deleteOldMirrorsScalar == other.DeleteOldMirrorsScalar &&
                deleteOldMirrorsTimeframe == other.DeleteOldMirrorsTimeframe &&
                fileExtension == other.FileExtension &&
                highLevel == other.HighLevel &&
                lowLevel == other.LowLevel &&
                managementClass == other.managementClass &&
                removeOldFiles == other.RemoveOldFiles &&
                removeOldMirrors == other.RemoveOldMirrors &&
                type == other.Type &&
                enableMirroring == other.enableMirroring && 
                failOnMirrorError == other.failOnMirrorError
                ;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #region Fields

        /// <summary>
        /// Backing fields for the public properties. Their defaults are set by the constructor, and
        /// Load overwrites them.
        /// </summary>
        private PolicyLocationType type;
        private string archiveLocation;
        private readonly List<string> paths;
        private bool appendArchive;
        private bool createFolder;
        private string fileExtension;
        private bool removeOldFiles;
        private bool removeOldMirrors;
        private int deleteOldFilesScalar;
        private int deleteOldMirrorsScalar;
        private DeleteArchiveTimeframe deleteOldFilesTimeframe;
        private DeleteArchiveTimeframe deleteOldMirrorsTimeframe;
        private string highLevel;
        private string lowLevel;
        private string configurationFileLocation;
        private string managementClass;

        #endregion
    }
}
