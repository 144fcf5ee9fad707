/*
 * Splits one compressed block stream into separate per-virtual-device block queues, each consumed
 * by its own engine thread through ProcessBlock. When a device's queue is empty, one caller takes
 * the fill lock and reads blocks in order from the source. It parses each header and copies each
 * whole block to its device's memory stream until a block for the caller itself is queued, while
 * other callers wait on their device lock. A per-device queue limit of 3 applies backpressure: it
 * is raised by 10 when a fill stalls and lowered by 10 after a fill. FillReadBlockBuffer compacts
 * unread bytes to the front of a staging buffer and appends the next source segment, aligning file
 * reads to 4096 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Archives;
using Console;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Streams;

namespace Defaults
{
	#region MultiThreadedReadStream

	internal sealed class MultiThreadedReadStream<TEngine> : BlockCompressionStream, IBlockProcessor
		where TEngine : RestoreWriterBase
	{
		/// <summary>
		/// The per-device queue limit starts here, and fills that end above it lower it back by 10.
		/// </summary>
		private const int DEFAULT_MAX_QUEUED_BLOCKS = 3;

		#region Private Fields

		private readonly object _rootLockFillStream;
		private readonly object[] _rootLockReadStream;

		private readonly object _rootSync;

		private readonly MemoryStream _sourceMemoryStream;
		private readonly byte[] _sourceReadBuffer;
		/// <summary>
		/// The end of valid data in _sourceReadBuffer. The source memory stream's Position is the
		/// parse cursor below it.
		/// </summary>
		private int _sourceReadBufferOffset;

		private readonly byte[] _tmpSourceByte;
		private readonly int _tmpSourceReadLength;

		private readonly MemoryStream[] _virtualDeviceStreams;
		/// <summary>
		/// The count of buffered bytes in each device stream, used to find what remains after a
		/// dequeue.
		/// </summary>
		private readonly int[] _virtualDeviceStreamLengths;
		private readonly Queue<int>[] _virtualDeviceBlockLengths;
		private int _virtualDeviceBlockLengthsQueueMax;

		#endregion

		private MemoryStream _sourceTmpMemoryStream;
		private readonly RestoreSessionBase _streamMonitor;
		private bool _disposed;

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="MultiThreadedReadStream{TEngine}"/> class.
		/// </summary>
		/// <param name="config">The config.</param>
		/// <param name="sourceFileStream">The source file stream.</param>
		/// <param name="streamMonitor">The stream monitor.</param>
		/// <param name="ovrSegmentSize">Size of the segment.</param>
		internal MultiThreadedReadStream(EngineOperationConfig config, CompressedBlockStream sourceFileStream, RestoreSessionBase streamMonitor, int ovrSegmentSize)
			: base(config, sourceFileStream, ovrSegmentSize)
		{
			this._rootSync = new object();
			this._rootLockFillStream = new object();
			this._virtualDeviceBlockLengthsQueueMax = DEFAULT_MAX_QUEUED_BLOCKS;
			this._sourceTmpMemoryStream = new MemoryStream(MaxBlockLength);
			this._streamMonitor = streamMonitor;
			// Sized for one segment plus a block's maximum length, to leave room for a partial
			// block kept from the previous fill.
			this._sourceReadBuffer = new byte[streamMonitor.GetNextSegmentSize() + MaxBlockLength];
			// Exposes the buffer publicly so that GetBuffer can be used to copy blocks out without
			// copying the stream.
			this._sourceMemoryStream = new MemoryStream(this._sourceReadBuffer, 0, this._sourceReadBuffer.Length, true, true);

			this._virtualDeviceStreams = new MemoryStream[config.NumberOfVirtualDevices];
			this._virtualDeviceStreamLengths = new int[config.NumberOfVirtualDevices];
			this._virtualDeviceBlockLengths = new Queue<int>[config.NumberOfVirtualDevices];
			this._rootLockReadStream = new object[config.NumberOfVirtualDevices];
			for (var i = 0; i < config.NumberOfVirtualDevices; i++)
			{
				this._virtualDeviceStreams[i] = new MemoryStream();
				this._virtualDeviceBlockLengths[i] = new Queue<int>();
				this._rootLockReadStream[i] = new object();
			}

			this._tmpSourceByte = new byte[this._streamMonitor.GetNextSegmentSize()];
			this._tmpSourceReadLength = this._tmpSourceByte.Length;
		}

		#endregion

		#region Public Properties

		public override bool CanRead
		{
			get { return true; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Reads the next block of the virtual device from the virtual device stream buffer and 
		/// removes it from the virtual device stream buffer.
		/// </summary>
		/// <param name="deviceNumber">The virtual device number.</param>
		/// <param name="buffer">An byte[] array to buffer the read bytes.</param>
		/// <returns>The number of bytes written to the buffer.</returns>
		public int ProcessBlock(int deviceNumber, byte[] buffer)
		{
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().ToString());

			int blockSize;
			int read;

			// Waiting on this device's lock lets a filler's Pulse wake this caller. The 500 ms
			// timeout retries the fill lock even without a pulse.
			lock (_rootLockReadStream[deviceNumber])
			{
				while (this._virtualDeviceBlockLengths[deviceNumber].Count == 0)
				{
					// Only one caller fills at a time. A caller that loses the race waits for its
					// own queue to receive a block.
					if (Monitor.TryEnter(_rootLockFillStream))
					{
						try
						{
							FillVirtualDeviceStream(deviceNumber);
						}
						finally
						{
							Monitor.Exit(_rootLockFillStream);
						}
					}
					else
						Monitor.Wait(_rootLockReadStream[deviceNumber], TimeSpan.FromMilliseconds(500));
				}
			}

			lock (_rootLockReadStream[deviceNumber])
			{
				blockSize = _virtualDeviceBlockLengths[deviceNumber].Dequeue();

				// Queued blocks are always kept from offset 0, so the oldest block starts at the
				// front.
				_virtualDeviceStreams[deviceNumber].Seek(0, SeekOrigin.Begin);

				read = _virtualDeviceStreams[deviceNumber].Read(buffer, 0, blockSize);

				// For example, with blocks of 1000, 1200 and 800 (3000 bytes) buffered, dequeuing
				// 1000 leaves 2000 bytes, which are moved to the front. The length becomes 2000.
				var remaining = _virtualDeviceStreamLengths[deviceNumber] - _virtualDeviceStreams[deviceNumber].Position;

				MoveToStart(_virtualDeviceStreams[deviceNumber], remaining);

				_virtualDeviceStreamLengths[deviceNumber] = (int)_virtualDeviceStreams[deviceNumber].Position;

				_virtualDeviceStreams[deviceNumber].SetLength(_virtualDeviceStreamLengths[deviceNumber]);

				// Wakes a filler that may be blocked on this device's full queue.
				Monitor.Pulse(_rootLockReadStream[deviceNumber]);
			}

			return read;
		}

		public void Finish()
		{
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().ToString());

			if (MarkDeviceFinished())
				Close();
		}

		#endregion

		#region Private Methods

		private void FillVirtualDeviceStream(int callerDeviceNumber)
		{
			CompressionLevel compressionLevel;
			bool lastBlock;
			int compressedLength;
			int encryptedLength;
			int uncompressedLength;
			int deviceNumber;
			int deviceBlock;
			int waits;

			do
			{
				// The stream's parse cursor lags the valid-data end, and the buffer is refilled
				// until a full header lies ahead of the cursor.
				while (this._sourceReadBufferOffset - this._sourceMemoryStream.Position < CompressedBlockHeaderSize)
					FillReadBlockBuffer();

				var headerPosition = (int)this._sourceMemoryStream.Position;

				BackupArchiveScribe.ReadCompressedBlockHeader(this._sourceMemoryStream, Config.BackupSetAssemblyVersion, Config.VdiMaxTransferSize, out lastBlock, out deviceNumber, out compressionLevel, out uncompressedLength, out compressedLength, out encryptedLength, out deviceBlock);

				// Rewinds to the header so that the copied block includes its header.
				this._sourceMemoryStream.Seek(headerPosition, SeekOrigin.Begin);

				// A block is header plus length field plus payload, where the payload is the
				// encrypted length when nonzero, otherwise the compressed length.
				var blockSize = CompressedBlockHeaderSize + CompressedBlockLengthSize;

				if (encryptedLength != 0)
					blockSize += encryptedLength;
				else
					blockSize += compressedLength;

				while (this._sourceReadBufferOffset - this._sourceMemoryStream.Position < blockSize)
					FillReadBlockBuffer();

				lock (_rootLockReadStream[deviceNumber])
				{
					waits = 0;

					// The first 11 waits of 100 ms (about 1.1 s) just retry. Each further wait
					// checks for a stopped engine or a failed operation, then raises the limit by
					// 10 so the reading can continue.
					while (this._virtualDeviceBlockLengths[deviceNumber].Count >= _virtualDeviceBlockLengthsQueueMax)
					{
						Monitor.Wait(_rootLockReadStream[deviceNumber], TimeSpan.FromMilliseconds(100));

						if (waits++ <= 10)
							continue;

						if (_streamMonitor.IsEngineThreadComplete(deviceNumber))
						{
							throw new SQLsafeException(String.Format("MultiThreadedReadStream.FillVirtualDeviceStream: Engine thread for virtual device {0} has stopped.  Engine exception on virtual device {0}: {1}", deviceNumber, _streamMonitor.GetEngineThreadException(deviceNumber)));
						}
						if (_streamMonitor.AnotherOperationHasExcepted())
							throw new SQLsafeException("MultiThreadedReadStream.FillVirtualDeviceStream: Error in another operation engine thread");

						_virtualDeviceBlockLengthsQueueMax += 10;

						if (Logger.IsEnabled(DebugFlag.EngineThreadDetails))
							Logger.Debug("MultiThreadedReadStream: Increasing maximum number of queued data blocks to " + this._virtualDeviceBlockLengthsQueueMax);
					}

					// Copies the complete block straight from the staging buffer into the device's
					// stream.
					this._virtualDeviceStreams[deviceNumber].Write(this._sourceMemoryStream.GetBuffer(), (int)this._sourceMemoryStream.Position, blockSize);

					this._virtualDeviceStreamLengths[deviceNumber] += blockSize;

					this._virtualDeviceBlockLengths[deviceNumber].Enqueue(blockSize);

					Monitor.Pulse(_rootLockReadStream[deviceNumber]);
				}

				this._sourceMemoryStream.Seek(blockSize, SeekOrigin.Current);
			}
			while (callerDeviceNumber != deviceNumber);

			// The limit changes only in steps of 10 from 3, so one decrement never takes it below
			// 3.
			if (_virtualDeviceBlockLengthsQueueMax > DEFAULT_MAX_QUEUED_BLOCKS)
			{
				_virtualDeviceBlockLengthsQueueMax -= 10;

				if (Logger.IsEnabled(DebugFlag.EngineThreadDetails))
					Logger.Debug("MultiThreadedReadStream: Decreasing maximum number of queued data blocks to " + this._virtualDeviceBlockLengthsQueueMax);
			}
		}

		private void FillReadBlockBuffer()
		{
			var remaining = this._sourceReadBufferOffset - this._sourceMemoryStream.Position;

			// Keeps the unread tail by moving it to offset 0. Position then marks where new data
			// goes.
			MoveToStart(this._sourceMemoryStream, remaining);

			this._sourceReadBufferOffset = (int)this._sourceMemoryStream.Position;

			if (Logger.IsEnabled(DebugFlag.EngineInfo))
				Logger.DebugFormat("Reading {0:#,0} bytes...", this._tmpSourceReadLength);

			var readAhead = this._tmpSourceReadLength;

			try
			{
				if (StorageSettings.StorageType == StorageDevice.File)
				{
					var currentPos = this._sourceFileStream.Position;

					// For example, position 10000 gives newOffset 8192 and misalign 1808. A read
					// of 65536 bytes then yields 63728 new bytes, copied from index 1808 onward.
					if (currentPos % 4096 != 0)
					{
						var newOffset = currentPos/4096*4096;
						var misalign = (int)(currentPos - newOffset);

						Logger.DebugFormat("Adjusting alignment to {0:#,0} byte boundary (offset by {1:#,0} bytes).", 4096, misalign);

						this._sourceFileStream.Seek(newOffset, SeekOrigin.Begin);

						var alignedRead = this._sourceFileStream.Read(this._tmpSourceByte, 0, this._tmpSourceReadLength);

						readAhead = Math.Max(0, alignedRead - misalign);

						Buffer.BlockCopy(this._tmpSourceByte, misalign, this._sourceReadBuffer, (int)this._sourceMemoryStream.Position, readAhead);
					}
					else
					{
						readAhead = this._sourceFileStream.Read(this._tmpSourceByte, 0, this._tmpSourceReadLength);
				
						// The aligned case copies the whole segment; readAhead keeps only the
						// bytes Read returned.
						this._tmpSourceByte.CopyTo(this._sourceReadBuffer, (int)this._sourceMemoryStream.Position);
					}
				}
				else
				{
					// Non-file sources may return short reads, so this loop keeps reading until
					// one segment is collected or the source returns 0.
					var pos = (int) this._sourceMemoryStream.Position;
					var numberToRead = _streamMonitor.GetNextSegmentSize();

					int numRead;
					readAhead = 0;
					while ((numRead = this._sourceFileStream.Read(this._sourceMemoryStream.GetBuffer(), pos, numberToRead)) > 0)
					{
						pos += numRead;
						readAhead += numRead;
						numberToRead -= numRead;

						if (numberToRead <= 0)
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// A read failure is recorded on the first engine thread and then rethrown.
				// The buffer mark below is not advanced.
				_streamMonitor.GetEngineThreads()[0].SetException(ex);
				throw;
			}

			// A read that returns nothing means the archive ends before its last block.
			if (readAhead == 0)
				throw new SQLsafeException("The backup set ends before the last block of its virtual device.  The backup archive might be incomplete.");

			// Sets the valid-data end past the kept and new bytes, and rewinds so parsing restarts
			// at the kept tail.
			this._sourceReadBufferOffset = (int)this._sourceMemoryStream.Position + readAhead;
			this._sourceMemoryStream.Seek(0, SeekOrigin.Begin);
			
			if (Logger.IsEnabled(DebugFlag.EngineInfo))
				Logger.DebugFormat("Successfully read {0:#,0} bytes.", readAhead);
		}

		/// <summary>
		/// Moves to start.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="moveAmount">The move amount.</param>
		private void MoveToStart(MemoryStream buffer, long moveAmount)
		{
			lock (this._rootSync)
			{
				// SetLength grows the temporary stream's capacity to hold the bytes being moved.
				if (this._sourceTmpMemoryStream.Capacity < moveAmount)
					this._sourceTmpMemoryStream.SetLength(moveAmount);

				// Copies the bytes from the current position through the temporary buffer back to
				// offset 0, leaving Position at moveAmount. The lock guards this temporary buffer,
				// which the source and every device stream use.
				buffer.Read(this._sourceTmpMemoryStream.GetBuffer(), 0, (int)moveAmount);

				buffer.Seek(0, SeekOrigin.Begin);

				buffer.Write(this._sourceTmpMemoryStream.GetBuffer(), 0, (int)moveAmount);
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!_disposed)
				{
					if (disposing)
					{
						if (_sourceTmpMemoryStream != null)
							_sourceTmpMemoryStream.Close();

						if (_sourceMemoryStream != null)
							_sourceMemoryStream.Close();

						for (var i = 0; i < Config.NumberOfVirtualDevices; i++)
						{
							if (this._virtualDeviceStreams[i] != null)
								this._virtualDeviceStreams[i].Close();
						}
					}

					_disposed = true;
				}
			}
			finally
			{
				// The base stream is disposed on every call, even after this instance's own
				// streams are closed.
				base.Dispose(disposing);
			}
		}

		#endregion
	}

	#endregion
}
