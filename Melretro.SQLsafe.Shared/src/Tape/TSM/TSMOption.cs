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
        TcpPort,

        // Spellings other parts use for the members above.
        Configfile = ConfigFile,
        Node = ClientNode,
        Password = ClientOwnerPassword,
        /// <summary>The object's own (low-level) name, without its filespace or high-level path.</summary>
        ObjectName = LowLevel,
        BACKUP_TSM_LOW_LEVEL = LowLevel,
        BACKUP_TSM_OBJECT_NAME = ObjectName,

        /// <summary>Name used by the backup wizard locations page.</summary>
        NodeName = ClientNode,

        /// <summary>Spellings the console's wizard models use.</summary>
        ClientOwnerName = ClientNode,
        Nodename = ClientNode,
        FileSpace = Filespace,
        Objname = ObjectName,
        TcpServeraddress = TcpServerAddress,

        /// <summary>Name the backup agent uses: PASSWORDACCESS GENERATE of the options file.</summary>
        PasswordAccess = PasswordGenerate,

        /// <summary>Object name (with macros) a backup to tape writes: the low-level name.</summary>
        BackupObject = LowLevel,
        /// <summary>Object name a backup that deletes its old archives writes.</summary>
        DeleteBackupObject = TcpPort + 2
    }
}
