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
        MaintenanceRunning
    }
}
