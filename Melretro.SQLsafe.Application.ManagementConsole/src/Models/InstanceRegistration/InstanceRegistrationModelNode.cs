/*
 * Declares the request states used when registering instances, a callback signature for when a
 * node's asynchronous work completes, and the contract a policy node exposes for its type,
 * enablement and event status.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public enum RequestState
    {
        Unknown,
        Pending,
        Success,
        Failure,

        // Names used by the wizard pages: a request is requested/open while pending.
        Completed = Success,
        /// <summary>
        /// These aliases share values with the states above, so comparisons cannot tell Error from
        /// Failure, or Requested and Open from Pending.
        /// </summary>
        Error = Failure,
        Requested = Pending,
        Open = Pending
    }

    public delegate void RegistrationNodeAsyncComplete(RegistrationModelNode node);

    public interface IPolicyNode
    {
        bool IsEnabled();
        Melretro.SQLsafe.Application.ManagementConsole.PolicyType PolicyType { get; }
        bool HasEvent();
        bool HasEvent(OperationStatusCode code);
        OperationStatusCode GetMostSeriousStatus();
        IEnumerable<IPolicyEventDatabase> GetEventDatabases(OperationStatusCode code);
    }
}
