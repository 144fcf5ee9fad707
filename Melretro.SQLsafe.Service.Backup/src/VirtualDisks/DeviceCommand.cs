using System;

namespace VirtualDisks
{
    /// <summary>
    /// A command taken from a virtual device's request header: the command code, how many bytes,
    /// at which offset of the backup stream, and the buffer that holds (or receives) them.
    /// </summary>
    internal struct DeviceCommand
    {
        internal readonly uint Command;
        internal readonly uint Size;
        internal readonly ulong Offset;
        internal readonly IntPtr Buffer;

        internal DeviceCommand(uint command, uint size, ulong offset, IntPtr buffer)
        {
            Command = command;
            Size = size;
            Offset = offset;
            Buffer = buffer;
        }
    }
}
