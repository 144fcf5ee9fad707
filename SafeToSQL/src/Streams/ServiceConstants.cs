/*
 * Holds constants used across the service: retry counts, limits and intervals, file and library
 * names, user-facing messages, composite format strings with {n} placeholders, and T-SQL text run
 * against the msdb backup history tables with @-named parameters. The const fields are copied into
 * calling assemblies at compile time, so changing one requires rebuilding those callers. The
 * static fields are built once at type initialization, because they use Environment.NewLine or the
 * executing assembly's version, which cannot appear in a const.
 */
using System;
using System.Reflection;

namespace Streams {
	internal static class ServiceConstants {
		/// <summary>
		/// Three interface identifiers in registry-format GUID text. As const strings they can be
		/// used as attribute arguments, and they must match the registered identifiers character
		/// for character.
		/// </summary>
		internal const string FirstInterfaceGuid = "40700424-0080-11d2-851f-00c04fc21759";
		internal const string SecondInterfaceGuid = "40700425-0080-11d2-851f-00c04fc21759";
		internal const string ThirdInterfaceGuid = "d0e6eb07-7a62-11d2-8573-00c04fc21759";
		/// <summary>
		/// Default count of buffers. It is a plain count and not a byte size.
		/// </summary>
		internal const int DefaultBufferCount = 64;
		/// <summary>
		/// Retry attempts allowed for an operation, separate from ReadRetryLimit and
		/// StatusCacheRetries below.
		/// </summary>
		internal const int RetryCount = 5;
		/// <summary>
		/// Product and service display names used in messages and service registration text.
		/// </summary>
		internal const string ProductName = "SQLsafe";
		internal const string ServiceDisplayName = "SQLsafe Backup Service";
		/// <summary>
		/// The licensing product code, edition code and version code are compared as exact values,
		/// so any change alters which licenses match.
		/// </summary>
		internal const string LicenseProductCode = "IDEBT526";
		internal const int LicenseVersionCode = 701;
		/// <summary>
		/// Registry key names used for stored licensing data. LicenseRegistryWriteFailedMessage
		/// reports a failure to write there.
		/// </summary>
		internal const string DataSubKeyName = "bdata";
		internal const string LicensesKeyName = "Licenses";
		internal const string EditionCode = "808";
		/// <summary>
		/// License type string for a trial license.
		/// </summary>
		internal const string TrialLicenseType = "trial";
		/// <summary>
		/// File names of the three native compression libraries, numbered 1, 2 and 4. Each has a
		/// matching not-found message further down.
		/// </summary>
		internal const string CompressionLibrary1Name = "Melretro_compression1.dll";
		internal const string CompressionLibrary2Name = "Melretro_compression2.dll";
		internal const string CompressionLibrary4Name = "Melretro_compression4.dll";
		/// <summary>
		/// 120 seconds, i.e. two minutes.
		/// </summary>
		internal const int DefaultTimeoutSeconds = 120;
		/// <summary>
		/// The integer used to mean "none" where an option is unset.
		/// </summary>
		internal const int NoneValue = 0;
		/// <summary>
		/// Maximum compression errors tolerated before the operation gives up.
		/// </summary>
		internal const int CompressionErrorLimit = 5;
		/// <summary>
		/// Maximum read retries, one fewer than the general RetryCount.
		/// </summary>
		internal const int ReadRetryLimit = 4;
		/// <summary>
		/// Seconds between idle checks.
		/// </summary>
		internal const int IdleIntervalSeconds = 30;
		/// <summary>
		/// Worker thread count.
		/// </summary>
		internal const int ThreadPoolSize = 4;
		/// <summary>
		/// Age threshold in days for cleanup.
		/// </summary>
		internal const int CleanupAgeDays = 10;
		/// <summary>
		/// Retry count and file name for the local status cache, which
		/// ManagementServiceUnavailableFormat refers to.
		/// </summary>
		internal const int StatusCacheRetries = 5;
		internal const string StatusCacheFileName = "SQLsafeStatusCache.tmp";
		/// <summary>
		/// File extension that includes its leading dot, so it can be appended directly to a base
		/// name.
		/// </summary>
		internal const string TempFileExtension = ".tmp";
		/// <summary>
		/// The four compression controller messages run from least to most severe: continuing with
		/// defaults, disabled for the rest of the operation, continuing with fail-safe settings,
		/// and fatal.
		/// </summary>
		internal const string CompressionCounterErrorMessage = "The compression controller encountered an error while reading the CPU Usage performance counter.  This could be due to a corrupt performance counter database or permissions problems reading the counter.  The backup will continue using default compression settings, which might not be optimal.";
		internal const string CompressionDisabledMessage = "Compression controller encountered an error and will be disabled for the remaining duration of the operation.  The backup will continue using default compression settings, which might not be optimal.";
		internal const string CompressionFailSafeMessage = "Compression controller encountered an error but was able to continue with fail-safe settings.  See Windows Event Log for more details.";
		internal const string CompressionFatalErrorMessage = "Compression controller encountered an error that prevents the operation from continuing.";
		/// <summary>
		/// Takes one argument, the management service host.
		/// </summary>
		internal const string StatusFlushCompletedMessage = "Completed flushing status events to management service on {0}.";
		/// <summary>
		/// Cancellation texts, one for the current operation and one for a dependent operation
		/// whose predecessor failed or was cancelled.
		/// </summary>
		internal const string OperationCancelledByUserMessage = "Operation was cancelled by user.";
		internal const string PrecedingOperationCancelledMessage = "Operation was cancelled because a preceding operation was cancelled or did not complete successfully.";
		/// <summary>
		/// Permission-check trace messages, each describing one path by which a user may or may not
		/// perform a restore or backup.
		/// </summary>
		internal const string VerifyNoPermissionCheckMessage = "Verify operation; don't need to check permissions.";
		internal const string DbCreatorCanRestoreNewMessage = "User has DBCreator server role; able to restore to a new database.";
		internal const string DbCreatorCanOverwriteMessage = "User has DBCreator server role; able to overwrite database for restore";
		internal const string NotDbCreatorMessage = "User does not have DBCreator server role; not able to restore to a new database.";
		internal const string DatabaseInaccessibleMessage = "Database does not exist or is not accessible; cannot perform operation.";
		internal const string UserIsDboMessage = "User is the dbo; able to perform operation.";
		internal const string UserIsDbOwnerMessage = "User is a member of the db_owner role; able to perform operation.";
		/// <summary>
		/// Despite the Message-style wording, this needs string.Format with the database name in
		/// {0}.
		/// </summary>
		internal const string DatabaseCreatorInvalidMessage = "Creator of database {0} is no longer a valid user (sysdatabases.sid does not map to a user).  This message does not necessarily indicate a problem; it is for information purposes only.";
		internal const string UserIsDatabaseOwnerMessage = "User is owner of this database; able to perform restore.";
		internal const string OwnerPropertyErrorMessage = "Could not retrieve database.Owner property.  Cannot validate owner of database.";
		internal const string DbBackupOperatorMessage = "User is database backup operator; able to perform backup operation";
		/// <summary>
		/// Backup permission results checked at the log level, the database level, and none.
		/// </summary>
		internal const string BackupLogPermissionMessage = "User has BackupLog permission on database; able to perform backup operation";
		internal const string BackupDatabasePermissionMessage = "User has BackupDatabase permission on database; able to perform backup operation";
		internal const string NoBackupPermissionMessage = "User does not have permission to perform operation on database";
		/// <summary>
		/// Logged before a block's decompression is retried.
		/// </summary>
		internal const string RetryDecompressionMessage = "Retrying decompression of block...";
		/// <summary>
		/// Context lines. The first takes the instance and database; the second also takes the
		/// source and target object.
		/// </summary>
		internal const string ServerDatabaseFormat = "Server instance: {0}, Database: {1}";
		internal const string ServerDatabaseObjectFormat = "Server instance: {0}, Database: {1}, Source object: {2}, Target object: {3}";
		/// <summary>
		/// Takes the archive file name in {0}, even though the name ends in Message.
		/// </summary>
		internal const string BackupSetNotFoundMessage = "Could not find backup set for requested restore operation in the backup archive file {0}";
		/// <summary>
		/// Both restore mismatch texts take the source and target in {0} and {1}.
		/// </summary>
		internal const string CannotRestoreBackupSetMessage = "Cannot restore a backup set from {0} to {1}.";
		internal const string CannotRestoreObjectMessage = "Cannot restore an object from {0} to {1}.";
		/// <summary>
		/// Takes the instance name.
		/// </summary>
		internal const string InstanceNotLicensedMessage = "SQL Server instance {0} is not licensed for backup using SQLsafe.";
		internal const string UnsupportedPlatformMessage = "This is an unsupported SQL Server/OS combination; aborting operation";
		/// <summary>
		/// Both error formats take a numeric return code from the compression library.
		/// </summary>
		internal const string CompressionErrorFormat = "Compression error, return code {0}";
		internal const string DecompressionErrorFormat = "Decompression error, return code {0}";
		/// <summary>
		/// Not-found messages matching CompressionLibrary1Name, CompressionLibrary2Name and
		/// CompressionLibrary4Name. They contain no placeholder.
		/// </summary>
		internal const string Compression1MissingMessage = "Melretro_compression1.dll not found.  This library must be in the path accessible by the SQLsafe Backup Agent.";
		internal const string Compression2MissingMessage = "Melretro_compression2.dll not found.  This library must be in the path accessible by the SQLsafe Backup Agent.";
		internal const string Compression4MissingMessage = "Melretro_compression4.dll not found.  This library must be in the path accessible by the SQLsafe Backup Agent.";
		/// <summary>
		/// Takes the SQL error text.
		/// </summary>
		internal const string SqlCommandErrorFormat = "There was an error in the SQL command for this operation: {0}";
		/// <summary>
		/// Stripe validation messages. Each takes the archive file name in {0}.
		/// </summary>
		internal const string NotStripedArchiveMessage = "This backup archive {0} was not originally striped and thus cannot be used within a striped backup set";
		internal const string FirstStripeFileMessage = "This backup archive file {0} was the first in a multi-file striped backup and must remain the first file when specifying this striped backup set";
		internal const string NotFirstStripeFileMessage = "This backup archive file {0} was NOT the first in a multi-file striped backup and cannot be the first file when specifying this striped backup set";
		/// <summary>
		/// Takes the name of the argument that was null or empty.
		/// </summary>
		internal const string NullOrEmptyArgumentFormat = "{0} cannot be null or empty.";
		/// <summary>
		/// Encryption password texts cover three cases: a password missing on backup, a password
		/// missing on restore, and a wrong password.
		/// </summary>
		internal const string EncryptionPasswordMissingMessage = "This backup set could not be created because an encryption password was not provided.";
		internal const string EncryptedBackupSetMessage = "This backup set is encrypted.  To restore this backup set, specify the password used to encrypt it.";
		internal const string IncorrectPasswordMessage = "The encryption password is not correct.  To restore this backup set, the specified password must match the password used to encrypt it.";
		/// <summary>
		/// Uses {0} twice, so the single file-count argument fills both places.
		/// </summary>
		internal const string StripedFileCountMessage = "This backup archive was created with a striped file configuration using {0} files and going forward always requires {0} files";
		internal const string StripeOrderMessage = "Striped backup files must remain in the original order and this stripe file set is specified out of order.  Please change the order.";
		/// <summary>
		/// Takes two arguments in order: the files needed and then the files specified.
		/// </summary>
		internal const string IncorrectFileCountMessage = "An incorrect number of files were specified for this backup set.  Files needed: {0}, files specified: {1}.";
		/// <summary>
		/// Both stripe-file formats take the file number, printed after a literal '#'.
		/// </summary>
		internal const string StripeFileNotSpecifiedFormat = "Backup archive file #{0} for this stripped backup set was not specified.  Please locate each stripe file for this backup set and try again.";
		internal const string StripeFileDuplicateFormat = "Backup archive file #{0} was specified twice.  Please locate each stripe file for this backup set and try again.";
		/// <summary>
		/// Takes the operation GUID.
		/// </summary>
		internal const string AbortOperationFailedFormat = "Could not abort the operation with GUID: {0}";
		internal const string EncryptedRestoreFailedMessage = "Could not restore encrypted database; incorrect password or corrupted data.";
		/// <summary>
		/// Takes the user name.
		/// </summary>
		internal const string UserNotPrivilegedFormat = "User {0} is not privileged to perform this operation on this database.";
		internal const string RepositoryVersionInvalidMessage = "Management Service contacted, but the SQLsafe repository version is invalid.";
		internal const string OperationNotQueuedMessage = "This operation is not currently running or in the operation queue";
		/// <summary>
		/// Thrown by CompressedBlockStreamBase when the write block size is not a multiple of the
		/// sector size.
		/// </summary>
		internal const string WriteBlockSizeMessage = "Write block size is not a multiple of the disk volume sector size";
		internal const string PreVersion15ArchiveMessage = "This backup archive was created with a version of SQLsafe prior to 1.5.  Backup sets cannot be appended to this backup archive using this version of SQLsafe.";
		/// <summary>
		/// Takes the archive file name.
		/// </summary>
		internal const string PreVersion6InstantRestoreMessage = "The backup archive {0} was created with a version of SQLsafe prior to 6.0, and cannot be used for Instant Restore.";
		/// <summary>
		/// Takes the exception type name and its message.
		/// </summary>
		internal const string DeleteOldArchivesExceptionFormat = "DeleteOldArchives: Caught exception of type {0}, message = {1}";
		internal const string NoVirtualDeviceMessage = "No virtual device set available";
		/// <summary>
		/// Takes the management service host.
		/// </summary>
		internal const string ManagementServiceUnavailableFormat = "Management service not available on {0}; caching status events locally until management service is available";
		internal const string DuplicateArchiveNamesMessage = "Duplicate backup archive filenames have been specified.";
		internal const string BackupSetIndexMismatchMessage = "Backup set indexes do not match";
		internal const string ConfigInvalidMessage = "Config is invalid";
		internal const string RestorePolicyFullOnlyMessage = "Only full backups can be specified for Restore Policy operations.";
		/// <summary>
		/// Paired with MinimumBackupSetIndex below, which holds the same lower bound of 1.
		/// </summary>
		internal const string BackupSetIndexMinimumMessage = "The backup set index must be equal to or greater than 1.";
		internal const string DatabaseNameInvalidMessage = "Database name is invalid";
		internal const string BackupFileNameInvalidMessage = "Backup filename is invalid";
		internal const string InstantRestoreUnsupportedOsMessage = "Instant Restore is not supported on Windows 2000, Windows XP prior to SP2, or Windows 2003 prior to SP1.";
		/// <summary>
		/// Takes the backup set index, then the file name, which the text wraps in quotes.
		/// </summary>
		internal const string BackupSetMetadataMissingFormat = "Backup set {0} in file \"{1}\" does not contain backup set metadata.";
		/// <summary>
		/// Takes the file name and the archive version number.
		/// </summary>
		internal const string InstantRestoreVersionFormat = "The backup file \"{0}\" is a version {1} archive, which is not supported by InstantRestore.  Version 7.0 or later archives are required.";
		internal const string InstantRestoreDisableBlockedMessage = "SQLsafe Instant Restore cannot be disabled, while InstantRestore operations are executing.";
		/// <summary>
		/// Takes the file name, which the text wraps in quotes.
		/// </summary>
		internal const string ChecksumNotValidatedFormat = "The file \"{0}\" contains backup checksums, which cannot be validated by InstantRestore. Please rerun the operation using the NoChecksum option.";
		internal const string UsernameInvalidMessage = "Username is invalid, or the User (SQL) security model was not specified.";
		internal const string PasswordInvalidMessage = "Password is invalid, or the User (SQL) security model was not specified.";
		/// <summary>
		/// Configuration validation texts without placeholders, each reporting one invalid or
		/// missing setting.
		/// </summary>
		internal const string InvalidCompressionLevelMessage = "Invalid compression level";
		internal const string InvalidVirtualDeviceCountMessage = "Invalid number of virtual devices.";
		internal const string UndoFileRequiredMessage = "Undo file must be specified for standby recovery mode";
		internal const string DatabaseFileRequiredMessage = "At least one database file must be specified when BackupType is File";
		internal const string BackupServerNullMessage = "Backup server must not be null";
		internal const string InstanceNameEmptyMessage = "SQL server instance name cannot be empty";
		internal const string VirtualDeviceNameMessage = "Database name must be set before virtual device set name can be constructed";
		internal const string PasswordWithoutEncryptionMessage = "A password cannot be specified without specifying an encryption type.";
		internal const string TimestampFilenameEmptyMessage = "Cannot read timestamp because filename is empty.";
		/// <summary>
		/// Takes the directory path and then the failure detail.
		/// </summary>
		internal const string DirectoryCreateFailedFormat = "Directory {0} does not exist and cannot be created. {1}";
		/// <summary>
		/// Takes the database name.
		/// </summary>
		internal const string TruncateLogSuccessFormat = "Truncate log for database {0} completed successfully.";
		internal const string VirtualDeviceConfigFailedMessage = "Could not configure virtual device set.";
		internal const string DisconnectUsersUnsupportedMessage = "The disconnectusers option is not supported when restoring a database to a SQL Server 7.0 instance.";
		/// <summary>
		/// Takes the name of the unsupported feature.
		/// </summary>
		internal const string LiteUnsupportedFormat = "SQLsafe Lite does not support {0}.";
		internal const string NonDiskRestoreUnsupportedMessage = "Object restore from non-disk devices is not supported.";
		/// <summary>
		/// Takes the system database name.
		/// </summary>
		internal const string SystemDatabaseRestoreFormat = "Object restore to system database {0} not supported.";
		/// <summary>
		/// Both table formats take the schema and table name, joined by a literal dot.
		/// </summary>
		internal const string TableNotFoundFormat = "Table {0}.{1} not found in this backup set or this is not a user table.";
		internal const string TableMetadataIncompleteFormat = "Metadata for table {0}.{1} in this backup set is incomplete.  Column data is not available.";
		/// <summary>
		/// Takes three arguments: the new table name placed after "dbo.", the database, and the
		/// instance.
		/// </summary>
		internal const string TableAlreadyExistsFormat = "The table dbo.{0} already exists in the database {1} in the instance {2}.";
		internal const string NotObjectRecoverableMessage = "This backup set is not object recoverable.";
		/// <summary>
		/// Takes the SQL Server version text.
		/// </summary>
		internal const string ObjectRecoveryUnsupportedFormat = "Object recovery is not supported for SQL Server {0}.  This backup set is not object recoverable.";
		internal const string StripedObjectRecoveryMessage = "Striped backup archive files are not supported for an object-recoverable backup set.";
		internal const string FullBackupOnlyObjectRecoveryMessage = "Only Full backups are supported for an object-recoverable backup set.";
		internal const string NoUserTablesMessage = "No user tables exist in this database.  Object recovery is not possible with this backup set.";
		internal const string ObjectRecoveryMetadataErrorMessage = "A problem was encountered while collecting object recovery metadata.  Object recovery is not possible with this backup set.";
		/// <summary>
		/// Takes the database name.
		/// </summary>
		internal const string SystemDatabaseObjectRecoveryFormat = "Object recovery has been disabled for this backup set because the database {0} is a system database.";
		/// <summary>
		/// Takes four arguments: schema, table, column and column type. ClrUserDefinedTypeName can
		/// serve as the type text for CLR user-defined columns.
		/// </summary>
		internal const string UnsupportedColumnTypeFormat = "The table {0}.{1} is not recoverable from this backup set because the column {2} of type {3} is unsupported for object recovery.";
		internal const string ClrUserDefinedTypeName = "CLR User-Defined";
		/// <summary>
		/// Takes the column name.
		/// </summary>
		internal const string TimestampColumnWarningFormat = "Data values recovered for the column {0} will not match the original table because this column is a timestamp column.  Please consult the SQLsafe documentation for more details.";
		/// <summary>
		/// The 28 is literal text, and {0} is the column name.
		/// </summary>
		internal const string SqlVariantPrecisionFormat = "A numeric value in the SqlVariant column {0} has a precision of 28 or higher, and this value could not be recovered.  Please consult the SQLsafe documentation for more details.";
		internal const string BackupHistoryStatusFailedMessage = "Could not retrieve backup history, so could not send backup history status.  However, operation was still successful.  The exception follows.";
		/// <summary>
		/// Both formats take the database and then the instance.
		/// </summary>
		internal const string DatabaseNotFoundFormat = "Database {0} not found in SQL Server instance {1}.";
		internal const string DatabaseNotAccessibleInstanceFormat = "Database {0} in SQL Server instance {1} is not accessible.";
		/// <summary>
		/// Ends with a colon and a space, so the reason can be appended directly.
		/// </summary>
		internal const string BackupSkippedReasonPrefix = "The backup operation was skipped for the following reason: ";
		/// <summary>
		/// Takes the database name.
		/// </summary>
		internal const string SimpleRecoveryLogBackupMessage = "The database {0} has a recovery model of Simple so transaction log backups on this database are not supported by SQL Server.";
		internal const string SnapshotBackupMessage = "The database {0} is a database snapshot and cannot be backed up.";
		internal const string DatabaseNotAccessibleFormat = "The database {0} is not accessible.";
		internal const string ChecksumOptionsUnsupportedMessage = "Checksum error management options are not supported by the target SQL Server instance.";
		internal const string CopyOnlyUnsupportedMessage = "Copy-only backups are not supported by the target SQL Server instance.";
		internal const string PartialBackupUnsupportedMessage = "Read-write partial backups are not supported by the target SQL Server instance.";
		/// <summary>
		/// Takes the database name and its state.
		/// </summary>
		internal const string DatabaseStateFormat = "The database {0} is in the {1} state.";
		/// <summary>
		/// Takes the backup type name.
		/// </summary>
		internal const string MasterBackupUnsupportedFormat = "{0} backups of master database are not supported by SQL Server.";
		internal const string StripeMirrorCombineMessage = "Stripe files and mirror files cannot be combined in a backup operation.";
		internal const string StripedNonDiskMessage = "Striped backup archive files cannot be specified for a non-disk storage device.";
		internal const string MirrorNonDiskMessage = "Mirror backup archive files cannot be specified for a non-disk storage device.";
		/// <summary>
		/// Both formats take the file path and then the error message.
		/// </summary>
		internal const string MirrorWriteErrorFormat = "An error was encountered while writing to the mirror file {0}.  Error message: {1}";
		internal const string FileAccessErrorFormat = "An error was encountered while accessing file {0}.  Error message: {1}";
		internal const string MetadataSuspendedOtherThreadMessage = "Object recovery metadata collection was suspended on another thread.  Metadata collection will be suspend on this thread as well.";
		internal const string MetadataUnexpectedErrorMessage = "An unexpected problem has been encountered while collecting object recovery metadata.  Backup operation will continue normally but metadata collection will be suspended.  Detail of error follows.";
		internal const string LicenseRegistryWriteFailedMessage = "The backup service could not save licensing information to the registry.";
		internal const string VirtualDbPartialUnsupportedMessage = "Virtual Database map generation is not supported for partial backups.";
		internal const string VirtualDbFileUnsupportedMessage = "Virtual Database map generation is not supported for File backup types.";
		internal const string VirtualDbVersionUnsupportedMessage = "SQLsafe does not support Virtual Database map generation for this version of SQL Server.";
		/// <summary>
		/// Start and skip lines take the operation type, the database and the time. The skip line
		/// ends with a colon and a space so the reason can be appended.
		/// </summary>
		internal const string BackupStartedFormat = "{0} backup of database {1} started at {2}";
		/// <summary>
		/// Starts with a space, so it is appended directly after a start line, e.g. a started line
		/// followed by " using backup archive file X".
		/// </summary>
		internal const string BackupArchiveSuffixFormat = " using backup archive file {0}";
		internal const string BackupSkippedFormat = "{0} backup of database {1} skipped at {2} for the following reason: ";
		internal const string RestoreStartedFormat = "{0} restore of database {1} started at {2}";
		internal const string VerifyStartedFormat = "{0} verify of database {1} started at {2}";
		/// <summary>
		/// Takes the database name and the start time.
		/// </summary>
		internal const string InstantRestoreStartedFormat = "InstantRestore of database {0} started at {1}";
		/// <summary>
		/// Appended after a restore or verify start line. It takes the set index and the archive
		/// file.
		/// </summary>
		internal const string BackupSetSuffixFormat = " using backup set {0} in backup archive file {1}";
		/// <summary>
		/// Also starts with a space. The stripe file names are appended after it.
		/// </summary>
		internal const string StripedArchivesSuffix = " and striped backup archive files ";
		/// <summary>
		/// Takes five arguments: type, database, time, compression ratio and compressed size.
		/// </summary>
		internal const string BackupCompletedFormat = "{0} backup of database {1} completed successfully at {2} with a compression ratio of {3} and a compressed size of {4}";
		/// <summary>
		/// Restore and verify completion formats take the type, the database and the time.
		/// </summary>
		internal const string RestoreCompletedFormat = "{0} restore of database {1} completed successfully at {2}";
		internal const string VerifyCompletedFormat = "{0} verify of database {1} completed successfully at {2}";
		/// <summary>
		/// Takes the database name and the completion time.
		/// </summary>
		internal const string InstantRestoreCompletedFormat = "InstantRestore restore of database {0} completed successfully at {1}";
		/// <summary>
		/// Each failure format takes the database, the time and the cause.
		/// </summary>
		internal const string BackupFailedFormat = "Backup of database {0} failed at {1} due to {2}";
		internal const string VerifyFailedFormat = "Verify of database {0} failed at {1} due to {2}";
		internal const string RestoreFailedFormat = "Restore of database {0} failed at {1} due to {2}";
		internal const string InstantRestoreFailedFormat = "InstantRestore of database {0} failed at {1} due to {2}";
		/// <summary>
		/// Service start and stop formats take a timestamp.
		/// </summary>
		internal const string ServiceStartedFormat = "Service started at {0}";
		internal const string ServiceStoppedFormat = "Service stopped at {0}";
		internal const string ConfigChangePendingMessage = "Backup service configuration change is pending, and will be applied when service is idle.";
		internal const string BackupSetQuerySql = "                               \r\n\t            -- Query the MSDB tables\r\n\t            SELECT msdb.dbo.backupset.[name], \r\n\t\t            msdb.dbo.backupset.description, \r\n\t\t            msdb.dbo.backupset.[user_name], \r\n\t\t            software_major_version, \r\n\t\t            software_minor_version,\r\n\t\t            time_zone, \r\n\t\t            first_lsn, \r\n\t\t            last_lsn, \r\n\t\t            checkpoint_lsn, \r\n\t\t            database_backup_lsn,\r\n\t\t            backup_start_date,\r\n\t\t            backup_finish_date,\r\n\t\t            [type]\r\n\t            FROM msdb.dbo.backupset WITH (NOLOCK), msdb.dbo.backupmediafamily WITH (NOLOCK)\r\n\t            WHERE msdb.dbo.backupset.media_set_id = msdb.dbo.backupmediafamily.media_set_id\r\n\t\t            AND msdb.dbo.backupmediafamily.physical_device_name = @physical_device_name;\r\n            ";
		internal const string LatestBackupSetQuerySql = "-- Query the MSDB tables\r\n\t\t\tSELECT TOP 1 first_lsn, last_lsn, checkpoint_lsn, database_backup_lsn, backup_start_date, backup_finish_date, bs.media_set_id\r\n\t\t\tFROM msdb.dbo.backupset bs WITH (NOLOCK)\r\n\t\t\tINNER JOIN msdb.dbo.backupmediafamily bmf ON bs.media_set_id = bmf.media_set_id AND bmf.physical_device_name = @physical_device_name\r\n\t\t\tWHERE bs.type = @type\r\n\t\t\tORDER BY backup_start_date DESC\r\n\t\t\tOPTION (MAXDOP 1)";
		internal const string BackupSetByUuidQuerySql = "-- Query the MSDB tables\r\n\t\t\tSELECT first_lsn, last_lsn, checkpoint_lsn, database_backup_lsn, backup_start_date, backup_finish_date, bs.media_set_id\r\n\t\t\tFROM msdb.dbo.backupset bs WITH (NOLOCK)\r\n\t\t\tWHERE bs.backup_set_uuid = @backup_set_uuid;";
		internal const string UpdateMediaSetByDeviceSql = "UPDATE msdb.dbo.backupmediaset \r\n\t\t\t\tSET software_name = @software_name, name = @name, description = @description\r\n                WHERE media_set_id = (SELECT media_set_id FROM msdb.dbo.backupmediafamily WITH (NOLOCK) WHERE physical_device_name = @physical_device_name);";
		internal const string UpdateMediaSetByIdSql = "UPDATE msdb.dbo.backupmediaset \r\n\t\t\t\tSET software_name = @software_name, name = @name, description = @description\r\n                WHERE media_set_id = @media_set_id;";
		internal const string UpdateMediaFamilyNamesSql = "UPDATE msdb.dbo.backupmediafamily \r\n\t\t\t\tSET logical_device_name = @new_logical_name, physical_device_name = @new_physical_name\r\n\t\t\t\tWHERE physical_device_name = @old_physical_name AND family_sequence_number = @seq";
		/// <summary>
		/// The C# '\\' becomes a single backslash in the SQL, so every forward slash in
		/// physical_device_name turns into a backslash. For example, 'D:/b/x.bak' becomes
		/// 'D:\b\x.bak'.
		/// </summary>
		internal const string UpdateMediaFamilyPathSql = "UPDATE msdb.dbo.backupmediafamily \r\n\t\t\t\tSET logical_device_name = @new_logical_name, physical_device_name = REPLACE(physical_device_name, '/', '\\')\r\n\t\t\t\tWHERE media_set_id = @media_set_id";
		internal const string UpdateMediaFamilyLogicalSql = "UPDATE msdb.dbo.backupmediafamily \r\n\t\t\t\tSET logical_device_name = @new_logical_name\r\n\t\t\t\tWHERE media_set_id = @media_set_id";
		/// <summary>
		/// Begins with a newline so the prompt starts on a fresh console line. It takes the file
		/// name.
		/// </summary>
		internal const string OverwriteFilePromptFormat = "\nA file already exists with the name {0}.  Overwrite this file (Y/N)?";
		internal const string ConversionCancelledMessage = "Conversion cancelled.";
		/// <summary>
		/// The lowest valid backup set index, which means indexes count from 1.
		/// </summary>
		internal const int MinimumBackupSetIndex = 1;
		/// <summary>
		/// 64 KB, i.e. 65536 bytes when multiplied by 1024.
		/// </summary>
		internal const int DefaultBufferSizeKb = 64;
		/// <summary>
		/// 300 seconds, i.e. five minutes between progress reports.
		/// </summary>
		internal const int ProgressIntervalSeconds = 300;
		/// <summary>
		/// The three object-recovery name formats share the same prefix. The first also adds the
		/// temporary file extension.
		/// </summary>
		internal const string TempObjectRecoveryFileFormat = "olr_{0}.tmp";
		internal const string ObjectRecoveryNameFormat = "olr_{0}";
		internal const string ObjectRecoveryDbNameFormat = "olr_{0}";

		internal static string ProductVersionString = "Melretro SQLsafe " + Assembly.GetExecutingAssembly().GetName().Version;

		/// <summary>
		/// Five system database names, written in lower case.
		/// </summary>
		internal static string[] SystemDatabaseNames = new string[] { "master", "msdb", "model", "tempdb", "distribution" };

		/// <summary>
		/// Static rather than const because of Environment.NewLine. {0:x} prints the COM error code
		/// in lowercase hex, e.g. 255 becomes "ff", and {1} is the instance name.
		/// </summary>
		internal static string VdiInitErrorMessage = "Could not initialize virtual device set.  (COM error code {0:x})" + Environment.NewLine
			+ "This is most likely due to a security problem; make sure that the SQLsafe Backup Agent service user has sysadmin privileges on the SQL Server instance {1}.";

		/// <summary>
		/// Takes the COM error code in hex. The lines after it give numbered re-registration steps,
		/// each indented with a tab.
		/// </summary>
		internal static string VdiComRegistrationHelp = "Could not initialize virtual device set.  (COM error code {0:x})" + Environment.NewLine
			+ "This is most likely occurring because the SQL VDI COM objects have been unregistered. To rectify this issue:" + Environment.NewLine
			+ "\t 1. Find the file sqlvdi.dll in your SQL Server installation." + Environment.NewLine
			+ "\t 2. Open a command-line window in this directory." + Environment.NewLine
			+ "\t 3. Execute the following command:  regsvr32 sqlvdi.dll" + Environment.NewLine
			+ "The SQL VDI COM objects will now be registered, and the operation can be tried again.";

		/// <summary>
		/// Takes the file name and the reason, which appears on the next line.
		/// </summary>
		internal static string FileDeleteFailedFormat = "Failed to delete file {0}." + Environment.NewLine + "Reason:{1}";

		/// <summary>
		/// Takes the directory and the reason.
		/// </summary>
		internal static string FileListRetrieveFailedFormat = "Could not retrieved list of files to delete in {0}." + Environment.NewLine + "Reason: {1}";

		/// <summary>
		/// Takes the file name and the reason.
		/// </summary>
		internal static string TimestampReadFailedFormat = "Could not read timestamp from filename {0}." + Environment.NewLine + "Reason:{1}";

		/// <summary>
		/// Takes six arguments: source schema, table, new table name, database, record count, and
		/// seconds formatted with {5:F3}. For example, 1.23456 prints as "1.235".
		/// </summary>
		internal static string TableRestoredFormat = "Table {0}.{1} was successfully restored to new object dbo.{2} in database {3}." + Environment.NewLine
			+ "{4} records were recovered in {5:F3} seconds.";

		/// <summary>
		/// Marked readonly, so it cannot be reassigned, unlike the other static strings. {0}
		/// receives the verify result text on the following line.
		/// </summary>
		internal static readonly string VerifyFailedDetailFormat = "VERIFY BACKUP failed for this backup.  The integrity of this backup has not been verified.  Result of the verify operation: " + Environment.NewLine + "{0}";
	}
}
