using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace CompressionFilters
{
	/// <summary>
	/// The newer pipeline's threads and queues. Backups run through the other generation
	/// (VirtualDevice, CompressionOperation, CompressionOutputStream, MultiThreadedWriteStream) and
	/// nothing creates these filters; their block transforms (compress, decompress, copy) are not
	/// written, so a work item that reaches one ends with <see cref="DataPathNotAvailable"/>.
	/// </summary>
	static class DataPath
	{
		internal const int WaitSlice = 100;

		internal static Exception DataPathNotAvailable()
		{
			return new NotSupportedException( "The block filters of the newer pipeline are not in use: the data path runs through CompressionOperation and CompressionOutputStream." );
		}
	}

	sealed partial class CompressionFilter
	{
		public bool CanRead { get { return false; } }
		public bool CanWrite { get { return true; } }
		public bool CanSeek { get { return false; } }

		/// <summary> Attaches the archive writer of virtual device index; its FLTWRITER thread starts here. </summary>
		public void AttachDevice( int index, ICompressedBlockDevice device )
		{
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
						Monitor.Wait( _compressQueue.SyncRoot, DataPath.WaitSlice );
						continue;
					}
					item = _compressQueue.Value.Dequeue();
				}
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
						buffer.FreeSignal.Set();
					}
				}
			}
		}
	}
}

namespace DecompressionFilters
{
	sealed partial class DecompressionFilter
	{
		public bool CanRead { get { return true; } }
		public bool CanWrite { get { return false; } }
		public bool CanSeek { get { return false; } }

		/// <summary> Attaches the archive reader of virtual device index. </summary>
		public void AttachDevice( int index, ICompressedBlockDevice device )
		{
			ICompressedBlockReader reader = device as ICompressedBlockReader;
			if( reader == null )
				throw new ArgumentException( "The decompression filter reads from block readers only.", "device" );
			_vdiContext[index] = new VirtualDeviceReader( this, index, reader );
			Interlocked.Increment( ref _activeDevices );
			_workAvailable.Set();
		}

		public int ReadSegment( MemorySegment memory, int bufferLength ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public void ReadIntoSegment( MemorySegment memory, int length, Devices.IRequestSource device ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public int Read( byte[] buffer, int offset, int length ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public void Write( byte[] buffer, int offset, int length ) { throw new NotSupportedException(); }
		public void Seek( int sizePerChunk ) { throw new NotSupportedException(); }

		/// <summary> @DECOMPRESSOR thread: waits for attached devices until the filter is disposed. </summary>
		void _decompressWorkerThread()
		{
			while( !_disposed )
				_workAvailable.WaitOne( CompressionFilters.DataPath.WaitSlice );
		}

		sealed partial class DecompressionBuffer
		{
			void _allocate()
			{
				lock( this )
				{
					_segment = UnmanagedBufferPool.Default.GetBuffer( _bufferSize );
					Pointer = _segment.Ptr;
					Size = 0;
				}
			}
		}
	}
}

namespace PassthroughFilters
{
	sealed partial class PassthroughFilter
	{
		public bool CanRead { get { return _access == System.IO.FileAccess.Read; } }
		public bool CanWrite { get { return _access == System.IO.FileAccess.Write; } }
		public bool CanSeek { get { return false; } }

		/// <summary> Attaches the archive reader (Read) or writer (Write) of virtual device index. </summary>
		public void AttachDevice( int index, ICompressedBlockDevice device )
		{
			if( _access == System.IO.FileAccess.Read )
			{
				ICompressedBlockReader reader = device as ICompressedBlockReader;
				if( reader == null )
					throw new ArgumentException( "A reading passthrough filter needs a block reader.", "device" );
				_vdiContext[index] = new PassthroughChannel( index, reader, _engineConfig.VdiMaxTransferSize );
			}
			else
			{
				ICompressedBlockWriter writer = device as ICompressedBlockWriter;
				if( writer == null )
					throw new ArgumentException( "A writing passthrough filter needs a block writer.", "device" );
				_vdiContext[index] = new PassthroughChannel( index, writer );
			}
		}

		public int ReadSegment( MemorySegment memory, int bufferLength ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public void ReadIntoSegment( MemorySegment memory, int length, Devices.IRequestSource device ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public int Read( byte[] buffer, int offset, int length ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public void Write( byte[] buffer, int offset, int length ) { throw CompressionFilters.DataPath.DataPathNotAvailable(); }
		public void Seek( int sizePerChunk ) { throw new NotSupportedException(); }
	}
}

namespace BackupTasks
{
	/// <summary> Holds a plain stream (no block devices) as a pipeline stage. </summary>
	sealed partial class StreamHolder
	{
		public bool CanRead { get { return _stream.CanRead; } }
		public bool CanWrite { get { return _stream.CanWrite; } }
		public bool CanSeek { get { return _stream.CanSeek; } }

		public void AttachDevice( int cryptMethod, ICompressedBlockDevice encryptionDevice )
		{
			throw new NotSupportedException( "A plain stream has no block devices." );
		}

		public unsafe int ReadSegment( MemorySegment memory, int bufferLength )
		{
			byte[] buffer = new byte[Math.Min( bufferLength, memory.Size )];
			int read = _stream.Read( buffer, 0, buffer.Length );
			System.Runtime.InteropServices.Marshal.Copy( buffer, 0, memory.Ptr, read );
			return read;
		}

		public void ReadIntoSegment( MemorySegment memory, int length, Devices.IRequestSource device )
		{
			int done = 0;
			while( done < length )
			{
				int read = ReadSegment( new MemorySegment( memory.Ptr + done, memory.Size - done ), length - done );
				if( read == 0 )
					throw new System.IO.EndOfStreamException();
				done += read;
			}
		}

		public int Read( byte[] buffer, int offset, int length ) { return _stream.Read( buffer, offset, length ); }
		public void Write( byte[] buffer, int offset, int length ) { _stream.Write( buffer, offset, length ); }
		public void Flush() { _stream.Flush(); }
		public void Seek( int sizePerChunk ) { _stream.Seek( sizePerChunk, System.IO.SeekOrigin.Current ); }
	}
}
