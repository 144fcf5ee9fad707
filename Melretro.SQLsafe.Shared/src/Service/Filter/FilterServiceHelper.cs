using System;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	/// <summary>
	/// Calls into the filter service on this machine, over its IPC channel.
	/// </summary>
	public static class FilterServiceHelper
	{
		/// <summary>
		/// Asks the filter service to abort an operation. When the filter service is not running
		/// there is nothing of it to abort.
		/// </summary>
		public static void AbortFilterOperation(Guid operationGuid)
		{
			IFilterRemoting filter = RemotingHelper.GetRemotingObject<IFilterRemoting>(SharedConstants.FilterServerRemotingName,
				"localhost", 0, SharedConstants.FilterRemotingWellKnownName, true);
			if (filter == null)
			{
				Logger.DebugFormat("The filter service is not running; operation {0} is not one of its operations.", operationGuid);
				return;
			}
			filter.AbortOperation(operationGuid);
		}
	}
}
