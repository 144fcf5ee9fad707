/*
 * Loads database backup sets that can be restored from the repository, and fills in their stripe
 * files, database files and mirror archive names on demand. GetRestorableBackupsets and
 * GetLatestRestoreSequence each run a stored procedure and pass its reader to LoadRows. LoadRows
 * turns every row into a RestorableDatabaseBackupsetInfo held in a dictionary.
 * PopulateExtendedInformation collects the action ids of sets that still lack stripe filenames or
 * database files. It sends them in batches as comma-separated lists and attaches the returned rows
 * to the matching sets. Query failures are logged with every nested message and then rethrown to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class RestorableBackupsetsModel : RepositoryCommandModel
    {
        public RestorableBackupsetsModel() { }

        public RestorableBackupsetsModel(IRepositoryConnectionProvider repository) : base(repository) { }

        /// <summary>
        /// Only the Database and File restore types are accepted. Any other type throws
        /// ArgumentException before a connection is opened.
        /// </summary>
        public IEnumerable<RestorableDatabaseBackupsetInfo> GetRestorableBackupsets(int databaseId, RestoreType restoreType, DateTime from)
        {
            string commandText;
            switch (restoreType)
            {
                case RestoreType.Database:
                    commandText = ModelConstants.SpGetRestorableDatabaseBackupsets;
                    break;

                case RestoreType.File:
                    commandText = ModelConstants.SpGetRestorableFileBackupsets;
                    break;

                default:
                    throw new ArgumentException("Unsupported RestoreType specified.");
            }

            try
            {
                // LoadRows reads every row into a dictionary before returning, so the result stays
                // usable after the reader and connection are disposed.
                using (var repo = GetRepositoryConnection())
                using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(repo, commandText,
                    SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, databaseId),
                    SqlServerHelper.NewParameter("@from", SqlDbType.DateTime, from)
                    ))
                {
                    return LoadRows(reader, restoreType);
                }
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace after
                // GetAllMessages has recorded the inner messages.
                LogError(ex.GetAllMessages());
                throw;
            }
        }

        /// <summary>
        /// Reads the latest restore sequence for one database. The rows are mapped as
        /// database-level sets, so they are keyed by ActionId and carry no file entries.
        /// </summary>
        public IEnumerable<RestorableDatabaseBackupsetInfo> GetLatestRestoreSequence(int databaseId)
        {
            try
            {
                using (var repo = GetRepositoryConnection())
                using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(repo,
                    ModelConstants.SpGetLatestRestoreSequence,
                    SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, databaseId)
                    ))
                {
                    return LoadRows(reader, RestoreType.Database);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.GetAllMessages());
                throw;
            }
        }

        /// <summary>
        /// Looks up every column index by name once, then maps one row to one backup set. File
        /// restores also get one database file per row and are keyed by that file's ID. Database
        /// restores are keyed by ActionId. Dictionary.Add throws on a repeated key, and the
        /// callers' catch blocks log that exception and rethrow it.
        /// </summary>
        private IEnumerable<RestorableDatabaseBackupsetInfo> LoadRows(SqlDataReader reader, RestoreType restoreType)
        {
            var results = new Dictionary<int, RestorableDatabaseBackupsetInfo>();

            Logger.Debug(DebugFlag.CommandUtil, "Beginning read of restoreable backup sets.");

            int ixId = SqlServerHelper.GetColumnIndex(reader, "backup_set_id");
            int ixType = SqlServerHelper.GetColumnIndex(reader, "backup_type");
            int ixAction = SqlServerHelper.GetColumnIndex(reader, "action_id");
            int ixGuid = SqlServerHelper.GetColumnIndex(reader, "backup_set_guid");
            int ixEncryption = SqlServerHelper.GetColumnIndex(reader, "encryption_type");
            int ixStorage = SqlServerHelper.GetColumnIndex(reader, "storage");
            int ixBackupSetIndex = SqlServerHelper.GetColumnIndex(reader, "backup_set_index");
            int ixStartTime = SqlServerHelper.GetColumnIndex(reader, "start_datetime");
            int ixName = SqlServerHelper.GetColumnIndex(reader, "backup_set_name");
            int ixDesc = SqlServerHelper.GetColumnIndex(reader, "backup_set_description");
            int ixBackupVersion = SqlServerHelper.GetColumnIndex(reader, "backup_version");
            int ixStorageOptions = SqlServerHelper.GetColumnIndex(reader, "storage_options");

            int ixFirstLSN = SqlServerHelper.GetColumnIndex(reader, "first_lsn");
            int ixLastLSN = SqlServerHelper.GetColumnIndex(reader, "last_lsn");
            int ixCheckpointLSN = SqlServerHelper.GetColumnIndex(reader, "checkpoint_lsn");
            int ixDBBackupLSN = SqlServerHelper.GetColumnIndex(reader, "database_backup_lsn");
            int ixHasLogins = SqlServerHelper.GetColumnIndex(reader, "include_logins");
            int ixCrossbladeEnabled = SqlServerHelper.GetColumnIndex(reader, "crossblade_enabled");

            int ixFilegroupName = SqlServerHelper.GetColumnIndex(reader, "filegroup_name");
            int ixLogicalName = SqlServerHelper.GetColumnIndex(reader, "logical_filename");
            int ixPhysicalName = SqlServerHelper.GetColumnIndex(reader, "physical_filename");

            int ixStorageIdentifier = SqlServerHelper.GetColumnIndex(reader, "storage_identifier");
            int ixHasChecksum = SqlServerHelper.GetColumnIndex(reader, "backup_checksum");

            // --------------------------------------------------

            int rowNumber = 0;
            // The UTC offset is read once before the loop, so every set from one call carries the
            // same offset.
            int utcOffset = TimeHelper.GetUtcOffsetHours();
            while (reader.Read())
            {
                rowNumber++;
                // Writes a progress line at rows 100, 200, 300 and so on. A result with 99 rows
                // logs nothing here.
                if (rowNumber % 100 == 0)
                {
                    Logger.DebugFormat(DebugFlag.CommandUtil, "Read {0} rows...", rowNumber);
                }

                // The id, type, action, guid, encryption, storage, index, logins and checksum
                // columns are read without NULL checks, so they must be non-NULL in every row.
                int backupSetID = reader.GetInt32(ixId);

                var backupset = new RestorableDatabaseBackupsetInfo();
                backupset.BackupSetId = backupSetID;
                // The integer columns are cast straight to their enums without checking that the
                // value is defined.
                backupset.BackupType = (BackupType)reader.GetInt32(ixType);
                backupset.ActionId = reader.GetInt32(ixAction);
                backupset.BackupSetGuid = reader.GetGuid(ixGuid);
                backupset.EncryptionType = (EncryptionType)reader.GetInt32(ixEncryption);
                backupset.Storage = (StorageDevice)reader.GetInt32(ixStorage);
                backupset.BackupSetIndex = reader.GetInt32(ixBackupSetIndex);
                backupset.UtcOffset = utcOffset;
                backupset.HasLogins = reader.GetBoolean(ixHasLogins);

                backupset.HasChecksum = reader.GetBoolean(ixHasChecksum);

                // When crossblade_enabled is NULL, CrossbladeEnabled keeps its default value.
                if (!reader.IsDBNull(ixCrossbladeEnabled))
                {
                    backupset.CrossbladeEnabled = reader.GetBoolean(ixCrossbladeEnabled);
                }

                // Unlike the other columns, backup_version is read only when its index is above -1
                // and its value is not NULL. The stored byte goes through
                // BackupArchiveScribe.GetVersion.
                if (ixBackupVersion > -1 && !reader.IsDBNull(ixBackupVersion))
                {
                    backupset.BackupVersion = BackupArchiveScribe.GetVersion(reader.GetByte(ixBackupVersion));
                }

                if (!reader.IsDBNull(ixStartTime))
                {
                    // The stored start time is converted to local time through the zone that
                    // TimeHelper.GetCurrentTimeZone returns.
                    backupset.StartTime = TimeHelper.GetCurrentTimeZone().ToLocalTime(reader.GetDateTime(ixStartTime));
                }

                if (!reader.IsDBNull(ixName))
                {
                    backupset.BackupSetName = reader.GetString(ixName);
                }

                if (!reader.IsDBNull(ixDesc))
                {
                    backupset.BackupSetDescription = reader.GetString(ixDesc);
                }

                if (!reader.IsDBNull(ixStorageOptions))
                {
                    backupset.StorageOptions = reader.GetString(ixStorageOptions);
                }

                // The four LSN columns are read as decimals, and each one stays unset when the
                // column is NULL.
                if (!reader.IsDBNull(ixFirstLSN))
                {
                    backupset.FirstLsn = reader.GetDecimal(ixFirstLSN);
                }

                if (!reader.IsDBNull(ixLastLSN))
                {
                    backupset.LastLsn = reader.GetDecimal(ixLastLSN);
                }

                if (!reader.IsDBNull(ixCheckpointLSN))
                {
                    backupset.CheckpointLsn = reader.GetDecimal(ixCheckpointLSN);
                }

                if (!reader.IsDBNull(ixDBBackupLSN))
                {
                    backupset.DatabaseBackupLsn = reader.GetDecimal(ixDBBackupLSN);
                }

                if (!reader.IsDBNull(ixStorageIdentifier))
                {
                    backupset.StorageIdentifier = reader.GetString(ixStorageIdentifier);
                }

                // ------------------------------
                // extended info files/filegroups

                if (restoreType == RestoreType.File)
                {
                    var fileinfo = new RestorableDatabaseFileInfo();
                    if (!reader.IsDBNull(ixFilegroupName)) { fileinfo.FileGroupName = reader.GetString(ixFilegroupName); }
                    if (!reader.IsDBNull(ixLogicalName)) { fileinfo.LogicalFilename = reader.GetString(ixLogicalName); }
                    if (!reader.IsDBNull(ixPhysicalName))
                    {
                        fileinfo.PhysicalFilename = reader.GetString(ixPhysicalName);
                        // The restore target path starts out equal to the original physical path,
                        // and it stays unset when the physical name is NULL.
                        fileinfo.PhysicalFilenameRestoreAs = fileinfo.PhysicalFilename;
                    }

                    backupset.AddDatabaseFile(fileinfo);
                    // Keying by the file's ID means several rows from one backup set become
                    // separate entries instead of one merged set.
                    results.Add(fileinfo.ID, backupset);
                }
                else
                {
                    results.Add(backupset.ActionId, backupset);
                }
            }

            Logger.Debug(DebugFlag.CommandUtil, "Finished read of restoreable backup sets.");
            return results.Values;
        }

        /// <summary>
        /// Calls the array overload once per set. Each set that needs data gets its own connection
        /// and queries rather than one shared batch.
        /// </summary>
        public void PopulateExtendedInformation(IEnumerable<RestorableDatabaseBackupsetInfo> backupsets)
        {
            foreach (var bs in backupsets)
            {
                PopulateExtendedInformation(new[] { bs });
            }
        }

        /// <summary>
        /// Batches the lookups for all given sets: at most one connection and two queries per call.
        /// Sets that already have stripe filenames and database files are skipped.
        /// </summary>
        public void PopulateExtendedInformation(params RestorableDatabaseBackupsetInfo[] backupsets)
        {
            // A null array is rejected. A null element inside the array is not checked before its
            // properties are read.
            ArgumentHelper.AssertNotNull(backupsets, "backupsets");

            try
            {
                var backupsetIndex = new Dictionary<int, RestorableDatabaseBackupsetInfo>();

                var needingFiles = new StringBuilder();
                var needingFileInfo = new StringBuilder();

                foreach (var bs in backupsets)
                {
                    bool queryStripes, queryFiles;
                    // A set needs stripe files when its Filenames list is empty. It needs file
                    // info when HasFiles is false.
                    queryStripes = bs.Filenames.Count == 0;
                    queryFiles = !bs.HasFiles;

                    if (queryStripes || queryFiles)
                    {
                        // Ids are written with a trailing comma. For example, sets 12 and 15
                        // produce the list "12,15,".
                        string id = bs.ActionId + ",";
                        // The indexer overwrites earlier entries, so when two given sets share an
                        // ActionId, only the last one receives the returned rows.
                        backupsetIndex[bs.ActionId] = bs;

                        if (queryStripes)
                        {
                            needingFiles.Append(id);
                        }

                        if (queryFiles)
                        {
                            needingFileInfo.Append(id);
                        }
                    }
                }

                // When no set is missing anything, no connection is opened.
                if (backupsetIndex.Count > 0)
                {
                    using (var repo = GetRepositoryConnection())
                    {
                        if (needingFiles.Length > 0)
                        {
                            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(repo, ModelConstants.SpGetBackupsetStripefiles,
                                SqlServerHelper.NewParameter("@action_ids", SqlDbType.Text, needingFiles.ToString())
                                ))
                            {
                                while (reader.Read())
                                {
                                    // Stripe rows are read by position: column 0 is the action id
                                    // and column 1 is the filename. Rows whose id is not in the
                                    // index are ignored.
                                    int actionId = reader.GetInt32(0);
                                    RestorableDatabaseBackupsetInfo bs;
                                    if (backupsetIndex.TryGetValue(actionId, out bs))
                                    {
                                        bs.Filenames.Add(reader.GetString(1));
                                    }
                                }
                            }
                        }

                        if (needingFileInfo.Length > 0)
                        {
                            // This query carries only the ids of sets that lack database files.
                            // Its rows may still match any indexed set, including ones that were
                            // indexed only for stripes.
                            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(repo, ModelConstants.SpGetRestoreableDatabasefiles,
                                SqlServerHelper.NewParameter("action_ids", SqlDbType.Text, needingFileInfo.ToString())
                                ))
                            {
                                int ixActionId = SqlServerHelper.GetColumnIndex(reader, "action_id");
                                int ixFilegroupName = SqlServerHelper.GetColumnIndex(reader, "filegroup_name");
                                int ixLogicalName = SqlServerHelper.GetColumnIndex(reader, "logical_filename");
                                int ixPhysicalName = SqlServerHelper.GetColumnIndex(reader, "physical_filename");
                                while (reader.Read())
                                {
                                    RestorableDatabaseBackupsetInfo bs;
                                    if (backupsetIndex.TryGetValue(reader.GetInt32(ixActionId), out bs))
                                    {
                                        var fi = new RestorableDatabaseFileInfo();
                                        // Here the filegroup, logical and physical name columns
                                        // are read without NULL checks, so they must be non-NULL
                                        // in this result.
                                        fi.FileGroupName = reader.GetString(ixFilegroupName);
                                        fi.LogicalFilename = reader.GetString(ixLogicalName);
                                        fi.PhysicalFilename = reader.GetString(ixPhysicalName);
                                        fi.PhysicalFilenameRestoreAs = fi.PhysicalFilename;
                                        bs.AddDatabaseFile(fi);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.GetAllMessages());
                throw;
            }

        }

        /// <summary>
        /// Maps each primary archive filename to the filenames of its mirror copies. Every input
        /// file gets an entry, and files without mirrors keep an empty list.
        /// </summary>
        public Dictionary<string, List<string>> GetMirrorFilenames(ICollection<string> primaryFiles)
        {
            // Keys compare with the current culture and ignore case, so a returned "A.BAK" lands
            // in the entry created for "a.bak".
            var filenames = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);

            foreach (string file in primaryFiles)
            {
                var list = new List<string>();
                filenames[file] = list;
            }

            // An empty input returns an empty dictionary without opening a connection.
            if (primaryFiles.Count > 0)
            {
                using (var repo = GetRepositoryConnection())
                using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(repo, "mc_GetBackupArchiveMirrors",
                    SqlServerHelper.NewParameter("@filenames", SqlDbType.NText, string.Join("|", ListHelper.ToArray2(primaryFiles)))
                    ))
                {
                    while (reader.Read())
                    {
                        // Column 0 is the primary filename and column 1 is one mirror filename. A
                        // primary with three mirrors returns three rows.
                        string primaryFilename = reader.GetString(0);

                        List<string> list;
                        // A primary name that comes back but was not in the input still gets a new
                        // entry instead of being dropped.
                        if (!filenames.TryGetValue(primaryFilename, out list))
                        {
                            list = new List<string>();
                            filenames.Add(primaryFilename, list);
                        }

                        list.Add(reader.GetString(1));
                    }
                }
            }

            return filenames;
        }
    }
}
