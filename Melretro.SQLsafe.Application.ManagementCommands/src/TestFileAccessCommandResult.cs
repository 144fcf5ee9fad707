/*
 * Outcomes of a file access test, which TestFileAccessModel maps from agent results or from caught
 * exceptions.
 */
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public enum TestFileAccessCommandResult
    {
        Success,
        FileNotFound,
        FileNotSpecified,
        UnauthorizedAccess,
        SecurityError,
        InvalidBackupArchiveDirectory,
        SocketError,
        UnknownError,
        UncMacrosNotSupported,
        PathTooLong,
        FileInUse
    }
}
