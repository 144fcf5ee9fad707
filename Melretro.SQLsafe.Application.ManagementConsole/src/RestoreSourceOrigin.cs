/*
 * Names where a restore source comes from: repository, local or remote filesystem, or tape.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum RestoreSourceOrigin
    {
        Repository,
        LocalFilesystem,
        RemoteFilesystem,
        Tape
    }
}
