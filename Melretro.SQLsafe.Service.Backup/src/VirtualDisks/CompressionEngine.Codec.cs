using System;
using System.IO;
using System.Security.Cryptography;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace VirtualDisks
{
    internal sealed partial class CompressionEngine
    {
        /// <summary>
        /// Size of a block buffer: header, footer and the largest compressed form of one transfer
        /// (compressed data can be larger than its input: an eighth plus 1 KB is allowed), rounded
        /// up to a multiple of alignment.
        /// </summary>
        internal static int GetBufferSize(int headerSize, int footerSize, int transferSize, CompressionLevel compressionLevel, int alignment)
        {
            int payload = compressionLevel == CompressionLevel.None ? transferSize : transferSize + transferSize / 8 + 1024;
            int size = headerSize + footerSize + payload;
            return (size + alignment - 1) / alignment * alignment;
        }

        /// <summary>
        /// Size of a block's output buffer: as GetBufferSize, with room for the compressor's
        /// largest output and the cipher's padding (an encrypted block can exceed its input even
        /// when it is not compressed).
        /// </summary>
        internal static int CalculateOutputBufferSize(int headerSize, int footerSize, int transferSize, CompressionLevel compressionLevel, int reserveSize)
        {
            return GetBufferSize(headerSize, footerSize, transferSize, CompressionLevel.AdaptivePID_1, reserveSize) + reserveSize;
        }

        /// <summary>
        /// Compresses (and encrypts, when a cipher is set) count bytes into target. size is the
        /// stored length; level is how the block was stored, for its block header.
        /// </summary>
        internal void Compress(byte[] source, int offset, int count, byte[] target, int targetOffset, out int size, out CompressionLevel level)
        {
            size = m_optimizer.Compress(source, offset, count, target, targetOffset, out level);
        }

        /// <summary>Decrypts and decompresses a block stored at level; returns its uncompressed length.</summary>
        internal int Decompress(CompressionLevel level, byte[] source, int offset, int count, byte[] target, int targetOffset)
        {
            return m_optimizer.Decompress(level, source, offset, count, target, targetOffset);
        }

        /// <summary>
        /// The password check of an encrypted backup set (its crypto block in the backup set
        /// header): the backup set's id, encrypted with the key of the password.
        /// </summary>
        internal static byte[] CreatePasswordCheck(Guid backupSetGuid, EncryptionType encryptionType, CipherMode cipherMode, string password)
        {
            using (CompressionEngine engine = Create(encryptionType, cipherMode, password))
            {
                byte[] id = backupSetGuid.ToByteArray();
                byte[] check = new byte[GetBufferSize(0, 0, id.Length, CompressionLevel.AdaptivePID_1, 16)];
                int size;
                CompressionLevel level;
                engine.Compress(id, 0, id.Length, check, 0, out size, out level);
                Array.Resize(ref check, size);
                return check;
            }
        }

        /// <summary>
        /// Refuses a password that does not open an encrypted backup set, as read from its
        /// headers: its crypto block must decrypt to the backup set's id.
        /// </summary>
        internal static void CheckPassword(BackupSetHeader header, CipherMode cipherMode, string password)
        {
            if (header.EncryptionTypeUsed == EncryptionType.None)
            {
                return;
            }
            SQLSAFE_CRYPT_HACK_INFO check = (SQLSAFE_CRYPT_HACK_INFO)header.ExtendedInfo.Find(i => i is SQLSAFE_CRYPT_HACK_INFO);
            if (string.IsNullOrEmpty(password))
            {
                throw new SQLsafeException(Streams.ServiceConstants.EncryptedBackupSetMessage);
            }
            byte[] id = null;
            if (check != null && check.Data != null)
            {
                try
                {
                    using (CompressionEngine engine = Create(header.EncryptionTypeUsed, cipherMode, password))
                    {
                        id = new byte[check.Data.Length];
                        Array.Resize(ref id, engine.Decompress(CompressionLevel.None, check.Data, 0, check.Data.Length, id, 0));
                    }
                }
                catch (CryptographicException)
                {
                }
            }
            if (id == null || id.Length != 16 || new Guid(id) != header.BackupSetGuid)
            {
                throw new SQLsafeException(Streams.ServiceConstants.IncorrectPasswordMessage);
            }
        }

        private static CompressionEngine Create(EncryptionType encryptionType, CipherMode cipherMode, string password)
        {
            byte[] key;
            byte[] initVector;
            SQLsafeOptimizer.GetKey(false, password, encryptionType, out key, out initVector);
            return new CompressionEngine(CompressionLevel.None, null, encryptionType, cipherMode, key, initVector);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (disposing)
            {
                m_optimizer.Dispose();
            }
        }
    }
}
