/*
 * Turns each Write call into one framed block. It writes a block header into a reused memory
 * stream, compresses and optionally encrypts the data just after that header, rewrites the header
 * with the actual compression type, output size and a sequence number, and sends the frame to the
 * multi-threaded output. When the operation has a content mapper, the data is mapped first and the
 * frame may be written together with fixups. Flush appends a last-block header, after which
 * further writes throw.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Backup;
using CompressionFilters;
using DecompressionFilters;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;


namespace VirtualDisks
{
    /// <summary>
    /// Write stream that compresses (and optionally encrypts) each block it receives, wraps it in a
    /// compressed block header and passes it on to the underlying archive stream.
    /// </summary>
    internal sealed class CompressionOutputStream : EngineStreamBase
    {
        private const int BytesPerKilobyte = 1024;

        private MemoryStream m_memoryStream;
        private bool m_done;
        private FilterOperation m_filter;
        private readonly MultiThreadedWriteStream m_output;
        private int m_blockSequence;
        private bool m_disposed;

        internal CompressionOutputStream( EngineOperationConfig config, FilterOperation filter, MultiThreadedWriteStream output, ArchiveWriter[] writers )
            : base( config, filter )
        {
            OperationConfig opConfig = config.OperationConfig;
            m_filter = filter;
            m_output = output;
            m_blockSequence = 0;

            // Without encryption, the key and IV stay null, and the compression engine then skips
            // cipher setup.
            byte[] key = null;
            byte[] initVector = null;
            if (opConfig.EncryptionType != EncryptionType.None)
            {
                SQLsafeOptimizer.GetKey( false, opConfig.EncryptionPrivateKey, opConfig.EncryptionType, out key, out initVector );
            }

            CipherMode cipherMode;
            // The cipher mode depends on the encryption type: the CAPI types use CBC, the two SAFE
            // types use ECB, None keeps the default value, and any other value throws before a
            // compressor is created.
            switch (opConfig.EncryptionType)
            {
                case EncryptionType.None:
                    cipherMode = default(CipherMode);
                    break;
                case EncryptionType.AES_128_CAPI:
                case EncryptionType.RC2_40_CAPI:
                case EncryptionType.DES_56_CAPI:
                case EncryptionType.TripleDES_CAPI:
                case EncryptionType.AES_128_CAPI_ATLAS:
                case EncryptionType.AES_256_CAPI:
                    cipherMode = CipherMode.CBC;
                    break;
                case EncryptionType.AES_128_SAFE:
                case EncryptionType.AES_256_SAFE:
                    cipherMode = CipherMode.ECB;
                    break;
                default:
                    throw new NotSupportedException( string.Format( "Unsupported encryption type, {0}", opConfig.EncryptionType ) );
            }

            compressor = new CompressionEngine( config.CompressionLevel,
                                                ((BackupOperation) filter.GetOperation()).GetLogWriter(),
                                                opConfig.EncryptionType,
                                                cipherMode,
                                                key,
                                                initVector );
            m_memoryStream = new MemoryStream( filter.GetOperation().GetDeviceNumber() + bufferSize );
            m_done = false;
        }


        public override bool CanWrite
        {
            get { return true; }
        }


        public override void Write( byte[] buffer, int offset, int count )
        {
            if (m_disposed)
                throw new ObjectDisposedException( GetType().ToString() );

            // Flush sets m_done once it has written the last-block marker, so no block can follow
            // that marker.
            if (m_done)
            {
                throw new SQLsafeException( "CompressionOutputStream.Write: Final block already written!" );
            }

            CompressionLevel actualCompressionType;
            VrContentFixups vrFixups = null;
            VrContentMapper remapInfo = ((BackupOperation) m_filter.GetOperation()).GetVrMapper();
            // Without a mapper, vrFixups stays null and the frame is written plainly; with a
            // mapper, MapVdiTransfer may supply fixups for this transfer.
            if (remapInfo != null)
            {
                remapInfo.MapVdiTransfer( m_filter.GetDeviceNumber(), buffer, offset, count, 0, ref vrFixups );
            }

            // The header is first written with the configured level and sizes of 0, because the
            // actual compression type and compressed size are known only after compressing.
            // Sequence numbers start at 1, since m_blockSequence starts at 0 and is incremented
            // before use.
            long offsetForHeader =
                BackupArchiveScribe.WriteCompressedBlockHeader(
                    m_memoryStream,
                    false,
                    m_filter.GetDeviceNumber(),
                    engineConfig.CompressionLevel,
                    engineConfig.EncryptionType,
                    count,
                    0,
                    0
                    );

            // The compressor writes straight into the backing array just past the header, so
            // Position does not move while it runs. The seeks below then move back by
            // offsetForHeader to rewrite the header and forward by the compressed size, and the
            // resulting Position is used as the length of the frame to write.
            var nextOutputMemPos = (int)m_memoryStream.Position;
            var nextOutputMemSize = 0;

            // Compress and encrypt this "virtual block" into a "physical block" in the output memory stream.

            compressor.Compress(buffer,
                                offset,
                                count,
                                m_memoryStream.GetBuffer(),
                                nextOutputMemPos,
                                out nextOutputMemSize,
                                out actualCompressionType);

            // Seek back to point to header

            m_memoryStream.Seek(-offsetForHeader, SeekOrigin.Current);

            // Update header
            BackupArchiveScribe.UpdateCompressedBlockHeader(m_memoryStream,
                                                            actualCompressionType,
                                                            nextOutputMemSize,
                                                            Interlocked.Increment( ref m_blockSequence ));

            // Seek forward to end of data just written
            m_memoryStream.Seek(nextOutputMemSize, SeekOrigin.Current);


            // Write the data out

            if (m_output != null && vrFixups != null)
                m_output.WriteWithFixups (m_memoryStream.GetBuffer (), 0, (int) m_memoryStream.Position, vrFixups);
            else
                m_output.Write(m_memoryStream.GetBuffer(), 0, (int)m_memoryStream.Position);

            // Rewinding lets the next Write reuse the same memory stream from offset 0.
            m_memoryStream.Seek(0, SeekOrigin.Begin);

            // Progress is reported in whole kilobytes using integer division: 65536 bytes in and
            // 20000 bytes out report 19 and 64, and a block under 1024 bytes reports 0.
            m_filter.GetOperation().ReportProgress(nextOutputMemSize / BytesPerKilobyte, count / BytesPerKilobyte);
        }


        public override void Flush()
        {
            VrContentMapper vrMapper = ((BackupOperation) m_filter.GetOperation()).GetVrMapper();
            // Without a content mapper (no virtual database map) the device's stream ends at its
            // last flush; with one, at the end of the tape-format set the mapper has seen.
            if (vrMapper == null || vrMapper.GotMstl)
            {
                // Finish the backup stream
                BackupArchiveScribe.WriteCompressedBlockHeader(m_memoryStream, true, m_filter.GetDeviceNumber(),
                                                               engineConfig.CompressionLevel,
                                                               engineConfig.EncryptionType,
                                                               0, 0, 0);

                // Write the header and last block marker out
                m_output.Write(m_memoryStream.GetBuffer(), 0, (int)m_memoryStream.Position);

                m_memoryStream.Seek(0, SeekOrigin.Begin);

                // Once m_done is set, any later Write throws.
                m_done = true;

                // The shared output is flushed, and for tape the archive file is closed and trued
                // up, only when MarkDeviceFinished returns true.
                if (m_output.MarkDeviceFinished())
                {
                    m_output.Flush();
                    if (operationConfig.StorageType == StorageDevice.Tape)
                    {
                        ((CompressedBlockStreamBase) m_output).GetArchiveFile().Close();
                        ((CompressedBlockStreamBase) m_output).GetArchiveFile().TrueUp();
                    }
                }
            }
        }


        protected override void Dispose( bool disposing )
        {
            try
            {
                if (!m_disposed)
                {
                    // Only the memory stream is closed here; the base Dispose, which the finally
                    // block always calls, closes the block buffer and the compressor.
                    if (disposing && m_memoryStream != null)
                    {
                        m_memoryStream.Close();
                    }

                    m_disposed = true;
                }
            }
            finally
            {
                base.Dispose( disposing );
            }
        }
    }
}
