using System;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// How often an alert is sent for a status. Stored in the repository's policy alert statuses
	/// as notify_limit: NULL for Once, 1 for NoLimit.
	/// </summary>
	public enum NotificationFrequency
	{
		NoNotification = Never,
		Never = 0,
		FirstOccurance = Once,
		/// <summary>Only on the first occurrence of the status.</summary>
		Once = 1,
		Always = NoLimit,
		/// <summary>On every occurrence of the status.</summary>
		NoLimit = 2,
		EveryOccurance = NoLimit,
		/// <summary>At most once a day.</summary>
		Daily = 3
	}

	/// <summary>
	/// Which databases of an instance a backup policy covers. Stored as an int in the repository
	/// (backup_mode, mode).
	/// </summary>
	public enum DatabaseBackupMode
	{
		AllDatabases = 0,
		All = AllDatabases,
		/// <summary>All databases but the ones marked excluded.</summary>
		AllDatabasesExcept = 1,
		OnlyAllUser = AllUserDatabases,
		AllUserDatabases = 2,
		NonSystem = AllUserDatabases,
		AllSystemDatabases = 3,
		OnlyAllSystem = AllSystemDatabases,
		SystemOnly = AllSystemDatabases,
		SelectedDatabases = SpecifiedList,
		SpecifiedList = 4,
		SpecificDatabases = SpecifiedList,
		SingleDatabase = 5,
		/// <summary>The instance as a whole (log shipping and restore policies).</summary>
		Instance = 6
	}
}
