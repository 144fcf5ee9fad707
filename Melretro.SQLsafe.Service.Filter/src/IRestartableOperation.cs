/*
 * Defines a disposable operation, identified by a Guid, that can be started, shut down or
 * cancelled, and saved to or loaded from a byte array, with a settable status code and progress
 * reporting.
 */
using Melretro.SQLsafe.Shared.Service.Backup;
using System;

namespace Melretro.SQLsafe.Service.Filter
{
    public interface IRestartableOperation : IDisposable
    {
        Guid OperationGuid { get; }

        void Start();

        void Shutdown();

        void Cancel();

        byte[] Save();

        void Load(byte[] args);

        OperationStatusCode StatusCode { get; set; }

        RestartableOperationType RestartableOperationType { get; }

        DatabaseCookie GetCookie();

        void SendProgressStatus(int progressPercent);

        bool IsMatch(Guid operationGuid);
    }
}
