namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Selects whether a whole database or single files are restored.
    /// </summary>
    public enum RestoreType
    {
        Database,
        File,
        /// <summary>Restores the database and leaves it restoring (NORECOVERY).</summary>
        LeaveNoRecovery,

        // Other names for the members above.
        Backup = Database,
        FileAndFilegroup = File
    }
}
