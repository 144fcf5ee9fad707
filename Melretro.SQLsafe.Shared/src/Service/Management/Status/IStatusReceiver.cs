using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
	/// <summary>
	/// Remoted receiver of operation statuses, published under
	/// <see cref="SharedConstants.StatusReceiverWellKnownName"/>.
	/// </summary>
	public interface IStatusReceiver
	{
		void ReceiveStatus(OperationStatus status);

		void ReceiveStatus(IList<OperationStatus> statuses);
	}
}
