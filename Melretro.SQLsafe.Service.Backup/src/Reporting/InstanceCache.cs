using System;
using Shared = Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Status;

namespace Reporting
{
    /// <summary>
    /// Sends an operation's first status straight to the management service, so the console
    /// sees the operation at once rather than after the status queue's next round. The cache
    /// remembers per management server whether that worked; a server that failed gets its
    /// statuses through the status queue (BackgroundControl) from then on.
    /// </summary>
    internal static partial class InstanceCache
    {
        internal static void SendImmediateStatus(BackupTasks.EngineOperation operation)
        {
            SendImmediateStatus(operation, OperationStatusFactory.Create(OperationStatusType.Queue, operation.GetImmediateStatus()));
        }

        /// <summary>Sends status (or, when null, the operation's current simple status).</summary>
        internal static void SendImmediateStatus(BackupTasks.EngineOperation operation, OperationStatus status)
        {
            if (status == null)
            {
                status = operation.GetSimpleProgressStatus();
            }
            string server = ConfigProvider.GetInstance().GetBackupServiceConfig().ManagementServer;
            if (string.IsNullOrEmpty(server))
            {
                Shared.Service.StatusManager.EnqueueStatus(status);
                return;
            }

            CacheEntry entry;
            lock (cache.SyncRoot)
            {
                cache.Value.TryGetValue(server, out entry);
            }
            if (entry != null && !entry.Enabled)
            {
                Shared.Service.StatusManager.EnqueueStatus(status);
                return;
            }

            bool sent;
            try
            {
                ManagementServiceHelper.GetStatusReceiverObject(server).ReceiveStatus(status);
                sent = true;
            }
            catch (Exception e)
            {
                Shared.Logger.DebugFormat("Status of {0} could not be sent to {1} at once; it is queued.  {2}", operation, server, e.Message);
                Shared.Service.StatusManager.EnqueueStatus(status);
                sent = false;
            }
            lock (cache.SyncRoot)
            {
                cache.Value[server] = new CacheEntry(server, sent);
            }
        }
    }
}
