/*
 * Holds an optimizer configured with a compression level and, when both a key and an IV are
 * supplied, with an encryption type and cipher mode. Dispose() calls Dispose(true) and suppresses
 * finalization. The finalizer calls Dispose(false), so cleanup also happens when Dispose is never
 * called.
 */
using System;
using System.Security.Cryptography;
using Archives;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Restore {
	internal sealed partial class BlockCompressor : IDisposable {
		private bool disposed;
		/// <summary>
		/// May be null, as when DecompressingStream constructs one.
		/// </summary>
		private readonly EmptyArchiveMarker archiveMarker;
		private CompressionLevel compressionLevel;
		private readonly SQLsafeOptimizer optimizer;

		internal BlockCompressor(CompressionLevel compressionLevel, EmptyArchiveMarker archiveMarker,
			EncryptionType encryptionType, CipherMode cipherMode, byte[] encryptionKey, byte[] encryptionIV) {
			this.compressionLevel = compressionLevel;
			this.archiveMarker = archiveMarker;
			optimizer = new SQLsafeOptimizer();
			optimizer.SetCompressionLevel(compressionLevel);
			// Encryption is configured only when both the key and the IV are non-null. If either
			// is null, only the compression level is set.
			if (encryptionKey != null && encryptionIV != null) {
				optimizer.SetEncryption(encryptionType, cipherMode, encryptionKey, encryptionIV);
			}
		}

		public void Dispose() {
			Dispose(true);
			// Once disposal has run, the finalizer is no longer needed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs only when Dispose was not called, and passes false so only unmanaged cleanup
		/// applies.
		/// </summary>
		~BlockCompressor() {
			Dispose(false);
		}
	}
}
