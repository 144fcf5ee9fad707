using System;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.IO;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service;
using DecompressionFilters;
using VirtualDisks;

namespace PassthroughFilters
{
	internal sealed partial class DecryptingReadStream : EngineStreamBase
    {
        /// <summary>
        /// Buffer in which we store our read-ahead data.
        /// </summary>
        private readonly MemoryStream _readBuffer;
        /// <summary>
        /// Memory buffer in which the read buffer stream lives.
        /// </summary>
        private readonly Byte[] _readBufferMemory;
        /// <summary>
        /// Offset of the current position in the read buffer stream, which is always
        /// at the end of the read buffer stream in a read-ahead stream.
        /// </summary>
        private int _readBufferPosition = 0;

        /// <summary>
        /// Buffer in which we store processed (i.e. decompressed and decrypted) data
        /// that is meant to be returned for a Read operation.
        /// </summary>
        private readonly MemoryStream _outBuffer;
        /// <summary>
        /// Memory buffer in which the output buffer stream lives.
        /// </summary>
        private readonly Byte[] _outBufferMemory;
        /// <summary>
        /// Number of uninitialized bytes at the end of available output buffer stream.
        /// </summary>
        private int _outBufferLength = 0;

        /// <summary>
        /// Memory used for our decrypted and decompressed blocks.
        /// </summary>
        private readonly Byte[] _workBuffer;
        /// <summary>
        /// Size of our decrypted and decompressed memory buffer.
        /// </summary>
        private readonly Int32 _workBufferSize;

        /// <summary>
        /// Indicates whether this object has been disposed.  If true, then the stream and all memory has
        /// been released and no further processing may occur.
        /// </summary>
        private volatile Boolean _isDisposed = false;

        /// <summary>
        /// Engine handed to the base constructor, kept here for the operation config calls below.
        /// </summary>
        private readonly BackupEngine _engine;
        private readonly Stream _inner;

        /// <summary>
        /// Construct a new stream which provides backup data read access.
        /// </summary>
        /// <param name="config">Engine configuration settings.</param>
        /// <param name="engine">Backup engine for this operation.</param>
        /// <param name="file">File from which restore data is read.</param>
        internal DecryptingReadStream(EngineOperationConfig config, BackupEngine engine, Stream file)
            : base(config, engine)
        {
            _engine = engine;
            _inner = file;

            // Sets with a major version below 4 take the first argument of GetKey as true, so the
            // key and IV come from the older derivation path.
            Int32 majorVersion = config.BackupSetAssemblyVersion.Major;
            // The cipher mode depends on the encryption type, archive version, backup set index
            // and server version together, so all four must match the values used when the set was
            // written.
            System.Security.Cryptography.CipherMode mode = EncryptionHelper.GetCipherMode(config.EncryptionType, config.BackupSetArchiveVersion, engine.GetOperationContext().GetBackupSetIndex(), engine.GetOperationContext().GetSqlServerVersion("13150"));

            Byte[] key;
            Byte[] iv;
            SQLsafeOptimizer.GetKey((majorVersion < 4), _opConfig.EncryptionPrivateKey, _opConfig.EncryptionType, out key, out iv);
            // Only this compression engine receives the key and IV; the buffers allocated below
            // never hold key material.
            _decoder = new CompressionEngine(config.CompressionLevel, null, config.EncryptionType, mode, key, iv);

            // Null when the file is not an IBlockWriter; Dispose checks for that before calling
            // Finish.
            _blockWriter = file as IBlockWriter;

            // With input buffering one input block fits the read-ahead buffer. Without it, room is
            // added for a full engine output buffer on top of one input block.
            if (_inBufferingSupported) {
                Int32 blockStreamSize = _inputStreamSize;
                _readBufferMemory = new Byte[blockStreamSize];
                _readBuffer = new MemoryStream(_readBufferMemory, 0, _readBufferMemory.Length, true, true);
            }
            else {
                _readBufferMemory = new Byte[engine.GetOperationContext().GetMaxOutputBufferSize() + _inputStreamSize];
                _readBuffer = new MemoryStream(_readBufferMemory, 0, _readBufferMemory.Length, true, true);
            }

            // Twice the VDI transfer size, so a whole transfer can sit unread while another block
            // is decoded behind it.
            _outBufferMemory = new Byte[config.VdiMaxTransferSize * 2];
            _outBuffer = new MemoryStream(_outBufferMemory, 0, _outBufferMemory.Length, true, true);

            // Scratch space for one decrypted and decompressed block, sized to the engine's
            // largest output buffer.
            _workBufferSize = engine.GetOperationContext().GetMaxOutputBufferSize();
            _workBuffer = new Byte[_workBufferSize];
        }

        public override Boolean CanRead
        {
            get { return true; }
        }

        private readonly IBlockWriter _blockWriter;

        /// <summary>
        /// Read a fixed number of uncompressed bytes.
        /// </summary>
        /// <param name="buffer">Buffer into which the uncompressed bytes are written.</param>
        /// <param name="offset">Offset from the beginning of the buffer where the bytes are to be written.</param>
        /// <param name="count">Number of bytes to write to the buffer, starting at the given offset.</param>
        /// <returns>Number of bytes read.</returns>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            // _isDisposed is volatile so a Dispose on another thread is seen here before the
            // buffers are touched.
            if (_isDisposed) {
                throw new ObjectDisposedException(GetType().ToString());
            }
            // Keep decoding blocks until the request can be met in full or the end-of-records flag
            // is set. Once _eor is set, fewer than count bytes may come back.
            while (_outBufferLength < count && !_eor) {
                ReadNextBlock();
            }
            // Output data always starts at offset zero; earlier reads shift the leftovers back to
            // the front.
            _outBuffer.Seek(0, SeekOrigin.Begin);
            Int32 requested = 0;
            // With no buffered output nothing is read, and 0 is returned to signal the end of
            // data.
            if (_outBufferLength != 0) {
                requested = _outBuffer.Read(buffer, offset, Math.Min(count, _outBufferLength));
            }
            // Bytes decoded but not yet returned, moved to the front so the next Read starts at
            // offset zero.
            Int64 remaining = _outBufferLength - _outBuffer.Position;
            ShiftStreamLeft(_outBuffer, remaining);
            // After the shift, Position sits just past the moved bytes, which makes it the new
            // valid length.
            _outBufferLength = (Int32)_outBuffer.Position;
            return requested;
        }

        protected override void Dispose(Boolean disposing)
        {
            try {
                if (!_isDisposed) {
                    if (disposing) {
                        // Release imbedded stream objects.
                        if (_blockWriter != null) {
                            // Finish closes the block writer before the local buffers are
                            // released.
                            _blockWriter.Finish();
                        }
                        if (_readBuffer != null) {
                            _readBuffer.Close();
                        }
                        if (_outBuffer != null) {
                            _outBuffer.Close();
                        }
                    }
                    // Set even when disposing is false, so a later Read throws instead of using
                    // released buffers.
                    _isDisposed = true;
                }
            } finally {
                // Runs whatever happens above, so the base stream is always released.
                base.Dispose(disposing);
            }
        }
    }
}
