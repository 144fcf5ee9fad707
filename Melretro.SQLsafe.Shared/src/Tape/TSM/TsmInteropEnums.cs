namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>How tsmBindMC and tsmSendObj store an object.</summary>
    internal enum SendType
    {
        Backup = 0,
        Archive = 1,
        BackupMountWait = 2,
        ArchiveMountWait = 3,
    }

    /// <summary>What tsmBeginQuery lists.</summary>
    internal enum QueryType
    {
        Archive = 0,
        Backup = 1,
        ActiveBackup = 2,
        FileSpace = 3,
        ManagementClass = 4,
    }

    /// <summary>A yes/no switch of an object descriptor.</summary>
    internal enum OverwriteType : byte
    {
        No = 0,
        Yes = 1,
    }

    /// <summary>Where tsmBeginGetData reads objects from.</summary>
    internal enum GetType
    {
        Backup = 0,
        Archive = 1,
    }
}
