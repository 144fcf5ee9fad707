using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace VirtualDisks
{
    internal sealed partial class CompressionEngine
    {
        /// <summary>
        /// Size of a block buffer: header, footer and the largest compressed form of one transfer
        /// (compressed data can be larger than its input: an eighth plus 1 KB is allowed), rounded
        /// up to a multiple of alignment.
        /// </summary>
        internal static int GetBufferSize(int headerSize, int footerSize, int transferSize, CompressionLevel compressionLevel, int alignment)
        {
            int payload = compressionLevel == CompressionLevel.None ? transferSize : transferSize + transferSize / 8 + 1024;
            int size = headerSize + footerSize + payload;
            return (size + alignment - 1) / alignment * alignment;
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (disposing)
            {
                m_optimizer.Dispose();
            }
        }
    }
}
