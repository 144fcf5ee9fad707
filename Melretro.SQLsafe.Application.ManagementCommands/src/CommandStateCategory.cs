// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    #region Enumerations

    public enum CommandStateSubCategory
    {
        Unknown = 0
    }

    /// <summary>
    /// Values are explicit and may be stored or compared as numbers, so keep them fixed.
    /// </summary>
    public enum CommandStateCategory
    {
        Unknown = 0,
        Waiting = 1,
        Starting = 2,
        Paused = 3,
        Executing = 4,
        ExecutingWait = 5,
        ExecutingSubCommand = 6,
        CompleteError = Failed,
        Failed = 7,
        Succeeded = Completed,
        Completed = 8,

        // Names the console uses for the states above.
        Running = Executing,
        CompleteSuccess = Completed,
    }
    #endregion
}
