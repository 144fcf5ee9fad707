using System;

namespace Devices {
	internal sealed partial class RestoreOperation {
		internal override string GetOperationType() {
			return "Restore";
		}

		internal override BackupTasks.EngineOperation CloneOperation() {
			return new RestoreOperation(EngineConfig);
		}

		/// <summary>
		/// The restore data path feeds SQL Server's virtual device set, a COM object on Windows; no
		/// COM object may be created here, so the operation ends with this error.
		/// </summary>
		internal override void RunOperation() {
			throw new NotSupportedException("The restore data path (SQL Server virtual device interface) is not available on this platform.");
		}
	}
}
