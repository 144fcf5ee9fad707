using System;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    /// <summary>
    /// The state bits of a database as master.dbo.sysdatabases reports them in its status column.
    /// </summary>
    [Flags]
    public enum DatabaseStatus
    {
        None = 0,
        Loading = 32,
        /// <summary>Pre recovery: recovery has not started yet.</summary>
        InRecovery = 64,
        RecoveryPending = InRecovery,
        Recovering = 128,
        /// <summary>Not recovered (suspect).</summary>
        NotRecovered = 256,
        Offline = 512,
        ReadOnly = 1024,
        DboUseOnly = 2048,
        SingleUser = 4096,
        EmergencyMode = 32768,
        Standby = 2097152
    }
}
