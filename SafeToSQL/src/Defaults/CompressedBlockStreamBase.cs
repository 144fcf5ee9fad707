/*
 * Serves as an abstract, non-seekable Stream base for restore-side block streams. Every Stream
 * member either reports false or throws NotSupportedException, so a subclass enables only the
 * members it overrides; DecompressingStream and CompressedBlockReader override CanRead and Read.
 * The constructor takes the compressed-block header and footer sizes from the backup-set assembly
 * version and derives BufferSize from them with 32-byte alignment. On disk storage it also rejects
 * a write block size that is not a multiple of the sector size. Subclasses set Compressor and
 * IsFinalBlock, and Dispose closes BlockBufferStream and disposes Compressor.
 */
using System;
using System.IO;
using Archives;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Restore;
using Streams;

namespace Defaults {
	/// <summary>
	/// Provides the base class for compressed block streams
	/// </summary>
	internal abstract class CompressedBlockStreamBase : Stream {

		protected EngineOperationConfig EngineConfig;
		protected OperationConfig OperationConfig;
		protected bool SingleArchiveAcrossDevices;
		protected MemoryStream BlockBufferStream;
		protected int BufferSize;
		/// <summary>
		/// Assigned by subclasses. It may stay null, and Dispose checks for that.
		/// </summary>
		protected BlockCompressor Compressor;
		/// <summary>
		/// Set by subclasses when the block header marks the last block. CompressedBlockReader
		/// fills it as an out argument of ReadCompressedBlockHeader.
		/// </summary>
		protected bool IsFinalBlock;
		protected int HeaderSize;
		protected int FooterSize;
		private bool disposed;

		public override bool CanRead {
			get { return false; }
		}

		public override bool CanSeek {
			get { return false; }
		}

		public override bool CanWrite {
			get { return false; }
		}

		public override long Length {
			get { throw new NotSupportedException(); }
		}

		public override long Position {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		public override void SetLength(long value) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Throws here, so only subclasses that override Read can be read from.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public override int ReadByte() {
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public override void WriteByte(byte value) {
			throw new NotSupportedException();
		}

		public override void Flush() {
			throw new NotSupportedException();
		}

		protected CompressedBlockStreamBase(EngineOperationConfig config, RestoreWriterBase writer) {
			EngineConfig = config;
			OperationConfig = EngineConfig.OperationConfig;

			// Alignment passed to CalculateBufferSize, the same 32 that BlockCompressionStream
			// uses.
			int alignment = 32;
			// determine the size of the buffer-specific header, if any
			HeaderSize = BackupArchiveScribe.GetCompressedBlockHeaderSize(config.BackupSetAssemblyVersion);

			// determine the size of the buffer-specific footer, if any
			FooterSize = BackupArchiveScribe.GetCompressedBlockFooterSize(config.BackupSetAssemblyVersion);

			// Revise the target buffer size by decreasing its size to not
			// exceed the VDI buffer size.
			BufferSize = BlockCompressor.CalculateBufferSize
				(HeaderSize, FooterSize, config.VdiMaxTransferSize, config.CompressionLevel, alignment);

			// Checked only for disk storage with a known sector size, since a BytesPerSector of 0
			// skips the test. For example, 65536 % 512 = 0 passes, while 1000 % 512 = 488 throws
			// with WriteBlockSizeMessage.
			if (config.OperationConfig.StorageType == StorageDevice.Disk && config.BytesPerSector != 0) {
				if (writer.GetContext().GetWriteBlockSize() % config.BytesPerSector != 0) {
					throw new SQLsafeException(ServiceConstants.WriteBlockSizeMessage);
				}
			}

			// Stays false unless the configuration requests several virtual devices for one
			// archive. DecompressingStream uses this flag to size its read buffer.
			if (config.MultipleVirtualDevicesSingleBackupArchive) {
				SingleArchiveAcrossDevices = true;
			}

			// Starts with a capacity of BufferSize. A MemoryStream built this way can still grow
			// past it.
			BlockBufferStream = new MemoryStream(BufferSize);
		}

		/// <summary>
		/// Runs the cleanup once, guarded by the private disposed flag, which is separate from any
		/// flag kept in a subclass.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				if (!disposed) {
					if (disposing) {
						// Free all associated resources here
						BlockBufferStream.Close();
						if (Compressor != null) {
							Compressor.Dispose();
						}
					}

					// This object is disposed
					disposed = true;
				}
			}
			finally {
				// Stream.Dispose always reaches here, even if closing the buffer or disposing the
				// compressor throws.
				base.Dispose(disposing);
			}
		}
	}
}
