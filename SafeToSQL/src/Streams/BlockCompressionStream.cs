/*
 * Provides an abstract, non-seekable Stream base for block compression streams that also act as an
 * ICompressedBlockDevice bound to a CompressedBlockStream device. Every Stream member either
 * reports false or throws NotSupportedException, so subclasses must override what they support.
 * The constructor stores the configuration, device and block size. It computes the header and
 * footer sizes from the backup-set assembly version and derives BufferSize with 32-byte alignment,
 * the same way CompressedBlockStreamBase does. Dispose only marks the object disposed and defers
 * to Stream.Dispose.
 */
using System;
using System.IO;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Restore;

namespace Streams {

	internal abstract partial class BlockCompressionStream : Stream, ICompressedBlockDevice, IDisposable {
        /// <summary>
        /// Fixed at construction from the blockSize argument.
        /// </summary>
        protected readonly int BlockSize;
        protected EngineOperationConfig EngineConfig;
        protected OperationConfig OperationConfig;
        /// <summary>
        /// The CompressedBlockStream given to the constructor.
        /// </summary>
        protected CompressedBlockStream Device;
        /// <summary>
        /// Derived from the header size, footer size, VDI maximum transfer size and compression
        /// level. It matches the value CompressedBlockStreamBase computes for the same
        /// configuration.
        /// </summary>
        protected int BufferSize;
        protected bool IsCompleted;
        protected int PendingBytes;
        protected int HeaderSize;
        protected int FooterSize;
        private bool disposed;
        private readonly Object disposalLock = new Object();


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
		/// Throws until a subclass overrides it, like the other Stream members here.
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


		/// <summary>
		/// The header and footer sizes must be computed before BufferSize, because
		/// CalculateBufferSize takes both of them.
		/// </summary>
		protected BlockCompressionStream(EngineOperationConfig config, CompressedBlockStream device, int blockSize) {
			EngineConfig = config;
			OperationConfig = config.OperationConfig;
			Device = device;
			BlockSize = blockSize;

			// determine the size of the buffer-specific header, if any
            HeaderSize = BackupArchiveScribe.GetCompressedBlockHeaderSize(config.BackupSetAssemblyVersion);

			// determine the size of the buffer-specific footer, if any
            FooterSize = BackupArchiveScribe.GetCompressedBlockFooterSize(config.BackupSetAssemblyVersion);

			// Revise the target buffer size by decreasing its size to not
			// exceed the VDI buffer size.
            BufferSize = BlockCompressor.CalculateBufferSize
                (HeaderSize, FooterSize, config.VdiMaxTransferSize, config.CompressionLevel, 32);
		}


		/// <summary>
		/// Only sets the flag, because this class releases nothing itself. Subclasses free their
		/// own resources.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try
			{
				if (!disposed)
				{
					disposed = true;
				}
			}
			finally
			{
                // Runs even if the guarded block throws.
                base.Dispose(disposing);
            }
		}
	}
}
