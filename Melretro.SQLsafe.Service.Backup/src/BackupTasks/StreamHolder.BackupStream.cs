/*
 * Forwards the backup stream calls to a plain System.IO.Stream: reads, writes, flush and a seek
 * relative to the current position. AttachDevice throws, because this stage has no block devices.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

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

		/// <summary>
		/// Reads into a managed array of min(bufferLength, memory.Size) bytes and copies only the
		/// bytes read to memory.Ptr. With bufferLength 65536 and Size 4096, at most 4096 bytes are
		/// read. Returns 0 at end of stream.
		/// </summary>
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
				// Each pass moves the pointer forward by done and shrinks both the size and the
				// request by done, so no bytes are overwritten.
				int read = ReadSegment( new MemorySegment( memory.Ptr + done, memory.Size - done ), length - done );
				// The stream ended before length bytes arrived.
				if( read == 0 )
					throw new System.IO.EndOfStreamException();
				done += read;
			}
		}

		public int Read( byte[] buffer, int offset, int length ) { return _stream.Read( buffer, offset, length ); }
		public void Write( byte[] buffer, int offset, int length ) { _stream.Write( buffer, offset, length ); }
		public void Flush() { _stream.Flush(); }
		/// <summary>
		/// Moves sizePerChunk bytes from the current position, not from the start.
		/// </summary>
		public void Seek( int sizePerChunk ) { _stream.Seek( sizePerChunk, System.IO.SeekOrigin.Current ); }
	}
}
