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
        Failed = 7,
        Completed = 8,

        // Names the console uses for the states above.
        Running = Executing,
        Succeeded = Completed,
        CompleteSuccess = Completed,
        CompleteError = Failed
    }
    #endregion
}
