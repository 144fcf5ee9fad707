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
        Agents
    }
}
