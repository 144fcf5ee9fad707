using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Encryption
{
    /// <summary>
    /// Protects short secrets (passwords kept in configuration, the registry and the repository)
    /// and small data blocks with AES. The key is derived from a key string with PBKDF2, and each
    /// result carries its own random IV, so the same text encrypts differently every time. The
    /// "fips" flag selects the FIPS-validated AES implementation; both produce the same format.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>First byte of every text this class produces.</summary>
        private const byte FormatVersion = 1;
        private const int KeySize = 32;
        private const int BlockSize = 16;
        private const int Iterations = 1000;

        // Key strings of this implementation, one per purpose, so a value encrypted for one use
        // does not decrypt as another.
        private const string QuickKey = "Melretro.SQLsafe.Shared.Encryption.Quick";
        private const string BackupPasswordKey = "Melretro.SQLsafe.Shared.Encryption.BackupPassword";
        private const string RestorePasswordKey = "Melretro.SQLsafe.Shared.Encryption.RestorePassword";
        private const string SqlPasswordKey = "Melretro.SQLsafe.Shared.Encryption.SqlPassword";
        private const string WindowsPasswordKey = "Melretro.SQLsafe.Shared.Encryption.WindowsPassword";
        private const string TsmClientOwnerPasswordKey = "Melretro.SQLsafe.Shared.Encryption.TsmClientOwnerPassword";

        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SQLsafe.Salt.v1");

        /// <summary>
        /// True when the system allows only FIPS-validated algorithms (Windows security policy).
        /// </summary>
        public static bool IsFipsEnabled()
        {
            try
            {
                return CryptoConfig.AllowOnlyFipsAlgorithms;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Text

        public static string QuickEncrypt(string value)
        {
            return QuickEncrypt(value, IsFipsEnabled());
        }

        /// <summary>
        /// Encrypts a secret to Base64 text. Null and empty values are returned unchanged.
        /// </summary>
        public static string QuickEncrypt(string value, bool fips)
        {
            return EncryptString(value, QuickKey, fips);
        }

        /// <summary>
        /// Decrypts what <see cref="QuickEncrypt(string, bool)"/> produced. Null and empty values
        /// are returned unchanged; text that is not in this format is returned as it is, so a
        /// value entered in clear (for example in the registry) still works.
        /// </summary>
        public static string QuickDecrypt(string value)
        {
            return DecryptString(value, QuickKey);
        }

        public static string EncryptBackupPassword(string value, bool fips)
        {
            return EncryptString(value, BackupPasswordKey, fips);
        }

        public static string EncryptRestorePassword(string value, bool fips)
        {
            return EncryptString(value, RestorePasswordKey, fips);
        }

        public static string EncryptSqlPassword(string value, bool fips)
        {
            return EncryptString(value, SqlPasswordKey, fips);
        }

        public static string EncryptWindowsPassword(string value, bool fips)
        {
            return EncryptString(value, WindowsPasswordKey, fips);
        }

        public static string EncryptTsmClientOwnerPassword(string value, bool fips)
        {
            return EncryptString(value, TsmClientOwnerPasswordKey, fips);
        }

        private static string EncryptString(string value, string key, bool fips)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            byte[] encrypted = Encrypt(Encoding.UTF8.GetBytes(value), key, fips);
            byte[] result = new byte[encrypted.Length + 1];
            result[0] = FormatVersion;
            Buffer.BlockCopy(encrypted, 0, result, 1, encrypted.Length);
            return Convert.ToBase64String(result);
        }

        private static string DecryptString(string value, string key)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            byte[] data;
            try
            {
                data = Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return value;
            }
            if (data.Length < 1 + 2 * BlockSize || data[0] != FormatVersion || (data.Length - 1) % BlockSize != 0)
            {
                return value;
            }
            try
            {
                byte[] encrypted = new byte[data.Length - 1];
                Buffer.BlockCopy(data, 1, encrypted, 0, encrypted.Length);
                return Encoding.UTF8.GetString(Decrypt(encrypted, key));
            }
            catch (CryptographicException e)
            {
                Logger.Debug("Value could not be decrypted and is used as given: " + e.Message);
                return value;
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Encrypts (encrypt true) or decrypts (false) a block of data with a key derived from the
        /// key string. Encryption uses the FIPS-validated implementation.
        /// </summary>
        public static byte[] Crypt(byte[] data, string key, bool encrypt)
        {
            ArgumentHelper.AssertNotNull(data, "data");
            ArgumentHelper.AssertNotNull(key, "key");
            return encrypt ? Encrypt(data, key, true) : Decrypt(data, key);
        }

        /// <summary>
        /// The block cipher mode for an archive's data, as the backup's compression stream
        /// encrypts it: the product's own AES types (AES_128_SAFE, AES_256_SAFE) encrypt each block
        /// alone (ECB), the others chain blocks (CBC). The backup set index and operation context
        /// take no part in the mode.
        /// </summary>
        public static CipherMode GetCipherMode(EncryptionType encryptionType, Version archiveVersion, byte backupSetIndex, object operationContext)
        {
            return encryptionType == EncryptionType.AES_128_SAFE || encryptionType == EncryptionType.AES_256_SAFE ? CipherMode.ECB : CipherMode.CBC;
        }

        /// <returns>IV followed by the ciphertext.</returns>
        private static byte[] Encrypt(byte[] plain, string key, bool fips)
        {
            using (SymmetricAlgorithm aes = CreateAes(fips))
            {
                aes.Key = DeriveKey(key);
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    using (CryptoStream crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        crypto.Write(plain, 0, plain.Length);
                        crypto.FlushFinalBlock();
                        return output.ToArray();
                    }
                }
            }
        }

        private static byte[] Decrypt(byte[] data, string key)
        {
            if (data.Length < 2 * BlockSize)
            {
                throw new CryptographicException("The encrypted data is too short.");
            }
            using (SymmetricAlgorithm aes = CreateAes(IsFipsEnabled()))
            {
                aes.Key = DeriveKey(key);
                byte[] iv = new byte[BlockSize];
                Buffer.BlockCopy(data, 0, iv, 0, BlockSize);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, BlockSize, data.Length - BlockSize);
                }
            }
        }

        private static SymmetricAlgorithm CreateAes(bool fips)
        {
            SymmetricAlgorithm aes = fips ? (SymmetricAlgorithm)new AesCryptoServiceProvider() : new AesManaged();
            aes.KeySize = KeySize * 8;
            aes.BlockSize = BlockSize * 8;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        private static byte[] DeriveKey(string key)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(key), Salt, Iterations))
            {
                return derive.GetBytes(KeySize);
            }
        }

        #endregion
    }
}
