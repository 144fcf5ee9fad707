namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum RestoreAction
    {
        /// <summary>
        /// Chooses between restoring one database and restoring several at once.
        /// </summary>
        SingleDatabase,
        MultipleDatabases
    }
}
