// Stand-in for SQL Server's virtual device interface (VDI, a COM server), used where no COM
// object can be created (not on Windows). The backup agent loads this assembly by name
// (VolumeProvider.StandInTypeName) from MONO_PATH instead of creating SQL Server's device set.
//
// The device set keeps a local rendezvous: a Unix socket named after the set, in the folder
// $SQLSAFE_VDI_FOLDER (default: <temp folder>/sqlsafe-vdi). The server side (the SQL Server
// stand-in, stubs/SqlServer) connects once per device and speaks, little-endian:
//   server -> set:  u16 length, UTF-8 device name
//   set -> server:  u32 status (0 = open), u32 device count, u32 largest transfer in bytes
//   then per command:
//   server -> set:  u32 command (VDC_Read 1, VDC_Write 2, VDC_Flush 12, ...), u32 size, u64 offset,
//                   and for VDC_Write the size bytes
//   set -> server:  u32 completion code, u32 bytes transferred, u64 position,
//                   and for VDC_Read the bytes transferred
// The server closes its connection at the end of the device's data: GetCommand then answers
// VD_E_CLOSE. SignalAbort closes every connection: the server's statement then fails.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Devices;
using Mono.Unix;

namespace Melretro.SQLsafe.Stubs.Vdi
{
    /// <summary>The device set (VolumeProvider's interfaces IClientVirtualDeviceSet and IClientVirtualDeviceSet2).</summary>
    internal sealed class VirtualDeviceSet : VolumeProvider.IClientVirtualDeviceSet, VolumeProvider.IClientVirtualDeviceSet2
    {
        private const int OpenTimeoutMilliseconds = 30000;

        private readonly object sync = new object();
        private readonly Dictionary<string, Socket> opened = new Dictionary<string, Socket>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Socket> connections = new List<Socket>();
        private VolumeProvider.ProviderInfo config;
        private Socket listener;
        private string path;
        private bool aborted;
        private bool closed;

        /// <summary>The folder of the sets' sockets, shared with the SQL Server stand-in.</summary>
        public static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SQLSAFE_VDI_FOLDER") ?? Path.Combine(Path.GetTempPath(), "sqlsafe-vdi"); }
        }

        // Create
        public void Create(string name, ref VolumeProvider.ProviderInfo info)
        {
            config = info;
            Directory.CreateDirectory(Folder);
            path = Path.Combine(Folder, name);
            File.Delete(path);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixEndPoint(path));
            listener.Listen(64);
            new Thread(Accept) { IsBackground = true, Name = "VDI set " + name }.Start();
        }

        // CreateEx: the instance name takes no part here (one server per machine).
        public void CreateEx(string name, string instanceName, ref VolumeProvider.ProviderInfo info)
        {
            Create(name, ref info);
        }

        public void Create(string name, VolumeProvider.ProviderInfo info)
        {
            Create(name, ref info);
        }

        // GetConfiguration: waits until the server has opened the set (its first device).
        public void GetConfiguration(uint timeout, ref VolumeProvider.ProviderInfo info)
        {
            lock (sync)
            {
                DateTime until = DateTime.UtcNow.AddMilliseconds(timeout);
                while (opened.Count == 0 && !aborted && DateTime.UtcNow < until)
                {
                    Monitor.Wait(sync, 100);
                }
                if (aborted)
                {
                    throw new OperationCanceledException("The virtual device set was aborted.");
                }
                if (opened.Count == 0)
                {
                    throw new TimeoutException(string.Format("SQL Server did not open the virtual device set within {0} seconds.", timeout / 1000));
                }
            }
            info = config;
        }

        // OpenDevice
        public void OpenDevice(string name, out VolumeProvider.IClientVirtualDevice enumerator)
        {
            Socket connection;
            lock (sync)
            {
                DateTime until = DateTime.UtcNow.AddMilliseconds(OpenTimeoutMilliseconds);
                while (!opened.TryGetValue(name, out connection) && !aborted && DateTime.UtcNow < until)
                {
                    Monitor.Wait(sync, 100);
                }
                if (connection == null)
                {
                    throw new IOException(string.Format("SQL Server did not open the virtual device {0}.", name));
                }
            }
            enumerator = new VirtualDeviceStandIn(this, connection, (int)config.Capacity);
        }

        // Close
        public void Close()
        {
            Shut(false);
        }

        // SignalAbort
        public void SignalAbort()
        {
            Shut(true);
        }

        internal bool IsAborted
        {
            get { lock (sync) return aborted; }
        }

        public void OpenInSecondary(string name)
        {
            throw new NotSupportedException("Secondary clients of a virtual device set are not supported by the stand-in.");
        }

        public void OpenInSecondaryEx(string name)
        {
            throw new NotSupportedException("Secondary clients of a virtual device set are not supported by the stand-in.");
        }

        public void GetBufferHandle(ref byte buffer, ref uint length)
        {
            throw new NotSupportedException("Buffer handles are not supported by the stand-in.");
        }

        public void MapBufferHandle(uint length, ref byte buffer)
        {
            throw new NotSupportedException("Buffer handles are not supported by the stand-in.");
        }

        private void Accept()
        {
            while (true)
            {
                Socket connection;
                try
                {
                    connection = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    byte[] length = VirtualDeviceStandIn.ReadExactly(connection, 2);
                    string name = Encoding.UTF8.GetString(VirtualDeviceStandIn.ReadExactly(connection, BitConverter.ToUInt16(length, 0)));
                    byte[] answer = new byte[12];
                    BitConverter.GetBytes(config.Count).CopyTo(answer, 4);
                    BitConverter.GetBytes(config.Capacity).CopyTo(answer, 8);
                    connection.Send(answer);
                    lock (sync)
                    {
                        if (closed)
                        {
                            connection.Close();
                            return;
                        }
                        connections.Add(connection);
                        opened[name] = connection;
                        Monitor.PulseAll(sync);
                    }
                }
                catch (Exception)
                {
                    connection.Close();
                }
            }
        }

        private void Shut(bool abort)
        {
            lock (sync)
            {
                if (closed)
                {
                    return;
                }
                closed = true;
                aborted = abort;
                Monitor.PulseAll(sync);
                if (listener != null)
                {
                    listener.Close();
                    File.Delete(path);
                }
                if (abort)
                {
                    foreach (Socket connection in connections)
                    {
                        connection.Close();
                    }
                }
            }
        }
    }
}
