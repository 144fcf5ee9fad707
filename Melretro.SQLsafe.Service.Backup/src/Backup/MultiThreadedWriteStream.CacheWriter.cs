using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;

namespace Backup
{
    /// <summary>
    /// The cache ring and its write thread: the writer fills the current entry, hands it to the
    /// queue when full (or at Flush) and moves on; the @WriteFile thread writes queued entries to
    /// the device in order and frees them.
    /// </summary>
    internal sealed partial class MultiThreadedWriteStream
    {
        /// <summary>How long the writer and the write thread sleep between checks of their state.</summary>
        private const int WaitSliceMilliseconds = 100;

        private sealed partial class WriteQueue
        {
            public void Enqueue(CACHEENTRY entry)
            {
                lock (queueLock)
                {
                    entry.Pending = true;
                    pendingSlots.Enqueue(new CacheSlot { cacheEntry = entry });
                }
                Signal();
            }

            /// <summary>The next queued entry, or null when the queue is empty.</summary>
            public CACHEENTRY Peek()
            {
                lock (queueLock)
                {
                    return pendingSlots.Count == 0 ? null : pendingSlots.Peek().cacheEntry;
                }
            }

            public void Remove()
            {
                lock (queueLock)
                {
                    pendingSlots.Dequeue();
                }
                Signal();
            }

            public void Signal()
            {
                lock (signalLock)
                {
                    Monitor.PulseAll(signalLock);
                }
            }

            public void Wait()
            {
                lock (signalLock)
                {
                    Monitor.Wait(signalLock, WaitSliceMilliseconds);
                }
            }
        }

        private CACHEENTRY GetCurrentCacheEntry()
        {
            return cache[cacheIndex];
        }

        /// <summary>
        /// Queues the current entry for writing and moves to the next one, waiting while that one
        /// is still queued (the ring is full).
        /// </summary>
        private void FinalizeCacheEntryWrite()
        {
            writeQueue.Enqueue(cache[cacheIndex]);
            int next = (cacheIndex + 1) % cache.Length;
            while (cache[next].Pending)
            {
                ThrowIfWriteFailed();
                if (!writeThread.IsAlive)
                {
                    throw new SQLsafeException("The archive write thread has stopped.");
                }
                writeQueue.Wait();
            }
            cacheIndex = next;
        }

        private void ThrowIfWriteFailed()
        {
            lock (writeException.SyncRoot)
            {
                if (writeException.Value != null)
                {
                    throw new SQLsafeException("Writing the archive failed: " + writeException.Value.Message, writeException.Value);
                }
            }
        }

        /// <summary>
        /// The @WriteFile thread: writes queued entries to the device in order, placing their
        /// content-map fixups at the device offset, until asked to stop with an empty queue.
        /// </summary>
        private void WriteCacheThread()
        {
            try
            {
                while (true)
                {
                    CACHEENTRY entry = writeQueue.Peek();
                    if (entry == null)
                    {
                        bool stop;
                        lock (stopWriteThread.SyncRoot)
                        {
                            stop = stopWriteThread.Value;
                        }
                        if (stop || isDisposed)
                        {
                            return;
                        }
                        writeQueue.Wait();
                        continue;
                    }

                    long devicePosition = deviceStream.Position;
                    if (entry.VrFixups != null)
                    {
                        PlaceFixups(entry.VrFixups, devicePosition);
                    }
                    if (Logger.IsEnabled(DebugFlag.WriteFileThreadLogging))
                    {
                        Logger.DebugFormat("@WriteFile{0}: {1} bytes at {2}", deviceStream.GetPacket(), entry.Stream.Length, devicePosition);
                    }
                    deviceStream.Write(entry.Stream.GetBuffer(), 0, (int)entry.Stream.Length);
                    entry.Reset();
                    entry.Pending = false;
                    writeQueue.Remove();
                }
            }
            catch (Exception x)
            {
                lock (writeException.SyncRoot)
                {
                    writeException.Value = x;
                }
                Logger.Error(x);
                writeQueue.Signal();
            }
        }

        /// <summary>Fixups hold offsets inside their cache entry; the entry starts at devicePosition.</summary>
        private static void PlaceFixups(VrContentFixups fixups, long devicePosition)
        {
            if (fixups.HasContentFixups)
            {
                foreach (VrContent content in fixups.ContentFixups)
                {
                    content.BkpFileOffset += (ulong)devicePosition;
                }
            }
            if (fixups.HasExtentFixups)
            {
                foreach (XB_EMap extent in fixups.ExtentFixups)
                {
                    extent.SetBkpFileOfs(extent.GetBkpFileOfs() + (ulong)devicePosition);
                }
            }
        }

        /// <summary>Copies bytes into the cache, handing full entries to the write thread.</summary>
        private void WriteWithFieldTracking(byte[] buffer, int offset, int count, VrContentFixups fixups)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }
            lock (writeLock)
            {
                ThrowIfWriteFailed();
                if (fixups != null)
                {
                    if (GetCurrentCacheEntry().VrFixups != null)
                    {
                        GetCurrentCacheEntry().VrFixups.Append(fixups);
                    }
                    else
                    {
                        GetCurrentCacheEntry().VrFixups = fixups;
                    }
                }
                while (count > 0)
                {
                    CACHEENTRY entry = GetCurrentCacheEntry();
                    int chunk = (int)Math.Min(entry.FreeCapacity, count);
                    entry.Stream.Write(buffer, offset, chunk);
                    offset += chunk;
                    count -= chunk;
                    if (entry.FreeCapacity == 0)
                    {
                        FinalizeCacheEntryWrite();
                    }
                }
            }
        }

        /// <summary>Writes block bytes whose content-map fixups start in the current cache entry.</summary>
        internal void WriteWithFixups(byte[] buffer, int offset, int count, VrContentFixups fixups)
        {
            WriteWithFieldTracking(buffer, offset, count, fixups);
        }

        /// <summary>
        /// Called by each virtual device of this stream once it has written its last block; true
        /// for the last of them, which then flushes the stream.
        /// </summary>
        internal bool MarkDeviceFinished()
        {
            lock (reserveCountLock)
            {
                return ++reserveCount >= Math.Max(1, virtualDevices == null ? 1 : virtualDevices.Length);
            }
        }

        /// <summary>Runs an action on every cache entry.</summary>
        private void CloseAll(Action<CACHEENTRY> close)
        {
            foreach (CACHEENTRY entry in cache)
            {
                close(entry);
            }
        }

        /// <summary>Closes an entry's stream for this flush: it is emptied for the next backup set.</summary>
        private void ResetCacheEntry(CACHEENTRY entry)
        {
            entry.Reset();
            entry.Pending = false;
        }

        /// <summary>Starts the next write cycle from the first entry, with a running write thread.</summary>
        private void ResetWriteState()
        {
            cacheIndex = 0;
            lock (stopWriteThread.SyncRoot)
            {
                stopWriteThread.Value = false;
            }
            if (!writeThread.IsAlive)
            {
                writeThread = ThreadSpawner.StartBackground("@WriteFile" + deviceStream.GetPacket().ToString(), ThreadPriority.AboveNormal, this.WriteCacheThread);
            }
        }
    }
}
