/*
 * Holds the state of a virtual device set and declares the COM interop types it is driven through:
 * two device-set interfaces, a per-device interface, and the configuration struct passed to them
 * by reference. Devices are kept by number in a dictionary wrapped in Shared.Sync, and device
 * names in a case-insensitive dictionary. Disposal follows the standard pattern, with the
 * finalizer calling Dispose(false).
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace Devices
{
    internal sealed partial class VolumeProvider : System.IDisposable
    {
        /// <summary>
        /// Keys compare with the current culture ignoring case, so names that differ only in case
        /// map to one entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> deviceNames = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.CurrentCultureIgnoreCase);
        private volatile int activeCount;
        private Shared.Sync<System.Collections.Generic.Dictionary<int, VirtualDisks.VirtualDevice>> devices = new Shared.Sync<System.Collections.Generic.Dictionary<int, VirtualDisks.VirtualDevice>>(new System.Collections.Generic.Dictionary<int, VirtualDisks.VirtualDevice>());
        private readonly System.Guid providerClassId = new System.Guid("40700425-0080-11d2-851f-00c04fc21759");
        /// <summary>
        /// Equals the Guid attribute on IClientVirtualDeviceSet.
        /// </summary>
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
        /// <summary>
        /// Volatile, so a disposal on one thread is seen by reads on other threads without taking a
        /// lock.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// SuppressFinalize follows Dispose(true) so the finalizer does not run the cleanup a
        /// second time.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~VolumeProvider()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// With InterfaceIsIUnknown, each method binds to a native vtable slot by its position in
        /// the declaration, so no method may be reordered, inserted or removed.
        /// </summary>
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

        /// <summary>
        /// The eight methods of IClientVirtualDeviceSet are repeated first and in the same order,
        /// because this interface is declared standalone and its slots must still line up. CreateEx
        /// and OpenInSecondaryEx come after them.
        /// </summary>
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
        /// Eleven uint fields give a 44-byte struct; their order and count fix the layout that
        /// native code reads and writes through the by-ref parameters.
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
            /// <summary>
            /// PreserveSig makes the call return the native status code as a uint instead of
            /// raising an exception, so the caller must check it.
            /// </summary>
            [System.Runtime.InteropServices.PreserveSig, System.Security.SuppressUnmanagedCodeSecurity]
            unsafe uint GetCommand(uint timeout, out VirtualDisks.VirtualDevice.RequestHeader* request);
            /// <summary>
            /// Takes back a request pointer of the kind GetCommand returns, together with a status,
            /// a byte count and a position.
            /// </summary>
            [System.Runtime.InteropServices.PreserveSig, System.Security.SuppressUnmanagedCodeSecurity]
            unsafe uint CompleteCommand(VirtualDisks.VirtualDevice.RequestHeader* request, uint status, uint bytesTransferred, ulong position);
        }
    }
}
