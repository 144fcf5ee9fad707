/*
 * A read-only pipeline stage that takes block readers per device. AttachDevice stores a
 * VirtualDeviceReader for each index, counts the device as active and signals _workAvailable. The
 * decompressor thread only waits on that signal in WaitSlice slices until the filter is disposed.
 * The byte-level reads throw DataPathNotAvailable, and Write and Seek throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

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
			// Block writers are turned away with ArgumentException.
			ICompressedBlockReader reader = device as ICompressedBlockReader;
			if( reader == null )
				throw new ArgumentException( "The decompression filter reads from block readers only.", "device" );
			_vdiContext[index] = new VirtualDeviceReader( this, index, reader );
			// Interlocked, so attaches on different threads do not lose a count.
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
			// The timed wait makes the thread recheck _disposed at least every WaitSlice, even if
			// no device is ever attached.
			while( !_disposed )
				_workAvailable.WaitOne( CompressionFilters.DataPath.WaitSlice );
		}

		sealed partial class DecompressionBuffer
		{
			void _allocate()
			{
				// Takes a pool buffer sized _bufferSize, points Pointer at its start, and sets
				// Size to 0 because no data has been decompressed into it yet.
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
