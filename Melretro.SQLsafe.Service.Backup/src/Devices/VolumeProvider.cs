using System;
using System.Runtime.InteropServices;

namespace Devices
{
    /// <summary>
    /// SQL Server's virtual device set of one operation: created under a name, configured (device
    /// count, largest transfer), then opened once SQL Server has opened it, one device at a time;
    /// closed at the end or aborted.
    /// </summary>
    internal sealed partial class VolumeProvider
    {
        /// <summary>
        /// Where no COM object can be created (not on Windows) the device set is the stand-in of
        /// stubs/Vdi, loaded by this name from the assembly path (MONO_PATH).
        /// </summary>
        internal const string StandInTypeName = "Melretro.SQLsafe.Stubs.Vdi.VirtualDeviceSet, VdiStandIn";

        /// <summary>
        /// Creates the device set named name on the SQL Server instance (empty for the default
        /// instance), with deviceCount devices and transfers of at most maxTransferSize bytes.
        /// </summary>
        internal void Create(string name, string instanceName, int deviceCount, int maxTransferSize, int blockSize)
        {
            object set;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                set = Activator.CreateInstance(Type.GetTypeFromCLSID(providerClassId, true));
            }
            else
            {
                set = Activator.CreateInstance(Type.GetType(StandInTypeName, true));
            }
            provider = (IClientVirtualDeviceSet)set;
            extendedProvider = set as IClientVirtualDeviceSet2;
            setName = name;
            info = new ProviderInfo();
            info.Count = (uint)deviceCount;
            info.Capacity = (uint)maxTransferSize;
            info.Length = (uint)blockSize;
            if (extendedProvider != null && !string.IsNullOrEmpty(instanceName))
            {
                extendedProvider.CreateEx(name, instanceName, ref info);
            }
            else
            {
                provider.Create(name, ref info);
            }
        }

        /// <summary>Waits until SQL Server has opened the set (at most timeoutMilliseconds); its configuration then holds.</summary>
        internal void GetConfiguration(int timeoutMilliseconds)
        {
            provider.GetConfiguration((uint)timeoutMilliseconds, ref info);
        }

        /// <summary>The name of device index: the set's own name for the first, name_index for the others.</summary>
        internal string GetDeviceName(int index)
        {
            return index == 0 ? setName : setName + "_" + index;
        }

        /// <summary>Opens device index of the set for device (after GetConfiguration).</summary>
        internal void OpenDevice(int index, VirtualDisks.VirtualDevice device)
        {
            string name = GetDeviceName(index);
            IClientVirtualDevice enumerator;
            provider.OpenDevice(name, out enumerator);
            device.Attach(enumerator);
        }

        /// <summary>Closes the set after its devices have ended.</summary>
        internal void Close()
        {
            if (provider != null)
            {
                provider.Close();
            }
        }

        /// <summary>Aborts the set: every device and SQL Server's side of it stop with an error.</summary>
        internal void Abort()
        {
            if (provider != null)
            {
                provider.SignalAbort();
            }
        }

        /// <summary>
        /// Releases the device set made by Create: it is aborted first, which a closed set ignores.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (provider != null)
            {
                try
                {
                    provider.SignalAbort();
                }
                catch (Exception)
                {
                }
                if (Marshal.IsComObject(provider))
                {
                    Marshal.ReleaseComObject(provider);
                }
                provider = null;
                extendedProvider = null;
            }
        }
    }
}
