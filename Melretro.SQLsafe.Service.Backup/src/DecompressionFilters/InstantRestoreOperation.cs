namespace DecompressionFilters {
	internal sealed partial class InstantRestoreOperation : BackupTasks.EngineOperation {
		private Melretro.SQLsafe.Shared.Service.Backup.InstantRestoreOperationConfig instantRestoreConfig;
		/// <summary>
		/// The base constructor has already run when the type check throws. No DeviceSet or Context
		/// is created here.
		/// </summary>
		internal InstantRestoreOperation(Melretro.SQLsafe.Shared.Service.EngineOperationConfig engineConfig) : base(engineConfig) {
			instantRestoreConfig = engineConfig.OperationConfig as Melretro.SQLsafe.Shared.Service.Backup.InstantRestoreOperationConfig;
			if(instantRestoreConfig == null) {
				throw new System.ArgumentException("Operation config is not valid for an instant restore operation.");
			}
			// RestoreGuid is kept if the caller set one; otherwise a new one is written into
			// engineConfig.
			if(engineConfig.RestoreGuid == System.Guid.Empty) {
				engineConfig.RestoreGuid = System.Guid.NewGuid();
			}
		}
	}
}
