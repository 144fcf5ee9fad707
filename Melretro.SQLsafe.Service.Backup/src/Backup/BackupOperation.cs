/*
 * Sets up a backup engine operation after the base constructor has run. The config must be a
 * BackupOperationConfig or an ArgumentException is thrown. It then creates the device set,
 * operation context and log writer, tunes the cache size and fills in a missing backup set GUID.
 */
namespace Backup {
	internal sealed partial class BackupOperation : BackupTasks.EngineOperation {
		private readonly Melretro.SQLsafe.Shared.Service.Backup.BackupOperationConfig backupConfig;
		private readonly Melretro.SQLsafe.Shared.Sync<long> processedBytes;
		private Melretro.SQLsafe.IO.VrContentMapper contentMapper;
		private volatile bool contentMapped;
		private readonly BackupTasks.BackgroundLogWriter logWriter;
		internal BackupOperation(Melretro.SQLsafe.Shared.Service.EngineOperationConfig engineConfig) : base(engineConfig) {
			this.processedBytes = (Melretro.SQLsafe.Shared.Sync<long>)0L;
			backupConfig = engineConfig.OperationConfig as Melretro.SQLsafe.Shared.Service.Backup.BackupOperationConfig;
			if(backupConfig == null) {
				throw new System.ArgumentException("Operation config is not valid for a backup operation.");
			}
			DeviceSet = new Devices.VolumeProvider();
			Context = new Devices.OperationContext(this);
			logWriter = BackupTasks.BackgroundLogWriter.Create(engineConfig.CompressionLevel, this);
			// The count passed is the primary file plus every stripe, so two stripes give 3.
			// CacheSize goes by ref and may be changed here.
			ArchiveWriter.AdjustCacheSize(ref CacheSize, engineConfig.ServiceConfig.BackupCacheCount, backupConfig.StripedBackupFiles.Count + 1);
			if(engineConfig.BackupSetGuid == System.Guid.Empty) {
				engineConfig.BackupSetGuid = System.Guid.NewGuid();
			}
		}
	}
}
