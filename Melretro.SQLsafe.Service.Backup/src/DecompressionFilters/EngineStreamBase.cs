/*
 * Shared base of the engine's streams. It works out the header and footer sizes of a compressed
 * block and the output buffer size from the archive version, the largest transfer and the
 * compression level, and it checks the disk block size against the sector size. It also owns the
 * block buffer and any compressor a derived class sets. Every Stream member refuses use by
 * default: CanRead, CanSeek and CanWrite return false and the rest throw NotSupportedException, so
 * a derived stream supports only what it overrides.
 */
using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using PassthroughFilters;
using VirtualDisks;

namespace DecompressionFilters
{
    /// <summary>
    /// Abstract base class for the engine's backup and restore streams.  Internal use only.
    /// </summary>
    internal abstract class EngineStreamBase : Stream
    {
        protected EngineOperationConfig engineConfig;
        protected OperationConfig operationConfig;
        protected bool isMultiDevice;


        protected MemoryStream blockBuffer;
        protected int bufferSize;
        protected CompressionEngine compressor;
        protected bool isFlushed;
        protected int headerSize;
        protected int footerSize;
        private bool m_disposed;

        public override bool CanRead
        {
            get { return false; }
        }


        public override bool CanSeek
        {
            get { return false; }
        }


        public override bool CanWrite
        {
            get { return false; }
        }


        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }


        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException();
        }


        public override void SetLength( long value )
        {
            throw new NotSupportedException();
        }

        public override int Read( byte[] buffer, int offset, int count )
        {
            throw new NotSupportedException();
        }


        public override int ReadByte()
        {
            throw new NotSupportedException();
        }


        public override void Write( byte[] buffer, int offset, int count )
        {
            throw new NotSupportedException();
        }


        public override void WriteByte( byte value )
        {
            throw new NotSupportedException();
        }


        public override void Flush()
        {
            throw new NotSupportedException();
        }

        protected EngineStreamBase (EngineOperationConfig config, SectorInfoProvider sectorInfo)
        {
            engineConfig = config;
            operationConfig = engineConfig.OperationConfig;
            int reserveSize = 32;
            headerSize = BackupArchiveScribe.GetCompressedBlockHeaderSize(config.BackupSetAssemblyVersion);
            footerSize = BackupArchiveScribe.GetCompressedBlockFooterSize(config.BackupSetAssemblyVersion);
            bufferSize = CompressionEngine.CalculateOutputBufferSize(
                        headerSize,
                        footerSize,
                        config.VdiMaxTransferSize,
                        config.CompressionLevel,
                        reserveSize
                        );

            // Only disk targets are checked, and a BytesPerSector of 0 skips the check, which also
            // avoids a modulo by zero. Example: a 65536-byte block on 512-byte sectors passes,
            // while a 1000-byte block leaves a remainder of 488 and throws.
            if (config.OperationConfig.StorageType == StorageDevice.Disk
                && config.BytesPerSector != 0 && sectorInfo.GetGeometry().GetBlockSize() % config.BytesPerSector != 0)
            {
                throw new SQLsafeException( "Write block size is not a multiple of the disk volume sector size" );
            }

            if (config.MultipleVirtualDevicesSingleBackupArchive)
            {
                isMultiDevice = true;
            }

            // The MemoryStream starts with a capacity of bufferSize and can still grow if more
            // data is written to it.
            blockBuffer = new MemoryStream( bufferSize );
        }


        protected override void Dispose( bool disposing )
        {
            try
            {
                // m_disposed makes the cleanup run once, while the base Dispose in the finally
                // block runs on every call.
                if (!m_disposed)
                {
                    if (disposing)
                    {
                        blockBuffer.Close();
                        // compressor stays null until a derived class creates one, so it is
                        // checked before use.
                        if (compressor != null)
                        {
                            compressor.Dispose();
                        }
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
