namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum BackupDestinationType
    {
        FilesystemSingle,
        FilesystemStriped,
        FilesystemMirrored,
        /// <summary>
        /// Tsm destinations use TsmConfigModel settings.
        /// </summary>
        Tsm
    }
}
