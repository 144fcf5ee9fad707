using System;
using Melretro.SQLsafe.Shared;

namespace VirtualDisks
{
    /// <summary>
    /// One device of the set: its thread takes SQL Server's commands (GetCommand) and completes
    /// each one (CompleteCommand) once its data has gone into the device's compression filter (or,
    /// for a read, come out of it), until SQL Server closes the device.
    /// </summary>
    internal sealed partial class VirtualDevice
    {
        /// <summary>Results of GetCommand besides 0, as the device interface defines them.</summary>
        internal const uint VD_E_CLOSE = 0x80770002;
        internal const uint VD_E_TIMEOUT = 0x80770003;
        internal const uint VD_E_ABORT = 0x80770004;

        /// <summary>How long one wait for a command lasts before the operation's stop request is checked.</summary>
        private const uint CommandTimeout = 1000;

        internal void Attach(Devices.VolumeProvider.IClientVirtualDevice deviceEnumerator)
        {
            enumerator = deviceEnumerator;
        }

        /// <summary>
        /// Serves the device's commands until SQL Server closes it: writes go to the compression
        /// filter, reads come from it (end of file once the device's data has ended), flushes
        /// complete at once (the archive is complete only when every device has closed), and the
        /// close ends the device's stream with its last block.
        /// </summary>
        internal unsafe void Run()
        {
            while (true)
            {
                RequestHeader* header;
                uint result = enumerator.GetCommand(CommandTimeout, out header);
                if (result == VD_E_TIMEOUT)
                {
                    continue;
                }
                if (result == VD_E_CLOSE)
                {
                    compression.Finish();
                    return;
                }
                if (result == VD_E_ABORT)
                {
                    throw new CompressionFilters.OperationAbortedException();
                }
                if (result != 0)
                {
                    throw new SQLsafeException(string.Format("Virtual device {0} failed to get a command (error 0x{1:x8}).", snapshotNumber, result));
                }
                DeviceCommand command = new DeviceRequest(this, header).GetRequest();
                VdcError status = VdcError.ERROR_SUCCESS;
                uint transferred = 0;
                Exception failure = null;
                try
                {
                    switch ((VdcCommand)command.Command)
                    {
                        case VdcCommand.VDC_Write:
                            compression.Write(command.Buffer, (int)command.Size);
                            transferred = command.Size;
                            break;
                        case VdcCommand.VDC_Read:
                            transferred = (uint)compression.Read(command.Buffer, (int)command.Size);
                            if (transferred == 0)
                            {
                                status = VdcError.ERROR_HANDLE_EOF;
                            }
                            break;
                        case VdcCommand.VDC_Flush:
                        case VdcCommand.VDC_ClearError:
                            break;
                        default:
                            status = VdcError.ERROR_NOT_SUPPORTED;
                            break;
                    }
                }
                catch (Exception x)
                {
                    failure = x;
                    status = VdcError.ERROR_OPERATION_ABORTED;
                }
                enumerator.CompleteCommand(header, (uint)status, transferred, command.Offset + transferred);
                if (failure != null)
                {
                    throw failure;
                }
            }
        }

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
