// Part of the virtual device interface stand-in (see VirtualDeviceSet.cs): one device of the set.

using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Devices;
using VirtualDisks;

namespace Melretro.SQLsafe.Stubs.Vdi
{
    /// <summary>One virtual device (IClientVirtualDevice: GetCommand, CompleteCommand), over its connection.</summary>
    internal sealed unsafe class VirtualDeviceStandIn : VolumeProvider.IClientVirtualDevice
    {
        private const uint VDC_Read = 1;
        private const uint VDC_Write = 2;
        private const int Alignment = 4096;

        private readonly VirtualDeviceSet set;
        private readonly Socket connection;
        private readonly IntPtr memory;
        private readonly VirtualDevice.RequestHeader* header;
        private readonly IntPtr buffer;
        private readonly byte[] transfer;

        internal VirtualDeviceStandIn(VirtualDeviceSet set, Socket connection, int maxTransferSize)
        {
            this.set = set;
            this.connection = connection;
            transfer = new byte[maxTransferSize];
            // The command and its buffer live in native memory, the buffer aligned as the device's
            // own buffers are; they are freed with the process (one device set per operation).
            memory = Marshal.AllocHGlobal(sizeof(VirtualDevice.RequestHeader) + maxTransferSize + Alignment);
            header = (VirtualDevice.RequestHeader*)memory;
            long start = (long)memory + sizeof(VirtualDevice.RequestHeader) + Alignment - 1;
            buffer = new IntPtr(start - start % Alignment);
        }

        // GetCommand
        public uint GetCommand(uint timeout, out VirtualDevice.RequestHeader* request)
        {
            request = null;
            try
            {
                if (set.IsAborted)
                {
                    return VirtualDevice.VD_E_ABORT;
                }
                // The timeout arrives in milliseconds and is passed to Poll in microseconds,
                // capped at int.MaxValue, which is about 2,147 seconds. So in this stub, a wait of
                // INFINITE (0xFFFFFFFF) ends after about 36 minutes with VD_E_TIMEOUT. SQL
                // Server's VDI treats INFINITE as a wait with no limit.
                if (!connection.Poll((int)Math.Min(timeout * 1000L, int.MaxValue), SelectMode.SelectRead))
                {
                    return set.IsAborted ? VirtualDevice.VD_E_ABORT : VirtualDevice.VD_E_TIMEOUT;
                }
                byte[] command = ReadExactly(connection, 16, true);
                if (command == null)
                {
                    connection.Close();
                    return VirtualDevice.VD_E_CLOSE;
                }
                header->Flags = BitConverter.ToUInt32(command, 0);
                header->Size = BitConverter.ToUInt32(command, 4);
                header->Offset = BitConverter.ToUInt64(command, 8);
                header->Handle = buffer;
                if (header->Size > transfer.Length)
                {
                    throw new InvalidOperationException("A command is larger than the set's largest transfer.");
                }
                if (header->Flags == VDC_Write)
                {
                    ReadExactly(connection, transfer, (int)header->Size, false);
                    Marshal.Copy(transfer, 0, buffer, (int)header->Size);
                }
                request = header;
                return 0;
            }
            catch (Exception)
            {
                return set.IsAborted ? VirtualDevice.VD_E_ABORT : VirtualDevice.VD_E_CLOSE;
            }
        }

        // CompleteCommand
        public uint CompleteCommand(VirtualDevice.RequestHeader* request, uint status, uint bytesTransferred, ulong position)
        {
            try
            {
                byte[] completion = new byte[16];
                BitConverter.GetBytes(status).CopyTo(completion, 0);
                BitConverter.GetBytes(bytesTransferred).CopyTo(completion, 4);
                BitConverter.GetBytes(position).CopyTo(completion, 8);
                connection.Send(completion);
                if (request->Flags == VDC_Read && bytesTransferred > 0)
                {
                    Marshal.Copy(request->Handle, transfer, 0, (int)bytesTransferred);
                    connection.Send(transfer, (int)bytesTransferred, SocketFlags.None);
                }
                return 0;
            }
            catch (Exception)
            {
                return set.IsAborted ? VirtualDevice.VD_E_ABORT : VirtualDevice.VD_E_CLOSE;
            }
        }

        internal static byte[] ReadExactly(Socket socket, int count)
        {
            return ReadExactly(socket, count, false);
        }

        /// <summary>count bytes; null when the peer closed before the first byte and endAllowed.</summary>
        private static byte[] ReadExactly(Socket socket, int count, bool endAllowed)
        {
            byte[] data = new byte[count];
            return ReadExactly(socket, data, count, endAllowed) ? data : null;
        }

        private static bool ReadExactly(Socket socket, byte[] data, int count, bool endAllowed)
        {
            int done = 0;
            while (done < count)
            {
                int read = socket.Receive(data, done, count - done, SocketFlags.None);
                if (read == 0)
                {
                    if (done == 0 && endAllowed)
                    {
                        return false;
                    }
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                done += read;
            }
            return true;
        }
    }
}
