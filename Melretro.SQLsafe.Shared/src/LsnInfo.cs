using System;

using Melretro.SQLsafe.Shared.Service.Backup;
using BIO = Melretro.SQLsafe.Shared.Service.Backup.IO;
using TSTR = Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Relevant LSN information for a backup set.
    /// </summary>
    [Serializable]
    public struct LsnInfo
    {
        /// <summary>
        /// LSN Information with all values set to zero.
        /// </summary>
        public static readonly LsnInfo Empty = new LsnInfo();
        /// <summary>
        /// The first LSN contained within this backup set.
        /// </summary>
        public readonly decimal FirstLsn;
        /// <summary>
        /// The last LSN contained within this backup set.
        /// </summary>
        public readonly decimal LastLsn;
        /// <summary>
        /// The Checkpoint LSN value recorded within this backup set.
        /// </summary>
        public readonly decimal CheckpointLsn;
        /// <summary>
        /// The last full-database backup set's LSN value with respect to the recorded transaction state in 
        /// this backup set.
        /// </summary>
        public readonly decimal DatabaseBackupLsn;

        /// <summary>
        /// Initializes a new instance of the <see cref="LsnInfo"/> struct.
        /// </summary>
        public LsnInfo(decimal firstLsn, decimal lastLsn, decimal checkpointLsn, decimal databaseBackupLsn)
        {
            this.FirstLsn = firstLsn;
            this.LastLsn = lastLsn;
            this.CheckpointLsn = checkpointLsn;
            this.DatabaseBackupLsn = databaseBackupLsn;
        }

        /// <summary>
        /// Creates a LsnInfo object from the backup set header.
        /// </summary>
        /// <param name="header">The header.</param>
        public static LsnInfo FromBackupSetHeader(BackupSetHeader header)
        {
            ArgumentHelper.AssertNotNull(header, "header");
            // Only the first entry typed ConfigInfo is used, and any later ones are ignored.
            foreach (TSTR.ISQL_INFO isql in header.ExtendedInfo)
            {
                if (isql.Header.Type == (uint)BIO.SQLInfoType.ConfigInfo)
                {
                    // The cast expects every ConfigInfo entry to be a SQL_CONFIG_INFO. Any other
                    // type there throws InvalidCastException.
                    TSTR.SQL_CONFIG_INFO sql_config = (TSTR.SQL_CONFIG_INFO)isql;
                    return new LsnInfo(sql_config.FirstLsn,
                                       sql_config.LastLsn,
                                       sql_config.CheckPointLsn,
                                       sql_config.DatabaseBackupLsn);
                }
            }

            // With no ConfigInfo entry the result is all zeros, which a caller cannot tell apart
            // from a header that recorded zero LSNs.
            return LsnInfo.Empty;
        }
    }

    /// <summary>
    /// Only a message constructor is defined.
    /// </summary>
    public sealed class BrokenRestoreChainException : Exception
    {
        public BrokenRestoreChainException(string message) : base(message) { }
    }
}
