/*
 * Exception carrying a fixed message that SQL Server aborted the operation.
 */
namespace CompressionFilters {
	internal sealed class OperationAbortedException : Melretro.SQLsafe.Shared.SQLsafeException {
		public OperationAbortedException() : base("SQL Server aborted the operation.") {
		}
	}
}
