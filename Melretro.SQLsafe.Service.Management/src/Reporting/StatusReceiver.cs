/*
 * Receives statuses from remote callers through a remoting singleton and passes each status, or
 * each list of statuses, straight to StatusManager's queue, from which StatusConsumer writes them
 * to the repository.
 */
using Shared = Melretro.SQLsafe.Shared;

namespace Reporting
{
    internal sealed class StatusReceiver : System.MarshalByRefObject, Shared.Service.Management.Status.IStatusReceiver
    {
        public void ReceiveStatus(Shared.Service.Backup.OperationStatus status)
        {
            Shared.Service.StatusManager.EnqueueStatus(status);
        }

        public void ReceiveStatus(System.Collections.Generic.IList<Shared.Service.Backup.OperationStatus> status)
        {
            Shared.Service.StatusManager.EnqueueStatus(status);
        }
    }
}
