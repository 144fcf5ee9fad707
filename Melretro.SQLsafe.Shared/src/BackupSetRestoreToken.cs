/*
 * Bundles what a restore needs to locate one backup set into a serializable value whose fields are
 * all set once, in the constructor. The four LSN decimals are gathered into one LsnInfo. The
 * FirstLsn, LastLsn, CheckpointLsn and DatabaseBackupLsn properties read back through that object
 * to satisfy ILsnInfo, so code working through the interface sees the same values the LsnInfo
 * property exposes.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// What a restore needs to find one backup set: its archive file(s), index, type, encryption
	/// (with the password) and log sequence numbers.
	/// </summary>
	[Serializable]
	public class BackupSetRestoreToken : ILsnInfo
	{
		private readonly string filename;
		private readonly int backupSetIndex;
		private readonly DateTime timestamp;
		private readonly BackupType backupType;
		private readonly EncryptionType encryptionType;
		private readonly string password;
		/// <summary>
		/// This is the only place the LSNs are held; there are no separate decimal fields, so the
		/// four LSN properties and LsnInfo always read the same values.
		/// </summary>
		private readonly LsnInfo lsnInfo;

		public BackupSetRestoreToken(string filename, int backupSetIndex, DateTime timestamp, BackupType backupType,
			EncryptionType encryptionType, string password, decimal firstLsn, decimal lastLsn,
			decimal checkpointLsn, decimal databaseBackupLsn)
		{
			this.filename = filename;
			this.backupSetIndex = backupSetIndex;
			this.timestamp = timestamp;
			this.backupType = backupType;
			this.encryptionType = encryptionType;
			this.password = password;
			this.lsnInfo = new LsnInfo(firstLsn, lastLsn, checkpointLsn, databaseBackupLsn);
		}

		/// <summary>Archive file name(s); several files are joined by a delimiter.</summary>
		public string Filename
		{
			get { return filename; }
		}

		public int BackupSetIndex
		{
			get { return backupSetIndex; }
		}

		public DateTime Timestamp
		{
			get { return timestamp; }
		}

		public BackupType BackupType
		{
			get { return backupType; }
		}

		public EncryptionType EncryptionType
		{
			get { return encryptionType; }
		}

		/// <summary>
		/// The password is returned exactly as it was passed to the constructor; the token does no
		/// encryption of its own.
		/// </summary>
		public string Password
		{
			get { return password; }
		}

		public LsnInfo LsnInfo
		{
			get { return lsnInfo; }
		}

		public decimal FirstLsn
		{
			get { return lsnInfo.FirstLsn; }
		}

		public decimal LastLsn
		{
			get { return lsnInfo.LastLsn; }
		}

		public decimal CheckpointLsn
		{
			get { return lsnInfo.CheckpointLsn; }
		}

		public decimal DatabaseBackupLsn
		{
			get { return lsnInfo.DatabaseBackupLsn; }
		}
	}
}
