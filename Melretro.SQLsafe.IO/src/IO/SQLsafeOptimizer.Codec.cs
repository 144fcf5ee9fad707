using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.IO
{
    public partial class SQLsafeOptimizer
    {
        /// <summary>
        /// Sets the cipher from a key and initialization vector (SQLsafeOptimizer.GetKey makes
        /// them). The context holds the cipher mode, the key and the IV, in native memory like a
        /// context made by the engine's own library; this object frees it.
        /// </summary>
        public unsafe void SetEncryption(EncryptionType encryptionType, CipherMode cipherMode, byte[] key, byte[] iv)
        {
            if (this.ectx != null && !externallyManagedEncryptionCtx)
            {
                NativeMethods.FreeEncryptionContext(this.ectx);
            }
            this.cipher = encryptionType;
            int size = 3 * sizeof(int) + key.Length + iv.Length;
            int* context = (int*)NativeMethods.malloc(size);
            context[0] = (int)cipherMode;
            context[1] = key.Length;
            context[2] = iv.Length;
            Marshal.Copy(key, 0, (IntPtr)(context + 3), key.Length);
            Marshal.Copy(iv, 0, (IntPtr)((byte*)(context + 3) + key.Length), iv.Length);
            this.ectx = context;
            this.externallyManagedEncryptionCtx = false;
            this.managedCrypto = new ManagedCryptoShim(encryptionType, cipherMode, key, iv);
        }

        /// <summary>
        /// Compresses count bytes at the compression level set, then encrypts them when a cipher
        /// is set. Returns the length written to target; used is the level the block was stored at
        /// (None when compressing did not make it smaller). target must hold
        /// count + count / 8 + 1024 bytes.
        /// </summary>
        public unsafe int Compress(byte[] source, int offset, int count, byte[] target, int targetOffset, out CompressionLevel used)
        {
            if (this.cctx == null)
            {
                throw new InvalidOperationException("No compression level is set.");
            }
            if (managedCrypto == null)
            {
                return NativeMethods.Compress(this.cctx, clevel, source, offset, count, target, targetOffset, out used);
            }
            byte[] compressed = new byte[target.Length - targetOffset];
            int length = NativeMethods.Compress(this.cctx, clevel, source, offset, count, compressed, 0, out used);
            return managedCrypto.Encrypt(compressed, 0, length, target, targetOffset);
        }

        /// <summary>
        /// Decrypts (when a cipher is set) and decompresses a block stored at level; returns the
        /// length written to target. A wrong key fails here (CryptographicException or corrupt data).
        /// </summary>
        public int Decompress(CompressionLevel level, byte[] source, int offset, int count, byte[] target, int targetOffset)
        {
            if (managedCrypto == null)
            {
                return NativeMethods.Decompress(level, source, offset, count, target, targetOffset);
            }
            byte[] plain = new byte[count];
            int length = managedCrypto.Decrypt(source, offset, count, plain, 0);
            return NativeMethods.Decompress(level, plain, 0, length, target, targetOffset);
        }
    }
}
