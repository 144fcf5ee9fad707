/*
 * Holds one database's latest backup, failure and log-restore times and file names, along with an
 * hour offset from UTC. The two lookup methods return the success or failure time for a given
 * backup type. GetNonLocalTimeString shifts a time by the stored offset and labels it with that
 * offset. The filename setters store an empty string in place of null.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// holds database backup status information
	/// </summary>
	public class DatabaseBackupInfo
	{
		private int backupIndex;
		private DateTime lastFullTime;
		/// <summary>
		/// The three filename fields stay null until their setter runs; after that they always hold
		/// a string and are never null.
		/// </summary>
		private string lastFullFilename;
		private DateTime lastDiffTime;
		private DateTime lastLogTime;
		private string lastLogFilename;
		private DateTime lastFullFailure;
		private DateTime lastDiffFailure;
		private DateTime lastLogFailure;
		/// <summary>
		/// Whole hours added to a time by GetNonLocalTimeString; the value may be negative.
		/// </summary>
		private int utcOffset;
		private DateTime lastLogRestoreTime;
		private DateTime lastLogRestoreOperation;
		private string lastLogRestoreFilename;
		private DateTime lastRestoreFailure;

		public int DatabaseId
		{
			get { return backupIndex; }
			set { backupIndex = value; }
		}

		public DateTime LastFullBackup
		{
			get { return lastFullTime; }
			set { lastFullTime = value; }
		}

		public string LastFullBackupFilename
		{
			get { return lastFullFilename; }
			set { lastFullFilename = value == null ? "" : value; }
		}

		public DateTime LastDiffBackup
		{
			get { return lastDiffTime; }
			set { lastDiffTime = value; }
		}

		public DateTime LastLogBackup
		{
			get { return lastLogTime; }
			set { lastLogTime = value; }
		}

		public string LastLogBackupFilename
		{
			get { return lastLogFilename; }
			set { lastLogFilename = value == null ? "" : value; }
		}

		public DateTime LastFullFailure
		{
			get { return lastFullFailure; }
			set { lastFullFailure = value; }
		}

		public DateTime LastDiffFailure
		{
			get { return lastDiffFailure; }
			set { lastDiffFailure = value; }
		}

		public DateTime LastLogFailure
		{
			get { return lastLogFailure; }
			set { lastLogFailure = value; }
		}

		public int UtcOffset
		{
			get { return utcOffset; }
			set { utcOffset = value; }
		}

		public DateTime LastLogRestore
		{
			get { return lastLogRestoreTime; }
			set { lastLogRestoreTime = value; }
		}

		public DateTime LastLogRestoreOperation
		{
			get { return lastLogRestoreOperation; }
			set { lastLogRestoreOperation = value; }
		}

		public string LastLogRestoreFilename
		{
			get { return lastLogRestoreFilename; }
			set { lastLogRestoreFilename = value == null ? "" : value; }
		}

		public DateTime LastRestoreFailure
		{
			get { return lastRestoreFailure; }
			set { lastRestoreFailure = value; }
		}

		/// <summary>
		/// Returns the failure time for Full, Differential or Log; any other BackupType value
		/// throws InvalidOperationException.
		/// </summary>
		public DateTime GetFailedBackupTime(Service.Backup.BackupType backupType)
		{
			switch (backupType)
			{
				case Service.Backup.BackupType.Full:
					return LastFullFailure;
				case Service.Backup.BackupType.Differential:
					return LastDiffFailure;
				case Service.Backup.BackupType.Log:
					return LastLogFailure;
				default:
					throw new InvalidOperationException(string.Format("Backup {0} type unknown", backupType));
			}
		}

		/// <summary>
		/// Uses the same mapping and the same exception as GetFailedBackupTime, but returns success
		/// times.
		/// </summary>
		public DateTime GetSuccessBackupTime(Service.Backup.BackupType backupType)
		{
			switch (backupType)
			{
				case Service.Backup.BackupType.Full:
					return LastFullBackup;
				case Service.Backup.BackupType.Differential:
					return LastDiffBackup;
				case Service.Backup.BackupType.Log:
					return LastLogBackup;
				default:
					throw new InvalidOperationException(string.Format("Backup {0} type unknown", backupType));
			}
		}

		public string GetNonLocalTimeString(DateTime time)
		{
			// The three-section format is chosen by the sign of the offset: 5 gives the time plus
			// five hours with (GMT+5), -3 gives the time minus three hours with (GMT-3) because
			// the section text supplies the sign, and 0 gives (GMT).
			return string.Format("{0} ({1:'GMT+'0;'GMT-'0;GMT})", time.AddHours(utcOffset), utcOffset);
		}
	}
}
