/*
 * Presents a backup archive file as a Stream by forwarding each Stream member to a wrapper stream
 * after a disposal check. For backups the wrapper is an in-memory stream, and the constructor
 * prepares either asynchronous I/O, when the base is an async FileStream, or per-slot events for
 * synchronous writes. For other operations the wrapper is the base stream itself. Close moves
 * retry messages into the engine config and then disposes. Dispose ends the backup unless the set
 * is assembled, then closes the streams, events and async I/O once. Block reading is delegated to
 * the base stream when it implements ICompressedBlockReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using Archives;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Microsoft.Win32.SafeHandles;

namespace Streams
{
    /// <summary>
    /// Provides a stream interface to a backup archive file.
    /// </summary>
    internal sealed partial class CompressedBlockStream : System.IO.Stream, ICompressedBlockReader, ICompressedBlockDevice, IDisposable
    {
        /// <summary>
        /// The handle wraps a zero pointer with ownsHandle false, so releasing it never closes an
        /// operating system handle.
        /// </summary>
        static readonly SafeFileHandle s_nullHandle = new SafeFileHandle(IntPtr.Zero, false);

        /// <summary>
        /// Backup archive file
        /// </summary>
        readonly BackupArchiveFile m_archiveFile;

        /// <summary>
        /// Operation configuration settings
        /// </summary>
        readonly EngineOperationConfig m_engineConfig;

        /// <summary>
        /// Backup operation configuration settings.
        /// </summary>
        readonly OperationConfig m_operationConfig;

        /// <summary>
        /// The base stream.
        /// </summary>
        System.IO.Stream m_baseStream;

        /// <summary>
        /// The wrapper stream. This is the stream returned by the public properties and methods.
        /// </summary>
        System.IO.Stream m_wrapperStream;

        /// <summary>
        /// Flag indicating if this stream has been disposed.
        /// </summary>
        volatile bool m_disposed = false;

        /// <summary>
        /// This lock object is created per instance in the constructor, separate from
        /// m_writeOffsetLock.
        /// </summary>
        readonly object m_syncRoot;

        /// <summary>
        /// Maps each metadata type to its locations and starts empty for every new stream.
        /// </summary>
        Dictionary<MetadataType, MetadataLocations> m_metadataLocations = new Dictionary<MetadataType, MetadataLocations>();

        /// <summary>
        /// Provides asynchronous reading and writing.
        /// </summary>
        SQLsafeIO m_asyncIo;

        /// <summary>
        /// The logical and physical lengths are kept as two separate counters, and the constructor
        /// sets neither.
        /// </summary>
        long m_logicalLength;
        long m_physicalLength;

        readonly object m_writeOffsetLock = new object();

        long m_writeOffset = 0;

        /// <summary>
        /// Flag indicating if this stream has been closed.
        /// </summary>
        volatile bool m_closed = false;

        /// <summary>
        /// Event used for asynchronous I/O.
        /// </summary>
        readonly System.Threading.AutoResetEvent m_headerEvent;

        /// <summary>
        /// Events used for synchronous writes.
        /// </summary>
        readonly ManualResetEvent[] m_syncWriteEvents;

        /// <summary>
        /// The constructor never sets this flag, so it stays false.
        /// </summary>
        bool m_readOnly;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompressedBlockStream"/> class.
        /// </summary>
        /// <param name="archiveFile"><see cref="BackupArchiveFile"/> containing information about the file being opened.</param>
        /// <param name="baseStream">The underlying stream that provides the base compression (None or GZip).</param>
        /// <param name="operationConfig">The operation configuration object.</param>
        public CompressedBlockStream(BackupArchiveFile archiveFile, System.IO.Stream baseStream, EngineOperationConfig operationConfig)
        {
            // All three arguments are checked before any field is assigned, so a null argument
            // stops construction at once.
            ArgumentHelper.AssertNotNull(archiveFile, "archiveFile");
            ArgumentHelper.AssertNotNull(baseStream, "baseStream");
            ArgumentHelper.AssertNotNull(operationConfig, "operationConfig");

            this.m_archiveFile = archiveFile;
            this.m_baseStream = baseStream;
            this.m_engineConfig = operationConfig;
            // The operation and storage types read later by the constructor, Flush and Dispose
            // come from this cached object.
            this.m_operationConfig = operationConfig.OperationConfig;
            // Backup writes land in a fresh MemoryStream. Restores and other operations use the
            // base stream directly, so Read, Length and Position then reflect the underlying data.
            this.m_wrapperStream = m_operationConfig.OperationType == OperationType.Backup ? new System.IO.MemoryStream() : baseStream;
            this.m_disposed = false;
            m_syncRoot = new object();

            #region async init
            // Only backups need write machinery. For any other operation, m_asyncIo, m_headerEvent
            // and m_syncWriteEvents all stay null.
            if (m_operationConfig.OperationType == OperationType.Backup)
            {
                var config = operationConfig.ServiceConfig;
                // Asynchronous I/O requires a FileStream opened with IsAsync. Any other base
                // stream, or a FileStream opened synchronously, takes the event-based synchronous
                // path.
                if (baseStream is System.IO.FileStream && ((System.IO.FileStream)baseStream).IsAsync)
                {
                    // The file name is passed only when IsFileStorage() holds, otherwise null.
                    this.m_asyncIo = new SQLsafeIO(config.BackupCacheCount, config.BackupCacheOverlaps, archiveFile.IsFileStorage() ? archiveFile.GetArchiveFileName() : null, m_operationConfig.WindowsUsername, m_operationConfig.WindowsPassword, m_operationConfig.IoRetrySettings);
                    // The header event exists only on the async path, which is why Dispose
                    // null-checks it.
                    m_headerEvent = new AutoResetEvent(false);
                }
                else
                {
                    // Sync write
                    m_syncWriteEvents = new ManualResetEvent[config.BackupCacheCount];
                    // One event is created per backup cache slot, each starting unsignalled. For
                    // example, a BackupCacheCount of 4 yields four events.
                    for (int i = 0; i < m_syncWriteEvents.Length; i++)
                    {
                        m_syncWriteEvents[i] = new ManualResetEvent(false);
                    }

                }
            }
            #endregion async init
        }

        public override bool CanRead
        {
            get
            {
                // Each forwarding member calls _AssertDisposed before it touches the wrapper
                // stream.
                _AssertDisposed();
                return m_wrapperStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.CanWrite;
            }
        }

        public override void Flush()
        {
            _AssertDisposed();
            // Flushing the wrapper is skipped for SQLsafeServer storage. The retry-message
            // transfer below runs for every storage type.
            if (m_operationConfig.StorageType != StorageDevice.SQLsafeServer)
            {
                m_wrapperStream.Flush();
            }
            // Retry messages collected by async I/O are copied into the engine config and then
            // cleared, so a later Flush does not add them twice.
            if (m_asyncIo != null)
            {
                foreach (string msg in m_asyncIo.RetryMessages) { m_engineConfig.RetryMessages.Add(msg); }
                m_asyncIo.RetryMessages.Clear();
            }
        }

        /// <summary>
        /// During a backup this reports the bytes buffered in memory. Otherwise it reports the base
        /// stream's length.
        /// </summary>
        public override long Length
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.Length;
            }
        }

        /// <summary>
        /// Position and Seek act on the wrapper, so during a backup they move within the memory
        /// stream rather than the archive file.
        /// </summary>
        public override long Position
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.Position;
            }
            set
            {
                _AssertDisposed();
                m_wrapperStream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            _AssertDisposed();
            return m_wrapperStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            _AssertDisposed();
            return m_wrapperStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _AssertDisposed();
            m_wrapperStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _AssertDisposed();
            m_wrapperStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Asynchronous reads and writes go to the wrapper's own Begin/End methods, not to
        /// m_asyncIo.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            _AssertDisposed();
            return m_wrapperStream.BeginRead(buffer, offset, count, callback, state);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            _AssertDisposed();
            return m_wrapperStream.BeginWrite(buffer, offset, count, callback, state);
        }

        public override bool CanTimeout
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.CanTimeout;
            }
        }

        public override void Close()
        {
            // Only a CompressedBlockFileStream wrapper exposes retry messages. They are copied
            // into the engine config and cleared before disposal closes that stream.
            if (m_wrapperStream is CompressedBlockFileStream)
            {
                foreach (string msg in ((CompressedBlockFileStream)m_wrapperStream).GetRetryMessages()) { m_engineConfig.RetryMessages.Add(msg); }
                ((CompressedBlockFileStream)m_wrapperStream).GetRetryMessages().Clear();
            }

            // Cleanup runs through Dispose(true), and finalization is then suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The remoting reference is created for the wrapper stream, not for this object.
        /// </summary>
        public override ObjRef CreateObjRef(Type requestedType)
        {
            _AssertDisposed();
            return m_wrapperStream.CreateObjRef(requestedType);
        }

        protected override void Dispose(bool disposing)
        {
            // m_closed makes the cleanup below run only once. A second call skips the whole block.
            _AssertDisposed();

            if (!m_closed)
            {
                try
                {
                    try
                    {
                        // The closing message is logged only when the archive has a non-empty file
                        // name.
                        if (!string.IsNullOrEmpty(m_archiveFile.GetArchiveFileName())) Logger.DebugFormat("Closing file \"{0}\"", m_archiveFile.GetArchiveFileName());
                        // _EndBackup runs only when IsBackupSetAssembled() is false.
                        if (!m_archiveFile.IsBackupSetAssembled())
                        {
                            // Ending the backup happens before any stream is closed, while the
                            // wrapper and base are still open.
                            _EndBackup();
                        }
                    }
                    finally
                    {
                        // This sits in a finally block so the streams, events and async I/O are
                        // released even if _EndBackup throws. The wrapper is closed before the
                        // base it may sit on.
                        ArgumentHelper.CloseStream(m_wrapperStream);
                        ArgumentHelper.CloseStream(m_baseStream);

                        // Each of these objects exists only on one backup path, so each is checked
                        // for null before being closed.
                        if (m_headerEvent != null)
                        {
                            m_headerEvent.Close();
                        }
                        if(m_syncWriteEvents != null)
                        {
                            foreach (ManualResetEvent mre in m_syncWriteEvents)
                            {
                                mre.Close();
                            }
                        }
                        if (m_asyncIo != null)
                        {
                            // After disposal the field is set to null, so no later call reaches
                            // the disposed async I/O object.
                            m_asyncIo.Dispose();
                            m_asyncIo = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors from ending the backup or from cleanup are logged rather than
                    // rethrown, so closing does not fail because of them.
                    Logger.ErrorFormat("Error occured while closing file {0}: {1}", m_archiveFile.GetArchiveFileName(), e.Message);
                }
                // The flag is set even after a logged error, so this cleanup is never attempted
                // again.
                m_closed = true;
            }
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            _AssertDisposed();
            return m_wrapperStream.EndRead(asyncResult);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            _AssertDisposed();
            m_wrapperStream.EndWrite(asyncResult);
        }

        public override int ReadByte()
        {
            _AssertDisposed();
            return m_wrapperStream.ReadByte();
        }

        public override int ReadTimeout
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.ReadTimeout;
            }
            set
            {
                _AssertDisposed();
                m_wrapperStream.ReadTimeout = value;
            }
        }

        public override void WriteByte(byte value)
        {
            _AssertDisposed();
            m_wrapperStream.WriteByte(value);
        }

        public override int WriteTimeout
        {
            get
            {
                _AssertDisposed();
                return m_wrapperStream.WriteTimeout;
            }
            set
            {
                m_wrapperStream.WriteTimeout = value;
            }
        }

        bool ICompressedBlockReader.ConfigureReader(Version archiveVersion, int blockSize)
        {
            // This returns false, rather than throwing, when the base stream is not a block
            // reader. Otherwise it returns the base stream's own result.
            return m_baseStream is ICompressedBlockReader && ((ICompressedBlockReader)m_baseStream).ConfigureReader(archiveVersion, blockSize);
        }

        bool ICompressedBlockReader.ReadNextBlock(MemorySegment buffer, out CompressedBlockInfo info)
        {
            // Unlike ConfigureReader, reading a block throws NotSupportedException when the base
            // stream does not implement ICompressedBlockReader.
            if (m_baseStream is ICompressedBlockReader)
            {
                return ((ICompressedBlockReader)m_baseStream).ReadNextBlock(buffer, out info);
            }
            else
            {
                throw new NotSupportedException("Underlying stream does not implemented Melretro.SQLsafe.Service.Backup.Compression.ICompressedBlockReader.");
            }
        }
    }
}
