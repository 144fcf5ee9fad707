/*
 * Declares how policy status is tracked: events are registered one at a time and cleared by Reset,
 * then queried for presence, the most serious status code and the affected databases, with
 * SyncRoot offered for locking.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public interface IPolicyStatusManager
    {
        object SyncRoot { get; }

        PolicySyncState SyncState { get; }

        void RegisterEvent(EventInfo evt);
        void Reset();

        OperationStatusCode GetMostSeriousStatus();

        bool HasEvent();
        bool HasEvent(OperationStatusCode code);
        IEnumerable<IPolicyEventDatabase> GetEventDatabases(OperationStatusCode code);
    }
}
