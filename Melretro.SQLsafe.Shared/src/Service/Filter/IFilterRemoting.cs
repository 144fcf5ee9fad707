using System;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	/// <summary>
	/// Remoted interface of the filter service (InstantRestore), published under
	/// <see cref="SharedConstants.FilterRemotingWellKnownName"/>.
	/// </summary>
	public interface IFilterRemoting
	{
		/// <summary>Cancels a restartable operation the filter service runs.</summary>
		void AbortOperation(Guid operationGuid);
	}
}
