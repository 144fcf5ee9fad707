using System;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using System.IO;
using DecompressionFilters;
using PassthroughFilters;

namespace CompressionFilters
{
    //This is not just for backup sets - it is also suitable to read the data stream
    //of the BAK file from a file recovery operation.
    internal sealed partial class DecompressingReadStream : EngineStreamBase
    {
        /// <summary>
        /// Remaining payload bytes in the current block.
        /// </summary>
        private Int32 _payloadRemaining = 0;
        /// <summary>
        /// Positioned at a block header or inside a block payload; no other reader may move it.
        /// </summary>
        private readonly Stream _inner;

        /// <summary>
        /// Construct a new stream which provides backup data read access.
        /// </summary>
        /// <param name="config">Engine configuration settings.</param>
        /// <param name="engine">Backup engine for this operation.</param>
        /// <param name="file">File from which restore data is read.</param>
        internal DecompressingReadStream(EngineOperationConfig config, BackupEngine engine, Stream file)
            : base(config, engine) {
                // Ownership of file is not taken; this class never disposes it.
                _inner = file;
        }

        public override Boolean CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Read a fixed number of uncompressed bytes.
        /// </summary>
        /// <param name="buffer">Buffer into which the uncompressed bytes are written.</param>
        /// <param name="offset">Offset from the beginning of the buffer where the bytes are to be written.</param>
        /// <param name="count">Number of bytes to write to the buffer, starting at the given offset.</param>
        /// <returns>Number of bytes read.</returns>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            // Total copied into buffer across every block crossed by this call.
            Int32 actualBytesRead = 0;
            while (count > 0) {
                // The current block cannot meet the request, so its tail is drained before the
                // next header is parsed.
                if (_payloadRemaining < count) {
                    // We have exhausted the store block.  Read through the next block header:
                    if (_payloadRemaining > 0) {
                        // Read out the remaining bytes:
                        int available = _inner.Read(buffer, offset, _payloadRemaining);
                        // A short read of the tail loops back to drain the rest before any header
                        // is read.
                        if (available == 0) break;
                        actualBytesRead += available;
                        _payloadRemaining -= available;
                        offset += available;
                        count -= available;
                        if (_payloadRemaining > 0) continue;
                    }

                    if (_eor) break;

                    // Only the payload length and the end-of-records flag are used here; the other
                    // header fields are read just to get past them.
                    Int32 deviceBlock; Int32 payloadLength; Int32 compType, encType; CompressionLevel level; Int32 ordinal;
                    // The header layout depends on the backup set assembly version, so it must be
                    // the same version the writer used.
                    BackupArchiveScribe.ReadCompressedBlockHeader(_inner, _operation.BackupSetAssemblyVersion, _operation.VdiMaxTransferSize, out _eor, out compType, out level, out payloadLength, out encType, out deviceBlock, out ordinal);
                    // Replaces any remainder of the old block. A block with a zero-length payload
                    // loops back to this header read again.
                    _payloadRemaining = payloadLength;
                    if (_payloadRemaining == 0) continue;
                }
                // Never reads past the current block, so header bytes never end up in the caller's
                // buffer.
                Int32 available2 = _inner.Read(buffer, offset, Math.Min(_payloadRemaining, count));
                if (available2 == 0) break;
                actualBytesRead += available2;
                _payloadRemaining -= available2;
                count -= available2;
                offset += available2;
            }
            // If the inner stream returns 0 bytes or the end of records is reached, the loop exits
            // with a short count.
            return actualBytesRead;
        }
    }
}
