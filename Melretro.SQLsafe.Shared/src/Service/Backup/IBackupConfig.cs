namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Settings of a backup that depend on the agent version (see
	/// OperationConfig.FixupCompatibleSettings).
	/// </summary>
	public interface IBackupConfig
	{
		CompressionLevel CompressionLevel { get; set; }

		EncryptionType EncryptionType { get; set; }

		int NumberOfVirtualDevices { get; set; }
	}
}
