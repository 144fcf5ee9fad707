namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
	/// Enumeration of possible modes of SQLsafe Management Console UI.
	/// </summary>
	public enum ApplicationMode
    {
        /// <remarks>This option is not used, and exists only to prevent the real modes from being 0.</remarks>
        Unknown = 0,
        /// <summary>
        /// Numbering continues from Unknown, so Servers is 1.
        /// </summary>
        Servers,
        Policies,
        Reports,
        Agents,

        // Names used by the screens for the same modes.
        Overview = Servers,
        Policy = Policies,
        AgentManagement = Agents,
        /// <summary>
        /// The policy status views poll only "when running as the management console", which is
        /// while they are shown: in Policies mode.
        /// </summary>
        ManagementConsole = Policies
    }
}
