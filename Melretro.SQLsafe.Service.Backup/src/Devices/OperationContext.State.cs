/*
 * Captures the operation, its engine configuration and that configuration's OperationConfig once,
 * at construction, and starts with an empty log builder.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Devices
{
    internal sealed partial class OperationContext
    {
        private readonly BackupTasks.EngineOperation operation;
        private readonly Shared.Service.EngineOperationConfig engineConfig;
        private readonly Shared.Service.Backup.OperationConfig operationConfig;
        private int counter;
        private readonly System.Text.StringBuilder log;

        internal OperationContext(BackupTasks.EngineOperation send)
        {
            this.operation = send;
            this.engineConfig = send.EngineOperationConfig;
            // Throws NullReferenceException when the operation's EngineOperationConfig is null.
            this.operationConfig = this.engineConfig.OperationConfig;
            this.log = new System.Text.StringBuilder();
        }
    }
}
