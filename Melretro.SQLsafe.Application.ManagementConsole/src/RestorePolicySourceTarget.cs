using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Defines the Restore Policy Target properties and methods.
    /// </summary>
    [Serializable]
    public class RestorePolicyTarget
    {
        private readonly RestorePolicyWizardModel parent;

        private RecoveryMode dbState;
        private string logFileLocation;
        private string dataFileLocation;
        private IList<RestorableDatabaseFileInfo> files;
        private RestorePolicyDatabaseOptions restoreOptions;

        /// <summary>
        /// Construct a new Restore Policy Target.
        /// </summary>
        /// <param name="parent">The object that owns this one</param>
        public RestorePolicyTarget(RestorePolicyWizardModel parent)
        {
            this.parent = parent;

            dbState = RecoveryMode.RecoveryModeRecovered;
            logFileLocation = string.Empty;
            dataFileLocation = string.Empty;
            restoreOptions = RestorePolicyDatabaseOptions.None;
        }

        /// <summary>
        /// The location where we will put the logs once we recover the database.
        /// </summary>
        public string LogFileLocation
        {
            get { return logFileLocation; }
            set
            {
                // An edit that differs only in case is ignored and does not mark the wizard
                // changed. Null is stored as empty, which keeps the field non-null so this Equals
                // call can always run.
                if (!logFileLocation.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                {
                    logFileLocation = value ?? string.Empty;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// This is the folder where the MDF file will be moved to. Also known as "Move Data Path".
        /// </summary>
        public string DataFileLocation
        {
            get { return dataFileLocation; }
            set
            {
                if (!dataFileLocation.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                {
                    dataFileLocation = value ?? string.Empty;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// The list of files to restore database with.
        /// </summary>
        public IList<RestorableDatabaseFileInfo> Files
        {
            get
            {
                // The file list is loaded lazily the first time it is read, and only while a
                // source database is set. If the database is not registered on the source
                // instance, files stays null and loading is tried again on the next read.
                if (files == null && parent.RestoreSource.Database != null)
                {
                    DatabaseNode database = ApplicationModel.Instance.RegistrationModel.GetDatabaseByName(parent.RestoreSource.Instance, parent.RestoreSource.Database.DatabaseName);
                    if (database != null) // Only load live data if the database exists on the instance.
                    {
                        files = new List<RestorableDatabaseFileInfo>(ModelHelper.GetRestorableDatabaseFileInfo(database));
                    }
                }
                // Callers always get a list. While nothing is loaded this is a fresh empty array,
                // which is fixed-size, so adding to it throws.
                return files ?? (IList<RestorableDatabaseFileInfo>)new RestorableDatabaseFileInfo[] { };
            }
        }

        /// <summary>
        /// The state to recover the database to.
        /// </summary>
        public RecoveryMode DBState
        {
            get { return dbState; }
            set
            {
                if (!dbState.Equals(value))
                {
                    dbState = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Force overwrite of existing database if a matching database exists. (Managed even if a database is not mapped)
        /// </summary>
        public RestorePolicyDatabaseOptions RestoreOptions
        {
            get { return restoreOptions; }
            set
            {
                // A negative value is ignored without any error, and so is a value equal to the
                // current one.
                if (!restoreOptions.Equals(value) && (int)value >= 0)
                {
                    restoreOptions = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Clears the file list so the next read of Files loads it again from the current source
        /// database.
        /// </summary>
        public void ResetFiles()
        {
            files = null;
        }

        /// <summary>
        /// Writes only the files already loaded, without starting a load, so this returns empty
        /// until Files has been read or SetMoveData has been called.
        /// </summary>
        public string GetMoveData()
        {
            using (StringWriter sw = new StringWriter())
            {
                if (files != null)
                {
                    foreach (RestorableDatabaseFileInfo file in files)
                    {
                        SetMoveData(sw, file);
                    }
                }

                return sw.ToString();
            }
        }

        /// <summary>
        /// Writes one line per file with five pipe-separated fields, in this order: type, file
        /// group, logical name, physical name, restore-as name. CreateRestorableDatabaseFileInfo
        /// reads them back in the same order.
        /// </summary>
        private static void SetMoveData(StringWriter sw, RestorableDatabaseFileInfo file)
        {
            sw.Write(file.FileType);
            sw.Write('|');
            sw.Write(file.FileGroupName);
            sw.Write('|');
            sw.Write(file.LogicalFilename);
            sw.Write('|');
            sw.Write(file.PhysicalFilename);
            sw.Write('|');
            sw.Write(file.PhysicalFilenameRestoreAs);
            sw.WriteLine();
        }

        /// <summary>
        /// Replaces the whole file list without marking the wizard changed. A null or empty string
        /// leaves an empty list, which is not null, so Files will not reload from the live database
        /// afterwards.
        /// </summary>
        public void SetMoveData(string data)
        {
            var files = new List<RestorableDatabaseFileInfo>();
            if (!string.IsNullOrEmpty(data))
            {
                using (StringReader sReader = new StringReader(data))
                {
                    string line = sReader.ReadLine();
                    while (line != null)
                    {
                        try
                        {
                            files.Add(CreateRestorableDatabaseFileInfo(line));
                        }
                        catch (Exception ex)
                        {
                            Logger.DebugFormat("An error occured while reading move_data for Restore Policy.  " +
                                               "Diagnostic information follows.\nMoveData: \"{0}\"\nError: {1}", data, ex.Message);
                        }
                        line = sReader.ReadLine();
                    }
                }
            }
            this.files = files;
        }

        private static RestorableDatabaseFileInfo CreateRestorableDatabaseFileInfo(string line)
        {
            var file = new RestorableDatabaseFileInfo();

            // Missing trailing fields keep their default values and fields past the fifth are
            // ignored. A file type that Enum.Parse does not recognise throws, which drops the
            // whole line.
            string[] pieces = line.Split(_moveDataFieldsSeparator);
            for (int index = 0; index < pieces.Length; index++)
            {
                switch (index)
                {
                    case 0:
                        file.FileType = (DatabaseFileType)Enum.Parse(typeof(DatabaseFileType), pieces[index]);
                        break;
                    case 1:
                        file.FileGroupName = pieces[index];
                        break;
                    case 2:
                        file.LogicalFilename = pieces[index];
                        break;
                    case 3:
                        file.PhysicalFilename = pieces[index];
                        break;
                    case 4:
                        file.PhysicalFilenameRestoreAs = pieces[index];
                        break;
                }
            }
            return file;
        }

        #region Const members

        private const char _moveDataFieldsSeparator = '|';

        #endregion
    }

    /// <summary>
    /// Represents the source of information for restore policy actions.
    /// </summary>
    [Serializable]
    public class RestorePolicySource
    {
        private readonly RestorePolicyWizardModel parent;

        private string instance;
        private Guid backupPolicyGuid;
        private BackupPolicyDatabaseInfo database;
        private string location;
        private string[] locationStripes;
        private TsmConfigModel tsmConfig;
        private string backupPassword;
        private bool encrypted;
        private bool backupEncrypted;
        private NetworkCredential backupLocationCredential;
        private PolicyLocationType locationType;
        private bool locationVerified;
        private IoErrorRetrySettings retrySettings;

        /// <summary>
        /// Construct a new restore policy source.
        /// </summary>
        /// <param name="parent">The object that owns this one.</param>
        public RestorePolicySource(RestorePolicyWizardModel parent)
        {
            this.parent = parent;

            backupPolicyGuid = Guid.Empty;
            instance = string.Empty;
            database = BackupPolicyDatabaseInfo.Empty;
            location = string.Empty;
            locationStripes = new string[0];
            tsmConfig = new TsmConfigModel();
            backupPassword = string.Empty;
            encrypted = false;
            backupLocationCredential = null;
            locationType = PolicyLocationType.Disk;
            retrySettings = IoErrorRetrySettings.Disabled;
        }

        /// <summary>
        /// The instance for the backup.
        /// </summary>
        public string Instance
        {
            get { return instance; }
            set
            {
                if (!instance.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                {
                    // The instance is always stored in upper case, and a change only in case does
                    // not count as an edit. A null value throws here.
                    instance = value.ToUpper();
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the database information for the backup policy.
        /// </summary>
        public BackupPolicyDatabaseInfo Database
        {
            get { return database; }
            set
            {
                // A new source database invalidates the target's file list, so it is cleared. The
                // next read of Files then loads the files of the new database.
                if ((database != null && !database.Equals(value)) || (database == null && value != null))
                {
                    database = value;
                    parent.Dirty = true;

                    // Need to reset any files that are already there.
                    parent.RestoreTarget.ResetFiles();
                }
            }
        }

        /// <summary>
        /// Gets or sets the LAN/CIFS retry settings. By default it's disabled.
        /// </summary>
        public IoErrorRetrySettings IORetrySettings
        {
            get { return retrySettings; }
            set
            {
                if (!retrySettings.Equals(value))
                {
                    retrySettings = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the location for the Restore Policy from the UI.  This value is either a UNC path and filename
        /// or a TSM configuration.  Use LocationType to determine which one it is.
        /// </summary>
        public string Location
        {
            get { return location; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "Location");
                if (!location.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                {
                    location = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the list of additional locations for the Restore Policy.  Only used for striped backup locations.
        /// </summary>
        public string[] LocationStripes
        {
            get { return locationStripes; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "LocationStripes");
                // Stripes are compared one by one, ignoring case. The new array itself is kept,
                // not a copy, so later changes made through the caller's array skip the change
                // check.
                bool changed = locationStripes.Length != value.Length;

                if (!changed)
                {
                    for (int index = 0; index < locationStripes.Length; index++)
                    {
                        if (!locationStripes[index].Equals(value[index], StringComparison.CurrentCultureIgnoreCase))
                        {
                            changed = true;
                            break;
                        }
                    }
                }

                if (changed)
                {
                    locationStripes = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the TSM configuration for the Restore Policy.  Only used if we are using
        /// tape locations.
        /// </summary>
        public TsmConfigModel TsmConfig
        {
            get { return tsmConfig; }
            set
            {
                ArgumentHelper.AssertNotNull(tsmConfig, "TsmConfig");
                if (!tsmConfig.Equals(value))
                {
                    tsmConfig = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets how the SourceRestore is configured.
        /// </summary>
        public PolicyLocationType LocationType
        {
            get { return locationType; }
            set
            {
                if (!locationType.Equals(value))
                {
                    locationType = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets if the location was verified for the restore.
        /// </summary>
        public bool LocationVerified
        {
            get { return locationVerified; }
            set { locationVerified = value; }
        }

        /// <summary>
        /// Gets or sets if the backup for the restore policy is encrypted.
        /// </summary>
        public bool BackupEncrypted
        {
            get { return backupEncrypted; }
            set
            {
                if (!backupEncrypted.Equals(value))
                {
                    backupEncrypted = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the password for the restore policy.
        /// </summary>
        public string BackupPassword
        {
            get { return backupPassword; }
            set
            {
                // Unlike the location fields, the password comparison is case-sensitive. A null
                // value throws here.
                if (!backupPassword.Equals(value))
                {
                    backupPassword = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the user name credentials to access the backup share
        /// where database backups are stored.
        /// </summary>
        public NetworkCredential BackupLocationCredentials
        {
            get { return backupLocationCredential; }
            set
            {
                // Credentials are compared through AuthToken conversions, so two credentials that
                // convert equal do not mark the wizard changed. Setting null when a value is
                // already present goes through that conversion too.
                if ((backupLocationCredential != null && !((AuthToken)backupLocationCredential).Equals((AuthToken)value))
                    || (backupLocationCredential == null && value != null))
                {
                    backupLocationCredential = value;

                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the policy's guid.
        /// </summary>
        public Guid BackupPolicyGuid
        {
            get { return backupPolicyGuid; }
            set
            {
                if (!backupPolicyGuid.Equals(value))
                {
                    backupPolicyGuid = value;
                    parent.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Gets a single string combining Location and LocationStripes with | (pipe) as a delimiter.  Only used when locationType is
        /// disk or multiple.
        /// </summary>
        /// <returns></returns>
        public string GetLocationSingleString()
        {
            switch (locationType)
            {
                case PolicyLocationType.Disk:
                    return location;
                case PolicyLocationType.Tape:
                    return tsmConfig.ToString();
                case PolicyLocationType.Multiple:
                    return GetLocationsSingle();
                default:
                    throw new InvalidOperationException("Unknown LocationType");
            }
        }

        /// <summary>
        /// Sets the value of location and location stripes from a single string.
        /// </summary>
        /// <param name="locationType">The LocationType in effect.</param>
        /// <param name="value">The string containing the location and locationStripes.</param>
        public void SetLocationSingleString(PolicyLocationType locationType, string value)
        {
            // The type is set first, so each branch below writes the fields matching that type.
            // Fields of other types keep their old values.
            LocationType = locationType;
            switch (locationType)
            {
                case PolicyLocationType.Disk:
                    Location = value ?? string.Empty; ;
                    break;
                case PolicyLocationType.Tape:
                    TsmConfig = !string.IsNullOrEmpty(value) ? TsmConfigModel.Parse(value) : new TsmConfigModel();
                    break;
                case PolicyLocationType.Multiple:
                    // Unlike BackupPolicyLocationInfo, empty entries are kept here, so "a||b"
                    // gives Location "a" and stripes { "", "b" }. A null value throws.
                    string[] incomingLocations = value.Split('|');
                    if (incomingLocations.Length > 0)
                    {
                        Location = incomingLocations[0];
                    }
                    else
                    {
                        Location = string.Empty;
                    }

                    if (incomingLocations.Length > 1)
                    {
                        var incomingStripeLocations = new string[incomingLocations.Length - 1];
                        Array.Copy(incomingLocations, 1, incomingStripeLocations, 0, incomingStripeLocations.Length);
                        LocationStripes = incomingStripeLocations;
                    }
                    else
                    {
                        LocationStripes = new string[0];
                    }
                    break;
                default:
                    throw new InvalidOperationException("Unknown LocationType");
            }
        }

        /// <summary>
        /// Builds the format that SetLocationSingleString splits for Multiple: Location first, then
        /// each stripe, joined by pipes.
        /// </summary>
        private string GetLocationsSingle()
        {
            var list = new List<string>();
            list.Add(location);
            list.AddRange(locationStripes);

            return string.Join("|", list.ToArray());
        }
    }
}
