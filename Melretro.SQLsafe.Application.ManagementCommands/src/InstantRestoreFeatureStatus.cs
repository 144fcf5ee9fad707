using System;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Enumeration of possible values for the Instant Restore feature.
    /// </summary>
    [Flags]
    public enum InstantRestoreFeatureStatus
    {
        /// <summary>
        /// Bit flags, so several reasons can combine; Available is zero and means no flag is set,
        /// so test it with equality, not HasFlag.
        /// </summary>
        Available = 0x00000000,
        NotConfigured = 0x00000001,
        NotSupportedSqlServer = 0x0000002,
        NotSupportedSQLsafe = 0x00000004,
        NotSupportedTSM = 0x0000008,
        NotSupportedRecoveryMode = 0x00000010,
        NotSupportedWindows2k = 0x00020,
        NotSupportedItanium = 0x00000040,
        NotSupportedNoCrossbladeMap = 0x00000080,
        NotSupportedArchive = 0x00000100,
        /// <summary>The filter service is not connected on the target server.</summary>
        NoFilterService = 0x00000200,

        // Names the console uses for the flags above.
        Supported = Available,
        NoBackupServiceSupport = NotSupportedSQLsafe,
        NoSqlServerSupport = NotSupportedSqlServer,
        NoOsSupport = NotSupportedWindows2k,
        Itanium = NotSupportedItanium
    }
}
