/*
 * Holds one virtual device's state. Attach sets the enumerator that Run takes commands from, the
 * compression filter takes or yields the data, and Dispose releases the buffer. The native request
 * header's layout is declared here, along with the command and status codes that Run maps each
 * request to and answers with.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace VirtualDisks
{
    internal sealed partial class VirtualDevice : System.IDisposable
    {
        /// <summary>
        /// Null until Attach, and Run needs it set. Dispose clears it on both the explicit path and
        /// the finalizer path.
        /// </summary>
        private Devices.VolumeProvider.IClientVirtualDevice enumerator;
        private readonly CompressionFilters.CompressionOperation compression;
        /// <summary>
        /// Names the device in the error Run throws when GetCommand fails.
        /// </summary>
        private readonly int snapshotNumber;
        private readonly BackupTasks.EngineOperation operation;
        private Shared.MemorySegment buffer;
        private int bufferLength;
        private uint position;
        /// <summary>
        /// Set by the first Dispose, so later calls return at once.
        /// </summary>
        private volatile bool disposed;

        internal VirtualDevice(int snapshotNum, CompressionFilters.CompressionOperation i_VSSSnapshot)
        {
            this.snapshotNumber = snapshotNum;
            this.compression = i_VSSSnapshot;
            this.operation = i_VSSSnapshot.GetEngineOperation();
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On the finalizer path, Dispose(false) skips releasing the buffer but still drops the
        /// enumerator.
        /// </summary>
        ~VirtualDevice()
        {
            this.Dispose(false);
        }

        private partial struct DeviceRequest : Devices.IRequestSource
        {
            private object syncRoot;
            private VirtualDevice owner;
            /// <summary>
            /// Points into the native request. GetRequest reads it under syncRoot.
            /// </summary>
            private unsafe RequestHeader* header;

            public unsafe DeviceRequest(VirtualDevice ths, RequestHeader* vsActiveSaveStreamInfo)
            {
                this.syncRoot = new object();
                this.owner = ths;
                this.header = vsActiveSaveStreamInfo;
            }
        }

        private sealed partial class PointerHandle : System.IDisposable
        {
            private object syncRoot;
            private VirtualDevice owner;
            private unsafe RequestHeader* header;

            public unsafe PointerHandle(VirtualDevice ths, RequestHeader* vsActiveSaveStreamInfo)
            {
                this.syncRoot = new object();
                this.owner = ths;
                this.header = vsActiveSaveStreamInfo;
            }

            void System.IDisposable.Dispose()
            {
                this.Dispose(true);
                System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Sequential layout with Pack=8, so the fields follow the native header: two uints, then
        /// the 64-bit offset, then a pointer.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=8)]
        internal struct RequestHeader
        {
            internal uint Size;
            internal uint Flags;
            internal ulong Offset;
            internal IntPtr Handle;
        }

        /// <summary>
        /// Run serves only Read, Write, Flush and ClearError. Every other code is answered with
        /// ERROR_NOT_SUPPORTED.
        /// </summary>
        private enum VdcCommand : uint
        {
            VDC_Read = 1,
            VDC_Write = 2,
            VDC_ClearError = 3,
            VDC_Rewind = 4,
            VDC_WriteMark = 5,
            VDC_SkipMarks = 6,
            VDC_SkipBlocks = 7,
            VDC_Load = 8,
            VDC_GetPosition = 9,
            VDC_SetPosition = 10,
            VDC_Discard = 11,
            VDC_Flush = 12,
            VDC_Snapshot = 13,
            VDC_MountSnapshot = 14,
            VDC_PrepareToFreeze = 15
        }

        /// <summary>
        /// Status handed to CompleteCommand: EOF for a read that yields nothing, and
        /// OPERATION_ABORTED when handling a command throws.
        /// </summary>
        private enum VdcError : uint
        {
            ERROR_SUCCESS = 0,
            ERROR_NOT_SUPPORTED = 50,
            ERROR_OPERATION_ABORTED = 995,
            ERROR_HANDLE_EOF = 0x80070026
        }
    }
}
