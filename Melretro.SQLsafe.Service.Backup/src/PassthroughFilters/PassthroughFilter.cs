/*
 * Keeps one passthrough channel per virtual device of an engine operation, for either reading or
 * writing the archive but never both. The constructor fixes the direction and sizes the channel
 * array from the engine configuration's device count. Channels are filled in later per device
 * index by AttachDevice, and each owns its memory until the filter is disposed. Only a backup
 * operation also supplies a content mapper.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared.Licensing;
using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;

namespace PassthroughFilters
{
    #region PassthroughFilter
    sealed partial class PassthroughFilter : Backup.IBackupStream, IDisposable
    {
        volatile bool _disposed;
        readonly BackupTasks.EngineOperation _operation;
        readonly System.IO.FileAccess _access;
        readonly EngineOperationConfig _engineConfig;
        /// <summary>
        /// One slot per virtual device index; a slot stays null until its device is attached.
        /// </summary>
        readonly PassthroughChannel[] _vdiContext;
        readonly VrContentMapper _vrContentMapper;

        /// <summary>
        /// The state of one device's transfer; exactly one of Reader and Writer is set, depending
        /// on which constructor built it.
        /// </summary>
        sealed class PassthroughChannel : IDisposable
        {
            public readonly int Index;
            public readonly ICompressedBlockReader Reader;
            public readonly ICompressedBlockWriter Writer;
            public PinnedSegment Pinned;
            public MemorySegment Segment;
            public int ReadCount;
            public int WriteCount;
            public volatile bool Done;
            public int RetryCount;

            public PassthroughChannel( int index, ICompressedBlockReader reader, int bufferSize )
            {
                Index = index;
                Reader = reader;
                Pinned = null;
                // The buffer comes from the shared unmanaged pool and goes back through Release in
                // Dispose.
                Segment = UnmanagedBufferPool.Default.GetBuffer( bufferSize );
            }
            public PassthroughChannel( int index, ICompressedBlockWriter writer )
            {
                Index = index;
                Writer = writer;
                Pinned = null;
                Segment = null;
            }

            /// <summary>
            /// Releases the pinned segment and the buffer where they are set; a writing channel, as
            /// constructed, has neither, so its Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if( Pinned != null )
                    Pinned.Dispose();
                if( Segment != null )
                    Segment.Release();
            }
        }

        /// <summary>
        /// Wraps a memory segment, copying its size and address at construction; the first Dispose
        /// releases the source, and later calls do nothing.
        /// </summary>
        sealed class PinnedSegment : IDisposable
        {
            public readonly MemorySegment Source;
            public volatile IntPtr Address;
            public volatile int Capacity;
            volatile bool _disposed;

            public PinnedSegment( MemorySegment segment )
            {
                Source = segment;
                Capacity = segment.Size;
                Address = segment.Ptr;
            }

            public void Dispose()
            {
                if( !_disposed )
                {
                    _disposed = true;
                    Source.Release();
                }
            }
        }

        public PassthroughFilter( BackupTasks.EngineOperation operation, System.IO.FileAccess access )
        {
            ArgumentHelper.AssertNotNull<BackupTasks.EngineOperation>( operation, "operation" );
            // Only Read or Write is accepted and ReadWrite is refused, since CanRead and CanWrite
            // each compare against one exact value.
            if( access != System.IO.FileAccess.Read && access != System.IO.FileAccess.Write )
                throw new ArgumentOutOfRangeException( "Access may only be Read or Write." );

            _operation = operation;
            _access = access;
            _engineConfig = operation.GetEngineConfig();
            // A backup operation provides a content mapper; any other operation leaves it null.
            _vrContentMapper = operation is Backup.BackupOperation ? ( (Backup.BackupOperation) operation ).GetContentMapper() : null;
            // For example, a configuration with 3 virtual devices gives slots 0 to 2.
            _vdiContext = new PassthroughChannel[_engineConfig.NumberOfVirtualDevices];
            Logger.Debug( "[!] PassthroughFilter activated." );
        }

        public void Dispose()
        {
            if( !_disposed )
            {
                _disposed = true;
                // Every filled slot of the channel array is disposed; slots never filled are skipped.
                foreach( PassthroughChannel c in _vdiContext )
                    if( c != null )
                        c.Dispose();
            }
        }
    }

    #endregion //PassthroughFilter
}
