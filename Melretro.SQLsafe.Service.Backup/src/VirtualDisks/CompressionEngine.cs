/*
 * Wraps an optimizer that is set to one compression level and, when key material is supplied, to
 * one cipher. The log writer and the compression level are kept in fields, and disposal follows
 * the standard pattern.
 */
using System;
using System.Security.Cryptography;
using BackupTasks;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace VirtualDisks
{
    /// <summary>
    /// Compresses and optionally encrypts backup blocks through the optimizer.
    /// </summary>
    internal sealed partial class CompressionEngine : IDisposable
    {
        private bool m_disposed;
        private readonly BackgroundLogWriter m_logWriter;
        private CompressionLevel m_compressionLevel;
        private readonly SQLsafeOptimizer m_optimizer;

        internal CompressionEngine( CompressionLevel compressionLevel, BackgroundLogWriter logWriter, EncryptionType encryptionType, CipherMode cipherMode, byte[] key, byte[] initVector )
        {
            m_compressionLevel = compressionLevel;
            m_logWriter = logWriter;
            m_optimizer = new SQLsafeOptimizer();
            m_optimizer.SetCompressionLevel( compressionLevel );
            // Encryption is configured only when both the key and the IV are non-null; if either
            // is null, the engine only compresses.
            if (key != null && initVector != null)
            {
                m_optimizer.SetEncryption( encryptionType, cipherMode, key, initVector );
            }
        }


        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }


        ~CompressionEngine()
        {
            Dispose( false );
        }
    }
}
