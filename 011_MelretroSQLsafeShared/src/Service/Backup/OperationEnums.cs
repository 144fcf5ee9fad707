using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Kind of operation run by the backup agent. Stored as an int in the repository
	/// (operation_type) and in the high bits of a statistic type ((operation &lt;&lt; 4) + backup type).
	/// </summary>
	public enum OperationType
	{
		Backup = 1,
		BACKUP = Backup,
		Restore = 2,
		Verify = 3,
		/// <summary>Restore that brings the database online before all data is copied.</summary>
		InstantRestore = 4,
		/// <summary>Instant restore as the status list names it (its second phase is "Online").</summary>
		IMPORT = InstantRestore,
		ObjectRestore = 5,
		/// <summary>Deleting old archives.</summary>
		Erase = 6,
		Archive = 7
	}

	/// <summary>
	/// Kind of backup. Stored as a byte in archives and as an int in the repository
	/// (backup_type, low 4 bits of a statistic type).
	/// </summary>
	public enum BackupType
	{
		Unknown = 0,
		Full = 1,
		Database = Full,
		FULL = Full,
		Differential = 2,
		DatabaseDifferential = Differential,
		Diff = Differential,
		DIFFERENTIAL = Differential,
		Log = 3,
		TransactionLog = Log,
		LogBackup = Log,
		TLOG = Log,
		SafeLog = Log,
		File = 4,
		Files = File,
		FileOrFilegroup = File,
		FILE = File
	}

	/// <summary>Where an archive is stored.</summary>
	public enum StorageDevice
	{
		/// <summary>A disk file (local or UNC path).</summary>
		File = 0,
		Disk = File,
		/// <summary>A tape storage provider (TSM).</summary>
		Tape = 1,
		TSM = Tape,
		/// <summary>A backup server holds the archive.</summary>
		SQLsafeServer = 2,
		ClassicServer = SQLsafeServer
	}

	/// <summary>Tape storage provider used when <see cref="StorageDevice"/> is Tape.</summary>
	public enum StorageDeviceProvider
	{
		Unknown = 0,
		TSM = 1,
		SqlSafeTSM = TSM,
		DiA = 2,
		Native = 3
	}

	/// <summary>How the agent logs on to SQL Server.</summary>
	public enum SecurityModel
	{
		/// <summary>Windows (trusted) authentication.</summary>
		Integrated = 0,
		/// <summary>SQL Server login with user name and password.</summary>
		User = 1,
		Sql = User,
		SQLServer = User,
		SQLSecurity = User,
		Standard = User,
		/// <summary>Instance security mode that accepts both logins.</summary>
		Mixed = 2
	}

	/// <summary>State a restore leaves the database in.</summary>
	public enum RecoveryMode
	{
		/// <summary>Not set; no recovery option is sent.</summary>
		Unknown = 0,
		Recovery = 1,
		RecoveryModeRecovered = Recovery,
		NoRecovery = 2,
		/// <summary>Accessible but read-only between log restores.</summary>
		Standby = 3,
		ReadOnly = Standby
	}

	/// <summary>
	/// Unit of the age after which old archives are deleted. The values are the positions in
	/// the console's timeframe list (Minutes, Hours, Days, Weeks, Months).
	/// </summary>
	public enum DeleteArchiveTimeframe
	{
		Minutes = 0,
		Hours = 1,
		Days = 2,
		Weeks = 3,
		Months = 4
	}

	/// <summary>Conditions under which the agent may skip a backup.</summary>
	[Flags]
	public enum SkipOperationConditionsEnum
	{
		None = 0,
		All = ~0
	}

	/// <summary>Kind of database file.</summary>
	public enum DatabaseFileType
	{
		Unknown = 0,
		Data = 1,
		DataFile = Data,
		Log = 2,
		LogFile = Log,
		FullTextCatalog = 3,
		FullText = FullTextCatalog,
		Filestream = 4
	}

	/// <summary>SQL Server major version (the major number of the server version).</summary>
	public enum SqlServerVersionMajor
	{
		Sql7 = 7,
		Sql2000 = 8,
		Sql2005 = 9,
		Sql2008 = 10
	}

	/// <summary>State of a SQL Server instance as reported in a start status.</summary>
	public enum SqlServerState
	{
		Unknown = 0
	}

	/// <summary>State of a database as reported in a start status.</summary>
	public enum DatabaseState
	{
		Unknown = 0
	}

	/// <summary>Result of <see cref="IBackupRemotable.TestFileAccess"/>.</summary>
	public enum TestFileAccessResult
	{
		Success = 0,
		FailedFileNotFound = 1,
		FileNotFound = FailedFileNotFound,
		FileNotSpecified = 2,
		FailedInvalidCredentials = 3,
		UnauthorizedAccess = FailedInvalidCredentials,
		SecurityError = 4,
		FailedPathTooLong = 5,
		PathTooLong = FailedPathTooLong,
		UncMacrosNotSupported = 6,
		FileInUse = 7,
		FailedIsDirectory = 8,
		FailedUnknown = 9
	}
}
