/*
 * Builds the status message to report for one operation from its EngineOperationConfig, choosing
 * the concrete status class by OperationStatusType. Queue, StatusCheck and Start statuses go
 * through InitStatus, which fills the server, instance, database, backup set, storage and file
 * details. The other types copy only the few fields they carry, mostly keyed by OperationGuid, or
 * in one case take nothing from the operation. Times from the config are converted to UTC, and an
 * hour offset from TimeHelper is recorded alongside them. Physical memory is read once into a
 * static field and reused for every status.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    public static class OperationStatusFactory
    {
        public static OperationStatus Create(OperationStatusType statusType, EngineOperationConfig engineConfig)
        {
            // OperationConfig is read from engineConfig before the switch for every status type,
            // so a null must be stopped here.
            if (engineConfig == null)
            {
                throw new SQLsafeException("Null object was passed to method.");
            }

            OperationConfig config = engineConfig.OperationConfig;
            switch (statusType)
            {
                // A status check (sent when an operation is submitted) records the operation as
                // queued, as the repository keeps it until its start record arrives.
                case OperationStatusType.StatusCheck:
                case OperationStatusType.Queue:
                    {
                        // QueueOperationStatus is passed to InitStatus as a StartOperationStatus,
                        // so it inherits every start field. Its queued time is the moment of
                        // creation in UTC, not a value from the config.
                        QueueOperationStatus oStatus = new QueueOperationStatus();
                        InitStatus(oStatus, engineConfig);
                        oStatus.QueuedTime = DateTime.UtcNow;
                        return oStatus;
                    }
                case OperationStatusType.Start:
                    {
                        StartOperationStatus oStatus = new StartOperationStatus();
                        InitStatus(oStatus, engineConfig);
                        // The start time comes from the engine config and is converted to UTC, so
                        // the receiver gets one time basis.
                        oStatus.StartTime = engineConfig.StartTime.ToUniversalTime();
                        return oStatus;
                    }
                case OperationStatusType.Update:
                    {
                        UpdateOperationStatus oStatus = new UpdateOperationStatus();
                        oStatus.BackupSetGuid = engineConfig.BackupSetGuid;
                        oStatus.BackupSetIndex = engineConfig.BackupSetIndex;
                        oStatus.DatabaseSize = engineConfig.DatabaseSizeKB;
                        oStatus.BackupSize = engineConfig.BackupSizeKB;
                        // Uses the worker thread count when it is positive, otherwise the virtual
                        // device count; for example, 0 workers and 4 devices report 4.
                        oStatus.ThreadCount = engineConfig.NumberOfWorkerThreads > 0 ? engineConfig.NumberOfWorkerThreads : engineConfig.NumberOfVirtualDevices;
                        oStatus.OperationGuid = engineConfig.OperationGuid;
                        // Update adds the database files for every backup type, while InitStatus
                        // skips them for file backups.
                        oStatus.DatabaseFiles.AddRange(config.DatabaseFiles);
                        return oStatus;
                    }
                case OperationStatusType.Progress:
                case OperationStatusType.Progress2:
                    {
                        // Progress and Progress2 build the same object and differ only in
                        // StatusCode. The reporting interval comes from the service config.
                        ProgressOperationStatus oStatus = new ProgressOperationStatus(engineConfig.ServiceConfig.ProgressStatusInterval);
                        oStatus.StatusCode = (statusType == OperationStatusType.Progress2 ? OperationStatusCode.Progress2 : OperationStatusCode.Progress);
                        oStatus.OperationGuid = engineConfig.OperationGuid;
                        return oStatus;
                    }
                case OperationStatusType.End:
                    {
                        EndOperationStatus oStatus = new EndOperationStatus();
                        oStatus.ServerName = engineConfig.BackupServerCanonical;
                        oStatus.InstanceName = engineConfig.SqlServerInstanceNameCanonical;
                        oStatus.DatabaseName = config.DatabaseName;
                        oStatus.BackupType = config.BackupType;
                        oStatus.OperationType = config.OperationType;
                        // The end status carries UTC start and end times together with the local
                        // hour offset from TimeHelper.
                        oStatus.UtcOffset = TimeHelper.GetUtcOffsetHours();
                        oStatus.OperationGuid = engineConfig.OperationGuid;
                        oStatus.StartTime = engineConfig.StartTime.ToUniversalTime();
                        oStatus.EndTime = engineConfig.EndTime.ToUniversalTime();
                        oStatus.PolicyGuid = config.PolicyGuid;
                        // The result text starts empty and is not filled from the config here.
                        oStatus.ResultText = String.Empty;
                        return oStatus;
                    }
                case OperationStatusType.DeleteBackupArchives:
                    {
                        // Only backup operations carry DeletedArchives, and the cast below relies
                        // on this check.
                        if (config.OperationType != OperationType.Backup)
                        {
                            throw new SQLsafeException("Cannot create DeleteBackupArchiveStatus from non-backup operation!");
                        }
                        DeleteBackupArchivesStatus oStatus = new DeleteBackupArchivesStatus();
                        // Each deleted archive name is copied with its DateTime into the status's
                        // own DeletedArchives collection.
                        foreach (KeyValuePair<String, DateTime> kvp in ((BackupOperationConfig)config).DeletedArchives)
                        {
                            oStatus.DeletedArchives.Add(kvp.Key, kvp.Value);
                        }
                        return oStatus;
                    }
                case OperationStatusType.BackupHistory:
                    {
                        // The backup history status carries only the backup set GUID.
                        BackupHistoryStatus oStatus = new BackupHistoryStatus();
                        oStatus.BackupSetGuid = engineConfig.BackupSetGuid;
                        return oStatus;
                    }
                case OperationStatusType.InstanceDatabaseList:
                    {
                        // This status takes the local machine name and UTC offset from
                        // SystemMetrics, and nothing from the engine config.
                        InstanceDatabaseListStatus oStatus =
                            new InstanceDatabaseListStatus(Environment.MachineName,
                                                           SystemMetrics.Current.GetUtcOffset());
                        return oStatus;
                    }
                case OperationStatusType.SimpleProgress:
                    {
                        SimpleProgressOperationStatus oStatus = new SimpleProgressOperationStatus(engineConfig.OperationGuid);
                        return oStatus;
                    }
                default:
                    {
                        // Any type without a case above raises an error instead of returning null.
                        throw new SQLsafeException("Invalid backup status type");
                    }
            }
        }

        /// <summary>
        /// Fills the fields shared by queue and start statuses. Backup file details are added only
        /// for non-queue statuses.
        /// </summary>
        private static void InitStatus(StartOperationStatus status, EngineOperationConfig genOptions)
        {
            OperationConfig opConfig = genOptions.OperationConfig;
            status.ServerName = genOptions.BackupServerCanonical;
            status.ServerOS = Environment.OSVersion.ToString();
            status.ServerNumCPUs = Environment.ProcessorCount;
            // Uses the static snapshot taken at type initialization, so every status reports the
            // same memory figure for the life of the process.
            status.ServerMemoryAmount = OperationStatusFactory.machineMemory;
            status.InstanceName = genOptions.SqlServerInstanceNameCanonical;
            status.InstanceSecurityMode = opConfig.SecurityModel;
            status.InstanceState = SqlServerState.Unknown;
            status.InstanceVersion = String.Empty;
            status.DatabaseName = opConfig.DatabaseName;
            status.DatabaseSize = genOptions.DatabaseSizeKB;
            status.IsDistributionDatabase = genOptions.IsDistributionDatabase;
            status.BackupSize = genOptions.BackupSizeKB;
            status.BackupVersion = 112;
            status.ThreadCount = genOptions.NumberOfWorkerThreads > 0 ? genOptions.NumberOfWorkerThreads : genOptions.NumberOfVirtualDevices;
            status.DatabaseOwner = String.Empty;
            status.DatabaseState = DatabaseState.Unknown;
            // File-level backups list no database files here.
            if (opConfig.BackupType != BackupType.File)
            {
                status.DatabaseFiles.AddRange(opConfig.DatabaseFiles);
            }

            // A queued operation records no backup file, stripes, mirrors or script; those are
            // filled only for start statuses.
            if (status is QueueOperationStatus)
            {
                status.BackupFilename = null;
            }
            else
            {
                // A storage type other than File or Tape leaves BackupFilename as the status
                // object holds it. For tape, the high-level and low-level TSM options are joined
                // with a backslash; for example, "A" and "B" give "A\B".
                if (opConfig.StorageType == StorageDevice.File)
                {
                    status.BackupFilename = opConfig.BackupFilename;
                }
                else if (opConfig.StorageType == StorageDevice.Tape)
                {
                    // For tape, the complete backup file is actually <HLQ>\<LLQ>
                    status.BackupFilename = (String)opConfig.StorageConfigOptions[TSMOption.HighLevel] + "\\" +
                                              (String)opConfig.StorageConfigOptions[TSMOption.LowLevel];
                }
                // Stripes are appended in order: the operation's own stripes first, then, for an
                // instant restore, each additional media set's main file followed by that set's
                // stripes.
                foreach (String stripedFile in opConfig.StripedBackupFiles)
                {
                    status.StripedBackupFiles.Add(stripedFile);
                }
                if (opConfig is InstantRestoreOperationConfig)
                {
                    foreach (IMediaSetInfo mset in ((InstantRestoreOperationConfig)opConfig).AdditionalMediaSets)
                    {
                        status.StripedBackupFiles.Add(mset.BackupFilename);
                        foreach (String stripe in mset.StripedBackupFiles)
                        {
                            status.StripedBackupFiles.Add(stripe);
                        }
                    }
                }

                // SQLsafe 7.0.0, Catalog-Backup History merge.  Mirror backup files are recorded
                // along with the striped backup files.
                if (opConfig is BackupOperationConfig)
                {
                    // Mirror files go into their own list, separate from the stripes.
                    status.MirroredBackupFiles.AddRange(((BackupOperationConfig)opConfig).MirrorBackupFiles);
                }

                // A null or empty CLI script leaves Script unset. Otherwise the script is trimmed
                // before it is stored and logged.
                if (!String.IsNullOrEmpty(genOptions.CliScript))
                {
                    status.Script = genOptions.CliScript.Trim();
                    Logger.DebugFormat("CLI script for operation: {0}", status.Script);
                }
            }

            status.BackupSetGuid = genOptions.BackupSetGuid;
            status.BackupType = opConfig.BackupType;
            // The set name and description exist only on backup configs, and other operations get
            // empty strings.
            status.BackupSetName = opConfig is BackupOperationConfig
                                         ? ((BackupOperationConfig)opConfig).BackupSetName
                                         : String.Empty;
            status.BackupSetDescription = opConfig is BackupOperationConfig
                                         ? ((BackupOperationConfig)opConfig).BackupSetDescription
                                         : String.Empty;
            status.BackupSetIndex = genOptions.BackupSetIndex;
            status.OperationGuid = genOptions.OperationGuid;
            status.CompressionLevelUsed = genOptions.CompressionLevel;
            status.EncryptionTypeUsed = genOptions.EncryptionType;
            status.Storage = opConfig.StorageType;
            status.StorageOptions = opConfig.StorageConfigOptionsString;
            status.OperationType = opConfig.OperationType;
            status.OperationUsername = genOptions.OperationUsername;
            // The whole operation config is attached to the status as well as the individual
            // fields copied from it.
            status.OperationConfig = genOptions.OperationConfig;
            status.UtcOffset = TimeHelper.GetUtcOffsetHours();
            status.CrossbladeEnabled = opConfig.CrossBladeEnabled;
            status.PolicyGuid = opConfig.PolicyGuid;
            status.RetrySettings = opConfig.IoRetrySettings;
            status.IncludeLogins = opConfig.IncludeLogins;
        }

        /// <summary>
        /// This static initializer runs before InitStatus first reads the field, so the memory is
        /// queried once and never refreshed.
        /// </summary>
        private static Int64 machineMemory = (Int64)SystemMetrics.Current.OperatingSystem.MemPhysicalTotal;
    }
}
