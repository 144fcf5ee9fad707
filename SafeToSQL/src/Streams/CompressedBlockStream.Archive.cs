using System;
using System.IO;
using Archives;

namespace Streams
{
    internal sealed partial class CompressedBlockStream
    {
        /// <summary>The archive file this stream reads or writes.</summary>
        internal BackupArchiveFile GetArchiveFile()
        {
            return m_archiveFile;
        }

        private void _AssertDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Ends a backup written through this stream: the blocks buffered in the wrapper stream go
        /// to the archive, which is then flushed.
        /// </summary>
        private void _EndBackup()
        {
            MemoryStream buffered = m_wrapperStream as MemoryStream;
            if (buffered != null && buffered.Length > 0)
            {
                buffered.WriteTo(m_baseStream);
                buffered.SetLength(0);
            }
            m_baseStream.Flush();
        }
    }
}
