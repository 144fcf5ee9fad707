namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Selects whether a whole database or single files are restored.
    /// </summary>
    public enum RestoreType
    {
        Database,
        File
    }
}
