using System;
using System.Collections;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using System.Diagnostics;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Backup;
using DecompressionFilters;

namespace PassthroughFilters
{
    /// <summary>
    /// Acts as an IBlockWriter for consumers: each virtual device pulls its blocks through ReadBlock,
    /// and whichever consumer holds readSyncRoot reads the shared device and sorts the blocks into
    /// per-device queues.
    /// </summary>
    internal sealed class MultiThreadedReadStream<TEngine> : CompressedBlockStreamBase, IBlockWriter where TEngine : BackupEngine
    {
        /// <summary>
        /// Minimum number of cached reads in memory before we trigger an increase
        /// in the maximum memory usage.
        /// </summary>
        private const int MinCachedReadStepSize = 3;

        /// <summary>
        /// Synchronization object held by the thread that reads from the device
        /// and fills the virtual device streams.
        /// </summary>
        private readonly Object readSyncRoot;
        
        /// <summary>
        /// Synchronization objects for each virtual device.  A virtual device doesn't necessarily
        /// correspond to a SQLsafe engine: it simply encapsulates an independent and serially-read
        /// stream of uncompressed data which represents a dense subset of the backup set contents.
        /// </summary>
        private readonly Object[] deviceLocks;
        
        /// <summary>
        /// Synchronization object for the shift buffer.
        /// </summary>
        private readonly Object shiftLock;
        
        /// <summary>
        /// Memory buffer to hold reads from the input stream.
        /// </summary>
        private readonly MemoryStream inputStream;
        
        /// <summary>
        /// Underlying memory for our input buffer stream.
        /// </summary>
        private readonly Byte[] inputMemory;
        
        /// <summary>
        /// Number of bytes of valid data available in the input buffer stream.
        /// </summary>
        private Int32 inputLength;
        
        /// <summary>
        /// Memory buffer into which we read our data from the store devices.
        /// </summary>
        private readonly Byte[] deviceReadBuffer;

        /// <summary>
        /// Number of bytes read from the device at a time.
        /// </summary>
        private readonly Int32 deviceReadSize;
        
        /// <summary>
        /// Memory buffers holding the queued blocks of each virtual device.
        /// </summary>
        private readonly MemoryStream[] deviceStreams;
        
        /// <summary>
        /// Payload cumulative sizes for what is available in the cache of blocks for each virtual device.
        /// </summary>
        private readonly Int32[] deviceLengths;

        /// <summary>
        /// Size of the individual block chunks for what is available in the cache for each virtual device.
        /// </summary>
        private readonly Queue[] blockSizes;

        /// <summary>
        /// Current maximum number of cached blocks per virtual device.  If the filling thread tries to enqueue
        /// chunks of data while the number of cached chunks is maxed out, then it increases this value.
        /// </summary>
        private Int32 maxCachedBlocks;

        /// <summary>
        /// Buffer used to shift stream contents to the beginning of a stream.
        /// </summary>
        private MemoryStream shiftBuffer;

        /// <summary>
        /// Pool for engines.
        /// </summary>
        private readonly DeviceEngines engines;
        
        /// <summary>
        /// Indicates whether this object has been disposed.  If true, then all resources
        /// have been released, and the stream is no longer available for use.
        /// </summary>
        private Boolean isDisposed = false;

        /// <summary>
        /// Construct a new stream prepared to read backup data with multi-threaded decompression.
        /// </summary>
        /// <param name="config">Engine configuration settings.</param>
        /// <param name="deviceStream">Device stream from which the backup data is read.</param>
        /// <param name="engPool">Pool for engines.</param>
        /// <param name="fileSize">Size of the file.</param>
        internal MultiThreadedReadStream(EngineOperationConfig config, DeviceStream deviceStream, DeviceEngines engPool, int fileSize)
            : base(config, deviceStream, fileSize) 
        {
            readSyncRoot = new Object();
            shiftLock = new Object();
            // Per-device queues start at three blocks. The limit grows by 10 while a slow consumer
            // stalls the filler, and drops by 10 after each successful fill.
            maxCachedBlocks = (Int32)MinCachedReadStepSize;
            // Starts at one block's capacity and grows in ShiftStreamLeft when a larger shift is
            // needed.
            shiftBuffer = new MemoryStream(blockCapacity);

            engines = engPool;

            // Room for one full device read plus one whole block left unconsumed from the previous
            // read.
            inputMemory = new byte[engPool.GetMaxOutputBufferSize() + blockCapacity];
            inputStream = new MemoryStream(inputMemory, 0, inputMemory.Length, true, true);

            // Every per-device array is indexed by the device number in the block header;
            // FillVirtualDeviceStream checks that range.
            deviceStreams = new MemoryStream[config.NumberOfVirtualDevices];
            deviceLengths = new Int32[config.NumberOfVirtualDevices];
            blockSizes = new Queue[config.NumberOfVirtualDevices];
            deviceLocks = new Object[config.NumberOfVirtualDevices];
            for (Int32 i = 0; i < config.NumberOfVirtualDevices; ++i) {
                deviceStreams[i] = new MemoryStream();
                blockSizes[i] = new Queue();
                deviceLocks[i] = new Object();
            }

            // A disk read always asks for this many bytes, so deviceReadBuffer must be exactly
            // this size.
            deviceReadSize = engPool.GetMaxOutputBufferSize();
            
            deviceReadBuffer = new Byte[deviceReadSize];
        }

        public override Boolean CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Read the next queued block of the given virtual device.
        /// </summary>
        /// <param name="lunNumber">Virtual device whose next block is read.</param>
        /// <param name="buffer">Buffer into which the block is written.</param>
        /// <returns>Number of bytes read.</returns>
        public Int32 ReadBlock(Int32 lunNumber, Byte[] buffer)
        {
            // This flag is not volatile or locked, so a Dispose racing with this call may not be
            // seen here.
            if (isDisposed) {
                throw new ObjectDisposedException(GetType().ToString());
            }
            // Lock the Queue so that we only have one thread read from the queue at a time
            lock (deviceLocks[lunNumber]) {
                // If we haven't read anything into our buffer for that store lun, then we need to get one (or more) blocks.
                // If we already have enough data to fill up the read then we skip this
                while (blockSizes[lunNumber].Count == 0) {
                    // Only one thread reads the device. The others wait on their own device lock
                    // and are woken by a Pulse when a block for them is queued, or wake after 500
                    // ms to retry.
                    if (!Monitor.TryEnter(readSyncRoot)) {
                        Monitor.Wait(deviceLocks[lunNumber], TimeSpan.FromMilliseconds(500));
                    }
                    else {
                        try {
                            // Called while holding this device's lock. It also takes other
                            // devices' locks, so device locks are never acquired in a set order.
                            FillVirtualDeviceStream(lunNumber);
                        }
                        finally {
                            Monitor.Exit(readSyncRoot);
                        }
                    }
                }
            }
            // The lock is released and taken again, but only threads for this same lun dequeue
            // from this queue, so the queue cannot be emptied in between.
            lock (deviceLocks[lunNumber]) {
                // Each queued size covers header, payload and footer, so the caller receives the
                // whole raw block.
                Int32 payloadLength = (Int32)blockSizes[lunNumber].Dequeue();
                
                //Read payload from our data device stream into the proper buffer
                deviceStreams[lunNumber].Seek(0, SeekOrigin.Begin);
                // The device stream holds only queued blocks in order, so the oldest block always
                // starts at offset zero.
                Int32 retval = deviceStreams[lunNumber].Read(buffer, 0, payloadLength);
                //Find the position we need to be at in our data device stream
                Int64 inSeqPayloadRemaining = deviceLengths[lunNumber] - deviceStreams[lunNumber].Position;
                //Copy data in our data device stream to the position in the stream we read from (because we need
                //to maintain order
                ShiftStreamLeft(deviceStreams[lunNumber], inSeqPayloadRemaining);
                //Reset our data device stream lengh to the proper place (because we write until the end of the
                //stream in method FillVirtualDeviceStream)
                deviceLengths[lunNumber] = (Int32)deviceStreams[lunNumber].Position;
                // Truncating drops the stale tail left behind by the shift, so the filler's next
                // Write appends right after the valid data.
                deviceStreams[lunNumber].SetLength(deviceLengths[lunNumber]);
                //Wake one thread up if we are using Monitor.Wait to wait for a block.
                Monitor.Pulse(deviceLocks[lunNumber]);
                
                // The number of bytes copied, which equals the dequeued block size when the stream
                // holds it in full.
                return retval;
            }
        }

        /// <summary>
        /// Close out the stream, releasing stream resources.
        /// </summary>
        public void Finish()
        {
            // Throws once disposed, so calling Finish twice needs the IsOpen check to be reached
            // before disposal.
            if (isDisposed) {
                throw new ObjectDisposedException(GetType().ToString());
            }
            if (IsOpen()) {
                //If not already closed
                Close();
            }
        }

        /// <summary>
        /// Fill our data device stream from the source device until we get a block from a requested store lun.
        /// </summary>
        private void FillVirtualDeviceStream(Int32 rawStreamNum)
        {
            // Header fields are read here in a different order from the single-stream reader; it
            // is the same header layout, read with this parameter order.
            Boolean lastBlock; Int32 deviceNum; Int32 encrType, uncompressedSize; CompressionLevel compressLevel;
            Int32 deviceBlock;
            // Every block read on the way is queued for its own device; the loop returns only when
            // a block for rawStreamNum has been queued.
            while (true) {
                // Read enough data from the backup file to guarantee we'll get the next block header.
                while (inputLength - inputStream.Position < headerSize) {
                    // FillInputBuffer resets Position to 0 and keeps the unread bytes, so header
                    // offsets stay valid.
                    FillInputBuffer();
                }
                int header = (int)inputStream.Position;
                Int32 blockSize = 0;
                BackupArchiveScribe.ReadCompressedBlockHeader(inputStream, engineConfig.BackupSetAssemblyVersion, engineConfig.VdiMaxTransferSize, out lastBlock, out deviceNum, out compressLevel, out encrType, out uncompressedSize, out blockSize, out deviceBlock);
                // Rewinds to the header, so the queued block includes its header and the Seek
                // below skips the whole block.
                inputStream.Seek(header, SeekOrigin.Begin);

                // A bad device number would index the arrays out of range, so it is reported as a
                // corrupt header instead.
                if (deviceNum < 0 || deviceNum >= deviceStreams.Length) {
                    throw new SQLsafeException(string.Format("MultiThreadedReadStream.FillVirtualDeviceStream: Block header refers to virtual device {0}, but only {1} virtual devices are available.", deviceNum, deviceStreams.Length));
                }

                // A zero stored size means the data is held uncompressed, so the uncompressed size
                // is used instead.
                Int32 blockDataLength = (blockSize != 0) ? blockSize : uncompressedSize;
                // The limit is the same blockCapacity used to size inputMemory, so a checked block
                // always fits the input buffer.
                if (blockDataLength < 0 || blockDataLength > blockCapacity - headerSize - footerSize) {
                    throw new SQLsafeException(string.Format("MultiThreadedReadStream.FillVirtualDeviceStream: Block header specifies an invalid block size of {0} bytes.", blockDataLength));
                }
                
                // Example: header 64, footer 16 and data 1000 give a queued payload of 1080 bytes.
                Int32 payloadLength = headerSize + footerSize;
                payloadLength += blockDataLength;

                // Read enough data to guarantee we have the whole block in memory:
                while (inputLength - inputStream.Position < payloadLength) {
                    // Read from the backup set
                    FillInputBuffer();
                }

                //Block while the queue of the block's virtual device is full.
                Int32 consecutiveLoopCount = 0;
                // Hold the target device's lock while waiting and enqueuing so its consumer sees
                // queue and stream change together.
                lock (deviceLocks[deviceNum]) {
                    // Wait in 100 ms steps. After 11 waits, check first whether the target engine
                    // stopped or any engine failed; if neither, raise the limit. The counter is
                    // never reset, so each later wait raises the limit again.
                    while (blockSizes[deviceNum].Count >= maxCachedBlocks) {
                        Monitor.Wait(deviceLocks[deviceNum], TimeSpan.FromMilliseconds(100));
                        
                        if (consecutiveLoopCount++ > 10) {
                            if (engines.HasEngineStopped(deviceNum)) {
                                throw new SQLsafeException(string.Format("MultiThreadedReadStream.FillVirtualDeviceStream: Engine thread for virtual device {0} has stopped.  Engine exception on virtual device {0}: {1}", deviceNum, engines.GetEngineException(deviceNum)));
                            } else if (engines.HasFailed()) {
                                throw new SQLsafeException("MultiThreadedReadStream.FillVirtualDeviceStream: Error in another operation engine thread");
                            } else {
                                // If we're here, then it means that the read-ahead stream has filled up the device stream with a ton of cached
                                // compressed blocks.  Let's bump up the cache limit, because the device that we're
                                // blocking the read-ahead stream is progressing too slowly.
                                maxCachedBlocks += 10;
                                if (Logger.IsEnabled(DebugFlag.BackupEngine)) {
                                    Logger.Debug("MultiThreadedReadStream: Increasing maximum number of queued data blocks to " + maxCachedBlocks);
                                }
                            }
                        }
                    }

                    // Write our payload into the data device stream.  Write to length (possibly overwrite extra stuff if we have to)
                    deviceStreams[deviceNum].Write(inputStream.GetBuffer(), (Int32)inputStream.Position, payloadLength);
                    deviceLengths[deviceNum] += payloadLength;
                    //Save size so we know the limit of what to read out of the data device stream.
                    blockSizes[deviceNum].Enqueue(payloadLength);
                    //Wake one thread waiting for a block.
                    Monitor.Pulse(deviceLocks[deviceNum]);
                }
                
                // Moves past the block just queued; the input buffer shift on the next fill
                // discards it.
                inputStream.Seek(payloadLength, SeekOrigin.Current);

                // Comparing with the caller's device, not the current one, makes a fill always
                // deliver at least one block to the thread that started it.
                if (rawStreamNum == deviceNum) {
                    // Success!
                    if (maxCachedBlocks > MinCachedReadStepSize) {
                        // Release some memory by dropping back down towards our original memory usage target.
                        maxCachedBlocks -= 10;
                        if (Logger.IsEnabled(DebugFlag.BackupEngine)) {
                            Logger.Debug("MultiThreadedReadStream: Decreasing maximum number of queued data blocks to " + maxCachedBlocks);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Discard the processed data of the input buffer and read the next chunk from the device behind the rest.
        /// </summary>
        private void FillInputBuffer()
        {
            // Keeps the unread bytes of a partly read block by moving them to the front of the
            // input buffer.
            Int64 remaining = inputLength - inputStream.Position;
            ShiftStreamLeft(inputStream, remaining);
            inputLength = (Int32)inputStream.Position;
            if (Logger.IsEnabled(DebugFlag.WriteFileThreadLogging)) {
                Logger.DebugFormat("Reading {0:#,0} bytes...", deviceReadSize);
            }
            // Set from the number of bytes each path actually reads from the device.
            Int32 bytesRead = deviceReadSize;
            try {
                if (operationConfig.StorageType == StorageDevice.Disk) {
                    Int64 position = deviceStream.Position;
                    // Disk reads must start at 4096-byte boundaries. Example: position 10000
                    // rereads from 8192 and skips the first 1808 bytes, so 1808 fewer new bytes
                    // are available.
                    if (position % 4096 != 0) {
                        Int64 alignedPosition = position / 4096 * 4096;
                        Int32 alignmentOffset = (Int32)(position - alignedPosition);
                        Logger.DebugFormat("Adjusting alignment to {0:#,0} byte boundary (offset by {1:#,0} bytes).", 4096, alignmentOffset);
                        deviceStream.Seek(alignedPosition, SeekOrigin.Begin);
                        // bytesRead counts only the bytes the aligned read returned past the offset.
                        Int32 alignedRead = deviceStream.Read(deviceReadBuffer, 0, deviceReadSize);
                        bytesRead = Math.Max(0, alignedRead - alignmentOffset);
                        System.Buffer.BlockCopy(deviceReadBuffer, alignmentOffset, inputStream.GetBuffer(), (Int32)inputStream.Position, bytesRead);
                    } else {
                        bytesRead = deviceStream.Read(deviceReadBuffer, 0, deviceReadSize);
                        deviceReadBuffer.CopyTo(inputStream.GetBuffer(), (Int32)inputStream.Position);
                    }
                } else {
                    // Non-disk devices can return partial reads, so this loop keeps reading until
                    // a full engine output buffer arrives or the device returns 0.
                    Int32 read;
                    Int32 readOffset = (Int32)inputStream.Position;
                    Int32 readRemaining = engines.GetMaxOutputBufferSize();
                    bytesRead = 0;
                    while ((read = deviceStream.Read(inputStream.GetBuffer(), readOffset, readRemaining)) > 0) {
                        bytesRead += read;
                        readOffset += read;
                        readRemaining -= read;
                        if (readRemaining <= 0) {
                            break;
                        }
                    }
                }
            } catch (Exception x) {
                // A device read error is passed to the first engine and then thrown, so
                // inputLength is not advanced.
                engines.GetEngines()[0].ReportException(x);
                throw;
            }
            // A read that returns nothing means the archive ends before its last block.
            if (bytesRead == 0) {
                throw new SQLsafeException("The backup set ends before the last block of its virtual device.  The backup archive might be incomplete.");
            }
            // Valid data ends after the shifted leftovers plus the new bytes; reading restarts at
            // offset zero.
            inputLength = (Int32)inputStream.Position + bytesRead;
            inputStream.Seek(0, SeekOrigin.Begin);
            if (Logger.IsEnabled(DebugFlag.WriteFileThreadLogging)) {
                Logger.DebugFormat("Successfully read {0:#,0} bytes.", bytesRead);
            }
        }

        /// <summary>
        /// Move the given number of bytes from the current position of a stream to its beginning.
        /// </summary>
        private void ShiftStreamLeft(Stream stream, Int64 count)
        {
            // One shared shift buffer serves every stream, so each shift holds shiftLock,
            // including shifts done while holding a device lock.
            lock (shiftLock) {
                if (shiftBuffer.Capacity < count) {
                    // SetLength grows the capacity so that GetBuffer is at least count bytes long.
                    shiftBuffer.SetLength(count);
                }
                // A single Read call is assumed to return all count bytes, which holds for the
                // MemoryStreams passed here.
                stream.Read(shiftBuffer.GetBuffer(), 0, (Int32)count);
                stream.Seek(0, SeekOrigin.Begin);
                stream.Write(shiftBuffer.GetBuffer(), 0, (Int32)count);
            }
        }

        /// <summary>
        /// Clean up our resources.
        /// </summary>
        /// <param name="disposing">Indicates whether we are being called from the garbage collector (false) or our caller.</param>
        protected override void Dispose(Boolean disposing)
        {
            try {
                if (!isDisposed) {
                    if (disposing) {
                        // Dispose of imbedded stream objects.
                        if (shiftBuffer != null) {
                            shiftBuffer.Close();
                        }
                        if (inputStream != null) {
                            inputStream.Close();
                        }
                        // Loops over the configured device count, which is the same count used to
                        // size deviceStreams.
                        for (Int32 i = 0; i < engineConfig.NumberOfVirtualDevices; ++i) {
                            if (deviceStreams[i] != null) {
                                deviceStreams[i].Close();
                            }
                        }
                    }
                    // Set even when disposing is false, so ReadBlock and Finish throw afterwards.
                    isDisposed = true;
                }
            }
            finally {
                base.Dispose(disposing);
            }
        }
    }
}
