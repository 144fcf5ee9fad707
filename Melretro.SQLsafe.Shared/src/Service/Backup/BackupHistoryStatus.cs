/*
 * Holds one backup set's history as plain values on an OperationStatus subclass. Every property
 * reads and writes its own field with no checks or derived values, so nulls and defaults stay as
 * set. An unset Guid stays Guid.Empty and an unset DateTime stays DateTime.MinValue. The class is
 * marked serializable, and the binary formatter keys data by these private field names, so
 * renaming a field changes what deserializes.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Backup history entry of a backup set, written to the repository's backup set history.
	/// </summary>
	[Serializable]
	public class BackupHistoryStatus : OperationStatus
	{
		private Guid backupSetGuid;
		private string backupSetName;
		private string backupSetDescription;
		private string username;
		/// <summary>
		/// Each part is a byte, so it ranges 0-255; version 7.0 is stored as 7 and 0.
		/// </summary>
		private byte softwareMajorVersion;
		private byte softwareMinorVersion;
		/// <summary>
		/// A short, unlike EndOperationStatus's int offset, so assigning that value here needs an
		/// explicit cast.
		/// </summary>
		private short utcOffset;
		/// <summary>
		/// Decimal holds a whole log sequence number of up to 25 digits, which would overflow a
		/// long (at most 19 digits).
		/// </summary>
		private decimal firstLsn;
		private decimal lastLsn;
		private decimal checkpointLsn;
		private decimal databaseBackupLsn;
		/// <summary>
		/// Both dates are stored as given, with no time zone conversion; UtcOffset travels
		/// separately.
		/// </summary>
		private DateTime backupStartDate;
		private DateTime backupFinishDate;
		private char type;
		private string storageIdentifier;

		public Guid BackupSetGuid
		{
			get { return backupSetGuid; }
			set { backupSetGuid = value; }
		}

		public string BackupSetName
		{
			get { return backupSetName; }
			set { backupSetName = value; }
		}

		public string BackupSetDescription
		{
			get { return backupSetDescription; }
			set { backupSetDescription = value; }
		}

		public string Username
		{
			get { return username; }
			set { username = value; }
		}

		public byte SoftwareMajorVersion
		{
			get { return softwareMajorVersion; }
			set { softwareMajorVersion = value; }
		}

		public byte SoftwareMinorVersion
		{
			get { return softwareMinorVersion; }
			set { softwareMinorVersion = value; }
		}

		public short UtcOffset
		{
			get { return utcOffset; }
			set { utcOffset = value; }
		}

		public decimal FirstLsn
		{
			get { return firstLsn; }
			set { firstLsn = value; }
		}

		public decimal LastLsn
		{
			get { return lastLsn; }
			set { lastLsn = value; }
		}

		public decimal CheckpointLsn
		{
			get { return checkpointLsn; }
			set { checkpointLsn = value; }
		}

		public decimal DatabaseBackupLsn
		{
			get { return databaseBackupLsn; }
			set { databaseBackupLsn = value; }
		}

		public DateTime BackupStartDate
		{
			get { return backupStartDate; }
			set { backupStartDate = value; }
		}

		public DateTime BackupFinishDate
		{
			get { return backupFinishDate; }
			set { backupFinishDate = value; }
		}

		/// <summary>Backup set type as msdb writes it (D database, I differential, L log, F file).</summary>
		public char Type
		{
			get { return type; }
			set { type = value; }
		}

		public string StorageIdentifier
		{
			get { return storageIdentifier; }
			set { storageIdentifier = value; }
		}
	}
}
