using System;

namespace Backup
{
    public sealed partial class ArchiveWriter
    {
        /// <summary>Smallest cache block: one 64 KB unit.</summary>
        private const int CacheUnit = 65536;

        /// <summary>
        /// Shares the write cache of one stream among all streams of a backup (the primary file and
        /// its stripes): each stream's cache block becomes cacheSize / streamCount, in whole 64 KB
        /// units and at least one unit, so that streamCount rings of cacheCount blocks use about
        /// the memory of one.
        /// </summary>
        internal static void AdjustCacheSize(ref int cacheSize, int cacheCount, int streamCount)
        {
            if (streamCount <= 1 || cacheCount <= 0)
            {
                return;
            }
            int perStream = cacheSize / streamCount;
            perStream -= perStream % CacheUnit;
            cacheSize = Math.Max(perStream, CacheUnit);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (disposing && m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
            }
        }
    }
}
