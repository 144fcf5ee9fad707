using System;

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
        PreserveRepSettings = 2,
        ContinueAfterErrors = 4,
        DisconnectUsers = 8,

        // Names used by the policy summary (007).
        PreserveReplicationSettings = PreserveRepSettings,
        ContinueAfterRestoreError = ContinueAfterErrors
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
        OK = 0,
        Cancel = 1,
        Skip = 2,
        Ok = OK
    }
}
