namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public enum RepositoryConnectionStatus
    {
        /// <summary>
        /// Connected is the only success value; Pending means no result yet.
        /// </summary>
        Pending,
        IncorrectRepository,
        Connected,
        IncompatibleVersion,
        ConnectionTimeout,
        NetworkUnreachable,
        HostUnreachable,
        Unknown,
        NotConfigured,
        AuthFailure,
        MaintenanceRunning,

        /// <summary>
        /// The last status for which RepositoryAvailable holds: the repository answered (even
        /// when it is not the management service's). Every later status means it is unusable.
        /// </summary>
        RepositoryUnavailable = Connected
    }
}
