/*
 * Reads a backup archive file front to back through a set of read-ahead blocks and serves it both
 * as a byte stream and as a sequence of compressed blocks. The constructor opens the file for
 * unbuffered, asynchronous, sequential reads, allocates the blocks, queues the first one and
 * creates a reader thread. Read waits on each block, copies out its data and moves on to the next.
 * A read-sequence counter links the two sides: each block carries the sequence it was filled for,
 * and a seek outside the current block increments the counter so that older blocks are skipped.
 * ReadNextBlock uses Read and Seek to parse a block header, read its payload and skip its footer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;


namespace BackupTasks
{
    /// <summary>
    /// A read-stream that uses a read-ahead engine to queue up file IO.
    /// </summary>
    internal sealed partial class CompressedBlockFileStream : FileStream, ICompressedBlockReader, ICompressedBlockDevice
    {
        /// <summary>
        /// This is a cast from a raw flag value, because FileOptions has no named member for it.
        /// </summary>
        private const FileOptions NoBuffering = (FileOptions) 0x20000000;
        private const DebugFlag BackupEngineDebugFlag = (DebugFlag) 16384;

        private readonly object m_stateLock = new object ();
        private readonly object m_lock = new object ();
        private object m_readLock = new object ();
        private readonly string m_filename;
        private readonly string m_network;
        private readonly string m_user;
        private readonly IoErrorRetrySettings m_retry;
        private int m_bufferSize;
        private List <string> m_messages;

        private readonly int m_targetBlockSize;
        private ReadAheadBlock[] m_blocks;
        private readonly BlockQueue m_blockQueue;
        private int m_currentBlockIndex;

        private Thread m_bgReadThread;
        /// <summary>
        /// These fields are volatile so that a write on one thread is seen on other threads without
        /// taking a lock.
        /// </summary>
        private volatile bool m_bgDone;
        private volatile bool m_disposing;

        // Sync used to track our seeks through the stream (we must seek to position 0 at times)
        private Sync <int> m_readSequence;

        private long m_position;
        /// <summary>
        /// Records the position of the last seek that left the current block; the Position setter
        /// and Seek update it together with m_position.
        /// </summary>
        private long m_lastExternalSavedPosition;
        private long m_length;

        private readonly Sync <Exception> m_backgroundException;

        /// <summary>
        /// FileStream's own buffer is kept at 8 bytes, and Read serves data from the read-ahead
        /// blocks instead. filename must be non-empty and retrySettings non-null.
        /// </summary>
        public CompressedBlockFileStream( string filename, int deviceNumber, string network, string user, IoErrorRetrySettings retrySettings, int blockSize )
            : base( filename, FileMode.Open, FileAccess.Read, FileShare.Read, 8, FileOptions.Asynchronous | FileOptions.SequentialScan | NoBuffering )
        {
            ArgumentHelper.AssertNotNullOrEmpty( filename, "filename" );
            ArgumentHelper.AssertNotNull( retrySettings, "retrySettings" );

            BackupServiceConfig config = Melretro.SQLsafe.Shared.RegistrySettings.BackupService.BackupServiceConfig;

            m_filename = filename;
            m_network = network;
            m_user = user;
            m_retry = retrySettings;
            // The size is rounded up to a multiple of 4096 below: 10000 leaves a remainder of
            // 1808, so 2288 is added to give 12288, while 8192 is kept as it is.
            m_targetBlockSize = blockSize;
            m_bufferSize = 0;
            m_messages = new List <string> ();
            m_blockQueue = new BlockQueue ();

            // Round the block size up to a 4k boundary
            if (m_targetBlockSize % 4096 != 0)
                m_targetBlockSize += 4096 - m_targetBlockSize % 4096;

            m_backgroundException = new Sync <Exception> ();
            m_readSequence = new Sync <int> ();

            // The RestoreCacheCount setting from the service configuration decides how many
            // read-ahead blocks are allocated.
            AllocateBlocks( config.RestoreCacheCount );

            m_position = 0;
            m_lastExternalSavedPosition = 0;
            m_currentBlockIndex = 0;

            // Stamping block 0 with the current sequence makes its data usable by the first Read;
            // until a block is stamped its generation is -1.
            m_blocks[0].generation = m_readSequence.Value;
            m_blockQueue.Enqueue( m_blocks[0] );

            m_bgReadThread = new Thread( ReadAheadThreadProc );
            m_bgReadThread.Name = ThreadSpawner.BuildThreadName( "@ReadFile" + deviceNumber.ToString() );
            m_bgReadThread.Priority = ThreadPriority.AboveNormal;
            // A background thread does not keep the process alive.
            m_bgReadThread.IsBackground = true;

            m_bgDone = false;
        }

        #region *** Finalizer / Dispose ***

        protected override void Dispose( bool disposing )
        {
            // gotLock tracks whether this thread holds m_lock at the moment, because the lock is
            // released partway through and the finally block may exit it only while it is still
            // held.
            bool gotLock = false;
            try
            {
                Monitor.Enter( m_lock );
                gotLock = true;

                if (m_disposing)
                    return;

                if (disposing)
                {
                    // m_disposing is set before the lock is released, so a concurrent Dispose
                    // returns early and every later Read throws ObjectDisposedException.
                    m_disposing = true;

                    try
                    {
                        // Release the lock while we wait for the read-ahead thread to exit
                        Monitor.Exit( m_lock );
                        gotLock = false;

                        if (m_bgReadThread != null && m_bgReadThread.IsAlive)
                            m_bgReadThread.Join();
                    }
                    catch (Exception)
                    {
                        // pass
                    }
                    finally
                    {
                        // Each block is disposed inside its own try, so one failure does not leave
                        // the remaining blocks undisposed; this loop runs even when the join
                        // threw.
                        for (int i = 0; i < m_blocks.Length; i++)
                        {
                            ReadAheadBlock block = m_blocks[i];
                            try
                            {
                                if (block != null)
                                    block.Dispose();
                            }
                            catch (Exception)
                            {
                                // pass
                            }
                        }
                    }
                }
            }

            finally
            {
                // The base FileStream is disposed on every path, including the early return and
                // the finalizer path, and the finalizer path does not touch the blocks.
                base.Dispose( disposing );

                if (gotLock)
                {
                    Monitor.Exit( m_lock );
                }
            }
        }


        #endregion

        #region *** FileStream/Stream overrides ***


        public override IAsyncResult BeginRead( byte[] array, int offset, int numBytes, AsyncCallback userCallback, object stateObject )
        {
            // Asynchronous reads are refused so that every read goes through Read and keeps the
            // block and position bookkeeping correct.
            throw new NotSupportedException();
        }


        public override long Length
        {
            get
            {
                // A value of 0 also means "not yet fetched", so for a zero-length file the base
                // stream is queried again on every call.
                if (m_length == 0)
                    m_length = base.Length;
                return m_length;
            }
        }


        public override int Read( byte[] buffer, int offset, int count )
        {
            if (m_disposing)
                throw new ObjectDisposedException( GetType().Name );

            CheckBgThreadError ();

            int totalBytesRead = 0;

            int remaining = count;
            int destinationOffset = offset;

            // Each pass handles one block. It waits until the block is ready and uses the block
            // only when its generation equals the current read sequence; otherwise it skips the
            // block as stale data from before a seek.
            while (remaining > 0)
            {
                ReadAheadBlock block = GetCurrentBlock ();

                block.WaitForDataReady();

                if (m_readSequence.Value == block.generation)
                {
                    SwitchToCurrentBlock ();

                    // We have valid data....
                    if (block.buffer.isEndOfStream)
                        break; // The bg thread hit EOF.

                    // A block whose data was already drained by earlier reads falls through to the
                    // next block.
                    if (block.buffer.AvailableBytes() > 0)
                    {
                        int fromBlock = block.buffer.AvailableBytes();
                        // Example: a count of 100 against a block holding 60 bytes copies all 60
                        // and goes on with 40 remaining; if the next block holds 500 bytes, 40 are
                        // copied and the loop stops with 100 read. When a block holds exactly the
                        // remaining amount, the else branch drains it but stays on it, so the next
                        // Read finds it empty and moves past it.
                        if (fromBlock < remaining)
                        {
                            // We have less than we still need so copy all of it out.
                            int read = block.buffer.Read(buffer, destinationOffset, fromBlock);
                            totalBytesRead += read;
                            destinationOffset += read;
                            remaining -= read;
                        } else
                        {
                            // We have at least as much as we still need so copy as much as we still need
                            totalBytesRead += block.buffer.Read( buffer, destinationOffset, remaining );
                            break; // Done
                        }
                    }
                }

                // This line is reached only after a block has been drained or skipped as stale; a
                // partly used block stays current for the next call.
                SwitchToNextBlock ();
            }
            // Interlocked keeps this 64-bit update atomic with respect to Position and Seek. At
            // end of stream, fewer bytes than requested are returned, and the count can be 0.
            Interlocked.Add (ref m_position, totalBytesRead);
            return totalBytesRead;
        }


        public override int ReadByte()
        {
            var buf = new byte[1];
            // A read that returns 0 bytes means end of stream and is mapped to -1, as Stream
            // requires.
            if (Read( buf, 0, 1 ) == 1)
                return buf[0];
            return -1;
        }


        public override IntPtr Handle
        {
            // Like SafeFileHandle, the raw handle is refused, so the file can be read and
            // positioned only through this class.
            get { throw new NotSupportedException( "File handle may not be accessed from this stream." ); }
        }


        public override Microsoft.Win32.SafeHandles.SafeFileHandle SafeFileHandle
        {
            get { throw new NotSupportedException( "File handle may not be accessed from this stream." ); }
        }


        public override long Position
        {
            get
            {
                return m_position;
            }

            set
            {
                // The read-sequence lock makes the range check and any sequence increment one step
                // with respect to the locked path in Seek.
                lock (m_readSequence.SyncRoot)
                {
                    // Block 0's buffer length is used as the size of every block. Example: a
                    // current block that starts at 8192 and holds 4096 bytes covers offsets 8192
                    // to 12287. A value of 10000 falls inside it, so the in-block offset becomes
                    // 1808 and the file is not touched.
                    int currentBlockSize = m_blocks[0].buffer.GetBuffer().Length;
                    long currentBeginPos = GetCurrentBlock ().startOffset;
                    long currentEndPos = currentBeginPos + currentBlockSize;

                    if (value >= currentBeginPos && value < currentEndPos)
                    {
                        // Optimize for cases where our requested position is within the bounds of current block

                        CheckBgThreadError ();
                        GetCurrentBlock ().WaitForDataReady ();

                        // Move the buffer's inner offset to point to the delta.
                        GetCurrentBlock ().buffer.bufferOffset = (int) (value - currentBeginPos);

                        Interlocked.Exchange ( ref m_position, value );
                    } else
                    {
                        //
                        // Seek in the underlying file to begin read-ahead there
                        //
                        m_readSequence.Value++;
                        // After the increment, every block stamped with the old sequence is
                        // skipped by Read, and the file pointer moves here so that reading resumes
                        // at value.
                        base.Position = value;
                        if (Logger.IsEnabled( BackupEngineDebugFlag ))
                            Logger.DebugFormat( "Position_set({0}) - {1}", value, m_readSequence.Value );
                        Interlocked.Exchange ( ref m_position, value );
                        Interlocked.Exchange ( ref m_lastExternalSavedPosition, m_position );
                    }
                }
            }
        }


        public override long Seek( long offset, SeekOrigin origin )
        {
            // The origin is first resolved to an absolute offset: Current adds m_position and End
            // adds Length. For example, Seek(-16, End) on a 1048576-byte file targets 1048560.
            long desiredOffset = offset;

            switch (origin)
            {
                case SeekOrigin.Begin:
                    break;

                case SeekOrigin.Current:
                    desiredOffset += m_position;
                    break;

                case SeekOrigin.End:
                    desiredOffset += Length;
                    break;

                default:
                    throw new ArgumentException( @"Unsupported SeekOrigin.", @"origin" );
            }

            var currentBlockSize = m_blocks[0].buffer.GetBuffer().Length;
            long currentBeginPos = GetCurrentBlock ().startOffset;
            long currentEndPos = currentBeginPos + currentBlockSize;

            // This is the same in-block shortcut as in the Position setter, but here it runs
            // before the read-sequence lock is taken; only the path that seeks the file is locked.
            if (desiredOffset >= currentBeginPos && desiredOffset < currentEndPos)
            {
                // Optimize for cases where our requested position is within the bounds of current block

                CheckBgThreadError ();
                GetCurrentBlock ().WaitForDataReady ();

                // Move the buffer's inner offset to point to the delta.
                GetCurrentBlock ().buffer.bufferOffset = (int) (desiredOffset - currentBeginPos);

                Interlocked.Exchange ( ref m_position, desiredOffset );
            } else
            {
                lock (m_readSequence.SyncRoot)
                {
                    //
                    // Seek in the underlying file to begin read-ahead there
                    //
                    m_readSequence.Value++;
                    // The base seek returns the new absolute position, which is stored both as
                    // m_position and as the saved external position.
                    Interlocked.Exchange ( ref m_position, base.Seek ( desiredOffset, SeekOrigin.Begin ) );
                    Interlocked.Exchange ( ref m_lastExternalSavedPosition, m_position );

                    if (Logger.IsEnabled( BackupEngineDebugFlag ))
                        Logger.DebugFormat( "Seek({0}, {1}) - {2}", offset, origin, m_readSequence.Value );
                }
            }

            return m_position;
        }


        #endregion

        #region *** ICompressedBlockReader Members ***

        /// <summary>
        /// ConfigureReader must run before ReadNextBlock, which uses the version, transfer size and
        /// footer size stored here. maxTransferSize must lie between 65536 and 4194304; the method
        /// returns true whenever both checks pass.
        /// </summary>
        bool ICompressedBlockReader.ConfigureReader( Version archiveVersion, int maxTransferSize )
        {
            ArgumentHelper.AssertNotNull( archiveVersion, "archiveVersion" );
            ArgumentHelper.AssertNotOutOfRange( maxTransferSize, 65536, 4194304, "maxTransferSize" );

            m_backupArchiveVersion = archiveVersion;
            m_maxTransferSize = maxTransferSize;
            m_blockHeaderSize = BackupArchiveScribe.GetCompressedBlockHeaderSize( archiveVersion );
            m_blockFooterSize = BackupArchiveScribe.GetCompressedBlockFooterSize( archiveVersion );
            return true;
        }

        private Version m_backupArchiveVersion;
        private int m_maxTransferSize, m_blockHeaderSize, m_blockFooterSize;
        /// <summary>
        /// A volatile latch that is set once a block marked last has been read; from then on
        /// ReadNextBlock returns false.
        /// </summary>
        private volatile bool m_receivedLastBlock;

        public bool ReadNextBlock( MemorySegment outBuffer, out CompressedBlockInfo blockInfo )
        {
            // m_readLock serializes whole-block reads, so the header, payload and footer of one
            // block never interleave with another caller's read.
            lock (m_readLock)
            {
                blockInfo = new CompressedBlockInfo ();

                if (m_receivedLastBlock)
                {
                    // If, at any point, we detect that we've already received the last block, just short circuit...
                    blockInfo.IsLastBlock = true;
                    // The output buffer is shrunk to zero length, so the caller receives no data.
                    blockInfo.CompressedData = outBuffer.Shrink (0);
                    return false;
                }

                if (Logger.IsEnabled( BackupEngineDebugFlag ))
                    Logger.DebugFormat( "Read SFWB at file offset {0:#,0}...", Position );

                int uncompressedSize = 0, compressedSize = 0;

                // The header is parsed from this stream itself, so reading it goes through Read
                // and advances Position.
                BackupArchiveScribe.ReadCompressedBlockHeader( this, m_backupArchiveVersion, m_maxTransferSize, out blockInfo.IsLastBlock, out blockInfo.DeviceNumber, out blockInfo.CompressionLevel, out blockInfo.UncompressedLength, out uncompressedSize, out compressedSize, out blockInfo.DeviceBlock );

                if (Logger.IsEnabled( BackupEngineDebugFlag ))
                    Logger.DebugFormat( "Read SFWB complete.  DEV={0}, CMP={1:X4}, U={2}, C={3}, E={4}, L={5}", blockInfo.DeviceNumber, (int) blockInfo.CompressionLevel, blockInfo.UncompressedLength, uncompressedSize, compressedSize, blockInfo.IsLastBlock );

                // The latch is set before the payload is read, so the next call returns false even
                // when this read throws. The payload length is compressedSize, or uncompressedSize
                // when compressedSize is 0; for example, U=65536 with C=0 reads 65536 bytes. The
                // footer skip sits in the finally, so it runs even when the payload read fails.
                try
                {
                    if (blockInfo.IsLastBlock)
                        m_receivedLastBlock = true;

                    // Read the compressed data
                    blockInfo.CompressedData = Read( outBuffer, (compressedSize != 0) ? compressedSize : uncompressedSize );

                    // The call returns true even for the block marked last; only the call after it
                    // returns false.
                    return true;
                }
                finally
                {
                    // Skip the footer
                    if (m_blockFooterSize > 0)
                        Seek( m_blockFooterSize, SeekOrigin.Current );
                }
            }
        }


        #endregion


        #region Nested type: BufferSlot

        /// <summary>
        /// Buffer that holds the data read for one read-ahead block and tracks how much of it has been consumed.
        /// </summary>
        private sealed partial class BufferSlot
        {
            private readonly ManagedBufferPool.BufferHandle m_buffer;
            /// <summary>
            /// The read offset within the buffer; the Position setter and Seek assign it directly
            /// to jump within the current block.
            /// </summary>
            public int bufferOffset;

            public volatile int bytesFilled;
            public volatile bool isEndOfStream;

            public BufferSlot (int capacity)
            {
                m_buffer = ManagedBufferPool.Default.GetBuffer(capacity);
            }
        }


        #endregion


        #region Nested type: ReadAheadBlock

        /// <summary>
        /// One block of data queued for the background read-ahead thread.
        /// </summary>
        private sealed partial class ReadAheadBlock : IDisposable
        {
            private volatile bool m_disposed;

            public readonly int blockIndex;
            public readonly BufferSlot buffer;

            private readonly GCHandle m_pinnedBufferHandle;
            private readonly Melretro.SQLsafe.Shared.ManualResetEventSlim m_readyEvent;

            /// <summary>
            /// The read sequence this block was filled for; Read uses the block's data only when
            /// this equals the current sequence, and the constructor starts it at -1.
            /// </summary>
            public volatile int generation;
            /// <summary>
            /// The file offset of the block's first byte; the Position setter and Seek compare
            /// their targets against it.
            /// </summary>
            public long startOffset;

            public volatile Exception error;

            private readonly Sync <int> m_extentBusyFlag; // Avoids dispose of buffer by app-side thread.


            public ReadAheadBlock ( int index, int blockSize, bool isSignalledAtConstruction )
            {
                blockIndex = index;

                buffer = new BufferSlot ( blockSize );

                // Pinning keeps the buffer's address fixed for the whole life of the block, so raw
                // pointers into the buffer stay valid.
                m_pinnedBufferHandle = GCHandle.Alloc ( buffer.GetBuffer (), GCHandleType.Pinned );

                m_readyEvent = new Melretro.SQLsafe.Shared.ManualResetEventSlim ( isSignalledAtConstruction );

                generation = -1;
                startOffset = 0;
                error = null;
                m_extentBusyFlag = new Sync <int> ( 0 );
            }


            ~ReadAheadBlock ()
            {
                Dispose ( false );
            }


            public void Dispose ()
            {
                Dispose ( true );
            }

            #region *** Nested type: BlockSegment ***

            /// <summary>
            /// A memory segment that holds its block's exclusive access for its whole lifetime:
            /// access is requested in the constructor and released on explicit dispose.
            /// </summary>
            internal class BlockSegment : MemorySegment
            {
                private ReadAheadBlock m_block;
                private volatile bool m_disposed;
                public BlockSegment ( IntPtr startAddress, int length, ReadAheadBlock block )
                    : base ( startAddress, length )
                {
                    m_block = block;
                    m_block.RequestExclusiveAccess ();
                }

                protected override void Dispose ( bool disposing )
                {
                    // m_disposed limits the release to one time. The finalizer path skips the
                    // release, and the base segment is disposed on both paths.
                    if (!m_disposed)
                    {
                        m_disposed = true;

                        try
                        {
                            if (disposing)
                            {
                                m_block.ReleaseExclusiveAccess ();
                            }
                        }
                        finally
                        {
                            base.Dispose ( disposing );
                        }
                    }
                }
            }


            #endregion
        }


        #endregion

        #region Nested type: BlockQueue

        private sealed partial class BlockQueue
        {
            private readonly Queue <ReadAheadBlock> m_queue;
            private readonly object m_queueLock = new object ();
            public readonly object syncLock = new object ();


            public BlockQueue ()
            {
                m_queue = new Queue <ReadAheadBlock> ();
            }
        }


        #endregion
    }
}
