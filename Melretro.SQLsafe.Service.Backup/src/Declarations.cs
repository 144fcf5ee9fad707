using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Reporting
{
    internal static partial class InstanceCache
    {
        /// <summary>
        /// Lookups ignore case under the current culture, so server names differing only in letter
        /// case share one entry.
        /// </summary>
        private static readonly Shared.Sync<System.Collections.Generic.Dictionary<string, CacheEntry>> cache = new Shared.Sync<System.Collections.Generic.Dictionary<string, CacheEntry>>(new System.Collections.Generic.Dictionary<string, CacheEntry>(System.StringComparer.CurrentCultureIgnoreCase));

        private sealed class CacheEntry
        {
            internal readonly bool Enabled;
            internal readonly string Key;

            internal CacheEntry(string key, bool enabled)
            {
                this.Key = key;
                this.Enabled = enabled;
            }
        }
    }

}
namespace BackupTasks
{
    internal sealed partial class PollingControl : Shared.Service.ThreadControl
    {
        private readonly System.Threading.ManualResetEvent stopEvent = new System.Threading.ManualResetEvent(false);
        private static readonly PollingControl instance = new PollingControl();
        private readonly object syncRoot = new object();

        private PollingControl()
        {
        }

        /// <summary>
        /// Set the flag and signal under the same lock so a waiting poller never sees the event
        /// without the stopping flag.
        /// </summary>
        public override void Stop()
        {
            lock (this.stopLock)
            {
                this.stopping = true;
                this.stopEvent.Set();
            }
        }

        /// <summary>
        /// Keyed by server name case-insensitively, so adding a second status for the same instance
        /// in different case throws.
        /// </summary>
        private sealed class InstanceStatusCollection : System.Collections.ObjectModel.KeyedCollection<string, Shared.Service.Backup.InstanceDatabaseListStatus>
        {
            public InstanceStatusCollection()
                : base(System.StringComparer.CurrentCultureIgnoreCase)
            {
            }

            protected override string GetKeyForItem(Shared.Service.Backup.InstanceDatabaseListStatus status)
            {
                return status.ServerName;
            }
        }
    }
}
namespace Devices
{
    internal sealed partial class BackgroundControl : Shared.Service.ThreadControl
    {
        public static readonly BackgroundControl Instance = new BackgroundControl();
        private readonly object syncRoot = new object();
        private bool active = true;
        private Shared.ManualResetEventSlim wakeEvent = new Shared.ManualResetEventSlim();

        private BackgroundControl()
        {
        }

        /// <summary>
        /// Stop the base control first, then wake the sleeping thread so it notices the stop at
        /// once instead of waiting out its timeout.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            this.wakeEvent.Set();
        }
    }

    internal sealed partial class FileStateStore : System.IDisposable
    {
        private System.IO.FileStream stream;
        private static readonly System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        /// <summary>
        /// Static, so every store in the process serializes access to the one shared file path.
        /// </summary>
        private static readonly object fileLock = new object();
        private static string filePath;
        private bool disposed;

        /// <summary>
        /// Standard dispose pattern: the finalizer calls Dispose(false) and skips managed members
        /// such as the stream.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~FileStateStore()
        {
            this.Dispose(false);
        }
    }
}
namespace BackupTasks
{
    internal sealed partial class StateControl : Shared.Service.ThreadControl
    {
        public static readonly StateControl Instance = new StateControl();
        private Devices.FileStateStore stateStore;
        private readonly object stateLock = new object();
        private readonly object saveLock = new object();
        private static readonly System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

        private StateControl()
        {
        }
    }
}
namespace Devices
{
    internal sealed partial class OperationContext
    {
        private readonly BackupTasks.EngineOperation operation;
        private readonly Shared.Service.EngineOperationConfig engineConfig;
        private readonly Shared.Service.Backup.OperationConfig operationConfig;
        private int counter;
        private readonly System.Text.StringBuilder log;

        /// <summary>
        /// Both configs are read once here; later changes to the operation's config object are not
        /// seen by this context.
        /// </summary>
        internal OperationContext(BackupTasks.EngineOperation send)
        {
            this.operation = send;
            this.engineConfig = send.EngineOperationConfig;
            this.operationConfig = this.engineConfig.OperationConfig;
            this.log = new System.Text.StringBuilder();
        }
    }

    internal sealed partial class VolumeProvider : System.IDisposable
    {
        private readonly System.Collections.Generic.Dictionary<string, string> deviceNames = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.CurrentCultureIgnoreCase);
        private volatile int activeCount;
        private Shared.Sync<System.Collections.Generic.Dictionary<int, VirtualDisks.VirtualDevice>> devices = new Shared.Sync<System.Collections.Generic.Dictionary<int, VirtualDisks.VirtualDevice>>(new System.Collections.Generic.Dictionary<int, VirtualDisks.VirtualDevice>());
        /// <summary>
        /// The class and primary interface use the same GUID; the COM object is created by this
        /// class ID and then cast to the interfaces below.
        /// </summary>
        private readonly System.Guid providerClassId = new System.Guid("40700425-0080-11d2-851f-00c04fc21759");
        private readonly System.Guid providerInterfaceId = new System.Guid("40700425-0080-11d2-851f-00c04fc21759");
        /// <summary>
        /// Must match the Guid attribute on IClientVirtualDeviceSet2, or the cast from the created
        /// object fails.
        /// </summary>
        private readonly System.Guid extendedInterfaceId = new System.Guid("d0e6eb07-7a62-11d2-8573-00c04fc21759");
        private uint instanceCount;
        private IClientVirtualDeviceSet provider;
        private IClientVirtualDeviceSet2 extendedProvider;
        private ProviderInfo info;
        private string setName;
        private volatile bool disposed;

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~VolumeProvider()
        {
            this.Dispose(false);
        }

        [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("40700425-0080-11d2-851f-00c04fc21759"), System.Security.SuppressUnmanagedCodeSecurity, System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IClientVirtualDeviceSet
        {
            void Create(string name, ref ProviderInfo info);
            void GetConfiguration(uint id, ref ProviderInfo info);
            void OpenDevice(string name, out IClientVirtualDevice enumerator);
            void Close();
            void SignalAbort();
            void OpenInSecondary(string name);
            void GetBufferHandle(ref byte buffer, ref uint length);
            void MapBufferHandle(uint length, ref byte buffer);
        }

        [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown), System.Security.SuppressUnmanagedCodeSecurity, System.Runtime.InteropServices.Guid("d0e6eb07-7a62-11d2-8573-00c04fc21759")]
        internal interface IClientVirtualDeviceSet2
        {
            void Create(string name, ProviderInfo info);
            void GetConfiguration(uint id, ref ProviderInfo info);
            void OpenDevice(string name, out IClientVirtualDevice enumerator);
            void Close();
            void SignalAbort();
            void OpenInSecondary(string name);
            void GetBufferHandle(ref byte buffer, ref uint length);
            void MapBufferHandle(uint length, ref byte buffer);
            void CreateEx(string name, string instanceName, ref ProviderInfo info);
            void OpenInSecondaryEx(string name);
        }

        /// <summary>
        /// Sequential layout with Pack=8 must match the native structure exactly; eleven 32-bit
        /// fields are marshalled by reference, so reordering or adding fields corrupts the
        /// exchange.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=8)]
        internal struct ProviderInfo
        {
            internal uint Id;
            internal uint Flags;
            internal uint Type;
            internal uint Status;
            internal uint Length;
            internal uint Offset;
            internal uint Capacity;
            internal uint Count;
            internal uint Reserved0;
            internal uint Reserved1;
            internal uint Reserved2;
        }

        [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown), System.Security.SuppressUnmanagedCodeSecurity, System.Runtime.InteropServices.Guid("40700424-0080-11d2-851f-00c04fc21759")]
        internal interface IClientVirtualDevice
        {
            [System.Runtime.InteropServices.PreserveSig, System.Security.SuppressUnmanagedCodeSecurity]
            unsafe uint GetCommand(uint timeout, out VirtualDisks.VirtualDevice.RequestHeader* request);
            [System.Runtime.InteropServices.PreserveSig, System.Security.SuppressUnmanagedCodeSecurity]
            unsafe uint CompleteCommand(VirtualDisks.VirtualDevice.RequestHeader* request, uint status, uint bytesTransferred, ulong position);
        }
    }
}
namespace BackupTasks
{
    internal sealed class ProviderException : Shared.SQLsafeException
    {
        public ProviderException(string message, Exception exception)
            : base(message, exception)
        {
        }
    }
}
namespace VirtualDisks
{
    internal sealed partial class VirtualDevice : System.IDisposable
    {
        private Devices.VolumeProvider.IClientVirtualDevice enumerator;
        private readonly CompressionFilters.CompressionOperation compression;
        private readonly int snapshotNumber;
        private readonly BackupTasks.EngineOperation operation;
        private Shared.MemorySegment buffer;
        private int bufferLength;
        private uint position;
        private volatile bool disposed;

        /// <summary>
        /// The engine operation is taken from the compression object at construction, so it must
        /// already be set.
        /// </summary>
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

        ~VirtualDevice()
        {
            this.Dispose(false);
        }

        private partial struct DeviceRequest : Devices.IRequestSource
        {
            private object syncRoot;
            private VirtualDevice owner;
            private unsafe RequestHeader* header;

            /// <summary>
            /// Each request gets its own lock object; copies of this struct share that lock and the
            /// same header pointer.
            /// </summary>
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

            /// <summary>
            /// Holds a raw pointer into native memory; it stays valid only until the request is
            /// submitted back to the enumerator.
            /// </summary>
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
        /// Layout mirrors the native request header: two 32-bit fields, a 64-bit offset at byte 8
        /// and a pointer-sized handle, so the struct is 24 bytes on 64-bit processes.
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
        /// Values are fixed by the native device protocol; renumbering breaks the commands received
        /// from the server.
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

        private enum VdcError : uint
        {
            ERROR_SUCCESS = 0,
            ERROR_NOT_SUPPORTED = 50,
            ERROR_OPERATION_ABORTED = 995,
            /// <summary>
            /// Stored as an HRESULT rather than a plain Win32 code, unlike the other members, so
            /// comparisons must use the full 32-bit value.
            /// </summary>
            ERROR_HANDLE_EOF = 0x80070026
        }
    }

    internal static class DeviceConstants
    {
        internal const int DefaultVersion = 1;
        /// <summary>
        /// Upper bound on attempts before giving up; raising it lengthens how long a failing device
        /// is retried.
        /// </summary>
        internal const int MaxAttempts = 6;
        internal const int MinVersion = 1;
    }
}
namespace PassthroughFilters
{
    internal static class TransferConstants
    {
        /// <summary>
        /// At most two transfers are in flight at once, which bounds buffer memory per stream.
        /// </summary>
        internal const int MaxTransfers = 2;
    }

    public interface IBlockWriter
    {
        /// <summary>
        /// Reads the next block of a virtual device into the buffer; returns the number of bytes read.
        /// </summary>
        int ReadBlock(int deviceNumber, byte[] buffer);
        void Finish();
    }
}
namespace VirtualDisks
{
    internal static class FileOptionSets
    {
        /// <summary>
        /// Cast because this flag has no named FileOptions member; it turns off system caching, so
        /// buffers, lengths and offsets must be sector-aligned.
        /// </summary>
        private const System.IO.FileOptions NoBuffering = ((System.IO.FileOptions) 536870912);
        /// <summary>
        /// Asynchronous plus unbuffered sequential access; reads and writes that are not aligned
        /// fail with this set.
        /// </summary>
        internal const System.IO.FileOptions DirectIoOptions = System.IO.FileOptions.Asynchronous | NoBuffering | System.IO.FileOptions.SequentialScan;
    }
}
namespace Backup
{
    internal interface IBackupStream : System.IDisposable
    {
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanSeek { get; }
        void AttachDevice(int cryptMethod, Shared.Service.Backup.IO.ICompressedBlockDevice encryptionDevice);
        int ReadSegment(Shared.MemorySegment memory, int bufferLength);
        void ReadIntoSegment(Shared.MemorySegment memory, int length, Devices.IRequestSource device);
        int Read(byte[] buffer, int offset, int length);
        void Write(byte[] buffer, int offset, int length);
        void Seek(int sizePerChunk);
    }
}
namespace Devices
{
    internal interface IRequestSource
    {
        VirtualDisks.DeviceCommand GetRequest();
    }
}
