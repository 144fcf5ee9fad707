/*
 * A write-only pipeline stage that connects each virtual device to its block writer. Compressor
 * threads take work items from a shared queue guarded by its SyncRoot. They wake on PulseAll or
 * every WaitSlice milliseconds to recheck _disposed, and they fail each item's buffer with
 * DataPathNotAvailable and set its ReadySignal. Each device's writer thread empties its own queue
 * in order, writes each buffer that has no error, records any write exception on the buffer and
 * sets FreeSignal. The byte-level Read, Write, Seek and segment calls throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace CompressionFilters
{
	sealed partial class CompressionFilter
	{
		public bool CanRead { get { return false; } }
		public bool CanWrite { get { return true; } }
		public bool CanSeek { get { return false; } }

		/// <summary> Attaches the archive writer of virtual device index; its FLTWRITER thread starts here. </summary>
		public void AttachDevice( int index, ICompressedBlockDevice device )
		{
			// Block readers are turned away with ArgumentException; attaching the same index again
			// replaces the earlier context.
			ICompressedBlockWriter writer = device as ICompressedBlockWriter;
			if( writer == null )
				throw new ArgumentException( "The compression filter writes to block writers only.", "device" );
			_vdiContext[index] = new VirtualDeviceContext( this, index, writer );
		}

		public int ReadSegment( MemorySegment memory, int bufferLength ) { throw new NotSupportedException(); }
		public void ReadIntoSegment( MemorySegment memory, int length, Devices.IRequestSource device ) { throw new NotSupportedException(); }
		public int Read( byte[] buffer, int offset, int length ) { throw new NotSupportedException(); }
		public void Write( byte[] buffer, int offset, int length ) { throw DataPath.DataPathNotAvailable(); }
		public void Seek( int sizePerChunk ) { throw new NotSupportedException(); }

		/// <summary>
		/// Wakes every waiting compressor thread; an item should be queued before this is called,
		/// or the threads find the queue empty and wait again.
		/// </summary>
		void _compressQueueReady()
		{
			lock( _compressQueue.SyncRoot )
				Monitor.PulseAll( _compressQueue.SyncRoot );
		}

		/// <summary> @COMPRESSOR thread: takes work items until the filter is disposed. </summary>
		void _compressWorkerThread( int index )
		{
			while( !_disposed )
			{
				WorkItem item;
				lock( _compressQueue.SyncRoot )
				{
					if( _compressQueue.Value.Count == 0 )
					{
						// The wait has a timeout, and continue goes back to the loop test, so
						// _disposed is rechecked at least every WaitSlice (100 ms) even without a
						// pulse.
						Monitor.Wait( _compressQueue.SyncRoot, DataPath.WaitSlice );
						continue;
					}
					item = _compressQueue.Value.Dequeue();
				}
				// An item with no buffer is dropped without any signal.
				if( item.Buffer != null )
				{
					item.Buffer.Error = DataPath.DataPathNotAvailable();
					item.Buffer.ReadySignal.Set();
				}
			}
		}

		sealed partial class CompressionBuffer
		{
			/// <summary> Empties the buffer for the next transfer; it gets its memory the first time. </summary>
			void _Reset( int sequence )
			{
				// Clears the buffer's state under _signalLock. Memory is taken from the pool only
				// while the segment is null, so a reset buffer keeps the memory it already has.
				lock( _signalLock )
				{
					_state = 0;
					Pending = 0;
					Completed = 0;
					Error = null;
					BlockInfo = new CompressedBlockInfo();
					Fixups = null;
					ReadySignal.Reset();
					lock( _segment.SyncRoot )
					{
						if( _segment.Value == null )
							_segment.Value = UnmanagedBufferPool.Default.GetBuffer( _bufferSize );
					}
				}
			}

			void _Release( bool disposing )
			{
				// A second call returns at once, so the segment is released only once; FreeSignal
				// is set only on the disposing path, not from a finalizer.
				if( _disposed )
					return;
				_disposed = true;
				lock( _segment.SyncRoot )
				{
					if( _segment.Value != null )
					{
						_segment.Value.Release();
						_segment.Value = null;
					}
				}
				if( disposing )
					FreeSignal.Set();
			}
		}

		sealed partial class BufferPool
		{
			public int BufferCount()
			{
				// 0 before any handles are allocated.
				return _bufferHandles == null ? 0 : _bufferHandles.Length;
			}
		}

		sealed partial class VirtualDeviceContext
		{
			void _writeQueueReady()
			{
				lock( _writeQueue.SyncRoot )
					Monitor.PulseAll( _writeQueue.SyncRoot );
			}

			/// <summary> @FLTWRITER thread: writes compressed buffers of this device in order, then frees them. </summary>
			void _workerThread()
			{
				while( true )
				{
					CompressionBuffer buffer;
					lock( _writeQueue.SyncRoot )
					{
						if( _writeQueue.Value.Count == 0 )
						{
							// Sets the empty event before checking for stop, so a waiter sees an
							// empty queue even as the thread exits. The thread returns only when
							// the queue is empty and the device is disposed or stopped, so buffers
							// already queued are still written.
							_writeQueueEmptyEvent.Set();
							if( _disposedOrStopped )
								return;
							Monitor.Wait( _writeQueue.SyncRoot, DataPath.WaitSlice );
							continue;
						}
						_writeQueueEmptyEvent.Reset();
						buffer = _writeQueue.Value.Dequeue();
					}
					try
					{
						WriteTimer.Start();
						// A buffer that already carries an error is not written, but it is still
						// freed below.
						if( buffer.Error == null )
							Writer.WriteNextBlock( buffer.BlockInfo, buffer.Fixups );
					}
					catch( Exception x )
					{
						buffer.Error = x;
					}
					finally
					{
						WriteTimer.Stop();
						// In finally, so FreeSignal is set and WriteTimer stopped even when the
						// write throws.
						buffer.FreeSignal.Set();
					}
				}
			}
		}
	}
}
