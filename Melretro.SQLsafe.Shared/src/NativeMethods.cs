using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Calls into Windows libraries that the SQLsafe programs share.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("clusapi.dll", EntryPoint = "GetNodeClusterState", CharSet = CharSet.Unicode)]
        private static extern uint GetNodeClusterState(string nodeName, out uint clusterState);

        /// <summary>
        /// Gets the clustering state of this machine; a machine without the cluster service (or
        /// not running Windows) is NotInstalled.
        /// </summary>
        public static ClusterState GetNodeClusterState()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return ClusterState.NotInstalled;
            }
            try
            {
                uint state;
                if (GetNodeClusterState(null, out state) == 0)
                {
                    return (ClusterState)state;
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            return ClusterState.NotInstalled;
        }
    }
}
