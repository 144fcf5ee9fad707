/*
 * Holds one row of the Server Status grid: an operation's server, instance and database, its type,
 * timing, encryption, compression, status and sizes, with byte counts and result text kept in a
 * companion ServerStatusDetailItem. FromRepository builds an item from an IDataRecord by finding
 * columns by name, converting stored times to local time and then recomputing the cached duration
 * text and ticks. Most display properties turn enum values into text or pass through to the detail
 * item, giving zero or empty text when it is null. The cached duration changes only through the
 * StartTime and EndTime setters and the loading path, and status-based values read statusCode,
 * which has no public setter.
 */
using System;
using System.Data;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// A container for recording a status item in the Server Status grid.
    /// </summary>
    public class ServerStatusItem
    {
        /// <summary>
        /// Sizes and result text live in this separate object, which is built with a back reference
        /// to this item; the Details setter can replace it or set it to null, so every pass-through
        /// property below checks for null.
        /// </summary>
        private ServerStatusDetailItem details;
        /// <summary>
        /// Read from a single-byte column when loading; zero or less means no thread count is shown
        /// by ThreadsString.
        /// </summary>
        private int threadCount;

        private String server;
        private String instance;
        private String database;
        private OperationType operationType;
        private BackupType backupType;
        private DateTime startTime;
        private DateTime endTime;
        /// <summary>
        /// durationString and durationValue are caches filled by UpdateDuration from startTime and
        /// endTime; assigning either time field directly without calling UpdateDuration leaves them
        /// stale.
        /// </summary>
        private String durationString;
        private Int64 durationValue;
        private EncryptionType encryption;
        private CompressionLevel compression;

        /// <summary>
        /// These ids start at -1 in the default constructor, and FromRepository keeps -1 when the
        /// DatabaseID or BackupsetID column is null, so -1 reads as no value.
        /// </summary>
        private int databaseId;
        private int actionId;
        private int backupSetId;
        private Guid operationGuid;

        private Boolean crossbladeEnabled;
        /// <summary>
        /// Has only a getter, so it is set only by FromRepository or the copy constructor;
        /// Progress, DurationTime and the Is* methods all depend on it.
        /// </summary>
        private OperationStatusCode statusCode;
        /// <summary>
        /// When true, Progress reports Deleted whatever the status code says.
        /// </summary>
        private Boolean isDeleted;

        public ServerStatusItem()
        {
            // The detail item is created first so that callers, and FromRepository, can fill sizes
            // through Details at once.
            details = new ServerStatusDetailItem(this);

            server = String.Empty;
            instance = String.Empty;
            database = String.Empty;
            // Zero cast to the enum, not a named member, until the caller or FromRepository sets a
            // real type.
            operationType = 0;

            // Start and end both begin at the current local time, so an item still running when
            // loaded keeps this end time and its duration measures elapsed time up to the load.
            startTime = DateTime.Now;
            endTime = DateTime.Now;

            encryption = EncryptionType.NONE;
            compression = CompressionLevel.NONE;

            databaseId = -1;
            actionId = -1;
            backupSetId = -1;

            durationString = String.Empty;
            durationValue = 0;
            // Fills durationString and durationValue from the start and end times just set, so
            // Duration is never left empty on a new item.
            UpdateDuration();
        }

        public ServerStatusItem(ServerStatusItem value)
        {
            // The new detail item is given this item as its owner together with the source's
            // detail item, rather than reusing the source's detail object.
            details = new ServerStatusDetailItem(this, value.details);
            threadCount = value.threadCount;

            server = value.server;
            instance = value.instance;
            database = value.database;
            operationType = value.operationType;
            backupType = value.backupType;
            startTime = value.startTime;
            endTime = value.endTime;
            // Duration caches are copied as they are instead of recomputed, which matches because
            // startTime and endTime are copied too.
            durationString = value.durationString;
            durationValue = value.durationValue;
            encryption = value.encryption;
            compression = value.compression;

            databaseId = value.databaseId;
            actionId = value.actionId;
            backupSetId = value.backupSetId;
            operationGuid = value.operationGuid;
            
            crossbladeEnabled = value.crossbladeEnabled;
            statusCode = value.statusCode;
            isDeleted = value.isDeleted;
        }

        /// <summary>
        /// Parses information from a SQLsafeOPERATIONS row into a ServerStatusItem container.
        /// </summary>
        /// <param name="record">A DataReader or IDataRecord instance.</param>
        /// <returns>A ServerStatusItem instance.</returns>
        public static ServerStatusItem FromRepository(IDataRecord record)
        {
            // Starts from the default constructor so that null optional columns keep its defaults:
            // ids of -1, now as start and end, zero threads.
            ServerStatusItem value = new ServerStatusItem();

            // Every column is located by name, so the query may return them in any order; each
            // index is then used with the typed getters below.
            int actionIdIndex = SqlServerHelper.GetColumnIndex(record, "ActionID");
            int databaseSizeKbIndex = SqlServerHelper.GetColumnIndex(record, "DatabaseSizeKb");
            int backupSizeKbIndex = SqlServerHelper.GetColumnIndex(record, "BackupSizeKb");
            int compressedKbIndex = SqlServerHelper.GetColumnIndex(record, "CompressedKb");
            int uncompressedKbIndex = SqlServerHelper.GetColumnIndex(record, "UncompressedKb");
            int databaseIdIndex = SqlServerHelper.GetColumnIndex(record, "DatabaseID");
            int backupSetIdIndex = SqlServerHelper.GetColumnIndex(record, "BackupsetID");
            SqlServerHelper.GetColumnIndex(record, "Progress");
            int startTimeIndex = SqlServerHelper.GetColumnIndex(record, "StartTime");
            int endTimeIndex = SqlServerHelper.GetColumnIndex(record, "EndTime");
            int serverIndex = SqlServerHelper.GetColumnIndex(record, "Server");
            int instanceIndex = SqlServerHelper.GetColumnIndex(record, "Instance");
            int databaseIndex = SqlServerHelper.GetColumnIndex(record, "Database");
            SqlServerHelper.GetColumnIndex(record, "Description");
            int crossbladeEnabledIndex = SqlServerHelper.GetColumnIndex(record, "CrossbladeEnabled");
            int storageDeviceIndex = SqlServerHelper.GetColumnIndex(record, "Storage");
            int operationTypeIndex = SqlServerHelper.GetColumnIndex(record, "OperationType");
            int backupTypeIndex = SqlServerHelper.GetColumnIndex(record, "BackupType");
            int encryptionIndex = SqlServerHelper.GetColumnIndex(record, "Encryption");
            int compressionIndex = SqlServerHelper.GetColumnIndex(record, "Compression");
            SqlServerHelper.GetColumnIndex(record, "StorageOptions");
            int threadCountIndex = SqlServerHelper.GetColumnIndex(record, "ThreadCount");
            int statusCodeIndex = SqlServerHelper.GetColumnIndex(record, "StatusCode");
            int isDeletedIndex = SqlServerHelper.GetColumnIndex(record, "Deleted");

            // ActionID, StatusCode, Server, Instance, Database, the enum columns, Deleted,
            // CompressedKb, UncompressedKb and Storage are read without a DBNull check, unlike the
            // optional columns that are tested with IsDBNull first.
            value.actionId = record.GetInt32(actionIdIndex);
            if (!record.IsDBNull(databaseIdIndex))
            {
                value.databaseId = record.GetInt32(databaseIdIndex);
            }
            if (!record.IsDBNull(backupSetIdIndex))
            {
                value.backupSetId = record.GetInt32(backupSetIdIndex);
            }
            // The zone is fetched once and used for both start and end so the two times are
            // converted the same way.
            TimeZone currentZone = TimeHelper.GetCurrentTimeZone();
            if (!record.IsDBNull(startTimeIndex))
            {
                value.startTime = currentZone.ToLocalTime(record.GetDateTime(startTimeIndex));
            }
            // The status code must be read before the end time, because the IsActive calls just
            // below depend on it.
            value.statusCode = (OperationStatusCode)record.GetInt32(statusCodeIndex);
            if (!record.IsDBNull(endTimeIndex))
            {
                // For a pending operation the stored end time is ignored and the constructor's
                // current time stays, so the duration shows time elapsed so far.
                if (!value.IsActive())
                {
                    value.endTime = currentZone.ToLocalTime(record.GetDateTime(endTimeIndex));
                }
            }
            else if (!value.IsActive())
            {
                // A finished operation with no recorded end gets MinValue; the setter runs
                // UpdateDuration, which then shows "n/a" since the end precedes the start.
                value.EndTime = DateTime.MinValue;
            }
            value.server = record.GetString(serverIndex);
            value.instance = record.GetString(instanceIndex);
            value.database = record.GetString(databaseIndex);
            // A null flag counts as false.
            value.crossbladeEnabled = !record.IsDBNull(crossbladeEnabledIndex) ? record.GetBoolean(crossbladeEnabledIndex) : false;
            value.operationType = (OperationType)record.GetInt32(operationTypeIndex);
            value.backupType = (BackupType)record.GetInt32(backupTypeIndex);
            value.encryption = (EncryptionType)record.GetInt32(encryptionIndex);
            value.compression = (CompressionLevel)record.GetInt32(compressionIndex);
            // GetByte reads the column as one byte; a null column gives zero threads, which
            // ThreadsString shows as empty text.
            value.threadCount = !record.IsDBNull(threadCountIndex) ? record.GetByte(threadCountIndex) : 0;
            value.isDeleted = record.GetBoolean(isDeletedIndex);

            value.Details.DatabaseSizeKb = !record.IsDBNull(databaseSizeKbIndex) ? record.GetInt64(databaseSizeKbIndex) : 0;
            value.Details.CompressedKb = Convert.ToDecimal(record.GetInt64(compressedKbIndex));
            value.Details.UncompressedKb = Convert.ToDecimal(record.GetInt64(uncompressedKbIndex));
            // When no backup size is stored, the uncompressed size stands in for it, so the
            // Progress ratio for such a row comes out as 1 whenever that size is positive.
            value.Details.BackupSizeKb = !record.IsDBNull(backupSizeKbIndex) ? Convert.ToDecimal(record.GetInt64(backupSizeKbIndex)) : value.Details.UncompressedKb;
            value.Details.StorageDevice = (StorageDevice)record.GetInt32(storageDeviceIndex);

            // The fields above were set directly, bypassing the StartTime and EndTime setters, so
            // the duration caches must be refreshed here before the item is returned.
            value.UpdateDuration();

            return value;
        }


        public ServerStatusDetailItem Details
        {
            get { return details; }
            set { details = value; }
        }
        public String ResultText
        {
            // This and the following size properties give empty text or zero when Details has been
            // set to null, so grid binding does not fail on a missing detail item.
            get { return details == null ? String.Empty : details.ResultText; }
        }
        public decimal DatabaseSizeKb
        {
            get { return details == null ? 0 : details.DatabaseSizeKb; }
        }
        public String DatabaseSizeString
        {
            get { return details == null ? String.Empty : details.DatabaseSizeString; }
        }
        public decimal BackupSizeKb
        {
            get { return details == null ? 0 : details.BackupSizeKb; }
        }
        public String BackupSizeString
        {
            get { return details == null ? String.Empty : details.BackupSizeString; }
        }
        public decimal UncompressedKb
        {
            get { return details == null ? 0 : details.UncompressedKb; }
        }
        public String UncompressedSizeString
        {
            get { return details == null ? String.Empty : details.UncompressedSizeString; }
        }
        public decimal CompressedKb
        {
            // Compression figures apply only to backups; any other operation type reports zero or
            // empty text here and in the next three properties, whatever the detail item holds.
            get { return operationType != OperationType.BACKUP || details == null ? 0 : details.CompressedKb; }
        }
        public String CompressedSizeString
        {
            get { return operationType != OperationType.BACKUP || details == null ? String.Empty : details.CompressedSizeString; }
        }
        public decimal CompressionRatio
        {
            get { return operationType != OperationType.BACKUP || details == null ? 0 : details.CompressionRatio; }
        }
        public String CompressionRatioString
        {
            get { return operationType != OperationType.BACKUP || details == null ? String.Empty : details.CompressionRatioString; }
        }
        public int ThreadCount
        {
            get { return threadCount; }
            set { threadCount = value; }
        }
        public String ThreadsString
        {
            // Zero or negative counts, including the zero stored for a null column, show as an
            // empty cell instead of "0".
            get { return threadCount <= 0 ? String.Empty : threadCount.ToString(); }
        }
        public SpecialProgressValue Progress
        {
            get
            {
                // Deleted takes precedence over every status code.
                if (isDeleted)
                {
                    return SpecialProgressValue.Deleted;
                }
                switch(statusCode)
                {
                    case OperationStatusCode.WAITING : return SpecialProgressValue.Queued;
                    case OperationStatusCode.PROCESSING:
                        // The value passed on is a ratio, not a percentage: with UncompressedKb
                        // 250 and BackupSizeKb 1000 it is 0.25; a backup size of zero or less
                        // gives 0 and avoids dividing by zero.
                        decimal percent1 = BackupSizeKb; percent1 = percent1 > 0 ? UncompressedKb / percent1 : 0;
                        return SpecialProgressValue.Processing((float)percent1);
                    case OperationStatusCode.SUCCESS : return SpecialProgressValue.Success;
                    // A zero-byte-file error falls through and shows the same as a general error.
                    case OperationStatusCode.ERROR_ZERO_BYTE_FILE :
                    case OperationStatusCode.ERROR : return SpecialProgressValue.Error;
                    // The operation type is passed on so the halted value can depend on what kind
                    // of operation stopped.
                    case OperationStatusCode.STOPPED : return SpecialProgressValue.Halted(operationType);
                    case OperationStatusCode.CANCELLED : return SpecialProgressValue.Cancelled;
                    case OperationStatusCode.SKIPPED : return SpecialProgressValue.Skipped;
                    case OperationStatusCode.WARNING_DEADLOCKED_TERMINATED : return SpecialProgressValue.SuccessWarning;
                    // Uses the same ratio as PROCESSING but labels it with a verb chosen by
                    // operation type: "Verifying" for backups, "Online" for imports and empty text
                    // for any other type.
                    case OperationStatusCode.VERIFYING_DATABASE:
                        decimal percent2 = BackupSizeKb; percent2 = percent2 > 0 ? UncompressedKb / percent2 : 0;
                        String progressType = String.Empty;
                        if (operationType == OperationType.BACKUP)
                        {
                            progressType = "Verifying";
                        }
                        else if (operationType == OperationType.IMPORT)
                        {
                            progressType = "Online";
                        }
                        return SpecialProgressValue.ProcessingWithVerb(progressType, (float)percent2);
                }
                // Any status code with no case above is passed through so the unknown value can
                // still carry it.
                return SpecialProgressValue.Unknown(statusCode);
            }
        }


        public String Server
        {
            get { return server; }
            set { server = value; }
        }
        public String Instance
        {
            get { return instance; }
            set { instance = value; }
        }
        public String Database
        {
            get { return database; }
            set { database = value; }
        }
        public OperationType OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }
        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }
        public String BackupTypeString
        {
            get
            {
                switch (backupType)
                {
                    case BackupType.FULL: return "Full";
                    case BackupType.DIFFERENTIAL: return "Differential";
                    case BackupType.TLOG: return "Transaction Log";
                    case BackupType.FILE: return "File";
                }
                // Backup types with no case here show as "Unknown".
                return "Unknown";
            }
        }
        public DateTime StartTime
        {
            get { return startTime; }
            // Both time setters recompute the cached duration, so Duration and DurationTime
            // reflect the new value at once.
            set { startTime = value; UpdateDuration(); }
        }
        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; UpdateDuration(); }
        }
        public String Duration
        {
            get { return durationString; }
        }
        /// <summary>
        /// Returns the cached tick count as a TimeSpan clamped at zero and cut down to whole
        /// seconds: 27,000,000 ticks (2.7 s) lose 27,000,000 % 10,000,000 = 7,000,000 ticks and
        /// give 2 s. A successful operation that rounds down to zero is shown as 1 second, while a
        /// failed one stays at zero.
        /// </summary>
        public TimeSpan DurationTime    // special handling for getting 1 second out of 0
        {
            get
            {
                TimeSpan duration = new TimeSpan(durationValue);
                if (duration < TimeSpan.Zero)
                {
                    // Negative durations, such as the one left by an end time of MinValue, are
                    // reported as zero.
                    duration = TimeSpan.Zero;
                }
                else
                {
                    duration = duration.Subtract(new TimeSpan(duration.Ticks % TimeSpan.TicksPerSecond));
                    if (OperationStatus.IsSuccessStatus(statusCode) && duration == TimeSpan.Zero)
                    {
                        duration = new TimeSpan(0, 0, 0, 1);
                    }
                }
                return duration;
            }
        }
        public EncryptionType Encryption
        {
            get { return encryption; }
            set { encryption = value; }
        }
        public String EncryptionString
        {
            get
            {
                // The native and non-native AES variants, and AES128_64, share the same display
                // text, so the text alone does not show which one was used.
                switch (encryption)
                {
                    case EncryptionType.NONE : return "None";
                    case EncryptionType.AES128 : return "AES (128-bit)";
                    case EncryptionType.AES256 : return "AES (256-bit)";
                    case EncryptionType.RC2 : return "RC2";
                    case EncryptionType.DES : return "DES";
                    case EncryptionType.TRIPLE_DES : return "TripleDES";
                    case EncryptionType.AES128_NATIVE : return "AES (128-bit)";
                    case EncryptionType.AES256_NATIVE : return "AES (256-bit)";
                    case EncryptionType.AES128_64 : return "AES (128-bit)";
                }
                // Encryption values with no case here show as "Unknown".
                return "Unknown";
            }
        }
        public CompressionLevel Compression
        {
            get { return compression; }
            set { compression = value; }
        }
        public String CompressionString
        {
            get
            {
                // The native and non-native forms of each level map to the same label, and each
                // vendor level is written as two two-digit numbers, such as Vendor_2_1 giving
                // "Level 02-01".
                switch (compression)
                {
                    case CompressionLevel.NONE : return "None";
                    case CompressionLevel.LEVEL_1 : return "Level 1";
                    case CompressionLevel.LEVEL_2 : return "Level 2";
                    case CompressionLevel.LEVEL_3 : return "Level 3";
                    case CompressionLevel.LEVEL_4 : return "Level 4";
                    case CompressionLevel.NEW_SPEED : return "iSpeed";
                    case CompressionLevel.NEW_SIZE : return "iSize";
                    case CompressionLevel.ISPEED_NATIVE : return "iSpeed";
                    case CompressionLevel.ISIZE_NATIVE : return "iSize";
                    case CompressionLevel.LEVEL_1_NATIVE : return "Level 1";
                    case CompressionLevel.LEVEL_2_NATIVE : return "Level 2";
                    case CompressionLevel.LEVEL_3_NATIVE : return "Level 3";
                    case CompressionLevel.LEVEL_4_NATIVE : return "Level 4";
                    case CompressionLevel.Vendor_2_1 : return "Level 02-01";
                    case CompressionLevel.Vendor_2_2 : return "Level 02-02";
                    case CompressionLevel.Vendor_2_3 : return "Level 02-03";
                    case CompressionLevel.Vendor_2_4 : return "Level 02-04";
                    case CompressionLevel.Vendor_2_5 : return "Level 02-05";
                    case CompressionLevel.Vendor_2_6 : return "Level 02-06";
                    case CompressionLevel.Vendor_2_7 : return "Level 02-07";
                    case CompressionLevel.Vendor_2_8 : return "Level 02-08";
                    case CompressionLevel.Vendor_2_9 : return "Level 02-09";
                    case CompressionLevel.Vendor_4_1 : return "Level 04-01";
                    case CompressionLevel.Vendor_4_2 : return "Level 04-02";
                    case CompressionLevel.Vendor_4_3 : return "Level 04-03";
                    case CompressionLevel.Vendor_4_4 : return "Level 04-04";
                    case CompressionLevel.Vendor_4_5 : return "Level 04-05";
                    case CompressionLevel.Vendor_4_6 : return "Level 04-06";
                    case CompressionLevel.Vendor_4_7 : return "Level 04-07";
                    case CompressionLevel.Vendor_4_8 : return "Level 04-08";
                    case CompressionLevel.Vendor_4_9 : return "Level 04-09";
                    case CompressionLevel.Vendor_7_0 : return "Level 07-00";
                    case CompressionLevel.Vendor_7_1 : return "Level 07-01";
                    case CompressionLevel.Vendor_7_2 : return "Level 07-02";
                    case CompressionLevel.Vendor_7_3 : return "Level 07-03";
                    case CompressionLevel.Vendor_7_4 : return "Level 07-04";
                    case CompressionLevel.Vendor_7_5 : return "Level 07-05";
                    case CompressionLevel.Vendor_7_6 : return "Level 07-06";
                    case CompressionLevel.Vendor_7_7 : return "Level 07-07";
                    case CompressionLevel.Vendor_7_10: return "Level 07-10";
                    case CompressionLevel.Vendor_7_11: return "Level 07-11";
                    case CompressionLevel.Vendor_7_12: return "Level 07-12";
                    case CompressionLevel.Vendor_7_13: return "Level 07-13";
                    case CompressionLevel.Vendor_7_14: return "Level 07-14";
                    case CompressionLevel.Vendor_7_15: return "Level 07-15";
                    case CompressionLevel.Vendor_7_16: return "Level 07-16";
                    case CompressionLevel.Vendor_7_17: return "Level 07-17";
                    case CompressionLevel.Vendor_8_0 : return "Level 08-00";
                    case CompressionLevel.Vendor_8_1 : return "Level 08-01";
                    case CompressionLevel.Vendor_8_2 : return "Level 08-02";
                    case CompressionLevel.Vendor_8_3 : return "Level 08-03";
                    case CompressionLevel.Vendor_8_4 : return "Level 08-04";
                    case CompressionLevel.Vendor_8_5 : return "Level 08-05";
                    case CompressionLevel.Vendor_8_6 : return "Level 08-06";
                    case CompressionLevel.Vendor_8_7 : return "Level 08-07";
                    case CompressionLevel.Vendor_8_8 : return "Level 08-08";
                    case CompressionLevel.Vendor_8_9 : return "Level 08-09";
                    case CompressionLevel.Vendor_8_10: return "Level 08-10";
                    case CompressionLevel.Vendor_8_11: return "Level 08-11";
                    case CompressionLevel.Vendor_8_12: return "Level 08-12";
                    case CompressionLevel.Vendor_8_13: return "Level 08-13";
                    case CompressionLevel.Vendor_8_14: return "Level 08-14";
                    case CompressionLevel.Vendor_8_15: return "Level 08-15";
                    case CompressionLevel.Vendor_8_16: return "Level 08-16";
                    case CompressionLevel.Vendor_8_17: return "Level 08-17";
                    case CompressionLevel.Vendor_8_18: return "Level 08-18";
                    case CompressionLevel.Vendor_8_19: return "Level 08-19";
                    case CompressionLevel.Vendor_13_1: return "Level 13-01";
                    case CompressionLevel.Vendor_13_2: return "Level 13-02";
                    case CompressionLevel.Vendor_13_3: return "Level 13-03";
                    case CompressionLevel.Vendor_13_4: return "Level 13-04";
                    case CompressionLevel.Vendor_13_5: return "Level 13-05";
                    case CompressionLevel.Vendor_14_1: return "Level 14-01";
                    case CompressionLevel.Vendor_14_2: return "Level 14-02";
                    case CompressionLevel.Vendor_14_3: return "Level 14-03";
                    case CompressionLevel.Vendor_14_4: return "Level 14-04";
                    case CompressionLevel.Vendor_14_5: return "Level 14-05";
                    case CompressionLevel.Vendor_15_1: return "Level 15-01";
                    case CompressionLevel.Vendor_15_2: return "Level 15-02";
                    case CompressionLevel.Vendor_15_3: return "Level 15-03";
                    case CompressionLevel.Vendor_15_4: return "Level 15-04";
                    case CompressionLevel.Vendor_15_5: return "Level 15-05";
                    case CompressionLevel.Vendor_16_1: return "Level 16-01";
                    case CompressionLevel.Vendor_16_2: return "Level 16-02";
                    case CompressionLevel.Vendor_16_3: return "Level 16-03";
                    case CompressionLevel.Vendor_16_4: return "Level 16-04";
                    case CompressionLevel.Vendor_16_5: return "Level 16-05";
                }
                // Compression levels with no case here show as "Unknown".
                return "Unknown";
            }
        }
        public int DatabaseId
        {
            get { return databaseId; }
            set { databaseId = value; }
        }
        public int ActionId
        {
            get { return actionId; }
            set { actionId = value; }
        }
        public int BackupSetId
        {
            get { return backupSetId; }
            set { backupSetId = value; }
        }
        public Guid OperationGuid
        {
            get { return operationGuid; }
            set { operationGuid = value; }
        }
        public Boolean CrossbladeEnabled
        {
            get
            { 
                // The stored flag is hidden for anything but a backup, so it only appears on
                // backup rows.
                if (operationType != OperationType.BACKUP)
                {
                    return false;
                }
                return crossbladeEnabled;
            }
            set { crossbladeEnabled = value; }
        }
        public OperationStatusCode StatusCode
        {
            get { return statusCode; }
        }
        public Boolean IsDeleted
        {
            get { return isDeleted; }
            set { isDeleted = value; }
        }


        /// <summary>
        /// These three checks go through OperationStatus on the current status code; IsActive means
        /// a pending status, which FromRepository uses to decide whether an end time is trusted.
        /// </summary>
        public Boolean IsSuccess()
        {
            return OperationStatus.IsSuccessStatus(statusCode);
        }
        public Boolean IsError()
        {
            return OperationStatus.IsErrorStatus(statusCode);
        }
        public Boolean IsActive()
        {
            return OperationStatus.IsPendingStatus(statusCode);
        }


        /// <summary>
        /// Stores the raw tick difference for DurationTime and builds the text form, testing in
        /// order: exactly zero gives "&lt; 1 sec", then a negative span or an end of MinValue gives
        /// "n/a", then the largest unit that reaches 1. For example 90 minutes has TotalHours 1.5
        /// and gives "1.5 hrs", 45 seconds gives "45 sec".
        /// </summary>
        private void UpdateDuration()
        {
            TimeSpan duration = endTime - startTime;
            durationValue = duration.Ticks;
            if (duration == TimeSpan.Zero)
            {
                durationString = "< 1 sec";
            }
            else if (duration.Ticks < 0 || endTime == DateTime.MinValue)
            {
                durationString = "n/a";
            }
            else if (duration.TotalDays >= 1)
            {
                // The # placeholders drop trailing zeros and a leading zero, so 2.0 days gives "2
                // days" and 0.5 seconds in the last branch gives ".5 sec"; whole-number digits
                // beyond the placeholders are still printed.
                durationString = String.Format("{0:###.##} days", duration.TotalDays);
            }
            else if (duration.TotalHours >= 1)
            {
                durationString = String.Format("{0:##.##} hrs", duration.TotalHours);
            }
            else if (duration.TotalMinutes >= 1)
            {
                durationString = String.Format("{0:##.##} mins", duration.TotalMinutes);
            }
            else
            {
                durationString = String.Format("{0:##.##} sec", duration.TotalSeconds);
            }
        }
        public override bool Equals(object obj)
        {
            // Two items are equal when their action ids match, even if every other field differs;
            // all unloaded items with the default id of -1 compare equal to each other.
            return (obj is ServerStatusItem) && this.actionId.Equals(((ServerStatusItem)obj).actionId);
        }
        public override int GetHashCode()
        {
            // The hash is the action id itself, consistent with Equals comparing only that field.
            return actionId;
        }
    }
}
