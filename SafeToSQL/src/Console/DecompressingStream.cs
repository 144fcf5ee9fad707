/*
 * Provides a read-only stream that returns decompressed backup data during a restore. The
 * constructor derives the cipher mode, key and IV from the backup-set configuration, builds a
 * BlockCompressor with them and sizes the working buffers. Read calls fillDecompressBuffer until
 * enough decompressed bytes are waiting or the inherited IsFinalBlock flag is set. It then copies
 * from offset zero and shifts any unread bytes back to the front, so valid data always begins at
 * offset zero. Dispose calls Finish on the base stream when it implements IBlockProcessor, closes
 * the buffers and leaves disposal of the compressor to the base class.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Archives;
using Defaults;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service;
using Restore;

namespace Console {
	
	/// <summary>
	/// Implements a stream that decompresses its underlying stream when read.
	/// </summary>
	internal sealed partial class DecompressingStream : CompressedBlockStreamBase {
		/// <summary>
		/// Wraps readFromBufferInternal with publiclyVisible set to true, so GetBuffer can hand out
		/// the backing array directly.
		/// </summary>
		private readonly MemoryStream readFromBuffer;
		private readonly byte[] readFromBufferInternal;
		/// <summary>
		/// Paired with unconsumedBuffer, which holds one write block.
		/// </summary>
		private int unconsumedBufferPosition;
		private readonly MemoryStream decompressedBuffer;
		private readonly byte[] decompressedBufferInternal;
		/// <summary>
		/// The number of valid decompressed bytes at the front of decompressedBufferInternal. Read
		/// consumes from offset zero and resets this count to the size of the leftover.
		/// </summary>
		private int decompressedData;
		private readonly byte[] unconsumedBuffer;
		private readonly int unconsumedBufferSize;
		/// <summary>
		/// Volatile, so a Read on another thread sees the flag once Dispose has set it.
		/// </summary>
		private volatile bool disposed;
		private readonly RestoreWriterBase writer;
		private readonly Stream baseStream;
		/// <summary>
		/// Holds the base stream cast to IBlockProcessor, or null when the stream does not
		/// implement it.
		/// </summary>
		private readonly IBlockProcessor blockProcessor;

		internal DecompressingStream(EngineOperationConfig config,
			RestoreWriterBase writer, Stream baseStream)
			: base(config, writer) {
			this.writer = writer;
			this.baseStream = baseStream;

			// Backup sets with an assembly major version below 4 pass true as the first GetKey
			// argument. For example, major 3 gives true and major 7 gives false.
			int keyAssemblyVersionMajor = config.BackupSetAssemblyVersion.Major;
			CipherMode encryptionCipherMode = EncryptionHelper.GetCipherMode(config.EncryptionType,
				config.BackupSetArchiveVersion,
				(byte)writer.GetContext().GetBackupSetIndex(),
				writer.GetContext().FormatOperationId("13150"));
			byte[] encryptionKey, encryptionIV;
			// OperationConfig is the inherited field, which the base constructor has already
			// filled from config before this body runs.
			SQLsafeOptimizer.GetKey(keyAssemblyVersionMajor < 4, OperationConfig.EncryptionPrivateKey, OperationConfig.EncryptionType, out encryptionKey, out encryptionIV);
			// The archive marker is null here, and BlockCompressor applies encryption only when
			// both the key and the IV it receives are non-null.
			Compressor = new BlockCompressor(
				config.CompressionLevel, null, config.EncryptionType, encryptionCipherMode,
				encryptionKey, encryptionIV);
			blockProcessor = baseStream as IBlockProcessor;

			// When one archive spans several devices, the read buffer is exactly BufferSize bytes.
			// Otherwise it gains one extra write block, so with a 65536-byte write block it is
			// BufferSize + 65536 bytes.
			if (SingleArchiveAcrossDevices) {
				readFromBufferInternal = new byte[BufferSize];
				readFromBuffer = new MemoryStream(readFromBufferInternal, 0, readFromBufferInternal.Length, true, true);
			} else {
				readFromBufferInternal = new byte[writer.GetContext().GetWriteBlockSize() + BufferSize];
				readFromBuffer = new MemoryStream(readFromBufferInternal, 0, readFromBufferInternal.Length, true, true);
			}

			// Sized at two maximum VDI transfers. For example, a VdiMaxTransferSize of 1048576
			// gives a 2097152-byte buffer.
			decompressedBufferInternal = new byte[2 * config.VdiMaxTransferSize];
			decompressedBuffer = new MemoryStream(decompressedBufferInternal, 0, decompressedBufferInternal.Length, true, true);

			unconsumedBufferSize = writer.GetContext().GetWriteBlockSize();
			unconsumedBuffer = new byte[unconsumedBufferSize];
		}

		/// <summary>
		/// Overrides the base class's false, because this type implements Read.
		/// </summary>
		public override bool CanRead {
			get {
				return true;
			}
		}

		public override int Read(byte[] buffer, int offset, int count) {
			if (disposed) throw new ObjectDisposedException(GetType().ToString());

			// Stops once count bytes are waiting or the final block has been seen. At the end of
			// the archive this can leave fewer than count bytes, and the caller then gets a short
			// read.
			while (decompressedData < count && !IsFinalBlock) {
				fillDecompressBuffer();
			}

			// Valid data always starts at offset zero, so reading begins there regardless of where
			// earlier writes left the position.
			decompressedBuffer.Seek(0, SeekOrigin.Begin);
			int totalBytesRead = 0;
			// With nothing decompressed, Read returns 0, which a Stream caller takes as the end of
			// the data.
			if (decompressedData != 0) {
				totalBytesRead = decompressedBuffer.Read(buffer, offset, count);
			}

			// Counts the bytes decompressed but not returned. For example, with 10000 valid bytes
			// and a count of 4096, the position ends at 4096 and 5904 bytes remain.
			long unconsumedBytes = decompressedData - decompressedBuffer.Position;
			ShiftStreamLeft(decompressedBuffer, unconsumedBytes);
			// The new valid-byte count is the position ShiftStreamLeft leaves, and the next Read
			// counts these bytes as already available.
			decompressedData = (int)decompressedBuffer.Position;
			return totalBytesRead;
		}

		#region Dispose implementation

		/// <summary>
		/// Finish runs on the block processor before the buffers are closed. The disposed flag is
		/// set even when disposing is false.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				if (!disposed) {
					if (disposing) {
						// Free all associated resources here
						if (blockProcessor != null) {
							blockProcessor.Finish();
						}
						if (readFromBuffer != null) readFromBuffer.Close();

						if (decompressedBuffer != null) decompressedBuffer.Close();
					}

					// This object is disposed
					disposed = true;
				}
			} finally {
				 // Runs even if Finish throws, so the base still closes BlockBufferStream and
				 // disposes the compressor.
				 base.Dispose(disposing);
			}
		}

		#endregion
	}
}
