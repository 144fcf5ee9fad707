/*
 * Builds a background log writer for a backup operation and sets its starting compression level,
 * recording it as both the current and last level with a fresh write status.
 */
using Backup;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace BackupTasks
{
	internal sealed partial class BackgroundLogWriter
	{
		internal static BackgroundLogWriter Create(CompressionLevel compressionLevel, BackupOperation backupOperation)
		{
			return new BackgroundLogWriter(compressionLevel, backupOperation);
		}

		/// <summary>
		/// Sets the compression level the backup starts with.
		/// </summary>
		private void SetInitialCompressionLevel(CompressionLevel compressionLevel)
		{
			// Sets all three fields as one step under syncRoot.
			lock (syncRoot)
			{
				currentCompressionLevel = compressionLevel;
				lastCompressionLevel = compressionLevel;
				status = new WriteStatus(compressionLevel);
			}
		}
	}
}
