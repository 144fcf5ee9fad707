namespace Backup
{
    internal abstract partial class CompressedBlockStreamBase
    {
        /// <summary>The archive file (headers and their updates) whose block data this stream carries.</summary>
        private ArchiveWriter archiveFile;

        internal ArchiveWriter GetArchiveFile()
        {
            return archiveFile;
        }

        internal void SetArchiveFile(ArchiveWriter archive)
        {
            archiveFile = archive;
        }

        /// <summary>True until the stream is closed.</summary>
        internal bool IsOpen()
        {
            return !isDisposed;
        }
    }
}
