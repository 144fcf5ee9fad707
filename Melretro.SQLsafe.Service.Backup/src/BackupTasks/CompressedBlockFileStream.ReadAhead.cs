using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared;

namespace BackupTasks
{
    /// <summary>
    /// The read-ahead half: the @ReadFile thread fills the blocks of the ring in the order they
    /// are queued, from the file's position, each for the read sequence it was queued in. The
    /// reader takes the blocks in ring order, skips those of an earlier sequence (queued before a
    /// seek) and hands each used block back to the queue for the next part of the file.
    /// </summary>
    internal sealed partial class CompressedBlockFileStream
    {
        /// <summary>How long the read-ahead thread waits for a queued block before it checks for disposal.</summary>
        private const int QueueWaitMilliseconds = 100;

        /// <summary>
        /// The ring of read-ahead blocks (at least two). Only the first is queued at first; the
        /// others start ready for no sequence, so the reader queues each in turn.
        /// </summary>
        private void AllocateBlocks( int count )
        {
            m_blocks = new ReadAheadBlock[Math.Max( count, 2 )];
            for (int i = 0; i < m_blocks.Length; i++)
                m_blocks[i] = new ReadAheadBlock( i, m_targetBlockSize, i != 0 );
        }

        /// <summary>The block the reader is at; the read-ahead thread starts with the first use.</summary>
        private ReadAheadBlock GetCurrentBlock()
        {
            lock (m_stateLock)
            {
                if ((m_bgReadThread.ThreadState & ThreadState.Unstarted) != 0)
                    m_bgReadThread.Start();
            }
            return m_blocks[m_currentBlockIndex];
        }

        /// <summary>The current block holds data of this read sequence: a failure to read it is the reader's.</summary>
        private void SwitchToCurrentBlock()
        {
            ReadAheadBlock block = GetCurrentBlock();
            if (block.error != null)
                throw new SQLsafeException( string.Format( "Reading the backup archive {0} failed: {1}", m_filename, block.error.Message ), block.error );
        }

        /// <summary>Moves to the next block of the ring and queues the one left for the next part of the file.</summary>
        private void SwitchToNextBlock()
        {
            ReadAheadBlock block = GetCurrentBlock();
            m_currentBlockIndex = (m_currentBlockIndex + 1) % m_blocks.Length;
            block.Reset();
            block.generation = m_readSequence.Value;
            m_blockQueue.Enqueue( block );
        }

        private void CheckBgThreadError()
        {
            lock (m_backgroundException.SyncRoot)
            {
                if (m_backgroundException.Value != null)
                    throw new SQLsafeException( string.Format( "The read-ahead thread of the backup archive {0} failed: {1}", m_filename, m_backgroundException.Value.Message ), m_backgroundException.Value );
            }
        }

        /// <summary>
        /// The @ReadFile thread: fills each queued block of the current read sequence from the
        /// file's position (a block of an earlier sequence is only handed back) until disposal. It
        /// reads the file as it is opened, asynchronously; this stream's own BeginRead is closed to
        /// its callers.
        /// </summary>
        private void ReadAheadThreadProc()
        {
            try
            {
                while (!m_disposing)
                {
                    ReadAheadBlock block = m_blockQueue.Dequeue( QueueWaitMilliseconds );
                    if (block == null)
                        continue;
                    lock (m_readSequence.SyncRoot)
                    {
                        if (block.generation == m_readSequence.Value)
                        {
                            try
                            {
                                block.startOffset = base.Position;
                                byte[] buffer = block.buffer.GetBuffer();
                                int filled = 0, read;
                                while (filled < m_targetBlockSize && (read = base.EndRead( base.BeginRead( buffer, filled, m_targetBlockSize - filled, null, null ) )) > 0)
                                    filled += read;
                                block.buffer.bytesFilled = filled;
                                block.buffer.isEndOfStream = filled == 0;
                            }
                            catch (Exception x)
                            {
                                block.error = x;
                            }
                            if (Logger.IsEnabled( BackupEngineDebugFlag ))
                                Logger.DebugFormat( "@ReadFile: block {0} at {1:#,0}: {2:#,0} bytes", block.blockIndex, block.startOffset, block.buffer.bytesFilled );
                        }
                    }
                    block.SetDataReady();
                }
            }
            catch (Exception x)
            {
                lock (m_backgroundException.SyncRoot)
                    m_backgroundException.Value = x;
                foreach (ReadAheadBlock block in m_blocks)
                    block.SetDataReady();
            }
        }

        /// <summary>Reads count bytes into segment; returns it shrunk to the bytes read.</summary>
        private MemorySegment Read( MemorySegment segment, int count )
        {
            byte[] data = new byte[count];
            int done = 0, read;
            while (done < count && (read = Read( data, done, count - done )) > 0)
                done += read;
            Marshal.Copy( data, 0, segment.Ptr, done );
            return segment.Shrink( done );
        }

        private sealed partial class BufferSlot
        {
            public byte[] GetBuffer()
            {
                return m_buffer.Buffer;
            }

            /// <summary>Bytes read into the slot and not yet taken.</summary>
            public int AvailableBytes()
            {
                return bytesFilled - bufferOffset;
            }

            public int Read( byte[] buffer, int offset, int count )
            {
                int read = Math.Min( count, AvailableBytes() );
                Buffer.BlockCopy( m_buffer.Buffer, bufferOffset, buffer, offset, read );
                bufferOffset += read;
                return read;
            }

            public void Reset()
            {
                bufferOffset = 0;
                bytesFilled = 0;
                isEndOfStream = false;
            }

            public void Free()
            {
                m_buffer.Free();
            }
        }

        private sealed partial class ReadAheadBlock
        {
            public void WaitForDataReady()
            {
                m_readyEvent.WaitOne();
            }

            public void SetDataReady()
            {
                m_readyEvent.Set();
            }

            /// <summary>Empties the block for its next read; it is not ready until then.</summary>
            public void Reset()
            {
                RequestExclusiveAccess();
                try
                {
                    m_readyEvent.Reset();
                    buffer.Reset();
                    error = null;
                }
                finally
                {
                    ReleaseExclusiveAccess();
                }
            }

            /// <summary>Held by a segment of the block's memory (and by Reset and Dispose) so that the memory stays while it is used.</summary>
            public void RequestExclusiveAccess()
            {
                Monitor.Enter( m_extentBusyFlag.SyncRoot );
            }

            public void ReleaseExclusiveAccess()
            {
                Monitor.Exit( m_extentBusyFlag.SyncRoot );
            }

            private void Dispose( bool disposing )
            {
                if (m_disposed)
                    return;
                m_disposed = true;
                if (disposing)
                {
                    RequestExclusiveAccess();
                    try
                    {
                        m_readyEvent.Close();
                        if (m_pinnedBufferHandle.IsAllocated)
                            m_pinnedBufferHandle.Free();
                        buffer.Free();
                    }
                    finally
                    {
                        ReleaseExclusiveAccess();
                    }
                    GC.SuppressFinalize( this );
                }
            }
        }

        private sealed partial class BlockQueue
        {
            public void Enqueue( ReadAheadBlock block )
            {
                lock (m_queueLock)
                    m_queue.Enqueue( block );
                lock (syncLock)
                    Monitor.PulseAll( syncLock );
            }

            /// <summary>The next queued block; null when none is queued within timeout milliseconds.</summary>
            public ReadAheadBlock Dequeue( int timeout )
            {
                lock (syncLock)
                {
                    lock (m_queueLock)
                    {
                        if (m_queue.Count > 0)
                            return m_queue.Dequeue();
                    }
                    Monitor.Wait( syncLock, timeout );
                }
                lock (m_queueLock)
                    return m_queue.Count > 0 ? m_queue.Dequeue() : null;
            }
        }
    }
}
