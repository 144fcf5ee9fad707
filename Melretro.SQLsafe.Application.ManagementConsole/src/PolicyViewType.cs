using System;

// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// The All and Individual views alternate, so an even value is an All view and the next odd
    /// value is the matching Individual view.
    /// </summary>
    public enum PolicyViewType
    {
        BackupPolicyAll = 0,
        BackupPolicyIndividual = 1,
        LogShippingPolicyAll = 2,
        LogShippingPolicyIndividual = 3,

        RestorePolicyAll = 4,
        RestorePolicyIndividual = 5
    }

    /// <summary>
    /// A flags enum; options combine bitwise, for example RestoreLogins | DisconnectUsers = 9.
    /// </summary>
    [Flags]
    public enum RestorePolicyDatabaseOptions
    {
        None = 0,
        RestoreLogins = 1,
        // Names used by the policy summary.
        PreserveReplicationSettings = PreserveRepSettings,
        PreserveRepSettings = 2,
        ContinueAfterRestoreError = ContinueAfterErrors,
        ContinueAfterErrors = 4,
        DisconnectUsers = 8,

    }

    /// <summary>
    /// Values 2 to 5 are terminal states.
    /// </summary>
    public enum PolicyTaskState
    {
        Waiting = 0,
        Working = 1,
        CompletedSuccess = 2,
        CompletedSkipped = 3,
        Failed = 4,
        Canceled = 5
    }

    public enum PolicyTaskAuthType
    {
        Authorized = 0,
        NotAuthorized = 1,
        SkipRequested = 2,
        Canceled = 3,
        /// <summary>No decision has been recorded for the server.</summary>
        Unknown = -1
    }

    public enum PolicyPromptResult
    {
        Ok = OK,
        OK = 0,
        Cancel = 1,
        Skip = 2,
    }
}
