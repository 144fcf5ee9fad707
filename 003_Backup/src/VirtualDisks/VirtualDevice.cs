using System;

namespace VirtualDisks
{
    internal sealed partial class VirtualDevice
    {
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (disposing && buffer != null)
            {
                buffer.Release();
                buffer = null;
            }
            enumerator = null;
        }

        private partial struct DeviceRequest
        {
            /// <summary>Reads the command out of the request header under the request's lock.</summary>
            public unsafe DeviceCommand GetRequest()
            {
                lock (syncRoot)
                {
                    return new DeviceCommand(header->Flags, header->Size, header->Offset, header->Handle);
                }
            }
        }

        private sealed partial class PointerHandle
        {
            /// <summary>Forgets the header; it belongs to the enumerator once the request is submitted.</summary>
            private unsafe void Dispose(bool disposing)
            {
                lock (syncRoot)
                {
                    header = null;
                    owner = null;
                }
            }
        }
    }
}
