using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>A backup set to restore: its archive files, type, key and database files.</summary>
	public interface IMediaSetInfo
	{
		/// <summary>Position of the backup set in its archive.</summary>
		int BackupSetIndex { get; }

		/// <summary>Main archive file.</summary>
		string BackupFilename { get; }

		/// <summary>Further files of the stripe set.</summary>
		List<string> StripedBackupFiles { get; }

		BackupType BackupType { get; }

		/// <summary>Password of an encrypted archive.</summary>
		string EncryptionPrivateKey { get; }

		long BackupSizeKB { get; }

		List<DatabaseFile> DatabaseFiles { get; }
	}
}
