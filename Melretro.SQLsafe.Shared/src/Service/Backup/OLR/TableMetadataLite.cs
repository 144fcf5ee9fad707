using System;

namespace Melretro.SQLsafe.Shared.Service.Backup.OLR
{
    /// <summary>
    /// A light version of Table Metadata that only consists of information about the table 
    /// and how it fits in with other tables for restore.  It contains no column information.
    /// </summary>
    [Serializable]
    public class TableMetadataLite
    {
        /// <summary>
        /// The private constructor keeps the type from being created outside itself.
        /// </summary>
        private TableMetadataLite()
        {
        }
    }
}
