using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Devices
{
	/// <summary>
	/// What the engines of an operation's devices ask of its configuration beside the settings
	/// themselves: the values the archive's cipher mode is chosen by, and the buffer sizes of its
	/// blocks.
	/// </summary>
	internal sealed partial class OperationContext
	{
		/// <summary>
		/// The byte the archive's cipher mode takes beside its encryption type and archive version:
		/// the backup set's index in its archive, as the backup passes it.
		/// </summary>
		internal byte GetBackupSetIndex()
		{
			return (byte)engineConfig.BackupSetIndex;
		}

		/// <summary>The SQL Server version of the operation, passed with the cipher mode's context.</summary>
		internal object GetSqlServerVersion(string context)
		{
			return engineConfig.SqlServerVersionMajor;
		}

		/// <summary>
		/// The largest buffer one block of the operation's data needs (header, footer and the
		/// largest stored form of one transfer, with the cipher's padding), in whole 4 KB sectors,
		/// so that archive reads of this size stay aligned.
		/// </summary>
		internal int GetMaxOutputBufferSize()
		{
			int size = VirtualDisks.CompressionEngine.CalculateOutputBufferSize(
				BackupArchiveScribe.GetCompressedBlockHeaderSize(engineConfig.BackupSetAssemblyVersion),
				BackupArchiveScribe.GetCompressedBlockFooterSize(engineConfig.BackupSetAssemblyVersion),
				engineConfig.VdiMaxTransferSize, engineConfig.CompressionLevel, 32);
			return (size + 4095) / 4096 * 4096;
		}
	}
}
