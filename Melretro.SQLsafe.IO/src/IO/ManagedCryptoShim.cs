using System;
using System.Security.Cryptography;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// The archive ciphers in managed code: AES, RC2, DES and TripleDES through .NET, RC4 here.
    /// Each block is encrypted on its own (the IV starts over for every block), padded to the
    /// cipher's block size (PKCS7) except by RC4, which is a stream cipher.
    /// </summary>
    internal sealed class ManagedCryptoShim
    {
        private readonly EncryptionType cipher;
        private readonly CipherMode mode;
        private readonly byte[] key;
        private readonly byte[] iv;

        internal ManagedCryptoShim(EncryptionType cipher, CipherMode mode, byte[] key, byte[] iv)
        {
            this.cipher = cipher;
            this.mode = mode;
            this.key = Truncate(key, NativeMethods.GetEncryptionKeyLength(cipher));
            this.iv = Truncate(iv, NativeMethods.GetInitializationVectorLength(cipher));
        }

        /// <summary>Encrypts count bytes into target; returns the encrypted length (at most count + 16).</summary>
        internal int Encrypt(byte[] data, int offset, int count, byte[] target, int targetOffset)
        {
            return Transform(true, data, offset, count, target, targetOffset);
        }

        /// <summary>Decrypts count bytes into target; a wrong key fails the padding check (CryptographicException).</summary>
        internal int Decrypt(byte[] data, int offset, int count, byte[] target, int targetOffset)
        {
            return Transform(false, data, offset, count, target, targetOffset);
        }

        private int Transform(bool encrypt, byte[] data, int offset, int count, byte[] target, int targetOffset)
        {
            if (cipher == EncryptionType.EncryptionRC4Key128)
            {
                Rc4(data, offset, count, target, targetOffset);
                return count;
            }
            using (SymmetricAlgorithm algorithm = CreateAlgorithm())
            {
                algorithm.Mode = mode;
                algorithm.Padding = PaddingMode.PKCS7;
                algorithm.Key = key;
                if (mode != CipherMode.ECB)
                {
                    algorithm.IV = iv;
                }
                using (ICryptoTransform transform = encrypt ? algorithm.CreateEncryptor() : algorithm.CreateDecryptor())
                {
                    byte[] result = transform.TransformFinalBlock(data, offset, count);
                    Buffer.BlockCopy(result, 0, target, targetOffset, result.Length);
                    return result.Length;
                }
            }
        }

        private SymmetricAlgorithm CreateAlgorithm()
        {
            switch (cipher)
            {
                case EncryptionType.RC2_40_CAPI:
                case EncryptionType.EncryptionRC2Key64:
                case EncryptionType.EncryptionRC2Key128:
                    return RC2.Create();
                case EncryptionType.DES_56_CAPI:
                    return DES.Create();
                case EncryptionType.TripleDES_CAPI:
                    return TripleDES.Create();
                default:
                    return Aes.Create();
            }
        }

        /// <summary>RC4 (ARCFOUR): the key schedules a 256-byte state whose keystream is XORed with the data.</summary>
        private void Rc4(byte[] data, int offset, int count, byte[] target, int targetOffset)
        {
            byte[] state = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                state[i] = (byte)i;
            }
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + state[i] + key[i % key.Length]) & 0xFF;
                byte swap = state[i];
                state[i] = state[j];
                state[j] = swap;
            }
            for (int n = 0, i = 0, j = 0; n < count; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + state[i]) & 0xFF;
                byte swap = state[i];
                state[i] = state[j];
                state[j] = swap;
                target[targetOffset + n] = (byte)(data[offset + n] ^ state[(state[i] + state[j]) & 0xFF]);
            }
        }

        private static byte[] Truncate(byte[] value, int length)
        {
            if (value == null || length <= 0 || value.Length <= length)
            {
                return value;
            }
            byte[] result = new byte[length];
            Buffer.BlockCopy(value, 0, result, 0, length);
            return result;
        }
    }
}
