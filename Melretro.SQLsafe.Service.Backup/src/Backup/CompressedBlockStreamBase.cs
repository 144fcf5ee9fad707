using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.Runtime.CompilerServices;
using DecompressionFilters;
using VirtualDisks;

namespace Backup
{
    /// <summary>
    /// This class encapsulates some common state and functionality between SQLsafe readable and writable 
    /// compressed block devices.
    /// </summary>
    internal abstract partial class CompressedBlockStreamBase : Stream, ICompressedBlockDevice

    {
        /// <summary>
        /// File size given to the stream at construction.
        /// </summary>
        protected readonly Int32 bufferSize;
        /// <summary>
        /// Typed engine configuration settings.
        /// </summary>
        protected EngineOperationConfig engineConfig;
        /// <summary>
        /// Typed operation configuration settings.
        /// </summary>
        protected Melretro.SQLsafe.Shared.Service.Backup.OperationConfig operationConfig;
        /// <summary>
        /// Device stream on which the compressed data lives.
        /// </summary>
        protected DeviceStream deviceStream;
        /// <summary>
        /// Size of memory we need for our hash and compress streams.
        /// </summary>
        protected Int32 blockCapacity;
        /// <summary>
        /// Kept for subclasses; nothing in this base class reads or writes it.
        /// </summary>
        protected Boolean isFinished;
        /// <summary>
        /// Kept for subclasses; nothing in this base class reads or writes it.
        /// </summary>
        protected Int32 dataOffset;
        /// <summary>
        /// Size of our header that is prepended to each block of data written to disk.
        /// </summary>
        protected Int32 headerSize;
        /// <summary>
        /// Size of our footer that is placed at the end of each block of data written to disk.
        /// </summary>
        protected Int32 footerSize;
        /// <summary>
        /// Indicates whether this object has been disposed.
        /// </summary>
        private Boolean isDisposed;

        #region Stream Methods and Properties to be Implemented and Overriden by Descendant Classes and Can Not Read/Write to This Stream

        /// <summary>
        /// Descendants override the capabilities they actually support; the base allows nothing.
        /// </summary>
        public override Boolean CanRead
        {
            get { return false; }
        }

        public override Boolean CanSeek
        {
            get { return false; }
        }

        public override Boolean CanWrite
        {
            get { return false; }
        }

        public override Int64 Length
        {
            get { throw new NotSupportedException(); }
        }

        public override Int64 Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(Int64 value)
        {
            throw new NotSupportedException();
        }

        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            throw new NotSupportedException();
        }

        public override Int32 ReadByte()
        {
            throw new NotSupportedException();
        }

        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            throw new NotSupportedException();
        }

        public override void WriteByte(Byte value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws on purpose, so a write stream must override Flush before anything flushes it.
        /// </summary>
        public override void Flush()
        {
            throw new NotSupportedException();
        }

        #endregion

        //lock object for this instance
        private readonly object instanceLock = new object();

        /// <summary>
        /// Constructor to be used by required components with input params to be checked and initialized by gateway.
        /// </summary>
        /// <param name="operation">SQLsafe engine operation configuration settings.</param>
        /// <param name="dataDeviceBuffer">Device stream used to read and write device data.</param>
        /// <param name="fileSize">The size of the file calculated if the user wants to keep last block small </param>
        protected CompressedBlockStreamBase(EngineOperationConfig operation, DeviceStream dataDeviceBuffer, int fileSize)
        {
            // Assigned before the size calculations below, which read from the same operation.
            engineConfig = operation;
            operationConfig = operation.OperationConfig;
            deviceStream = dataDeviceBuffer;
            bufferSize = fileSize;
            // Header and footer sizes vary with the backup set assembly version, so readers and
            // writers must use the same version.
            headerSize = (int)BackupArchiveScribe.GetCompressedBlockHeaderSize(operation.BackupSetAssemblyVersion);
            footerSize = (int)BackupArchiveScribe.GetCompressedBlockFooterSize(operation.BackupSetAssemblyVersion);
            // One block's capacity covers header, footer and one maximum VDI transfer compressed
            // at the chosen level, with 32 as an extra argument. Readers use this size to reject
            // oversized block headers.
            blockCapacity = CompressionEngine.GetBufferSize(headerSize, footerSize, operation.VdiMaxTransferSize, operation.CompressionLevel, 32);
        }

        protected override void Dispose(Boolean disposing)
        {
            try {
                if (!isDisposed) {
                    // This base class has no resources of its own; the flag only makes repeated
                    // Dispose calls harmless.
                    isDisposed = true;
                }
            }
            finally {
                // Runs in a finally block so Stream.Dispose always executes.
                base.Dispose(disposing);
            }
        }
    }
}
