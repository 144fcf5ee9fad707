namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum RestoreAction
    {
        /// <summary>
        /// Chooses between restoring one database and restoring several at once.
        /// </summary>
        SingleDatabase,
        MultipleDatabases,

        // Names used by the restore wizard pages.
        SINGLE_DATABASE = SingleDatabase,
        MULTIPLE_DATABASES = MultipleDatabases
    }
}
