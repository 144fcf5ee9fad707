using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// A backup set as <see cref="RestoreChainEnumerator{T}"/> sees it: its type, archive file,
	/// time and log sequence numbers.
	/// </summary>
	public interface ILsnInfo
	{
		BackupType BackupType { get; }

		/// <summary>Archive file holding the backup set.</summary>
		string Filename { get; }

		/// <summary>When the backup set was taken.</summary>
		DateTime Timestamp { get; }

		decimal FirstLsn { get; }

		decimal LastLsn { get; }

		decimal CheckpointLsn { get; }

		decimal DatabaseBackupLsn { get; }
	}
}
