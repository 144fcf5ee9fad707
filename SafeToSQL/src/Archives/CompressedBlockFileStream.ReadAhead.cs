using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Streams;

namespace Archives
{
	/// <summary>
	/// The read-ahead: a ring of buffers that the @ReadFile thread fills in order from the file
	/// while the reader consumes them. A buffer is queued for reading with the generation it was
	/// queued in; a seek out of the current buffer starts a new generation, and buffers of an
	/// older one are handed back unread and skipped by the reader.
	/// </summary>
	internal sealed partial class CompressedBlockFileStream
	{
		/// <summary>How long the read thread waits for a queued buffer before it checks for disposal.</summary>
		private const int QueueWaitMilliseconds = 100;

		/// <summary>Messages of read retries, for the operation's result (reads are not retried here).</summary>
		internal List<string> GetRetryMessages()
		{
			return this._retryMessages;
		}

		private void AllocateBuffers(int count)
		{
			this._buffers = new BufferRequest[count];
			for (int i = 0; i < count; i++)
				this._buffers[i] = new BufferRequest(i, this._bufferSize, false);
		}

		/// <summary>
		/// On the first read or seek: queues the buffers after the first one (which the
		/// constructor queued) and starts the read thread.
		/// </summary>
		private void EnsureReadThreadStarted()
		{
			lock (this._bufferLock)
			{
				if (this._readThreadStarted)
					return;

				for (int i = 1; i < this._buffers.Length; i++)
				{
					this._buffers[i].generationTag = this._generation.Value;
					this._requestQueue.Enqueue(this._buffers[i]);
				}

				this._readThread.Start();
				this._readThreadStarted = true;
			}
		}

		private BufferRequest GetCurrentRequest()
		{
			return this._buffers[this._currentIndex];
		}

		/// <summary>Hands the current buffer back to the read thread and moves to the next one.</summary>
		private void MoveToNextRequest()
		{
			ThrowIfReadFailed();

			var request = GetCurrentRequest();
			request.Reset();

			lock (this._generation.SyncRoot)
				request.generationTag = this._generation.Value;

			this._requestQueue.Enqueue(request);
			this._currentIndex = (this._currentIndex + 1) % this._buffers.Length;
		}

		/// <summary>
		/// The @ReadFile thread: fills each queued buffer of the current generation from the read
		/// position on, and marks every buffer ready (an older generation's unread).
		/// </summary>
		private void ReadAheadThreadProc()
		{
			try
			{
				while (!this._disposed)
				{
					var request = this._requestQueue.Dequeue(QueueWaitMilliseconds);
					if (request == null)
						continue;

					lock (this._generation.SyncRoot)
					{
						if (request.generationTag == this._generation.Value)
						{
							var data = request.buffer.GetData();
							var filled = 0;
							int read;

							request.startPosition = this._readPosition;
							base.Seek(this._readPosition, SeekOrigin.Begin);
							// The file is opened for asynchronous I/O: its own BeginRead and EndRead read it
							// (FileStream.Read may go through this stream's BeginRead, which refuses).
							while (filled < data.Length && (read = base.EndRead(base.BeginRead(data, filled, data.Length - filled, null, null))) > 0)
								filled += read;

							request.buffer.fillCount = filled;
							request.buffer.endOfData = filled == 0;
							this._readPosition += filled;
						}
					}

					request.SetReady();
				}
			}
			catch (Exception x)
			{
				lock (this._readError.SyncRoot)
					this._readError.Value = x;

				// Wakes the reader, which then finds the error.
				foreach (var request in this._buffers)
					request.SetReady();
			}
		}

		/// <summary>Reads the payload of a block (length bytes) into the segment.</summary>
		private MemorySegment ReadBlockData(MemorySegment buffer, int length)
		{
			var data = new byte[length];
			var filled = 0;
			int read;

			while (filled < length && (read = Read(data, filled, length - filled)) > 0)
				filled += read;

			if (filled < length)
				throw new EndOfStreamException(string.Format("The block at offset {0} of {1} ends past the end of the file.", this._position - filled, this._fileName));

			Marshal.Copy(data, 0, buffer.Ptr, length);
			return buffer.Shrink(length);
		}

		private void ThrowIfReadFailed()
		{
			lock (this._readError.SyncRoot)
			{
				if (this._readError.Value != null)
					throw new SQLsafeException(string.Format(ServiceConstants.FileAccessErrorFormat, this._fileName, this._readError.Value.Message), this._readError.Value);
			}
		}

		private sealed partial class ReadBuffer
		{
			public byte[] GetData()
			{
				return this._bufferHandle.Buffer;
			}

			/// <summary>Bytes read ahead and not yet handed out.</summary>
			public int GetAvailable()
			{
				return this.fillCount - this.offset;
			}

			public int Read(byte[] array, int arrayOffset, int count)
			{
				count = Math.Min(count, GetAvailable());
				Buffer.BlockCopy(GetData(), this.offset, array, arrayOffset, count);
				this.offset += count;
				return count;
			}

			public void Free()
			{
				this._bufferHandle.Free();
			}
		}

		private sealed partial class BufferRequest
		{
			public void WaitForData()
			{
				this.Ready.WaitOne();
			}

			public void SetReady()
			{
				this.Ready.Set();
			}

			/// <summary>Empties the buffer for its next read.</summary>
			public void Reset()
			{
				this.Ready.Reset();
				this.buffer.offset = 0;
				this.buffer.fillCount = 0;
				this.buffer.endOfData = false;
			}

			/// <summary>Counts a segment that points into this buffer.</summary>
			public void Lock()
			{
				lock (this._lock.SyncRoot)
					this._lock.Value++;
			}

			public void Release()
			{
				lock (this._lock.SyncRoot)
					this._lock.Value--;
			}

			private void Dispose(bool disposing)
			{
				if (this._disposed)
					return;

				this._disposed = true;
				if (this.Pin.IsAllocated)
					this.Pin.Free();

				if (disposing)
				{
					this.Ready.Close();
					this.buffer.Free();
					GC.SuppressFinalize(this);
				}
			}
		}

		private sealed partial class RequestQueue
		{
			public void Enqueue(BufferRequest request)
			{
				lock (this._syncRoot)
				{
					this._queue.Enqueue(request);
					Monitor.Pulse(this._syncRoot);
				}
			}

			/// <summary>The next queued buffer, or null when none was queued within the time.</summary>
			public BufferRequest Dequeue(int millisecondsTimeout)
			{
				lock (this._syncRoot)
				{
					if (this._queue.Count == 0)
						Monitor.Wait(this._syncRoot, millisecondsTimeout);

					return this._queue.Count > 0 ? this._queue.Dequeue() : null;
				}
			}
		}
	}
}
