using System;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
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
        RecoveryPending = InRecovery,
        /// <summary>Pre recovery: recovery has not started yet.</summary>
        InRecovery = 64,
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
