using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Console {

	internal sealed partial class DecompressingStream {
		/// <summary>
		/// Reads the next block of the writer's virtual device (from the block processor that
		/// splits an archive among its devices, or else straight from the archive stream, which
		/// then holds this device alone), and decrypts and decompresses its data behind the data
		/// held. The last block (the device's end marker) sets IsFinalBlock.
		/// </summary>
		private void fillDecompressBuffer() {
			if (blockProcessor != null) {
				blockProcessor.ProcessBlock(writer.GetDeviceNumber(), readFromBufferInternal);
			} else {
				ReadFully(readFromBufferInternal, 0, HeaderSize);
			}

			bool lastBlock;
			int deviceNumber, uncompressedLength, compressedLength, encryptedLength, deviceBlock;
			CompressionLevel blockCompressionLevel;
			readFromBuffer.Seek(0, SeekOrigin.Begin);
			BackupArchiveScribe.ReadCompressedBlockHeader(readFromBuffer, EngineConfig.BackupSetAssemblyVersion, EngineConfig.VdiMaxTransferSize,
				out lastBlock, out deviceNumber, out blockCompressionLevel, out uncompressedLength, out compressedLength, out encryptedLength, out deviceBlock);
			int payloadLength = encryptedLength != 0 ? encryptedLength : compressedLength;

			if (blockProcessor == null) {
				ReadFully(readFromBufferInternal, HeaderSize, payloadLength + FooterSize);
			}
			if (payloadLength > 0) {
				// Lengthening the stream clears what it adds, so it is lengthened before the block
				// is decompressed into its array.
				decompressedBuffer.SetLength(decompressedData + uncompressedLength);
				decompressedData += Compressor.Decompress(blockCompressionLevel, readFromBufferInternal, HeaderSize, payloadLength,
					decompressedBufferInternal, decompressedData);
			}
			decompressedBuffer.SetLength(decompressedData);
			IsFinalBlock = lastBlock;
		}

		/// <summary>
		/// Moves the unconsumed bytes of buffer (those from its position on) to its start; the
		/// buffer then holds only them, and its position is after them.
		/// </summary>
		private void ShiftStreamLeft(MemoryStream buffer, long unconsumed) {
			Buffer.BlockCopy(buffer.GetBuffer(), (int)buffer.Position, buffer.GetBuffer(), 0, (int)unconsumed);
			buffer.SetLength(unconsumed);
			buffer.Position = unconsumed;
		}

		/// <summary>Reads count bytes of the archive stream into the block buffer at offset.</summary>
		private void ReadFully(byte[] target, int offset, int count) {
			while (count > 0) {
				int read = baseStream.Read(target, offset, count);
				if (read == 0) {
					throw new SQLsafeException("The backup set ends before the last block of its virtual device.  The backup archive might be incomplete.");
				}
				offset += read;
				count -= read;
			}
		}
	}
}
