using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Tape;

namespace Backup
{
    /// <summary>
    /// One archive file of a backup (the primary file or a stripe) and its mirrors: the archive
    /// header with its table of backup sets, the backup set header written before the set's
    /// blocks, and their final values written over them when the set is complete (TrueUp). A new
    /// set goes at the end of an existing archive unless the archive is initialized.
    /// </summary>
    public sealed partial class ArchiveWriter
    {
        /// <summary>Smallest cache block: one 64 KB unit.</summary>
        private const int CacheUnit = 65536;

        private int m_bytesPerSector;
        private byte[] m_headerData;
        /// <summary>Length of the archive before this set; -1 when this backup created the file.</summary>
        private long m_originalLength = -1;
        private List<string> m_fileNames = new List<string>();
        /// <summary>For an archive on tape, the backup's configuration (its tape storage options).</summary>
        private OperationConfig m_tapeConfig;
        /// <summary>Set once the set's final information blocks are given (SetHeaderData).</summary>
        private bool m_finalHeaders;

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

        /// <summary>
        /// Opens archive file fileName (stream streamIndex of the backup: 0 for the primary file)
        /// for a new backup set, with its mirror files. A file that exists gets the set at its end
        /// (and its mirrors start as copies of it) unless initialize is set or it is a stripe. An
        /// archive on tape is a new tape object, written front to back in one pass: it is put
        /// together in a local file first (its headers are completed last) and sent by the Close
        /// after its final headers.
        /// </summary>
        internal static ArchiveWriter Open(string fileName, IList<string> mirrorFileNames, int streamIndex, BackupArchiveHeader.BackupArchiveType archiveType,
            int stripeChildren, Guid stripeSet, bool initialize, EngineOperationConfig config, List<string> messages, bool failOnMirrorError)
        {
            ArchiveWriter writer = new ArchiveWriter(fileName, streamIndex, archiveType);
            writer.m_device = config.OperationConfig.StorageType;
            writer.m_bytesPerSector = config.BytesPerSector;
            string path = fileName;
            if (writer.m_device != StorageDevice.Disk)
            {
                writer.m_tapeConfig = config.OperationConfig;
                path = Path.Combine(Path.GetTempPath(), "sqlsafe-tape-" + Guid.NewGuid().ToString("N") + ".safe");
            }
            bool append = writer.m_tapeConfig == null && !initialize && archiveType == BackupArchiveHeader.BackupArchiveType.SingleFileOldFormat && File.Exists(fileName);
            FileStream file = null;
            List<DeviceStack> mirrors = new List<DeviceStack>();
            try
            {
                file = new FileStream(path, append ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite, FileShare.Read, CacheUnit, VirtualDisks.FileOptionSets.DirectIoOptions);
                writer.m_fileNames.Add(path);
                if (append)
                {
                    try
                    {
                        writer.m_archiveHeader = BackupArchiveScribe.ReadArchiveHeader(file, null, writer.m_bytesPerSector);
                    }
                    catch (Exception x)
                    {
                        throw new SQLsafeException(string.Format("The file {0} exists and is not a backup archive; the backup set cannot be added to it.", fileName), x);
                    }
                    writer.m_originalLength = file.Length;
                    writer.m_position = BackupArchiveScribe.GetNextAlignedOffset(file.Length, writer.m_bytesPerSector);
                    file.Position = 0;
                }
                else
                {
                    writer.m_archiveHeader = new BackupArchiveHeader(config.BackupSetArchiveVersion);
                    writer.m_archiveHeader.BackupArchiveTypeUsed = archiveType;
                    writer.m_archiveHeader.StripeFileNumber = streamIndex;
                    writer.m_archiveHeader.NumberOfStripeChildren = stripeChildren;
                    writer.m_archiveHeader.StripeSet = stripeSet;
                    writer.m_position = BackupArchiveScribe.ARCHIVE_CONST.HEADER_BYTES(BackupArchiveScribe.GetByteVersion(config.BackupSetArchiveVersion));
                }
                writer.m_archiveHeader.BackupSetPositions.Add(writer.m_position);
                if (mirrorFileNames != null)
                {
                    foreach (string mirrorFileName in mirrorFileNames)
                    {
                        if (append)
                        {
                            File.Copy(fileName, mirrorFileName, true);
                        }
                        FileStream mirror = new FileStream(mirrorFileName, append ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite, FileShare.Read, CacheUnit, VirtualDisks.FileOptionSets.DirectIoOptions);
                        writer.m_fileNames.Add(mirrorFileName);
                        mirrors.Add(new DeviceStack(mirrorFileName, mirror));
                    }
                }
                writer.m_stream = new DeviceStream(file, streamIndex, mirrors.ToArray(), messages, failOnMirrorError);
                if (!append)
                {
                    BackupArchiveScribe.WriteArchiveHeader(writer.m_stream, writer.m_archiveHeader, writer.m_bytesPerSector);
                }
                return writer;
            }
            catch (Exception)
            {
                if (writer.m_stream == null)
                {
                    if (file != null)
                    {
                        file.Dispose();
                    }
                    mirrors.ForEach(m => m.GetStream().Dispose());
                }
                writer.Discard();
                throw;
            }
        }

        /// <summary>Index of the new backup set in the archive (1 for the first).</summary>
        internal int BackupSetIndex
        {
            get { return m_archiveHeader.BackupSetPositions.Count; }
        }

        internal DeviceStream GetStream()
        {
            return m_stream;
        }

        /// <summary>
        /// Writes the backup set header at the set's position with headerData (the set's
        /// configuration and information blocks); the stream is then where the set's blocks start.
        /// </summary>
        internal void WriteBackupSetHeader(BackupSetHeader header, byte[] headerData)
        {
            m_backupSetHeader = header;
            m_headerData = headerData;
            header.StartPosition = m_position;
            if (m_stream.Length < m_position)
            {
                m_stream.SetLength(m_position);
            }
            m_stream.Position = m_position;
            BackupArchiveScribe.WriteBackupSetHeader(m_stream, true, header, headerData, null);
        }

        /// <summary>The set's final information blocks, written by TrueUp.</summary>
        internal void SetHeaderData(byte[] headerData)
        {
            m_headerData = headerData;
            m_finalHeaders = true;
        }

        /// <summary>
        /// Writes the final backup set header over the first one (it keeps its size, so the blocks
        /// after it stay where they are) and the archive header with the set in its table. A tape
        /// archive that its device closed is opened again in its local file.
        /// </summary>
        internal void TrueUp()
        {
            if (m_stream == null && m_tapeConfig != null)
            {
                m_stream = new DeviceStream(new FileStream(m_fileNames[0], FileMode.Open, FileAccess.ReadWrite, FileShare.Read, CacheUnit), m_mediaFileIndex);
            }
            long end = m_stream.Length;
            long dataStart = m_backupSetHeader.DataStartPosition;
            m_stream.Position = m_position;
            BackupArchiveScribe.WriteBackupSetHeader(m_stream, true, m_backupSetHeader, m_headerData, null);
            if (m_backupSetHeader.DataStartPosition != dataStart)
            {
                throw new SQLsafeException(string.Format("The final backup set header of {0} does not fit in place of the first.", m_archiveFileName));
            }
            m_stream.Position = 0;
            BackupArchiveScribe.WriteArchiveHeader(m_stream, m_archiveHeader, m_bytesPerSector);
            m_stream.Position = end;
            m_stream.Flush();
        }

        /// <summary>Closes the archive and its mirrors; an archive on tape with its final headers is sent to its tape object.</summary>
        internal void Close()
        {
            if (m_stream != null)
            {
                m_stream.Flush();
                m_stream.Dispose();
                m_stream = null;
            }
            if (m_tapeConfig != null && m_finalHeaders)
            {
                try
                {
                    BackupOperationConfig backupConfig = m_tapeConfig as BackupOperationConfig;
                    using (TapeStream tape = new TapeStream(m_tapeConfig.StorageProvider, m_tapeConfig.StorageConfigOptions, FileAccess.Write, backupConfig == null ? null : backupConfig.BackupSetDescription))
                    using (FileStream archive = new FileStream(m_fileNames[0], FileMode.Open, FileAccess.Read))
                    {
                        tape.Open();
                        archive.CopyTo(tape, 16 * CacheUnit);
                        tape.Flush();
                    }
                }
                finally
                {
                    File.Delete(m_fileNames[0]);
                    m_tapeConfig = null;
                }
            }
        }

        /// <summary>
        /// Takes back what this backup wrote, so that no unfinished set stands as an archive: files
        /// it created are deleted, an existing archive is cut back to its former length.
        /// </summary>
        internal void Discard()
        {
            try
            {
                if (m_stream != null)
                {
                    if (m_originalLength >= 0)
                    {
                        m_stream.SetLength(m_originalLength);
                    }
                    m_stream.Dispose();
                    m_stream = null;
                }
            }
            catch (Exception x)
            {
                Logger.Warn(string.Format("The archive {0} could not be cut back: {1}", m_archiveFileName, x.Message));
            }
            if (m_originalLength < 0)
            {
                foreach (string file in m_fileNames)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception x)
                    {
                        Logger.Warn(string.Format("The unfinished archive {0} could not be deleted: {1}", file, x.Message));
                    }
                }
            }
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
