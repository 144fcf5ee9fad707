/*
 * Builds a restore operation after the base constructor has run. The config must be a
 * RestoreOperationConfig or an ArgumentException is thrown. Then the device set and context are
 * created, and a missing restore GUID is generated and stored in the shared config.
 */
namespace Devices {
	internal sealed partial class RestoreOperation : BackupTasks.EngineOperation {
		private readonly Melretro.SQLsafe.Shared.Service.Backup.RestoreOperationConfig restoreConfig;
		internal RestoreOperation(Melretro.SQLsafe.Shared.Service.EngineOperationConfig engineConfig) : base(engineConfig) {
			restoreConfig = engineConfig.OperationConfig as Melretro.SQLsafe.Shared.Service.Backup.RestoreOperationConfig;
			if(restoreConfig == null) {
				throw new System.ArgumentException("Operation config is not valid for a restore operation.");
			}
			DeviceSet = new Devices.VolumeProvider();
			Context = new Devices.OperationContext(this);
			if(engineConfig.RestoreGuid == System.Guid.Empty) {
				engineConfig.RestoreGuid = System.Guid.NewGuid();
			}
		}
	}
}
