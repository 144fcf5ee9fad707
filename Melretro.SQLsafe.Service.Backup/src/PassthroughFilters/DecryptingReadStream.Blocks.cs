using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using VirtualDisks;

namespace PassthroughFilters
{
    /// <summary>
    /// The block half: each block of the engine's virtual device is taken whole (from the block
    /// writer that sorts the archive's blocks by device, or read from the file), decrypted and
    /// decompressed behind the output not yet read; the device's last block ends the stream.
    /// </summary>
    internal sealed partial class DecryptingReadStream
    {
        /// <summary>Set once the last block of the device has been read (end of records).</summary>
        private Boolean _eor;

        /// <summary>Decrypts and decompresses the blocks with the archive's key.</summary>
        private readonly CompressionEngine _decoder;

        /// <summary>The operation's configuration: the archive's password and encryption type.</summary>
        private OperationConfig _opConfig
        {
            get { return operationConfig; }
        }

        /// <summary>Size of one block as stored (header, footer and the largest stored payload).</summary>
        private Int32 _inputStreamSize
        {
            get { return bufferSize; }
        }

        /// <summary>True when whole blocks come from a block writer; the read buffer then holds one block.</summary>
        private Boolean _inBufferingSupported
        {
            get { return _blockWriter != null; }
        }

        /// <summary>
        /// Decodes the next block of the device into the output buffer, after the bytes already
        /// there; the last block (which carries no data) sets the end of records.
        /// </summary>
        private void ReadNextBlock()
        {
            if (_inBufferingSupported) {
                _blockWriter.ReadBlock(_engine.GetDeviceNumber(), _readBufferMemory);
            } else {
                ReadFully(0, headerSize);
            }
            _readBuffer.Seek(0, SeekOrigin.Begin);
            Boolean lastBlock; Int32 deviceNumber, uncompressedLength, compressedLength, encryptedLength, deviceBlock; CompressionLevel level;
            BackupArchiveScribe.ReadCompressedBlockHeader(_readBuffer, engineConfig.BackupSetAssemblyVersion, engineConfig.VdiMaxTransferSize, out lastBlock, out deviceNumber, out level, out uncompressedLength, out compressedLength, out encryptedLength, out deviceBlock);
            Int32 storedLength = (encryptedLength != 0) ? encryptedLength : compressedLength;
            if (!_inBufferingSupported) {
                ReadFully(headerSize, storedLength + footerSize);
            }
            if (lastBlock) {
                _eor = true;
                return;
            }
            Int32 length = _decoder.Decompress(level, _readBufferMemory, headerSize, storedLength, _workBuffer, 0);
            System.Buffer.BlockCopy(_workBuffer, 0, _outBufferMemory, _outBufferLength, length);
            _outBufferLength += length;
            _engine.GetOperation().ReportProgress(storedLength / 1024, length / 1024);
        }

        /// <summary>Reads count bytes of the file into the read buffer at offset; the file must hold them.</summary>
        private void ReadFully(Int32 offset, Int32 count)
        {
            while (count > 0) {
                Int32 read = _inner.Read(_readBufferMemory, offset, count);
                if (read == 0) {
                    throw new EndOfStreamException("The backup archive ends inside a block of virtual device " + _engine.GetDeviceNumber() + ".");
                }
                offset += read;
                count -= read;
            }
        }

        /// <summary>Moves count bytes from the stream's position to its start; the position is then after them.</summary>
        private static void ShiftStreamLeft(MemoryStream stream, Int64 count)
        {
            System.Buffer.BlockCopy(stream.GetBuffer(), (Int32)stream.Position, stream.GetBuffer(), 0, (Int32)count);
            stream.Position = count;
        }
    }
}
