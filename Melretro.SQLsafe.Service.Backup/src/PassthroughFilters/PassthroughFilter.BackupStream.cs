/*
 * Gives the passthrough filter its stream face. The direction fixed at construction decides
 * whether it reads or writes, and it never seeks. Each virtual device index gets a channel bound
 * to that device's archive block reader or writer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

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
			// The filter's direction decides the channel kind, and a device of the other kind is
			// refused with ArgumentException rather than stored.
			if( _access == System.IO.FileAccess.Read )
			{
				ICompressedBlockReader reader = device as ICompressedBlockReader;
				if( reader == null )
					throw new ArgumentException( "A reading passthrough filter needs a block reader.", "device" );
				// A reading channel also gets a pooled buffer sized to the largest VDI transfer,
				// so one whole transfer fits; index must be below the virtual device count (the
				// array's length), or the indexing throws.
				_vdiContext[index] = new PassthroughChannel( index, reader, _engineConfig.VdiMaxTransferSize );
			}
			else
			{
				ICompressedBlockWriter writer = device as ICompressedBlockWriter;
				if( writer == null )
					throw new ArgumentException( "A writing passthrough filter needs a block writer.", "device" );
				// A writing channel gets no buffer of its own.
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
