/*
 * Keeps the state of one stream of a backup archive: its device and device stream, the archive and
 * backup-set headers, a position, and flags and counters such as the media file index,
 * batch-restore flag and mstl count. The three private constructors chain. Each of them runs the
 * first one, which sets the file name, stream index and archive type. The other two then add
 * either an mstl count or a collation id, an index-reset flag and a dev flag. Disposal follows the
 * standard pattern: callers reach Dispose(true) and the finalizer reaches Dispose(false).
 */
using System;
using DecompressionFilters;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Backup
{
    /// <summary>
    /// Holds the state of one stream of a backup archive.
    /// </summary>
    public sealed partial class ArchiveWriter : IDisposable
    {
        private StorageDevice m_device;
        private DeviceStream m_stream;
        private readonly string m_archiveFileName;
        private bool m_multiDeviceFile;
        private BackupArchiveHeader m_archiveHeader;
        private BackupSetHeader m_backupSetHeader;
        private long m_position;
        private bool m_isFirstStream;
        private int m_mediaFileIndex;
        private BackupArchiveHeader.BackupArchiveType m_backupSetFileType;
        private bool m_batchRestore;
        private readonly bool m_isDev;
        private bool m_receivedMstl;
        private int m_mstlCount;
        private readonly bool m_resetIndexSequence;
        private readonly int m_collationId;
        private bool m_disposed;
        /// <summary>
        /// These comparison and filter delegates are static, so every instance shares one of each.
        /// </summary>
        private static Comparison<ArchiveWriter> m_findMatchCriteria;
        private static Predicate<ArchiveWriter> m_violatesMirroring;
        private static Predicate<ArchiveWriter> m_sqlMirrorViolated;
        private static Comparison<ArchiveWriter> m_compareLogRestores;
        private static Predicate<ArchiveWriter> m_discOnLogFileFilter;
        private static Predicate<ArchiveWriter> m_discOfLogStreamFilter;
        private static Comparison<ArchiveWriter> m_compareStripeNumber;
        private static Comparison<ArchiveWriter> s_invCmpFileCreated;


        /// <summary>
        /// Creates the stream state for the given backup set and stream index.
        /// </summary>
        /// <param name="archiveFileName"></param>
        /// <param name="streamIndex"></param>
        /// <param name="archiveType"></param>
        private ArchiveWriter (string archiveFileName, int streamIndex, BackupArchiveHeader.BackupArchiveType archiveType)
        {
            m_device = default(StorageDevice);
            m_archiveFileName = archiveFileName;
            m_mediaFileIndex = streamIndex;
            // The collation id defaults to the stream index, and the six-argument constructor
            // overwrites it after this constructor returns.
            m_collationId = streamIndex;
            m_backupSetFileType = archiveType;

            // Only stream 0 is marked as the first stream; for example, index 2 leaves
            // m_isFirstStream false.
            if (streamIndex == 0)
            {
                m_isFirstStream = true;
                return;
            }
            m_isFirstStream = false;
        }


        private ArchiveWriter (string archiveFileName, int streamIndex, BackupArchiveHeader.BackupArchiveType archiveType, int mstlCount)
            : this (archiveFileName, streamIndex, archiveType)
        {
            m_mstlCount = mstlCount;
        }


        private ArchiveWriter (string archiveFileName, int streamIndex, BackupArchiveHeader.BackupArchiveType archiveType, int collationId, bool resetIndexSequence, bool isDev)
            : this (archiveFileName, streamIndex, archiveType)
        {
            m_isDev = isDev;
            m_resetIndexSequence = resetIndexSequence;
            m_collationId = collationId;
        }


        public void Dispose()
        {
            Dispose( true );
            // Suppressing finalization stops the finalizer from running Dispose(false) again after
            // an explicit Dispose.
            GC.SuppressFinalize( this );
        }


        ~ArchiveWriter ()
        {
            Dispose( false );
        }
    }
}
