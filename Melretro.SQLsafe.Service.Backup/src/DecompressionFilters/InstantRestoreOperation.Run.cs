using System;

namespace DecompressionFilters {
	internal sealed partial class InstantRestoreOperation {
		internal override string GetOperationType() {
			return "InstantRestore";
		}

		internal override BackupTasks.EngineOperation CloneOperation() {
			return new InstantRestoreOperation(EngineConfig);
		}

		/// <summary>
		/// InstantRestore runs in the Filter Service over the SQLsafe file-system filter driver, a
		/// Windows kernel driver; there is none here.
		/// </summary>
		internal override void RunOperation() {
			throw new NotSupportedException("InstantRestore needs the SQLsafe filter driver, which is not available on this platform.");
		}
	}
}
