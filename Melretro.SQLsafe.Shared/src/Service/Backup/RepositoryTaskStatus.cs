using System;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// A queued status that does its own repository work when the status writer reaches it.
	/// </summary>
	[Serializable]
	public abstract class RepositoryTaskStatus : OperationStatus
	{
		/// <summary>Does the work on the writer's connection and transaction.</summary>
		public abstract void PerformTask(SqlConnection connection, SqlTransaction transaction, int queryTimeout);
	}
}
