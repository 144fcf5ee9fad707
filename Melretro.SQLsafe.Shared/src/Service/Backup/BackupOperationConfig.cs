/*
 * Holds the settings for one backup operation: the retention rules for old archives and mirrors,
 * the backup set name and description, the virtual device and compression settings, the skip
 * conditions and the mirror file list. The constructor sets the defaults. FixupDeleteSettings
 * turns a retention time span into a count plus a unit, but only for a count that has not been set
 * yet. GetScript runs this single config through the command line generator and trims what it adds
 * at the start and the end. After binary deserialization, OnDeserialized makes sure the mirror
 * list exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Because the class is serializable, every field below travels with the object. A field marked
    /// OptionalField may be missing from an older stream, and it then comes back with its zero or
    /// null default unless OnDeserialized repairs it.
    /// </summary>
    [Serializable]
    public sealed class BackupOperationConfig : OperationConfig, IBackupConfig, IVirtualDeviceConfig
    {
        private bool verifyBackup;
        private bool backupLogNoTruncate;
        private bool backupLogTruncateOnly;
        private bool initBackupArchive;
        private bool deleteOldArchives;
        private bool deleteOldMirrors;
        private DateTime deleteDate;
        private TimeSpan deleteTimePeriod;
        private TimeSpan deleteMirrorTimePeriod;
        private DeleteArchiveTimeframe deleteArchiveTimeframe;
        private DeleteArchiveTimeframe deleteMirrorTimeframe;
        private int deleteArchiveScalar;
        private int deleteMirrorScalar;
        /// <summary>
        /// The field is readonly and has no setter, so callers fill and clear this one dictionary
        /// in place. Each key is a string and maps to a DateTime.
        /// </summary>
        private readonly Dictionary<string, DateTime> deletedArchives;

        private string backupSetName;
        private string backupSetDescription;

        private int numberOfVirtualDevices;
        private int vdiTransferBlockSize;
        private int vdiMaxTransferSize;
        private CompressionLevel compressionLevel;
        /// <summary>
        /// The constructor sets this to All, but OnDeserialized does not repair it. A stream
        /// without this field therefore leaves it at the enum's zero value.
        /// </summary>
        [OptionalField]
        private SkipOperationConditionsEnum skipOperationConditions;
        /// <summary>
        /// If this field is missing from a stream it deserializes as null, so OnDeserialized
        /// replaces it with an empty list.
        /// </summary>
        [OptionalField]
        private List<string> mirrorBackupFiles;
        private bool sqlCopyOnlyBackup;
        [OptionalField]
        private bool failOnMirrorError;
        private bool noWrite;

        /// <summary>
        /// The base constructor gets OperationType.Backup and null. The retention periods start at
        /// zero, both timeframes start as Minutes, and the scalar counts stay zero, which lets
        /// FixupDeleteSettings fill them in later.
        /// </summary>
        public BackupOperationConfig ()
            : base (OperationType.Backup, null)
        {
            // DateTime.Now is local time, so a new config starts with its delete date set to the
            // moment it was built.
            this.deleteDate = DateTime.Now;
            this.deleteTimePeriod = new TimeSpan ();
            this.deleteMirrorTimePeriod = new TimeSpan ();
            this.deletedArchives = new Dictionary<string, DateTime> ();

            this.deleteArchiveTimeframe = DeleteArchiveTimeframe.Minutes;
            this.deleteMirrorTimeframe = DeleteArchiveTimeframe.Minutes;

            this.compressionLevel = CompressionLevel.DEFAULT;
            this.numberOfVirtualDevices = 0;

            this.skipOperationConditions = SkipOperationConditionsEnum.All;
            this.mirrorBackupFiles = new List<string> ();
        }

        /// <summary>
        /// Runs after binary deserialization. It keeps MirrorBackupFiles non-null, since that
        /// property has no setter through which a caller could supply a list.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized (StreamingContext context)
        {
            if (this.mirrorBackupFiles == null)
            {
                this.mirrorBackupFiles = new List<string> ();
            }
        }


        #region Properties

        public bool VerifyBackup
        {
            get { return this.verifyBackup; }
            set { this.verifyBackup = value; }
        }

        public bool BackupLogNoTruncate
        {
            get { return this.backupLogNoTruncate; }
            set { this.backupLogNoTruncate = value; }
        }

        public bool BackupLogTruncateOnly
        {
            get { return this.backupLogTruncateOnly; }
            set { this.backupLogTruncateOnly = value; }
        }

        public bool InitBackupArchive
        {
            get { return this.initBackupArchive; }
            set { this.initBackupArchive = value; }
        }

        public bool DeleteOldArchives
        {
            get { return this.deleteOldArchives; }
            set { this.deleteOldArchives = value; }
        }

        public bool DeleteOldMirrors
        {
            get { return this.deleteOldMirrors; }
            set { this.deleteOldMirrors = value; }
        }

        public DateTime DeleteDate
        {
            get { return this.deleteDate; }
            set { this.deleteDate = value; }
        }

        public TimeSpan DeleteTimePeriod
        {
            get { return this.deleteTimePeriod; }
            set { this.deleteTimePeriod = value; }
        }

        public TimeSpan DeleteMirrorTimePeriod
        {
            get { return this.deleteMirrorTimePeriod; }
            set { this.deleteMirrorTimePeriod = value; }
        }

        public DeleteArchiveTimeframe DeleteArchiveTimeframe
        {
            get { return this.deleteArchiveTimeframe; }
            set { this.deleteArchiveTimeframe = value; }
        }

        public DeleteArchiveTimeframe DeleteMirrorTimeframe
        {
            get { return this.deleteMirrorTimeframe; }
            set { this.deleteMirrorTimeframe = value; }
        }

        public int DeleteArchiveScalar
        {
            get { return this.deleteArchiveScalar; }
            set { this.deleteArchiveScalar = value; }
        }

        public int DeleteMirrorScalar
        {
            get { return this.deleteMirrorScalar; }
            set { this.deleteMirrorScalar = value; }
        }

        /// <summary>
        /// There is no setter. Callers read and change the shared dictionary directly.
        /// </summary>
        public Dictionary<string, DateTime> DeletedArchives
        {
            get { return deletedArchives; }
        }

        public string BackupSetName
        {
            get { return this.backupSetName; }
            set { this.backupSetName = value; }
        }

        public string BackupSetDescription
        {
            get { return this.backupSetDescription; }
            set { this.backupSetDescription = value; }
        }

        public int NumberOfVirtualDevices
        {
            get { return this.numberOfVirtualDevices; }
            set { this.numberOfVirtualDevices = value; }
        }

        public int VdiTransferBlockSize
        {
            get { return this.vdiTransferBlockSize; }
            set { this.vdiTransferBlockSize = value; }
        }

        public int VdiMaxTransferSize
        {
            get { return this.vdiMaxTransferSize; }
            set { this.vdiMaxTransferSize = value; }
        }

        public CompressionLevel CompressionLevel
        {
            get { return this.compressionLevel; }
            set { this.compressionLevel = value; }
        }

        public SkipOperationConditionsEnum SkipOperationConditions
        {
            get { return this.skipOperationConditions; }
            set { this.skipOperationConditions = value; }
        }

        public bool SqlCopyOnlyBackup
        {
            get { return this.sqlCopyOnlyBackup; }
            set { this.sqlCopyOnlyBackup = value; }
        }

        /// <summary>
        /// This property is read-only. To add or remove mirror files, change the returned list.
        /// </summary>
        public List<string> MirrorBackupFiles
        {
            get { return this.mirrorBackupFiles; }
        }

        public bool FailOnMirrorError
        {
            get { return this.failOnMirrorError; }
            set { this.failOnMirrorError = value; }
        }

        public bool NoWrite
        {
            get { return this.noWrite; }
            set { this.noWrite = value; }
        }

        #endregion


        /// <summary>
        /// Converts each enabled retention period into a scalar and a timeframe relative to
        /// pointInTime. A scalar of zero means "not yet derived", so a value the caller has already
        /// set is kept. Once a call yields a non-zero scalar, later calls leave that side alone.
        /// </summary>
        public void FixupDeleteSettings (DateTime pointInTime)
        {
            if (this.deleteOldArchives && this.deleteArchiveScalar == 0)
            {
                // The out arguments write straight into the fields deleteArchiveScalar and
                // deleteArchiveTimeframe.
                TimeHelper.GetTimeFrameInfo (pointInTime, deleteTimePeriod, out deleteArchiveScalar, out deleteArchiveTimeframe);
            }
            if (this.deleteOldMirrors && this.deleteMirrorScalar == 0)
            {
                TimeHelper.GetTimeFrameInfo (pointInTime, deleteMirrorTimePeriod, out deleteMirrorScalar, out deleteMirrorTimeframe);
            }
        }

        /// <summary>
        /// The whole copy is delegated to ArgumentHelper.Clone.
        /// </summary>
        public BackupOperationConfig Clone ()
        {
            return ArgumentHelper.Clone (this);
        }

        /// <summary>
        /// Produces the command line text for this single backup operation, without the executable
        /// at the start and without the last two characters.
        /// </summary>
        public override string GetScript ()
        {
            CliScriptGenerator cliScriptGenerator = new CliScriptGenerator (true, true);

            // this is a hack to get around changes to the command line interface
            // in all cases so far where this method has been called, the generated
            // script has started with 'cmd "/k " so the followin line strips that out
            cliScriptGenerator.Executable = string.Empty;

            string script = null;
            // The generator takes an array, so this config is wrapped as an array with one
            // element.
            script = cliScriptGenerator.GetScript (new BackupOperationConfig[] { this });

            if (!String.IsNullOrEmpty(script))
            {
                // Executable was set to an empty string above, so exeNameLength is 1. The
                // Substring therefore drops the first character and the last two. For example, a
                // 40-character script gives the 37 characters that start at index 1.
                int exeNameLength = cliScriptGenerator.Executable.Length + 1;
                // Remove the executable from the beginning and the close-quote from the end of the script.
                return script.Substring(exeNameLength, script.Length - exeNameLength - 2);
            }
            else
                return string.Empty;
        }
    }
}
