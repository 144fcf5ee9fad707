// Where an enum names one value several ways, the other names stand where ToString (a binary search over the
// names sorted by value) finds the main name, which the programs write and show.
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    internal static class ModelConstants
    {
        internal const string SpGetRestorableInstances = "mc_GetRestorableInstances";
        internal const string SpGetRestorableDatabases = "mc_GetRestorableDatabases";
        internal const string SpGetRestorableFiles = "mc_GetRestorableFiles";
        internal const string SpGetRestorableDatabaseBackupsets = "mc_GetRestorableDatabaseBackupsets";
        internal const string SpGetRestorableFileBackupsets = "mc_GetRestorableFileBackupsets";
        internal const string SpGetBackupsetStripefiles = "mc_GetBackupsetStripeFiles";
        internal const string SpGetRestoreableDatabasefiles = "mc_GetRestorableDatabaseFiles";

        internal const string SpGetLatestRestoreSequence = "mc_GetLogShipInitializationBackupsets";

        /// <summary>
        /// Separators for the stored storage options text, for example "a=1|b=2"; the text must
        /// contain neither character inside a key or value.
        /// </summary>
        internal const char StorageOptionsDelimiter = '|';
        internal const char StorageOptionsPairsDelimiter = '=';
    }

    public enum RestorableDatabaseRecoveryState
    {
        Operational = 0,
        // Names the console uses: operational after the last set (RECOVERY) and read-only between log restores (STANDBY).
        None = Operational,
        NonOperational = 1,
        ReadOnly = 2,

        StandBy = ReadOnly,
    }
}
