using Melretro.SQLsafe.Shared.Service.Backup;

namespace BackupTasks
{
    /// <summary>
    /// What a backup's log writer last reported: the compression level in use.
    /// </summary>
    internal sealed class WriteStatus
    {
        private readonly CompressionLevel compressionLevel;

        internal WriteStatus(CompressionLevel compressionLevel)
        {
            this.compressionLevel = compressionLevel;
        }

        public override string ToString()
        {
            return string.Format("CompressionLevel={0}", compressionLevel);
        }
    }
}
