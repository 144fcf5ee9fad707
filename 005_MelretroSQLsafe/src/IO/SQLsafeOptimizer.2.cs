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
        }
    }
}
