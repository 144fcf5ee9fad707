using System;
using System.IO;
using Archives;
using Defaults;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Restore {
	/// <summary>
	/// Reads the data of compressed blocks from its underlying stream, skipping the block headers.
	/// </summary>
	internal sealed class CompressedBlockReader : CompressedBlockStreamBase {
		/// <summary>
		/// Data bytes left in the current block. Starting at 0 makes the first Read begin with a
		/// header.
		/// </summary>
		private int remainingBlockBytes;
		private readonly Stream baseStream;

		internal CompressedBlockReader(EngineOperationConfig config, RestoreWriterBase writer, Stream baseStream)
			: base(config, writer) {
			this.baseStream = baseStream;
		}

		public override bool CanRead {
			get {
				return true;
			}
		}

		public override int Read(byte[] buffer, int offset, int count) {
			int totalBytesRead = 0;
			// Loops until the whole request is filled or the archive ends, crossing block boundaries. Example: with
			// 100 bytes left and a count of 300, it reads those 100, then the next header, then up
			// to 200 from that block.
			while (count > 0) {
				int bytesRead, blockFlags;
				CompressionLevel blockCompressionLevel;
				int blockDataSize, uncompressedSize, blockSequence, blockChecksum;
				if (remainingBlockBytes < count) {
					if (remainingBlockBytes > 0) {
						bytesRead = baseStream.Read(buffer, offset, remainingBlockBytes);
						if (bytesRead == 0) {
							break;
						}
						totalBytesRead += bytesRead;
						remainingBlockBytes -= bytesRead;
						offset += bytesRead;
						count -= bytesRead;
						continue;
					}
					if (IsFinalBlock) {
						break;
					}
					// Overwrites IsFinalBlock with the flag of the block just read.
					BackupArchiveScribe.ReadCompressedBlockHeader(baseStream, EngineConfig.BackupSetAssemblyVersion, EngineConfig.VdiMaxTransferSize,
						out IsFinalBlock, out blockFlags, out blockCompressionLevel, out blockDataSize, out uncompressedSize, out blockSequence, out blockChecksum);
					remainingBlockBytes = blockDataSize;
				}
				int blockBytesRead = baseStream.Read(buffer, offset, Math.Min(remainingBlockBytes, count));
				if (blockBytesRead == 0 && remainingBlockBytes > 0) {
					break;
				}
				totalBytesRead += blockBytesRead;
				remainingBlockBytes -= blockBytesRead;
				count -= blockBytesRead;
				offset += blockBytesRead;
			}
			return totalBytesRead;
		}
	}
}
