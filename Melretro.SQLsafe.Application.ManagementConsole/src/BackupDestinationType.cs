/*
 * Names the four backup destination kinds; the extra names are aliases that map onto the same four
 * values.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum BackupDestinationType
    {
        FilesystemSingle,
        FilesystemStriped,
        FilesystemMirrored,
        Tsm,

        // Names used by the locations page.
        FileSystem = FilesystemSingle,
        Striped = FilesystemStriped,
        TSM = Tsm
    }
}
