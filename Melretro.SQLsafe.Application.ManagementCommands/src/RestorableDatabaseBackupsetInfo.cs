/*
 * Holds what is known about one restorable backup set: where its backup files are, when and how it
 * was taken, its encryption, storage and LSN range, and the database files it contains. The
 * constructors take the LSN values directly, from an LsnInfo, or from a BackupSetHeader; with a
 * header, its database files are also added through AddDatabaseFile. Callers get the files sorted
 * by RestorableDatabaseFileInfo.CompareTo. The backup file list is exposed both as a list and as
 * one comma-joined string, and the explicit conversion to BackupSetRestoreToken passes on that
 * joined string. Clone makes a copy and then rebuilds the credentials, which are excluded from
 * serialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    [Serializable]
    public class RestorableDatabaseBackupsetInfo : ILsnInfo
    {
        /// <summary>
        /// Separator used by FilenamesString; the list ["a.bak", "b.bak"] joins to "a.bak,b.bak".
        /// </summary>
        public const string FilenameDelimiter = ",";

        private int actionId;
        private bool enabled;
        private int backupSetId;
        private Guid backupSetGuid;
        private BackupType backupType;
        /// <summary>
        /// Never null once set: the constructors and the Filenames setter always supply a list, and
        /// FilenamesString relies on this when it reads Count.
        /// </summary>
        private List<string> filenames;
        private DateTime startTime;
        private string backupSetName;
        private string backupSetDescription;
        private int backupSetIndex;
        private Version backupVersion;
        private EncryptionType encryptionType;
        private string password;
        private StorageDevice storage;
        private string storageOptions;
        private Hashtable configOptionsOverride;
        private string databaseName;
        /// <summary>
        /// Readonly store of the database files in this set. It is filled only through
        /// AddDatabaseFile and read through Files, HasFiles and GetFile.
        /// </summary>
        private readonly RestorableDatabaseFileInfoCollection files;
        /// <summary>
        /// Marked NonSerialized, so Clone builds a new credential for the copy instead of relying
        /// on the clone helper.
        /// </summary>
        [NonSerialized] private System.Net.NetworkCredential credentials;
        /// <summary>
        /// The four LSN values are set together by the constructors and copied as a group into
        /// BackupSetRestoreToken.
        /// </summary>
        private decimal firstLsn;
        private decimal lastLsn;
        private decimal checkpointLsn;
        private decimal databaseBackupLsn;
        private int utcOffset;
        private bool hasLogins;
        private bool crossbladeEnabled;
        private string storageIdentifier = null;
        private bool hasChecksum;

        public RestorableDatabaseBackupsetInfo()
        {
            files = new RestorableDatabaseFileInfoCollection();
            filenames = new List<string>();
        }

        public RestorableDatabaseBackupsetInfo(string filename, int backupSetIndex, DateTime timestamp,
            BackupType backupType, EncryptionType encryptionType, string encryptionPassword, LsnInfo lsnInfo)
            : this(filename, backupSetIndex, timestamp, backupType, encryptionType, encryptionPassword, lsnInfo.FirstLsn, lsnInfo.LastLsn, lsnInfo.CheckpointLsn, lsnInfo.DatabaseBackupLsn)
        { }

        /// <summary>
        /// Main constructor. It starts from the empty collections, stores the single backup file as
        /// the first entry of filenames, and stores the given LSN range. Fields such as Enabled,
        /// Storage and BackupVersion keep their defaults until a caller sets them.
        /// </summary>
        public RestorableDatabaseBackupsetInfo(string filename, int backupSetIndex, DateTime timestamp,
            BackupType backupType, EncryptionType encryptionType, string encryptionPassword, decimal firstLsn, decimal lastLsn, decimal checkpointLsn, decimal databaseBackupLsn)
            : this()
        {
            ArgumentHelper.AssertNotNullOrEmpty(filename, "filename");

            filenames.Add(filename);
            this.backupSetIndex = backupSetIndex;
            this.startTime = timestamp;
            this.backupType = backupType;
            this.encryptionType = encryptionType;
            this.password = encryptionPassword;
            this.firstLsn = firstLsn;
            this.lastLsn = lastLsn;
            this.checkpointLsn = checkpointLsn;
            this.databaseBackupLsn = databaseBackupLsn;
        }

        /// <summary>
        /// Builds the set from a backup header. Index, start time, type and encryption type come
        /// from the header, the password is left null, and the LSNs come through
        /// LsnInfo.FromBackupSetHeader. Each database file in the header is then added with its
        /// filegroup, logical name, physical name and type.
        /// </summary>
        public RestorableDatabaseBackupsetInfo(string filename, BackupSetHeader header)
            : this(filename, header.BackupSetIndex, header.StartTime, header.BackupType,
            header.EncryptionTypeUsed, null, LsnInfo.FromBackupSetHeader(header))
        {
            foreach (DatabaseFile dbfile in header.DatabaseFiles)
            {
                AddDatabaseFile(dbfile.LogicalFilegroup, dbfile.LogicalFilename, dbfile.PhysicalFilename, dbfile.Type);
            }
        }

        /// <summary>
        /// A null info converts to a null token rather than throwing. Several backup files reach
        /// the token as one comma-joined Filename string.
        /// </summary>
        public static explicit operator BackupSetRestoreToken(RestorableDatabaseBackupsetInfo info)
        {
            if (info == null)
            {
                return null;
            }

            return new BackupSetRestoreToken(info.Filename, info.backupSetIndex, info.startTime,
                                             info.backupType, info.encryptionType, info.password, info.firstLsn,
                                             info.lastLsn, info.checkpointLsn, info.databaseBackupLsn);
        }

        /// <summary>
        /// Same value as FilenamesString: all backup files joined with the delimiter, or an empty
        /// string when there are none.
        /// </summary>
        public string Filename
        {
            get { return FilenamesString; }
        }

        /// <summary>
        /// Read-only alias of StartTime.
        /// </summary>
        public DateTime Timestamp
        {
            get { return startTime; }
        }

        public int ActionId
        {
            get { return actionId; }
            set { actionId = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public int BackupSetId
        {
            get { return backupSetId; }
            set { backupSetId = value; }
        }

        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        public List<string> Filenames
        {
            get { return filenames; }
            // A null assignment is replaced by an empty list, so FilenamesString and Filename
            // never meet a null list.
            set { filenames = value ?? new List<string>(); }
        }

        public string FilenamesString
        {
            get
            {
                // No backup files gives an empty string, not null.
                if (filenames.Count == 0)
                {
                    return String.Empty;
                }
                else
                {
                    StringBuilder filenamesString = new StringBuilder();

                    // The first name is written without a delimiter and each later one is preceded
                    // by it, so there is no leading or trailing comma; the names x, y and z give
                    // "x,y,z".
                    filenamesString.Append(filenames[0]);

                    for (int i = 1; i < filenames.Count; i++)
                    {
                        filenamesString.Append(FilenameDelimiter);
                        filenamesString.Append(filenames[i]);
                    }

                    return filenamesString.ToString();
                }
            }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public string BackupSetName
        {
            get { return backupSetName; }
            set { backupSetName = value; }
        }

        public string BackupSetDescription
        {
            get { return backupSetDescription; }
            set { backupSetDescription = value; }
        }

        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        public Version BackupVersion
        {
            get { return backupVersion; }
            set { backupVersion = value; }
        }

        public EncryptionType EncryptionType
        {
            get { return encryptionType; }
            set { encryptionType = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public StorageDevice Storage
        {
            get { return storage; }
            set { storage = value; }
        }

        public string StorageOptions
        {
            get { return storageOptions; }
            set { storageOptions = value; }
        }

        public Hashtable ConfigOptionsOverride
        {
            get { return configOptionsOverride; }
            set { configOptionsOverride = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        /// <summary>
        /// Returns a new array on each call, so callers can reorder it without touching the
        /// internal collection. The file objects themselves are shared, so changing their
        /// properties does change this set.
        /// </summary>
        public RestorableDatabaseFileInfo[] Files
        {
            get
            {
                RestorableDatabaseFileInfo[] fileCopy = new RestorableDatabaseFileInfo[files.Count];
                IEnumerator<RestorableDatabaseFileInfo> efile = files.GetEnumerator();

                int i = 0;
                while (efile.MoveNext())
                {
                    fileCopy[i++] = efile.Current;
                }

                // Uses RestorableDatabaseFileInfo.CompareTo. Files of unknown, filestream or other
                // unranked types come first, then data, log and full-text files, each group by
                // logical filename.
                Array.Sort(fileCopy);

                return fileCopy;
            }
        }

        public bool HasFiles
        {
            get { return files.Count > 0; }
        }

        public System.Net.NetworkCredential Credentials
        {
            get { return credentials; }
            set { credentials = value; }
        }

        public decimal FirstLsn
        {
            get { return firstLsn; }
            set { firstLsn = value; }
        }

        public decimal LastLsn
        {
            get { return lastLsn; }
            set { lastLsn = value; }
        }

        public decimal CheckpointLsn
        {
            get { return checkpointLsn; }
            set { checkpointLsn = value; }
        }

        public decimal DatabaseBackupLsn
        {
            get { return databaseBackupLsn; }
            set { databaseBackupLsn = value; }
        }

        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        public bool HasLogins
        {
            get { return hasLogins; }
            set { hasLogins = value; }
        }

        public bool CrossbladeEnabled
        {
            get { return crossbladeEnabled; }
            set { crossbladeEnabled = value; }
        }

        public string StorageIdentifier
        {
            get { return storageIdentifier; }
            set { storageIdentifier = value; }
        }

        public bool HasChecksum
        {
            get { return hasChecksum; }
            set { hasChecksum = value; }
        }

        /// <summary>
        /// Wraps the names in a new RestorableDatabaseFileInfo. That object gets the next
        /// process-wide file id, and its restore-as path starts equal to the physical path.
        /// </summary>
        public void AddDatabaseFile(string fileGroupName, string logicalFilename, string physicalFilename, DatabaseFileType type)
        {
            AddDatabaseFile(new RestorableDatabaseFileInfo(fileGroupName, logicalFilename, physicalFilename, type));
        }

        public void AddDatabaseFile(RestorableDatabaseFileInfo databaseFileInfo)
        {
            files.Add(databaseFileInfo);
        }

        /// <summary>
        /// Returns null both when the set has no files and when no file with this id is present.
        /// </summary>
        public RestorableDatabaseFileInfo GetFile(int fileId)
        {
            if (files.Count == 0 || !files.Contains(fileId))
            {
                return null;
            }

            return files[fileId];
        }

        /// <summary>
        /// Copies the whole set through ArgumentHelper.CloneSerializableObject. Because the
        /// credentials field is NonSerialized, the copy is then given its own NetworkCredential
        /// with the same user name, password and domain; when this set has no credentials, that
        /// step is skipped.
        /// </summary>
        public RestorableDatabaseBackupsetInfo Clone()
        {
            RestorableDatabaseBackupsetInfo backup =
                ArgumentHelper.CloneSerializableObject(this) as RestorableDatabaseBackupsetInfo;
            if (credentials != null)
            {
                backup.credentials = new System.Net.NetworkCredential(
                    credentials.UserName, credentials.Password, credentials.Domain);
            }
            return backup;
        }
    }
}
