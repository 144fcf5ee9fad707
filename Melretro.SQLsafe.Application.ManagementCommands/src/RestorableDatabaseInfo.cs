/*
 * Gathers what the restore UI needs for one database: its names, target name and move option,
 * recovery and point-in-time settings, and two separate lists of backup sets. One list is used for
 * RestoreType.Backup and the other for all other restore types. Backup sets come in through the
 * Add methods or the array setters, and each of these paths keeps the HasLogBackups flag in step
 * with the lists. GetFiles merges the database files of the enabled sets in one list into a single
 * sorted array without duplicates. GetFile and GetBackupSetFile find files by id, and
 * GetInstantRestoreFeatureStatus collects the reasons instant restore cannot be used.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Used for data transfer with the database management UI
    /// </summary>
    public class RestorableDatabaseInfo
    {
        private int databaseId;
        private string name;
        private string sourceInstance;
        private string restoreAsName;
        private bool withMove;
        /// <summary>
        /// Backup sets used when the restore type is RestoreType.Backup; fileBackupsets holds those
        /// used for any other type. Both lists are readonly, and their properties hand out array
        /// copies.
        /// </summary>
        private readonly List<RestorableDatabaseBackupsetInfo> backupSets;
        private readonly List<RestorableDatabaseBackupsetInfo> fileBackupsets;
        private RestorableDatabaseRecoveryState recoveryState;
        private string undoFile;
        private bool usePointInTime;
        private DateTime pointInTime;
        private DateTime selectedTime;
        private bool restoreReplace;
        private bool continueAfterError;
        private bool includeLogins;
        private bool manualBackupSetSelection;
        private bool hasLogBackups;
        private bool hasTsmBackups;
        private Guid stripeSet;
        private bool keepReplication;
        private bool incompleteLsnChain;
        private bool instantRestoreEnabled;

        /// <summary>
        /// Orders backup sets by StartTime, oldest first, and places null entries before non-null
        /// ones.
        /// </summary>
        static Comparison<RestorableDatabaseBackupsetInfo> backupsetComparer = new Comparison<RestorableDatabaseBackupsetInfo>(delegate(RestorableDatabaseBackupsetInfo x, RestorableDatabaseBackupsetInfo y)
        {
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            return x.StartTime.CompareTo(y.StartTime);
        });

        public RestorableDatabaseInfo()
            : this(String.Empty, String.Empty, false)
        { }

        /// <summary>
        /// Restores under the same name, without moving files.
        /// </summary>
        public RestorableDatabaseInfo(string name)
            : this(name, name, false)
        { }

        /// <summary>
        /// The database id starts at -1 and the recovery state at Operational. The point in time is
        /// the moment of construction, and the selected time is MinValue.
        /// </summary>
        public RestorableDatabaseInfo(string name, string restoreAsName, bool withMove)
        {
            this.backupSets = new List<RestorableDatabaseBackupsetInfo>();
            this.fileBackupsets = new List<RestorableDatabaseBackupsetInfo>();
            this.name = name;
            this.restoreAsName = restoreAsName;
            this.withMove = withMove;
            this.databaseId = -1;
            this.pointInTime = DateTime.Now;
            this.selectedTime = DateTime.MinValue;
            this.recoveryState = RestorableDatabaseRecoveryState.Operational;
        }

        public int DatabaseId
        {
            get { return databaseId; }
            set { databaseId = value; }
        }

        /// <summary>
        /// The Database name
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string SourceInstance
        {
            get { return sourceInstance; }
            set { sourceInstance = value; }
        }

        public string RestoreAsName
        {
            get { return restoreAsName; }
            set { restoreAsName = value; }
        }

        public bool WithMove
        {
            get { return withMove; }
            set { withMove = value; }
        }

        /// <summary>
        /// Collects the files of every enabled set in the list chosen by restoreType. The
        /// SortedList orders the result by RestorableDatabaseFileInfo.CompareTo and skips any later
        /// file that compares equal (same type ordinal and logical name) to one already taken. So
        /// two enabled sets that both hold data file Sales and log file Sales_log yield two
        /// entries: Sales, then Sales_log.
        /// </summary>
        public RestorableDatabaseFileInfo[] GetFiles(RestoreType restoreType)
        {
            SortedList<RestorableDatabaseFileInfo, RestorableDatabaseFileInfo> dbFiles = new SortedList<RestorableDatabaseFileInfo, RestorableDatabaseFileInfo>();
            // Any restore type other than Backup reads the file backup sets.
            RestorableDatabaseBackupsetInfo[] bkupSets = restoreType == RestoreType.Backup ? this.backupSets.ToArray() : this.fileBackupsets.ToArray();
            foreach (RestorableDatabaseBackupsetInfo bkupSet in bkupSets)
            {
                // only include files in the enabled backup sets
                if (!bkupSet.Enabled)
                    continue;

                foreach (RestorableDatabaseFileInfo file in bkupSet.Files)
                {
                    if (!dbFiles.ContainsKey(file))
                    {
                        dbFiles.Add(file, file);
                    }
                }
            }

            // A SortedList returns its values in key order, so the array is already sorted.
            RestorableDatabaseFileInfo[] files = new RestorableDatabaseFileInfo[dbFiles.Count];
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = dbFiles.Values[i];
            }

            return files;
        }

        /// <summary>
        /// The getter hands out a copy. The setter replaces the whole list and recomputes
        /// HasLogBackups across both lists.
        /// </summary>
        public RestorableDatabaseBackupsetInfo[] BackupSets
        {
            get { return this.backupSets.ToArray(); }
            set
            {
                this.backupSets.Clear();
                this.backupSets.AddRange(value);
                this.UpdateHasLogBackups();
            }
        }

        public RestorableDatabaseBackupsetInfo[] FileBackupsets
        {
            get { return this.fileBackupsets.ToArray(); }
            set
            {
                this.fileBackupsets.Clear();
                this.fileBackupsets.AddRange(value);
                this.UpdateHasLogBackups();
            }
        }

        public RestorableDatabaseRecoveryState RecoveryState
        {
            get { return recoveryState; }
            set { recoveryState = value; }
        }

        public string UndoFile
        {
            get { return undoFile; }
            set { undoFile = value; }
        }

        /// <summary>
        /// Display text for the recovery state; any state not listed maps to an empty string.
        /// </summary>
        public string RecoveryStateString
        {
            get
            {
                switch (this.recoveryState)
                {
                    case RestorableDatabaseRecoveryState.Operational:
                        return "Operational";
                    case RestorableDatabaseRecoveryState.NonOperational:
                        return "Non-Operational";
                    case RestorableDatabaseRecoveryState.ReadOnly:
                        return "Read Only";
                    default:
                        return "";
                }
            }
        }

        public bool UsePointInTime
        {
            get { return usePointInTime; }
            set { usePointInTime = value; }
        }

        public DateTime PointInTime
        {
            get { return pointInTime; }
            set { pointInTime = value; }
        }

        /// <summary>
        /// This is set by the UI and is only use to restore the UsePointInTime and PointInTime properties.
        /// The selected point in time will not be automatically persisted.
        /// If this is not set to prior to datatransferring this info, it will result in null time.
        /// This is so that the default point in time shown by the UI is the time the UI is opened.
        /// </summary>
        public DateTime SelectedTime
        {
            get { return selectedTime; }
            set { selectedTime = value; }
        }

        public bool RestoreReplace
        {
            get { return restoreReplace; }
            set { restoreReplace = value; }
        }

        public bool ContinueAfterError
        {
            get { return continueAfterError; }
            set { continueAfterError = value; }
        }

        public bool IncludeLogins
        {
            get { return includeLogins; }
            set { includeLogins = value; }
        }

        public bool ManualBackupSetSelection
        {
            get { return manualBackupSetSelection; }
            set { manualBackupSetSelection = value; }
        }

        /// <summary>
        /// True when any set in either list has BackupType.Log. It is updated only by the Add
        /// methods and the array setters, so a contained set whose BackupType is changed later is
        /// not reflected.
        /// </summary>
        public bool HasLogBackups
        {
            get { return this.hasLogBackups; }
        }

        public Guid StripeSet
        {
            get { return stripeSet; }
            set { stripeSet = value; }
        }

        public bool KeepReplication
        {
            get { return keepReplication; }
            set { keepReplication = value; }
        }

        public bool IncompleteLsnChain
        {
            get { return incompleteLsnChain; }
            set { incompleteLsnChain = value; }
        }

        public bool InstantRestoreEnabled
        {
            get { return instantRestoreEnabled; }
            set { instantRestoreEnabled = value; }
        }

        /// <summary>
        /// This path only ever turns HasLogBackups on, since adding a set cannot remove an existing
        /// log backup.
        /// </summary>
        public void AddBackupSet(RestorableDatabaseBackupsetInfo backupSetInfo)
        {
            this.backupSets.Add(backupSetInfo);
            if (backupSetInfo.BackupType == Shared.Service.Backup.BackupType.Log)
            {
                this.hasLogBackups = true;
            }
        }

        /// <summary>
        /// Range adds recompute the flag over both lists rather than checking only the new sets.
        /// </summary>
        public void AddBackupSetRange(RestorableDatabaseBackupsetInfo[] backupsetInfos)
        {
            this.backupSets.AddRange(backupsetInfos);
            this.UpdateHasLogBackups();
        }

        public void AddFileBackupSet(RestorableDatabaseBackupsetInfo backupSetInfo)
        {
            this.fileBackupsets.Add(backupSetInfo);
            if (backupSetInfo.BackupType == Shared.Service.Backup.BackupType.Log)
            {
                this.hasLogBackups = true;
            }
        }

        public void AddFileBackupSetRange(RestorableDatabaseBackupsetInfo[] backupsetInfos)
        {
            this.fileBackupsets.AddRange(backupsetInfos);
            this.UpdateHasLogBackups();
        }

        /// <summary>
        /// Searches only the Backup-type list, in list order, including disabled sets, and returns
        /// the first match or null. GetBackupSetFile does the same over the file backup sets.
        /// </summary>
        public RestorableDatabaseFileInfo GetFile(int fileId)
        {
            if (this.backupSets.Count == 0)
            {
                return null;
            }
            for (int i = 0; i < this.backupSets.Count; i++)
            {
                RestorableDatabaseFileInfo file = this.backupSets[i].GetFile(fileId);
                if (file != null)
                {
                    return file;
                }
            }
            return null;
        }

        public RestorableDatabaseFileInfo GetBackupSetFile(int fileId)
        {
            if (this.fileBackupsets.Count == 0)
            {
                return null;
            }
            for (int i = 0; i < this.fileBackupsets.Count; i++)
            {
                RestorableDatabaseFileInfo file = this.fileBackupsets[i].GetFile(fileId);
                if (file != null)
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// 0 sorts the Backup-type list; any other value sorts the file backup sets. List.Sort is
        /// not stable, so sets with the same start time may swap places.
        /// </summary>
        public void SortBackupSets(int whichType)
        {
            if (whichType == 0)
            {
                this.backupSets.Sort(backupsetComparer);
            }
            else
            {
                this.fileBackupsets.Sort(backupsetComparer);
            }
        }

        /// <summary>
        /// Starts from Available and ORs in one flag for each reason found, so the result equals
        /// Available only when nothing blocks instant restore. Only enabled sets in the Backup-type
        /// list are checked; the file backup sets play no part. With no enabled sets, only the
        /// recovery state can add a flag.
        /// </summary>
        public InstantRestoreFeatureStatus GetInstantRestoreFeatureStatus()
        {
            InstantRestoreFeatureStatus result = InstantRestoreFeatureStatus.Available;

            if (this.recoveryState != RestorableDatabaseRecoveryState.Operational)
            {
                result |= InstantRestoreFeatureStatus.NotSupportedRecoveryMode;
            }

            foreach (RestorableDatabaseBackupsetInfo bkupInfo in this.backupSets)
            {
                // Only include enabled backupsets.
                if (!bkupInfo.Enabled)
                    continue;

                if (!bkupInfo.CrossbladeEnabled)
                {
                    result |= InstantRestoreFeatureStatus.NotSupportedNoCrossbladeMap;
                }

                if (bkupInfo.Storage == StorageDevice.TSM)
                {
                    result |= InstantRestoreFeatureStatus.NotSupportedTSM;
                }

                // A set with no recorded BackupVersion is treated the same as one whose version
                // lacks the RiForArchive feature.
                if (bkupInfo.BackupVersion == null || !SQLsafeVersion.IsFeatureSupported(ProductFeature.RiForArchive, bkupInfo.BackupVersion))
                {
                    result |= InstantRestoreFeatureStatus.NotSupportedArchive;
                }
            }

            return result;
        }

        /// <summary>
        /// Clears the flag first, so a replacement list without log backups turns it off. Each loop
        /// stops at the first log backup it finds.
        /// </summary>
        private void UpdateHasLogBackups()
        {
            this.hasLogBackups = false;
            for (int i = 0; i < this.backupSets.Count; i++)
            {
                if (this.backupSets[i].BackupType == Shared.Service.Backup.BackupType.Log)
                {
                    this.hasLogBackups = true;
                    break;
                }
            }
            for (int i = 0; i < this.fileBackupsets.Count; i++)
            {
                if (this.fileBackupsets[i].BackupType == Shared.Service.Backup.BackupType.Log)
                {
                    this.hasLogBackups = true;
                    break;
                }
            }
        }
    }
}
