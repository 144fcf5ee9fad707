using System;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Kind of operation run by the backup agent. Stored as an int in the repository
	/// (operation_type) and in the high bits of a statistic type ((operation &lt;&lt; 4) + backup type).
	/// </summary>
	public enum OperationType
	{
		BACKUP = Backup,
		Backup = 1,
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
		Database = Full,
		FULL = Full,
		Full = 1,
		DatabaseDifferential = Differential,
		Differential = 2,
		Diff = Differential,
		DIFFERENTIAL = Differential,
		Log = 3,
		TransactionLog = Log,
		LogBackup = Log,
		TLOG = Log,
		SafeLog = Log,
		Files = File,
		File = 4,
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
		SqlSafeTSM = TSM,
		TSM = 1,
		DiA = 2,
		Native = 3
	}

	/// <summary>How the agent logs on to SQL Server.</summary>
	public enum SecurityModel
	{
		/// <summary>Windows (trusted) authentication.</summary>
		Integrated = 0,
		Sql = User,
		SQLServer = User,
		/// <summary>SQL Server login with user name and password.</summary>
		User = 1,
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
		RecoveryModeRecovered = Recovery,
		Recovery = 1,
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
		FileNotFound = FailedFileNotFound,
		FailedFileNotFound = 1,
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
