namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// TSM configuration options.
    /// </summary>
    public enum TSMOption
    {
        /// <summary>
        /// Callers may store or pass these as integers, so adding members only at the end keeps
        /// existing values stable.
        /// </summary>
        ClientNode,
        ClientOwnerPassword,
        Filespace,
        HighLevel,
        LowLevel,
        ConfigFile,
        IncludeInactive,
        Id,
        ManagementClass,
        CopyGroup,
        EstimatedObjectSize,
        PasswordGenerate,
        TcpServerAddress,
        TcpPort
    }
}
