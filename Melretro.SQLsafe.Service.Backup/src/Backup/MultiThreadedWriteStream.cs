using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using BackupTasks;
using DecompressionFilters;
using VirtualDisks;

namespace Backup
{
    internal sealed partial class MultiThreadedWriteStream : CompressedBlockStreamBase, ICompressedBlockWriter
    {
        /// <summary>
        /// Class used to queue up cache entries.
        /// </summary>
        private sealed class CacheSlot
        {
            /// <summary>
            /// Queued cache entry.
            /// </summary>
            public CACHEENTRY cacheEntry;
        }

        /// <summary>
        /// Queue update management for the cache.
        /// </summary>
        private sealed partial class WriteQueue
        {
            /// <summary>
            /// List of queued cache entries.
            /// </summary>
            private readonly Queue<CacheSlot> pendingSlots = new Queue<CacheSlot>();
            
            /// <summary>
            /// Required for queue accesses
            /// </summary>
            public readonly object queueLock = new object();
            
            /// <summary>
            /// Required to signal queue events.
            /// </summary>
            public readonly object signalLock = new object();
        }
        
        /// <summary>
        /// Log writer of the backup operation.
        /// </summary>
        private readonly BackgroundLogWriter logWriter;
        
        /// <summary>
        /// Backup operation configuration.
        /// </summary>
        private readonly BackupOperationConfig backupConfig;

        /// <summary>
        /// Backup operation being performed.
        /// </summary>
        private readonly BackupOperation operation;
        
        /// <summary>
        /// Locking object for writes and flushes.
        /// </summary>
        private readonly Object writeLock = new Object();

        /// <summary>
        /// Locking object for disposal.
        /// </summary>
        private readonly Object disposeLock = new Object();

        /// <summary>
        /// Kept for code outside this file; it is not locked anywhere here.
        /// </summary>
        private readonly Object reserveLock = new Object();

        private readonly Object reserveCountLock = new Object();
        
        /// <summary>
        /// Signals the write thread to stop.
        /// </summary>
        private readonly Sync<Boolean> stopWriteThread = false;

        /// <summary>
        /// Cache used to store blocks before writing them to disk. 
        /// </summary>
        private readonly CACHEENTRY[] cache;
        
        /// <summary>
        /// Cache index to the block to be written next.
        /// </summary>
        private volatile int cacheIndex;

        /// <summary>
        /// Limit of overlapping cache entries.
        /// </summary>
        private int cacheOverlapLimit;

        /// <summary>
        /// Exception that was thrown in the writing thread.
        /// </summary>
        private readonly Sync<System.Exception> writeException;

        /// <summary>
        /// Virtual devices available for this stream.
        /// </summary>
        private readonly VirtualDevice[] virtualDevices;

        /// <summary>
        /// Cache update management queue.
        /// </summary>
        private readonly WriteQueue writeQueue;

        /// <summary>
        /// Thread responsible for writing the cache to the output device.
        /// </summary>
        private Thread writeThread;
        
        /// <summary>
        /// Kept for code outside this file; it is not used here.
        /// </summary>
        private readonly Object threadListLock = new Object();

        private volatile bool stopRequested;
        
        private Boolean isStopped;

        private int reserveCount;

        /// <summary>
        /// Kept for code outside this file; it is not used here.
        /// </summary>
        private int flushCount;
        
        private readonly Object dictionaryLock = new Object();

        /// <summary>
        /// Indicates that that this stream has been disposed of and is no longer available for use.
        /// </summary>
        private volatile bool isDisposed = false;

        /// <summary>
        /// Construct a new concurrent write stream which provides backup data write access.
        /// </summary>
        /// <param name="config">Engine configuration settings.</param>
        /// <param name="deviceStream">Device stream to which the data is written.</param>
        /// <param name="devices">Virtual devices of this operation.</param>
        /// <param name="operation">Backup operation being performed.</param>
        /// <param name="fileSize">Kilobytes of data to be written out to the file.</param>
        internal MultiThreadedWriteStream(EngineOperationConfig config, DeviceStream deviceStream, VirtualDevice[] devices, BackupOperation operation, int fileSize)
            : base(config, deviceStream, fileSize) {

                // The operation gives the log writer and the cache block size, so it must be set
                // before the cache is built.
                this.operation = operation;
                logWriter = operation.GetLogWriter();
                backupConfig = config.OperationConfig as BackupOperationConfig;
                // The exception type is ArgumentNullException even though the config exists; the
                // check fails on a non-backup config.
                if (backupConfig == null) {
                    throw new ArgumentNullException("OperationConfig is not correct for a backup.");
                }
                writeQueue = new WriteQueue();
                writeException = new Sync<System.Exception>();
                
                // The cache is a ring of BackupCacheCount entries, and each entry is given the
                // array and its own index.
                cache = new CACHEENTRY[config.ServiceConfig.BackupCacheCount];
                try {
                    cacheOverlapLimit = config.ServiceConfig.BackupCacheOverlaps;
                    for (Int32 i = 0; i < cache.Length; ++i) {
                        cache[i] = new CACHEENTRY(ManagedBufferPool.Default, cache, i, operation.GetCacheBlockSize());
                    }
                    Logger.DebugFormat("File Cache: [Size={0}x{1}KB, Limit={2}]", cache.Length, operation.GetCacheBlockSize() / 1024, cacheOverlapLimit);
                    
                    // CacheIndex for the stream starts at the first entry:
                    cacheIndex = 0;

                    // Assign array of virtual devices (if present):
                    virtualDevices = devices;

                    // Start the thread which actually writes out the blocks to disk.
                    writeThread = ThreadSpawner.StartBackground("@WriteFile" + deviceStream.GetPacket().ToString(), ThreadPriority.AboveNormal, this.WriteCacheThread);
                } catch (Exception) {
                    // Clean up on failure:
                    Dispose(true);
                    throw;
                }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteWithFieldTracking(buffer, offset, count, null);
        }

        #region Stream Methods and Properties

        public override Boolean CanWrite
        {
            get { return true; }
        }

        public override void WriteByte(Byte value)
        {
            if (isDisposed) {
                throw new ObjectDisposedException(GetType().ToString());
            }
            Write(new byte[] { value }, 0, 1);
        }

        /// <summary>
        /// Flush any buffered data to the underlying store device, then flush the underlying device.
        /// </summary>
        public override void Flush()
        {
            // The log line is written before the disposal check, so it can appear for a disposed
            // stream.
            if (Logger.IsEnabled(DebugFlag.WriteFileThreadLogging)) {
                Logger.DebugFormat("MultiThreadedWriteStream.Flush({0}) - BEGIN", deviceStream.GetPacket());
            }

            if (isDisposed) {
                throw new ObjectDisposedException(GetType().ToString());
            }

            // Grab the write lock, just in case we're in another thread, to avoid state corruption:
            lock (writeLock)
            {

                // A failed or stopped operation skips all of this, including the final padding,
                // the thread join and the device flush.
                if (!operation.HasFailed() && !operation.IsStopped())
                {
                // Nudge the stream into the next block of sector alignment.
                    BackupArchiveScribe.WritePaddingToNextSectorBoundary(this.GetCurrentCacheEntry().Stream, engineConfig.BytesPerSector);
                    if (this.GetCurrentCacheEntry().Stream.Length > 0)
                    {
                        FinalizeCacheEntryWrite();
                    }

                // Signal the worker thread so that it can go away
                    lock (stopWriteThread.SyncRoot) { stopWriteThread.Value = true; }

                // Wait for queued and in-progress writes to complete.
                    try
                    {
                        // Errors from Join are ignored; a write failure reaches callers through
                        // writeException instead.
                        writeThread.Join();
                    }
                    catch (Exception)
                    {
                    }

                // Actually flush the data device stream.
                    deviceStream.Flush();

                // Close all open streams.
                    CloseAll(ResetCacheEntry);

                // Restart the write thread for our next Flush:
                    lock (stopWriteThread.SyncRoot) { stopWriteThread.Value = false; }
                    writeThread = ThreadSpawner.StartBackground("@WriteFile" + deviceStream.GetPacket().ToString(), ThreadPriority.AboveNormal, this.WriteCacheThread);
                    // Runs after the new thread starts, so the next write cycle starts from a
                    // reset state.
                    ResetWriteState();
                }
            }

            if (Logger.IsEnabled(DebugFlag.WriteFileThreadLogging)) {
                Logger.DebugFormat("MultiThreadedWriteStream.Flush({0}) - END", deviceStream.GetPacket());
            }
        }

        #endregion

        #region Methods for comm with worker threads

        /// <summary>
        /// Dispose of our managed block stream.
        /// </summary>
        /// <param name="disposing">Indicates whether we should release finalizable resources.</param>
        protected override void Dispose(bool disposing)
        {
            // disposeLock makes concurrent Dispose calls run one at a time; the second one finds
            // isDisposed already set.
            lock (disposeLock)
            {
                try {
                    if (!isDisposed) {
                        if (disposing) {
                            // Set before Join so other threads stop taking new work while the
                            // write thread drains.
                            isDisposed = true;
                            try {
                                if (writeThread != null) {
                                    // The stop flag is not set here, so Join only returns once the
                                    // write thread ends by itself.
                                    writeThread.Join();
                                }
                            } catch (Exception) {
                            }
                            // Close all open streams.
                            if (cache != null) {
                                for (Int32 i = 0; i < cache.Length; ++i) {
                                    if (cache[i] != null) {
                                        cache[i].Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        #endregion

        #region ICompressedBlockWriter Members

        void ICompressedBlockWriter.WriteNextBlock(CompressedBlockInfo blockInfo, object ctx)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }
            lock (writeLock)
            {
                VrContentFixups contentCtx = ctx as VrContentFixups;
                if (contentCtx != null) {
                     // Fixups record the backup file offset where the block header is about to be
                     // written, taken from the current cache entry's position.
                     Boolean fixup = false;
                     if (contentCtx.HasContentFixups) {
                    	UInt32 pos = (UInt32)this.GetCurrentCacheEntry().Stream.Position;
                        foreach (VrContent vrc in contentCtx.ContentFixups) {
                            vrc.BkpFileOffset = pos;
                        }
                         fixup = true;
                     }
                     if (contentCtx.HasExtentFixups) {
                         UInt32 pos = (UInt32)this.GetCurrentCacheEntry().Stream.Position;
                         foreach (XB_EMap xbe in contentCtx.ExtentFixups) {
                             xbe.SetBkpFileOfs(pos);
                         }
                         fixup = true;
                     }
                     // Fixups are tied to the cache entry in which the block starts, even if the
                     // block runs on into later entries.
                     if (fixup) {
                         if (this.GetCurrentCacheEntry().VrFixups != null) {
                             this.GetCurrentCacheEntry().VrFixups.Append(contentCtx);
                         } else {
                             this.GetCurrentCacheEntry().VrFixups = contentCtx;
                         }
                     }
                }

                Int32 payloadRemaining = blockInfo.CompressedData.Size;
                Int32 offset = 0;
                
                // Write a block header to our payload stream.
                BackupArchiveScribe.WriteCompressedBlockHeader(this, blockInfo.IsLastBlock, blockInfo.DeviceNumber, blockInfo.CompressionLevel, engineConfig.EncryptionType, blockInfo.UncompressedLength, blockInfo.CompressedData.Size, blockInfo.DeviceBlock);

                while (payloadRemaining > 0) {
                    Int32 cachingCapacity = (int)this.GetCurrentCacheEntry().FreeCapacity;

                    // A payload larger than the free space fills the current entry, hands it off,
                    // and carries on in the next one; a block can span several entries.
                    if (cachingCapacity < payloadRemaining) {
                        unsafe {
                            this.GetCurrentCacheEntry().WriteBuffer(blockInfo.CompressedData.BytePtr, offset, cachingCapacity);
                        }
                            offset += cachingCapacity;
                            payloadRemaining -= cachingCapacity;
                        // Called only when an entry is full, so a payload that exactly fills it is
                        // handed off by a later write or by Flush.
                        FinalizeCacheEntryWrite();
                    } else {
                        unsafe {
                            this.GetCurrentCacheEntry().WriteBuffer(blockInfo.CompressedData.BytePtr, offset, payloadRemaining);
                        }
                        break;
                    }
                }
            }
        }

        #endregion
        }
}
