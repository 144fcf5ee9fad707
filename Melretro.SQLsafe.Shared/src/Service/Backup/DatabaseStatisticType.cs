// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Kind of statistic the repository keeps per database: (<see cref="OperationType"/> &lt;&lt; 4) +
	/// <see cref="BackupType"/>, as stored in the repository's stat_type columns.
	/// </summary>
	public enum DatabaseStatisticType
	{
		FullBackup = ((int)OperationType.Backup << 4) + (int)BackupType.Full,
		DifferentialBackup = DiffBackup,
		DiffBackup = ((int)OperationType.Backup << 4) + (int)BackupType.Differential,
		LogBackup = ((int)OperationType.Backup << 4) + (int)BackupType.Log,
		TransactionLogBackup = LogBackup,
		FullRestore = ((int)OperationType.Restore << 4) + (int)BackupType.Full,
		DifferentialRestore = ((int)OperationType.Restore << 4) + (int)BackupType.Differential,
		LogRestore = ((int)OperationType.Restore << 4) + (int)BackupType.Log,
		/// <summary>Log shipping: the secondary's first full restore (its archive is fetched first).</summary>
		RestoreInitializationDownload = FullRestore,
		/// <summary>Log shipping: the secondary is prepared for its first restore.</summary>
		RestoreInitializationPrepare = ((int)OperationType.Restore << 4) + 5,
		/// <summary>Log shipping: log backups replayed on the secondary.</summary>
		RestoreReplay = LogRestore,
		/// <summary>Restore policy: the last restore that failed.</summary>
		LastRestoreError = ((int)OperationType.Restore << 4) + 15
	}
}
