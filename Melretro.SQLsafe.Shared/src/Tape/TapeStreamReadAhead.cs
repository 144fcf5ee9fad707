/*
 * Reads a tape backup through a ring of fixed-size unmanaged cache buffers, which a background
 * thread fills ahead of the consumer. Read, ReadBytes, Seek and ReadNextBlock walk the ring by
 * fpos and take bytes from each entry. AdvanceReadCache then re-tags the spent entry and queues it
 * on readCache, and ReadThreadRoutine refills queued entries from tapeProvider. An entry is only
 * filled or consumed while its SequenceTag equals nextFileCacheMark. Read errors are stored and
 * rethrown on the consumer thread by AssertReadSuccess. StartReadThread must run before the first
 * read, and Dispose stops the thread before closing the provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;


namespace Melretro.SQLsafe.Shared.Tape
{
	public sealed partial class TapeStreamReadAhead : TapeStream, ICompressedBlockReader, ICompressedBlockDevice
    {
        /// <summary>
        /// Passed to tapeProvider.Close during Dispose; the shorter constructor sets it to true.
        /// </summary>
        readonly bool ownsSession;
        /// <summary>
        /// Byte size of every cache entry's buffer, always rounded up to a multiple of 4096 by the
        /// constructor.
        /// </summary>
        readonly int cacheBufferSize;

        /// <summary>
        /// Ring of cache entries; the entry at index i has CacheId i, which AdvanceReadCache relies
        /// on when it sets fpos.
        /// </summary>
        CacheEntry[] caches;
        /// <summary>
        /// Entries waiting for the reader thread to fill them, queued in the order the consumer
        /// will visit them.
        /// </summary>
        readonly ReadQueue readCache;

        /// <summary>
        /// Index in caches of the entry being consumed; only AdvanceReadCache moves it.
        /// </summary>
        int fpos;
        Thread readThread;
        /// <summary>
        /// Set to true by the reader thread when it starts; EnsureReaderStarted spins on it, so it
        /// is volatile.
        /// </summary>
        volatile bool readerRunning;
        /// <summary>
        /// Set under stateLock by Dispose; the reader thread and the read methods check it and
        /// stop.
        /// </summary>
        volatile bool disposing;

        /// <summary>
        /// An entry is filled by the reader thread and consumed by the read methods only while its
        /// SequenceTag equals this value.
        /// </summary>
        Sync<int> nextFileCacheMark;
        /// <summary>
        /// Holds a failure from outside the per-entry read; AssertReadSuccess throws it before any
        /// per-entry error.
        /// </summary>
        readonly Sync<Exception> readThreadFailure;

        Version archiveVersion;
        int maxTransferSize;
        int blockHeaderSize, blockFooterSize;
        /// <summary>
        /// Set once the last block's header is read, so later ReadNextBlock calls return false
        /// without touching the stream.
        /// </summary>
        volatile bool readerFinished;

        /// <summary>
        /// Held by the reader thread for a whole batch of queued entries.
        /// </summary>
        readonly object readerLock = new object();
        /// <summary>
        /// Shared by the reader's batch, AssertReadSuccess and Dispose, so a batch never overlaps
        /// the dispose check or the error check.
        /// </summary>
        readonly object stateLock = new object();
        /// <summary>
        /// Serializes ReadNextBlock, so a header, its payload and its footer are read as one unit.
        /// </summary>
        object blockLock = new object();

        public TapeStreamReadAhead(StorageDeviceProvider storageProvider, System.Collections.Hashtable storageConfigOptions, FileAccess access, string backupSetDescription)
            : this(storageProvider, storageConfigOptions, access, backupSetDescription, true)
        {
        }

        public TapeStreamReadAhead(StorageDeviceProvider storageProvider, System.Collections.Hashtable storageConfigOptions, FileAccess access, string backupSetDescription, bool ownsSession)
            : base(storageProvider, storageConfigOptions, access, backupSetDescription)
        {
            this.ownsSession = ownsSession;

            var config = RegistrySettings.BackupService.BackupServiceConfig;
            this.readCache = new ReadQueue();
            // Each buffer holds at least two maximum VDI transfers. Example: a result of 1,000,000
            // leaves 576 after dividing by 4096, so 3,520 is added, giving 1,003,520 (245 × 4096).
            this.cacheBufferSize = Math.Max(config.RestoreCacheSize, config.DefaultVdiMaxTransferSize * 2);
            if ((this.cacheBufferSize % 4096) != 0)
                this.cacheBufferSize += 4096 - this.cacheBufferSize % 4096;

            this.readThreadFailure = new Sync<Exception>();
            this.nextFileCacheMark = new Sync<int>();

            // Creates the entries; only entry 0 starts with its read event unsignaled.
            GrowCache(config.RestoreCacheCount);
            this.fpos = 0;
            // Tags only the first entry with the current mark and queues it, so the first fill
            // goes into caches[0]. The other entries keep tag -1 until AdvanceReadCache reaches
            // them.
            this.caches[0].SequenceTag = this.nextFileCacheMark.Value;
            this.readCache.Enqueue(this.caches[0]);
            readerRunning = false;
            Logger.DebugFormat("File Cache: [Size={0}x{1}KB]", this.caches.Length, this.cacheBufferSize / 1024F);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Only forward moves from the current position are accepted; an offset of 0 reaches
            // ReadBytes, which returns at once for a zero count.
            if (offset > -1 && origin == SeekOrigin.Current)
            {
                // A segment with a zero pointer tells ReadBytes to advance the cache position
                // instead of handing out or copying the bytes.
                using (var ownSegment = new MemorySegment(IntPtr.Zero, 0))
                {
                    ReadBytes(ownSegment, (int)offset);
                }
                // This is the consumed offset inside the current cache entry, not an absolute
                // offset in the stream.
                return this.Current.Buffer.position;
            }
            else
                throw new InvalidParameterException("Seeking is only supported for going forward from current position.");
        }

        /// <summary>
        /// Only builds the thread. EnsureReaderStarted, on the first Read or ReadBytes, starts it,
        /// so this must be called before either, or readThread is null there.
        /// </summary>
        public void StartReadThread()
        {
            if (!readerRunning)
            {
                this.readThread = new Thread(ReadThreadRoutine);
                readerRunning = false;
                this.readThread.Name = ThreadSpawner.BuildThreadName("@Reader");
                this.readThread.Priority = ThreadPriority.AboveNormal;
                // A background thread, so it does not keep the process alive if Dispose is never
                // called.
                this.readThread.IsBackground = true;
            }
        }

        public void AdvancePosition(int count)
        {
            tapeProvider.AdvancePosition(count);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (disposing)
                throw new ObjectDisposedException(GetType().Name);
            // kick off the reader thread on demand
            EnsureReaderStarted();
            int readCount = 0;
            while (count > 0)
            {
                CacheEntry current = this.Current;
                current.WaitForRead();

                // An entry whose tag does not match the mark is skipped: control falls to
                // AdvanceReadCache, which tags it and queues it for filling.
                if (this.nextFileCacheMark == current.SequenceTag)
                {
                    // Runs before the endOfData test, so a stored read error is thrown rather than
                    // ending the read quietly.
                    AssertReadSuccess();
                    if (current.Buffer.endOfData)
                        break;

                    if (current.Buffer.BytesRemaining() > 0)
                    {
                        int bytesLeftToRead = current.Buffer.BytesRemaining();

                        // Example: count 10,000 with 3,000 left in this entry copies 3,000, leaves
                        // count at 7,000 and moves on to the next entry. If exactly count bytes
                        // are left, the else branch takes them and stops without advancing; the
                        // next call finds the entry empty and advances then.
                        if (bytesLeftToRead < count)
                        {
                            int copyCount = current.Buffer.Read(buffer, offset, bytesLeftToRead);
                            readCount += copyCount;
                            offset += copyCount;
                            count -= copyCount;
                        }
                        else
                        {
                            readCount += current.Buffer.Read(buffer, offset, count);
                            break;
                        }
                    }
                }

                // Reached when this entry is drained or was skipped; a drained entry is re-queued
                // for the reader thread.
                AdvanceReadCache();
            }
            return readCount;
        }

        /// <summary>
        /// Never shrinks the ring. Array.Resize keeps existing entries, and only the new null slots
        /// get fresh entries.
        /// </summary>
        public void GrowCache(int newCount)
        {
            if (this.caches == null)
                this.caches = new CacheEntry[newCount];
            else if(this.caches.Length < newCount)
            {
                Logger.DebugFormat("Increasing buffers from {0} to {1} buffers per file.", this.caches.Length, newCount);
                Array.Resize(ref this.caches, newCount);
            }
            for (int i = 0; i < this.caches.Length; i++)
            {
                if (this.caches[i] == null)
                {
                    // The third argument sets the entry's read event to start signaled for every
                    // index except 0, which the constructor queues.
                    var cacheEntry = new CacheEntry(i, this.cacheBufferSize, i != 0);
                    this.caches[i] = cacheEntry;
                }
            }
        }

        #region class ReadBuffer
        sealed partial class ReadBuffer : IDisposable
        {
            /// <summary>
            /// Unmanaged memory rented from UnmanagedBufferPool.Default and given back by Dispose;
            /// the reader thread writes into it directly through tapeProvider.ReadBytes.
            /// </summary>
            public readonly MemorySegment Segment;

            /// <summary>
            /// number of bytes consumed from the cache
            /// </summary>
            public int position;

            /// <summary>
            /// number of bytes read into the cache
            /// </summary>
            public volatile int bytesRead;

            /// <summary>
            /// flag indicates if the end of data was reached
            /// </summary>
            public volatile bool endOfData;

            /// <summary>
            /// Constructor of the ReadBuffer class
            /// </summary>
            /// <param name="size">size of buffer to create</param>
            public ReadBuffer(int size)
            {
                Segment = UnmanagedBufferPool.Default.GetBuffer(size);
            }

            public void Dispose()
            {
                Segment.Release();
            }
        }
        #endregion

        #region class CacheEntry
        sealed partial class CacheEntry : IDisposable
        {
            volatile bool disposed;
            public readonly int CacheId;
            public readonly ReadBuffer Buffer;
            readonly ManualResetEventSlim ReadCompleted;

            /// <summary>
            /// Marks if this cache entry is expected to be read.
            /// </summary>
            public volatile int SequenceTag;
            /// <summary>
            /// Cached Backup position
            /// </summary>
            public long Position;
            /// <summary>
            /// exception if read error occurred
            /// </summary>
            public volatile Exception Error;

            readonly Sync<int> condition;

            /// <summary>
            /// Constructor of the CacheEntry class
            /// </summary>
            public CacheEntry(int cacheId, int bufferSize, bool written)
            {
                this.CacheId = cacheId;
                this.Buffer = new ReadBuffer(bufferSize);
                // Starts signaled or not according to the written argument from GrowCache.
                this.ReadCompleted = new ManualResetEventSlim(written);
                // -1 until AdvanceReadCache copies the current mark in before queuing the entry.
                SequenceTag = -1;
                Position = 0L;
                Error = null;
                this.condition = new Sync<int>(0);
            }

            /// <summary>
            /// Destructor for the CacheEntry class
            /// </summary>
            ~CacheEntry()
            {
                this.Dispose(false);
            }

            /// <summary>
            /// Public implementation of Dispose pattern callable by consumers.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #region class CacheEntrySegment
            /// <summary>
            /// Segment that holds its cache entry: the constructor calls Monitor_Enter on it and an
            /// explicit Dispose calls Monitor_Exit.
            /// </summary>
            internal class CacheEntrySegment : MemorySegment
            {
                private CacheEntry cacheEntry;
                private volatile bool disposed;

                public CacheEntrySegment(IntPtr ptr, int size, CacheEntry cacheEntry)
                    : base(ptr, size)
                {
                    this.cacheEntry = cacheEntry;
                    cacheEntry.Monitor_Enter();
                }

                protected override void Dispose(bool disposing)
                {
                    // Guards against a second Dispose calling Monitor_Exit twice for one
                    // Monitor_Enter.
                    if (this.disposed)
                        return;
                    this.disposed = true;
                    try
                    {
                        // On the finalizer path (disposing false), Monitor_Exit is not called.
                        if (disposing)
                            cacheEntry.Monitor_Exit();
                    }
                    finally
                    {
                        base.Dispose(disposing);
                    }
                }
            }
            #endregion class CacheEntrySegment
        }
        #endregion class CacheEntry

        #region private methods

        CacheEntry NextCacheEntry
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                // Next ring slot with wraparound. Example: with 4 entries and fpos 3, (3 + 4 + 1)
                // % 4 = 0.
                return this.caches[(this.fpos + this.caches.Length + 1) % this.caches.Length];
            }
        }

        CacheEntry Current
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.caches[this.fpos];
            }
        }

        void EnsureReaderStarted()
        {
            if (!readerRunning)
            {
                // Starts the thread only if it has not been started yet.
                if (this.readThread.ThreadState.HasFlag(ThreadState.Unstarted))
                    this.readThread.Start();
                // Yields until ReadThreadRoutine sets readerRunning.
                for (; !readerRunning; ) Thread.Sleep(0);
            }
        }

        void AdvanceReadCache()
        {
            var current = this.Current;
            var next = this.NextCacheEntry;
            // Moves fpos first. The spent entry is then reset, and re-tagged after the reset,
            // before being queued for a refill.
            fpos = next.CacheId;

            current.ResetForReuse(false);
            // signals the reader thread someone will consume this little guy
            current.SequenceTag = nextFileCacheMark.Value;
            this.readCache.Enqueue(current);
        }

        void AssertReadSuccess()
        {
            var current = this.Current;
            // Read before taking any lock. A failure stored in readThreadFailure wins over this
            // entry's own error.
            Exception ce = current.Error;
            lock (this.readThreadFailure.SyncRoot)
            {
                if (readThreadFailure.Value != null)
                    throw readThreadFailure.Value;
            }
            lock (this.stateLock)
            {
                if (ce != null)
                    throw ce;
            }
        }

        #region class ReadQueue
        sealed partial class ReadQueue
        {
            readonly Queue<CacheEntry> q;
            readonly object syncObject = new object();
            public readonly object queueSignal = new object();

            public ReadQueue()
            {
                this.q = new Queue<CacheEntry>();
            }
        }
        #endregion class ReadQueue

        void ReadThreadRoutine()
        {
            readerRunning = true;

            while (true)
            {
                if (disposing) return;
                // Waits with a 10 ms timeout, so the loop wakes to recheck the queue and disposing
                // even without a pulse.
                while (this.readCache.IsEmpty())
                {
                    if (disposing) return;
                    lock (this.readCache.queueSignal)
                        Monitor.Wait(this.readCache.queueSignal, 10);
                }

                lock (this.readerLock)
                {
                    // Takes the whole queued batch at once and fills it in the returned order.
                    CacheEntry[] writeQueue = this.readCache.Dequeue();

                    try
                    {
                        lock (this.stateLock)
                        {
                            if (disposing) return;

                            // Holding the mark's lock keeps it from changing while the batch is
                            // checked and filled.
                            lock (nextFileCacheMark.SyncRoot)
                            {
                                for (int i = 0; i < writeQueue.Length; i++)
                                {
                                    CacheEntry writeCacheEntry = writeQueue[i];
                                    writeCacheEntry.BeginRead();

                                    // assert the entry is still marked for reading before proceeding
                                    if (writeCacheEntry.SequenceTag == nextFileCacheMark.Value)
                                    {
                                        writeCacheEntry.Error = null;

                                        try
                                        {
                                            // Asks for a full buffer; bytesRead is whatever the
                                            // provider returns.
                                            writeCacheEntry.Buffer.bytesRead = tapeProvider.ReadBytes(writeCacheEntry.Buffer.Segment, writeCacheEntry.Buffer.Segment.Size);
                                            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                                                Logger.DebugFormat("Read: #{0} @ {1:#,0} - OK", writeCacheEntry.CacheId, writeCacheEntry.Position);
                                        }
                                        catch(Exception ex)
                                        {
                                            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                                                Logger.DebugFormat("Read: #{0} # {1:#,0} - {2}", writeCacheEntry.CacheId, writeCacheEntry.Position, ex.Message);
                                            // On failure the entry is reset and the error stored,
                                            // to be thrown later on the consumer thread by
                                            // AssertReadSuccess.
                                            writeCacheEntry.ResetForReuse(true);
                                            writeCacheEntry.Error = ex;
                                        }
                                        finally
                                        {
                                            try
                                            {
                                                // A read of zero bytes marks end of data. The signal
                                                // runs in finally, so a waiting consumer wakes on
                                                // failure as well as success.
                                                writeCacheEntry.Buffer.endOfData = writeCacheEntry.Buffer.bytesRead == 0;
                                                writeCacheEntry.SignalReadCompleted();
                                            }
                                            catch (ObjectDisposedException)
                                            {
                                                // eat it
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Kept for AssertReadSuccess, and the loop goes on.
                        readThreadFailure.Value = ex;
                    }
                }
            }
        }

        #endregion

        #region ICompressedBlockReader Members

        bool ICompressedBlockReader.ConfigureReader(Version archiveVersion, int maxTransferSize)
        {
            ArgumentHelper.AssertNotNull(archiveVersion, "archiveVersion");
            // maxTransferSize must lie between 65536 and 4194304. ConfigureReader must run before
            // ReadNextBlock, which uses these fields.
            ArgumentHelper.AssertNotOutOfRange(maxTransferSize, 65536, 4194304, "maxTransferSize");

            this.archiveVersion = archiveVersion;
            this.maxTransferSize = maxTransferSize;

            this.blockHeaderSize = BackupArchiveScribe.GetCompressedBlockHeaderSize(archiveVersion);
            this.blockFooterSize = BackupArchiveScribe.GetCompressedBlockFooterSize(archiveVersion);
            
            return true;
        }

        public bool ReadNextBlock(MemorySegment ownSegment, out CompressedBlockInfo blockInfo)
        {
            lock (this.blockLock)
            {
                blockInfo = new CompressedBlockInfo();

                // After the last block, further calls return false with an empty segment and
                // IsLastBlock set.
                if (this.readerFinished)
                {
                    blockInfo.IsLastBlock = true;
                    blockInfo.CompressedData = ownSegment.Shrink(0);
                    return false;
                }

                if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                    Logger.DebugFormat("Read SFWB at file offset {0:#,0}...", Position);
                
                int compressedLength, encryptedLength;
                // Reads the header through this stream's own read path, so it consumes cached
                // bytes just as the payload does.
                BackupArchiveScribe.ReadCompressedBlockHeader(this, archiveVersion, maxTransferSize,
                    out blockInfo.IsLastBlock,
                    out blockInfo.DeviceNumber, out blockInfo.CompressionLevel, out blockInfo.UncompressedLength,
                    out compressedLength, out encryptedLength, out blockInfo.DeviceBlock
                );
                if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                    Logger.DebugFormat("Read SFWB complete.  DEV={0}, CMP={1:X4}, U={2}, C={3}, E={4}, L={5}",
                        blockInfo.DeviceNumber, (uint)blockInfo.CompressionLevel, blockInfo.UncompressedLength,
                        compressedLength,
                        encryptedLength, blockInfo.IsLastBlock
                    );

                try
                {
                    // The last block itself is still read and returns true; only the call after it
                    // returns false.
                    if (blockInfo.IsLastBlock)
                        readerFinished = true;

                    // The stored payload length is the encrypted length when it is nonzero.
                    // Example: compressed 5,000 and encrypted 5,008 reads 5,008 bytes. Callers
                    // must use the returned segment, which may point into a cache entry rather
                    // than ownSegment.
                    blockInfo.CompressedData = ReadBytes(ownSegment, encryptedLength != 0 ? encryptedLength : compressedLength);
                    return true;
                }
                finally
                {
                    // Skips the footer in finally, so the stream stays at the next header even
                    // when the payload read throws.
                    if (blockFooterSize > 0)
                        Seek(blockFooterSize, SeekOrigin.Current);
                }
            }
        }

        public MemorySegment ReadBytes(MemorySegment ownSegment, int count)
        {
            if (disposing)
                throw new ObjectDisposedException(GetType().Name);

            // A zero count returns before the reader thread is started.
            if (count == 0) return ownSegment.Shrink(0);

            // kick off the reader thread on demand
            EnsureReaderStarted();

            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                Logger.DebugFormat("Enter ReadBytes, count = {0}", count);

            int readCount = 0;
            int destOffset = 0;
            var ret = ownSegment;
            while (count > 0)
            {
                CacheEntry current = this.Current;
                current.WaitForRead();
                if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                    Logger.DebugFormat("ReadBytes: cache {0} written signaled", current.CacheId);

                if (this.nextFileCacheMark == current.SequenceTag)
                {
                    AssertReadSuccess();
                    if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                        Logger.Debug("ReadBytes: AssertReadSuccess");
                    if (current.Buffer.endOfData)
                    {
                        // At end of data, the returned segment is shrunk to the bytes actually
                        // read, which may be fewer than asked for.
                        ret = ret.Shrink(readCount);
                        break;
                    }
                    if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                        Logger.DebugFormat("ReadBytes: current.BytesRemaining = {0}", current.Buffer.BytesRemaining());
                    if (current.Buffer.BytesRemaining() > 0)
                    {
                        int bytesLeftToRead = current.Buffer.BytesRemaining();

                        // Once some bytes have gone into ret, the rest must be copied after them
                        // to keep the result contiguous, even if they would fit in a single entry.
                        if (bytesLeftToRead < count || destOffset > 0)
                        {
                            int copyCount = 0;
                            try
                            {
                                copyCount = current.Buffer.Read(ret, destOffset, Math.Min(count, bytesLeftToRead));
                            }
                            catch(Exception ex)
                            {
                                Logger.Debug(ex);
                                throw;
                            }
                            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                                Logger.DebugFormat("ReadBytes: {0} bytes read from cache {1} to offset {2}", copyCount, current.CacheId, destOffset);
                            readCount += copyCount;
                            destOffset += copyCount;
                            count -= copyCount;
                            if (count == 0)
                            {
                                ret = ret.Shrink(readCount);
                                break;
                            }
                            // continue to read from next cache
                        }
                        else
                        {
                            // avoid memcpy if cache == output and offset == 0
                            if (ret.Ptr != IntPtr.Zero)
                                ret = current.GetSegment(count);
                            else
                                current.Buffer.position += count;

                            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                                Logger.DebugFormat("ReadBytes: GetSegment {0} bytes read from cache {1}", count, current.CacheId);
                            readCount += count;
                            break;
                        }
                    }
                }
                if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                    Logger.Debug("AdvanceReadCache");
                AdvanceReadCache();
            }
            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                Logger.DebugFormat("Leave ReadBytes, read = {0}", readCount);

            return ret;
        }

        #endregion

        /// <summary>
        /// The this.disposing field is distinct from the disposing parameter; the field makes a
        /// second call return at once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.stateLock);
                lockTaken = true;
                try
                {
                    if (this.disposing)
                        return;
                    if (disposing)
                    {
                        // await flags reading is done
                        this.disposing = true;

                        try
                        {
                            // Releases stateLock before Join, because the reader thread takes that
                            // lock for every batch and would otherwise never reach its exit check.
                            Monitor.Exit(this.stateLock);
                            lockTaken = false;
                            // give reader thread a chance to finish
                            if (readThread != null && readThread.IsAlive)
                                readThread.Join();
                        }
                        catch (Exception)
                        {
                        }
                        // sign off from the session
                        try
                        {
                            // Exceptions here and below are swallowed, so each cleanup step runs
                            // even if an earlier one fails.
                            tapeProvider.Close(ownsSession);
                        }
                        catch (Exception)
                        {
                        }

                        // now release all file cache buffers
                        foreach (var item in caches)
                        {
                            try
                            {
                                if (item != null)
                                    item.Dispose();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every path, including the finalizer path and a repeat call.
                    base.Dispose(disposing);
                }
            }
            finally
            {
                // lockTaken is false once the lock has been released for Join, which stops a
                // second Monitor.Exit.
                if (lockTaken)
                    Monitor.Exit(this.stateLock);
            }
        }
    }
}
