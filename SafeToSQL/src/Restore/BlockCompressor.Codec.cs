using System;
using System.Security.Cryptography;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Streams;

namespace Restore {
	internal sealed partial class BlockCompressor {
		/// <summary>
		/// Size of a block buffer: header, footer and the largest stored form of one transfer
		/// (compressed data can be larger than its input: an eighth more is allowed, and 1 KB for
		/// the cipher's padding), rounded up to a multiple of alignment.
		/// </summary>
		internal static int CalculateBufferSize(int headerSize, int footerSize, int transferSize, CompressionLevel compressionLevel, int alignment) {
			int payload = transferSize + (compressionLevel == CompressionLevel.None ? 0 : transferSize / 8) + 1024;
			int size = headerSize + footerSize + payload;
			return (size + alignment - 1) / alignment * alignment;
		}

		/// <summary>Decrypts (when a cipher is set) and decompresses a block stored at level; returns its length.</summary>
		internal int Decompress(CompressionLevel level, byte[] source, int offset, int count, byte[] target, int targetOffset) {
			return optimizer.Decompress(level, source, offset, count, target, targetOffset);
		}

		/// <summary>
		/// Refuses a password that does not open an encrypted backup set: the set's password check
		/// (its crypto block, the backup set's id encrypted with the key of the password) must
		/// decrypt to the set's id. compatMode is the key derivation of sets written before
		/// version 4.
		/// </summary>
		internal static void CheckPassword(BackupSetHeader header, bool compatMode, CipherMode cipherMode, string password) {
			if (header.EncryptionTypeUsed == EncryptionType.None) {
				return;
			}
			if (string.IsNullOrEmpty(password)) {
				throw new SQLsafeException(ServiceConstants.EncryptedBackupSetMessage);
			}
			SQLSAFE_CRYPT_HACK_INFO check = (SQLSAFE_CRYPT_HACK_INFO)header.ExtendedInfo.Find(i => i is SQLSAFE_CRYPT_HACK_INFO);
			if (check == null || check.Data == null) {
				return;
			}
			byte[] id = null;
			try {
				byte[] key, iv;
				SQLsafeOptimizer.GetKey(compatMode, password, header.EncryptionTypeUsed, out key, out iv);
				using (BlockCompressor compressor = new BlockCompressor(CompressionLevel.None, null, header.EncryptionTypeUsed, cipherMode, key, iv)) {
					id = new byte[check.Data.Length];
					Array.Resize(ref id, compressor.Decompress(CompressionLevel.None, check.Data, 0, check.Data.Length, id, 0));
				}
			} catch (CryptographicException) {
			} catch (ArgumentException) {
				// Passwords of fewer than four characters give no key.
			}
			if (id == null || id.Length != 16 || new Guid(id) != header.BackupSetGuid) {
				throw new SQLsafeException(ServiceConstants.IncorrectPasswordMessage);
			}
		}

		private void Dispose(bool disposing) {
			if (disposed) {
				return;
			}
			disposed = true;
			if (disposing) {
				optimizer.Dispose();
			}
		}
	}
}
