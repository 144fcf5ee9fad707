/*
 * Holds service-wide tuning for the backup service: timeouts, VDI defaults, cache sizes and
 * counts, the concurrency limit, the debug log limits and the edition. The public constructor
 * fills in defaults from SharedConstants. Copy builds an independent instance with a new Guid.
 * CheckAndCorrect resets out-of-range values to their defaults and logs a warning for each one.
 * OnDeserializedMethod repairs optional fields that were zero or null after binary deserialization
 * and maps the debug bool and isFreeEdition onto the newer enums. ToString writes a fixed-width
 * summary for the log.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Melretro.SQLsafe.Shared.Licensing;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Contains backup service configuration settings and options that are transferred from the
    /// service to the agent when connecting.
    /// </summary>
    [Serializable]
    public sealed class BackupServiceConfig : ServiceConfig
    {
        /// <summary>
        /// Identifies an instance. The constructor and the copy constructor each create a new one,
        /// and deserialization replaces an empty one.
        /// </summary>
        private Guid guid;

        /// <summary>
        /// The ProductType setter and the copy constructor keep this equal to "productType is
        /// Lite". On deserialization it is read back only to derive productType.
        /// </summary>
        [OptionalField]
        private bool isFreeEdition;
        private string managementServer = null;

        /// <summary>
        /// The DebugFlag setter keeps this true exactly when debugFlag is not Disabled.
        /// OnDeserializedMethod reads it to upgrade a stream that has this flag but no debugFlag.
        /// </summary>
        private bool debug = false;

        /// <summary>
        /// ToString reports this timeout and vdiConfigurationTimeout in seconds.
        /// </summary>
        private int sqlQueryTimeout;
        private int vdiConfigurationTimeout;
        private int defaultVdiTransferBlockSize;
        private int defaultVdiNumberOfBuffers;
        private int defaultVdiMaxTransferSize;
        private int maxNumberConcurrentOperations;
        /// <summary>
        /// A size in bytes. CheckAndCorrect requires it to lie within the SharedConstants bounds
        /// and rounds it up to a multiple of SAFE_SECTOR_SIZE_BYTES.
        /// </summary>
        private int backupCacheSize;
        /// <summary>
        /// Also used to derive BackupCacheOverlaps as half this count, rounded down.
        /// </summary>
        [OptionalField]
        private int backupCacheCount;
        [OptionalField]
        private int restoreCacheSize;
        [OptionalField]
        private int restoreCacheCount;
        /// <summary>
        /// The constructor sets this equal to backupCacheSize, and the copy constructor copies it.
        /// No other member in this class reads or changes it.
        /// </summary>
        private int writeBlockSize;
        private bool asyncFlushCache;
        private bool sendStatus;
        private int progressStatusInterval;
        /// <summary>
        /// CheckAndCorrect allows only Normal, BelowNormal or Lowest and replaces Highest or
        /// AboveNormal with Normal.
        /// </summary>
        private ThreadPriority engineThreadPriority;

        [OptionalField]
        private bool fileReadNoCache;
        [OptionalField]
        private bool fileWriteNoCache;

        /// <summary>
        /// Kept non-null: the constructor, the CrossBladeExclude setter and OnDeserializedMethod
        /// all put an empty array in place of null.
        /// </summary>
        [OptionalField]
        private String[] crossbladeExclude;

        [OptionalField]
        private int tsmBlockSize;

        /// <summary>
        /// SQLsafe product type - Free, Lite, Professional.
        /// </summary>
        [OptionalField]
        private SQLsafeProductType productType;

        [OptionalField]
        private bool limitUnderThreadedCompression;

        [OptionalField]
        private int pageCleanupMask;

        [OptionalField]
        private DebugFlag debugFlag;

        /// <summary>
        /// Max size of the Backup Service's backup.log file.
        /// </summary>
        [OptionalField]
        private ByteSize logfileSizeLimit;

        /// <summary>
        /// Number of backup.N log files to keep around.
        /// </summary>
        [OptionalField]
        private int logfileRecycleLimit;

        /// <summary>
        /// Every setting starts from its SharedConstants default. The values are not range-checked
        /// here; CheckAndCorrect does that after they are overridden.
        /// </summary>
        public BackupServiceConfig ()
        {
            this.guid = Guid.NewGuid ();
            debug = false;
            debugFlag = DebugFlag.Disabled;

            isFreeEdition = false;
            productType = SQLsafeProductType.Unknown;

            managementServer = "localhost";

            // A relative path. The StatusCacheDir getter in ServiceConfig prefixes it with
            // RegistrySettings.SharedPath on every read.
            StatusCacheDir = "StatusCache\\BackupService\\";

            sqlQueryTimeout = SharedConstants.SqlQueryTimeoutDefault;
            vdiConfigurationTimeout = SharedConstants.VdiConfigurationTimeoutDefault;
            defaultVdiTransferBlockSize = SharedConstants.VdiTransferBlockSizeInitial;
            defaultVdiNumberOfBuffers = SharedConstants.VdiNumberOfBuffersInitial;
            defaultVdiMaxTransferSize = SharedConstants.VdiMaxTransferSizeInitial;
            maxNumberConcurrentOperations = SharedConstants.MaxNumberConcurrentOperationsInitial;
            backupCacheSize = SharedConstants.BackupCacheSizeInitial;
            // This line must follow the backupCacheSize assignment above, because it copies that
            // value.
            writeBlockSize = this.backupCacheSize;
            backupCacheCount = SharedConstants.BackupCacheCountInitial;
            restoreCacheSize = SharedConstants.RestoreCacheSizeInitial;
            restoreCacheCount = SharedConstants.RestoreCacheCountInitial;
            asyncFlushCache = true;
            sendStatus = SharedConstants.SendStatusInitial;
            progressStatusInterval = SharedConstants.ProgressStatusIntervalDefault;
            engineThreadPriority = ThreadPriority.Normal;
            fileReadNoCache = true;
            fileWriteNoCache = true;
            crossbladeExclude = new string[0];
            tsmBlockSize = SharedConstants.TsmBlockSize;

            pageCleanupMask = 0;

            logfileRecycleLimit = SharedConstants.LogfileRecycleLimitInitial;
            // The logs start with a recycle count and a per-file size limit. ToString multiplies
            // these to report the total disk use.
            logfileSizeLimit = new ByteSize(SharedConstants.LogfileSizeLimitInitial);
        }

        /// <summary>
        /// Private constructor for copying a backup service config.
        /// </summary>
        /// <param name="original">The original backup service config.</param>
        private BackupServiceConfig (BackupServiceConfig original)
        {
            // Copies the ServiceConfig fields first. The assignments below then cover the fields
            // of this class.
            original.CopyTo (this);

            // The copy gets its own identity and does not reuse original.guid.
            this.guid = Guid.NewGuid ();
            this.debug = original.debug;
            this.debugFlag = original.debugFlag;
            this.asyncFlushCache = original.asyncFlushCache;
            this.backupCacheSize = original.backupCacheSize;
            this.backupCacheCount = original.backupCacheCount;
            this.writeBlockSize = original.writeBlockSize;
            this.restoreCacheSize = original.restoreCacheSize;
            this.restoreCacheCount = original.restoreCacheCount;
            this.defaultVdiMaxTransferSize = original.defaultVdiMaxTransferSize;
            this.defaultVdiNumberOfBuffers = original.defaultVdiNumberOfBuffers;
            this.defaultVdiTransferBlockSize = original.defaultVdiTransferBlockSize;
            this.engineThreadPriority = original.engineThreadPriority;
            this.productType = original.productType;
            // Recomputed from productType instead of copied, so the copy always satisfies the Lite
            // rule, even if the original came from a stream where the two disagreed.
            this.isFreeEdition = original.productType == SQLsafeProductType.Lite;
            this.managementServer = original.managementServer;
            this.maxNumberConcurrentOperations = original.maxNumberConcurrentOperations;
            this.progressStatusInterval = original.progressStatusInterval;
            this.sendStatus = original.sendStatus;
            this.sqlQueryTimeout = original.sqlQueryTimeout;
            this.vdiConfigurationTimeout = original.vdiConfigurationTimeout;
            this.fileReadNoCache = original.fileReadNoCache;
            this.fileWriteNoCache = original.fileWriteNoCache;
            // The array is cloned so that changing the copy's exclusions does not change the
            // original's.
            this.crossbladeExclude = (string[]) original.crossbladeExclude.Clone ();
            this.tsmBlockSize = original.tsmBlockSize;
            this.limitUnderThreadedCompression = original.limitUnderThreadedCompression;
            this.pageCleanupMask = original.pageCleanupMask;
            this.logfileSizeLimit = original.logfileSizeLimit;
            this.logfileRecycleLimit = original.logfileRecycleLimit;
        }


        #region Properties

        /// <summary>
        /// Read-only. The value can only change inside this class: at construction, when copying,
        /// or when an empty Guid is repaired after deserialization.
        /// </summary>
        public Guid Guid
        {
            get { return guid; }
        }

        /// <summary>
        /// The setter is internal and rejects Free. Within this class, productType can only become
        /// Free during deserialization, or by copying an instance that was deserialized that way.
        /// </summary>
        public SQLsafeProductType ProductType
        {
            get { return this.productType; }
            internal set
            {
                // Throws for a value that is not a defined member of SQLsafeProductType, before
                // the Free check runs.
                ArgumentHelper.AssertEnumMember<SQLsafeProductType> (value);
                if (value == SQLsafeProductType.Free)
                {
                    throw new ArgumentException ("Free product type cannot be set.");
                }

                this.productType = value;
                // Keeps the older bool in step, so streams read by code that only knows
                // isFreeEdition still see the Lite edition.
                this.isFreeEdition = (this.productType == SQLsafeProductType.Lite);
            }
        }

        /// <summary>
        /// A null or empty value is stored as given but read back as "localhost". ToString prints
        /// the raw field, so it can show an empty name.
        /// </summary>
        public string ManagementServer
        {
            get
            {
                if (!String.IsNullOrEmpty(managementServer))
                {
                    return managementServer;
                }
                else
                {
                    return "localhost";
                }
            }

            set { this.managementServer = value; }
        }

        /// <summary>
        /// Setting this also updates the debug bool, so the older field stays consistent for
        /// serialization.
        /// </summary>
        public DebugFlag DebugFlag
        {
            get { return debugFlag; }
            set
            {
                debugFlag = value;
                this.debug = debugFlag != DebugFlag.Disabled;
            }
        }

        public int SqlQueryTimeout
        {
            get { return this.sqlQueryTimeout; }
            set { this.sqlQueryTimeout = value; }
        }

        public int VdiConfigurationTimeout
        {
            get { return this.vdiConfigurationTimeout; }
            set { this.vdiConfigurationTimeout = value; }
        }

        public int DefaultVdiTransferBlockSize
        {
            get { return this.defaultVdiTransferBlockSize; }
            set { this.defaultVdiTransferBlockSize = value; }
        }

        public int DefaultVdiNumberOfBuffers
        {
            get { return this.defaultVdiNumberOfBuffers; }
            set { this.defaultVdiNumberOfBuffers = value; }
        }

        public int DefaultVdiMaxTransferSize
        {
            get { return this.defaultVdiMaxTransferSize; }
            set { this.defaultVdiMaxTransferSize = value; }
        }

        public int MaxNumberConcurrentOperations
        {
            get { return this.maxNumberConcurrentOperations; }
            set { this.maxNumberConcurrentOperations = value; }
        }

        public int BackupCacheSize
        {
            get { return this.backupCacheSize; }
            set { this.backupCacheSize = value; }
        }

        public int BackupCacheCount
        {
            get { return backupCacheCount; }
            set { this.backupCacheCount = value; }
        }

        /// <summary>
        /// Half of backupCacheCount, rounded down. For example, a count of 5 gives 2.5, which
        /// becomes 2, and a count of 4 gives 2.
        /// </summary>
        public int BackupCacheOverlaps
        {
            get { return (int) Math.Floor ((float) (backupCacheCount / 2f)); }
        }

        public int RestoreCacheSize
        {
            get { return this.restoreCacheSize; }
            set { this.restoreCacheSize = value; }
        }

        public int RestoreCacheCount
        {
            get { return restoreCacheCount; }
            set { this.restoreCacheCount = value; }
        }

        public bool SendStatus
        {
            get { return this.sendStatus; }
            set { this.sendStatus = value; }
        }

        public int ProgressStatusInterval
        {
            get { return this.progressStatusInterval; }
            set { this.progressStatusInterval = value; }
        }

        public ThreadPriority EngineThreadPriority
        {
            get { return this.engineThreadPriority; }
            set { this.engineThreadPriority = value; }
        }

        /// <summary>
        /// Assigning null stores an empty array. The getter returns the stored array itself, so
        /// changing its elements changes this config.
        /// </summary>
        public string[] CrossBladeExclude
        {
            get { return crossbladeExclude; }
            set { crossbladeExclude = value ?? new string[0]; }
        }

        public int TsmBlockSize
        {
            get { return tsmBlockSize; }
            set { this.tsmBlockSize = value; }
        }

        public bool LimitUnderThreadedCompression
        {
            get { return limitUnderThreadedCompression; }
            set { limitUnderThreadedCompression = value; }
        }

        public int PageCleanupMask {
            get { return pageCleanupMask; }
            set { pageCleanupMask = value; }
        }

        /// <summary>
        /// Max size of the BackupService's backup.log file.
        /// </summary>
        public ByteSize LogFileSizeLimit
        {
            get { return logfileSizeLimit; }
            set { this.logfileSizeLimit = value; }
        }

        /// <summary>
        /// Maximum number of BackupService 'backup.N' log files to recycle 
        /// (same file is overwritten repeatedly)
        /// </summary>
        public int LogFileRecycleLimit
        {
            get { return logfileRecycleLimit; }
            set { this.logfileRecycleLimit = value; }
        }

        #endregion


        /// <summary>
        /// Goes through the private copy constructor, so the result has a new Guid and its own
        /// exclusion array.
        /// </summary>
        public BackupServiceConfig Copy ()
        {
            return new BackupServiceConfig (this);
        }

        /// <summary>
        /// Check for errors and log a warning message if there are some problems
        /// cause we have to use a default value.
        /// </summary>
        internal void CheckAndCorrect ()
        {
            // Each check below is independent. A value outside its allowed range is replaced by
            // its SharedConstants initial value and a warning is logged. Values that pass are left
            // unchanged.
            if (engineThreadPriority == ThreadPriority.Highest ||
                engineThreadPriority == ThreadPriority.AboveNormal)
            {
                Logger.Warn (
                    String.Format ("Invalid engine thread priority." +
                                   "  The engine thread priority must be Normal, BelowNormal, or Lowest; using default value {0}.",
                                   ThreadPriority.Normal));
                this.engineThreadPriority = ThreadPriority.Normal;
            }
            // The three VDI defaults are each checked against an inclusive minimum and maximum
            // from SharedConstants.
            if (defaultVdiTransferBlockSize < SharedConstants.VdiTransferBlockSizeMinimum ||
                defaultVdiTransferBlockSize > SharedConstants.VdiTransferBlockSizeMaximum)
            {
                Logger.Warn (
                    String.Format (
                        "VDI transfer block size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                        SharedConstants.VdiTransferBlockSizeMinimum,
                        SharedConstants.VdiTransferBlockSizeMaximum, SharedConstants.VdiTransferBlockSizeInitial));
                defaultVdiTransferBlockSize = SharedConstants.VdiTransferBlockSizeInitial;
            }
            if (defaultVdiNumberOfBuffers < SharedConstants.VdiNumberOfBuffersMinimum ||
                defaultVdiNumberOfBuffers > SharedConstants.VdiNumberOfBuffersMaximum)
            {
                Logger.Warn (
                    String.Format (
                        "VDI number of buffers must be between {0} and {1}; using default value {2}.",
                        SharedConstants.VdiNumberOfBuffersMinimum, SharedConstants.VdiNumberOfBuffersMaximum, SharedConstants.VdiNumberOfBuffersInitial));
                defaultVdiNumberOfBuffers = SharedConstants.VdiNumberOfBuffersInitial;
            }
            if (defaultVdiMaxTransferSize < SharedConstants.VdiMaxTransferSizeMinimum ||
                defaultVdiMaxTransferSize > SharedConstants.VdiMaxTransferSizeMaximum)
            {
                Logger.Warn (
                    String.Format (
                        "VDI max transfer size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                        SharedConstants.VdiMaxTransferSizeMinimum,
                        SharedConstants.VdiMaxTransferSizeMaximum, SharedConstants.VdiMaxTransferSizeInitial));
                defaultVdiMaxTransferSize = SharedConstants.VdiMaxTransferSizeInitial;
            }
            // Zero or a negative count would allow no operations, so any value below 1 falls back
            // to the default.
            if (maxNumberConcurrentOperations < 1)
            {
                Logger.Warn (
                    String.Format (
                        "Maximum number of concurrent operations must be equal to or greater than 1; using default value {0}.",
                        SharedConstants.MaxNumberConcurrentOperationsInitial));
                maxNumberConcurrentOperations = SharedConstants.MaxNumberConcurrentOperationsInitial;
            }
            // First comes the range check. The sector alignment check in the else branch runs only
            // when the size is in range, because a reset value is the default and is not checked
            // further.
            if (backupCacheSize < SharedConstants.BackupCacheSizeMinimum ||
                backupCacheSize > SharedConstants.BackupCacheSizeMaximum)
            {
                Logger.WarnFormat (
                    "Invalid backup cache size.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                    SharedConstants.BackupCacheSizeMinimum, SharedConstants.BackupCacheSizeMaximum, SharedConstants.BackupCacheSizeInitial);
                backupCacheSize = SharedConstants.BackupCacheSizeInitial;
            }
            else if (0 != backupCacheSize % SharedConstants.SAFE_SECTOR_SIZE_BYTES)
            {
                // Rounds up to the next whole sector. With a sector size S, a size of 2S plus a
                // remainder becomes (2 + 1) × S = 3S. A value that is already a multiple never
                // reaches this line.
                int adjustedCacheSize = (backupCacheSize / SharedConstants.SAFE_SECTOR_SIZE_BYTES + 1) *
                                        SharedConstants.SAFE_SECTOR_SIZE_BYTES;
                Logger.WarnFormat (
                    "Invalid backup cache size.  The BackupCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.",
                    SharedConstants.SAFE_SECTOR_SIZE_BYTES, backupCacheSize, adjustedCacheSize);
                backupCacheSize = adjustedCacheSize;
            }
            // Only the bounds are checked here. BackupCacheOverlaps is derived from this count
            // each time it is read.
            if (backupCacheCount < SharedConstants.BackupCacheCountMinimum ||
                backupCacheCount > SharedConstants.BackupCacheCountMaximum)
            {
                Logger.WarnFormat (
                    "Invalid backup cache count.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                    SharedConstants.BackupCacheCountMinimum, SharedConstants.BackupCacheCountMaximum, SharedConstants.BackupCacheCountInitial);
                backupCacheCount = SharedConstants.BackupCacheCountInitial;
            }
            // Mirrors the backup cache rules: a range check first, then rounding up to a whole
            // sector only when the value is in range.
            if (restoreCacheSize < SharedConstants.RestoreCacheSizeMinimum ||
                restoreCacheSize > SharedConstants.RestoreCacheSizeMaximum)
            {
                Logger.WarnFormat (
                    "Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                    SharedConstants.RestoreCacheSizeMinimum, SharedConstants.RestoreCacheSizeMaximum, SharedConstants.RestoreCacheSizeInitial);
                restoreCacheSize = SharedConstants.RestoreCacheSizeInitial;
            }
            else if (0 != restoreCacheSize % SharedConstants.SAFE_SECTOR_SIZE_BYTES)
            {
                // The same rounding as for the backup cache size: the integer quotient plus one,
                // times the sector size.
                int adjustedCacheSize = (restoreCacheSize / SharedConstants.SAFE_SECTOR_SIZE_BYTES + 1) *
                                        SharedConstants.SAFE_SECTOR_SIZE_BYTES;
                Logger.WarnFormat (
                    "Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.",
                    SharedConstants.SAFE_SECTOR_SIZE_BYTES, restoreCacheSize, adjustedCacheSize);
                restoreCacheSize = adjustedCacheSize;
            }
            if (restoreCacheCount < SharedConstants.RestoreCacheCountMinimum ||
                restoreCacheCount > SharedConstants.RestoreCacheCountMaximum)
            {
                Logger.WarnFormat (
                    "Invalid restore cache count.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                    SharedConstants.RestoreCacheCountMinimum, SharedConstants.RestoreCacheCountMaximum, SharedConstants.RestoreCacheCountInitial);
                restoreCacheCount = SharedConstants.RestoreCacheCountInitial;
            }
            // The ByteSize is cast to long for the comparison, and only a lower limit is enforced.
            if ((long) logfileSizeLimit < SharedConstants.LogfileSizeLimitMinimum)
            {
                Logger.WarnFormat (
                    "Debug log file size must be larger than {0}; using default size {1}.",
                    SharedConstants.LogfileSizeLimitMinimum, SharedConstants.LogfileSizeLimitInitial);
                logfileSizeLimit = new ByteSize (SharedConstants.LogfileSizeLimitInitial);
            }
            // The recycle count must fall within an inclusive minimum and maximum.
            if (logfileRecycleLimit < SharedConstants.LogfileRecycleLimitMinimum ||
                logfileRecycleLimit > SharedConstants.LogfileRecycleLimitMaximum)
            {
                Logger.WarnFormat (
                    "Debug log file count must be between {0} and {1}; using default count {2}.",
                    SharedConstants.LogfileRecycleLimitMinimum, SharedConstants.LogfileRecycleLimitMaximum, SharedConstants.LogfileRecycleLimitInitial);
                logfileRecycleLimit = SharedConstants.LogfileRecycleLimitInitial;
            }
        }

        /// <summary>
        /// Builds a multi-line report from the fields. It also reads RegistrySettings and
        /// ServicePorts at call time, so the output can change when those change.
        /// </summary>
        public override string ToString ()
        {
            using (StringWriter writer = new StringWriter ())
            {
                string heading = new string ('*', 80);
                string detail = new string ('-', 80);

                writer.WriteLine (heading);
                writer.WriteLine ("\tBackup Service Configuration Summary");
                writer.WriteLine (detail);
                writer.WriteLine ("\tSQLsafe Edition ..................... {0}", productType);
                writer.WriteLine ("\tDebug Log ........................... {0}", debugFlag);
                writer.Write ("\tDebug Log Size Limit ................ ");
                // A recycle limit of zero or less is reported as "None" instead of as a size.
                if (logfileRecycleLimit > 0)
                {
                    // Counts the current log plus the recycled ones. For example, a limit of 3
                    // with a 10 MB size prints 4 files of 10 MB, 40 MB in total.
                    writer.WriteLine ("{0} files up to {1} each ({2} total)", logfileRecycleLimit + 1,
                                      logfileSizeLimit, new ByteSize ((decimal) ((long) logfileSizeLimit * (logfileRecycleLimit + 1))));
                }
                else
                {
                    writer.WriteLine ("None");
                }
                // The log folder is always reported as "Log" under the shared path.
                writer.WriteLine ("\tDebug Log Location .................. {0}", Path.Combine(RegistrySettings.SharedPath, "Log"));
                writer.WriteLine (detail);
                writer.WriteLine ("\tManagement Server Computer .......... {0}", managementServer);
                writer.WriteLine ("\tSend Status to Management Service ... {0}", sendStatus ? "Yes" : "No");
                writer.WriteLine ("\tProgress Status Update Interval ..... {0} seconds", progressStatusInterval);
                writer.WriteLine (detail);
                writer.WriteLine ("\tVDI Configuration Timeout ........... {0} seconds", vdiConfigurationTimeout);
                writer.WriteLine ("\tVDI Transfer Block Size ............. {0:#,0} bytes", defaultVdiTransferBlockSize);
                writer.WriteLine ("\tVDI Number of Buffers ............... {0}", defaultVdiNumberOfBuffers);
                writer.WriteLine ("\tVDI Max Transfer Size ............... {0:#,0} bytes", defaultVdiMaxTransferSize);
                writer.WriteLine (detail);
                writer.WriteLine ("\tSQL Server Query Timeout ............ {0} seconds", sqlQueryTimeout);
                writer.WriteLine ("\tMaximum Concurrent Operations ....... {0} operations", maxNumberConcurrentOperations);
                writer.WriteLine ("\tRead Cache .......................... {0:#,0} bytes ({1})", restoreCacheSize, restoreCacheCount);
                // The write cache line shows the size, the count and the derived overlap count, in
                // that order.
                writer.WriteLine ("\tWrite Cache ......................... {0:#,0} bytes ({1}, {2})", backupCacheSize, backupCacheCount, BackupCacheOverlaps);
                writer.WriteLine ("\tEngine Thread Priority .............. {0}", engineThreadPriority);
                // A value of zero or less is reported as "Disabled".
                int defaultThreads = RegistrySettings.BackupService.DefaultThreads;
                writer.WriteLine("\tDefault Threads Setting Override .... {0}", (defaultThreads > 0) ? defaultThreads.ToString() : "Disabled");        
                writer.WriteLine (detail);
                // Each service reports two ports: the configured port, and that port plus one for
                // non-trusted connections.
                writer.WriteLine ("\tBackup Agent TCP Port ............... {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.BackupServerTcpPort,
                                  ServicePorts.Instance.BackupServerTcpPort + 1);
                writer.WriteLine ("\tManagement Service TCP Port ......... {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.ManagementServerTcpPort,
                                  ServicePorts.Instance.ManagementServerTcpPort + 1);
                writer.WriteLine (heading);

                return writer.ToString ();
            }
        }

        /// <summary>
        /// Runs after binary deserialization. Fields that an older stream did not hold come back as
        /// zero or null, and the checks below restore the defaults the constructor would have set.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedMethod (StreamingContext context)
        {
            // An empty Guid would make instances indistinguishable, so a new one is created.
            if (guid == Guid.Empty)
            {
                guid = Guid.NewGuid ();
            }

            // A count or size of zero is treated as missing and replaced by its initial value.
            // Other optional fields, such as fileReadNoCache, keep whatever the stream held.
            if (backupCacheCount == 0)
            {
                backupCacheCount = SharedConstants.BackupCacheCountInitial;
            }
            if (restoreCacheCount == 0)
            {
                restoreCacheCount = SharedConstants.RestoreCacheCountInitial;
            }
            if (restoreCacheSize == 0)
            {
                restoreCacheSize = SharedConstants.RestoreCacheSizeInitial;
            }

            // Keeps the non-null rule for the exclusion array, which the copy constructor relies
            // on when it calls Clone.
            if (crossbladeExclude == null)
            {
                crossbladeExclude = new string[0];
            }

            if (tsmBlockSize == 0)
            {
                tsmBlockSize = SharedConstants.TsmBlockSize;
            }

            // A stream that has isFreeEdition set but no productType (zero value) is mapped to
            // Free. This is the only place in the class that assigns Free.
            if (productType == 0 && isFreeEdition)
            {
                productType = SQLsafeProductType.Free;
            }

            // The older debug bool is translated to the newer enum, with ServiceLevel1 as the
            // level when only the bool was stored.
            if (debug && debugFlag == DebugFlag.Disabled)
            {
                debugFlag = DebugFlag.ServiceLevel1;
            }
        }
    }
}
