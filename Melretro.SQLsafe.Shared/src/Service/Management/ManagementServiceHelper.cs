/*
 * Gets .NET Remoting proxies for the objects a management server exposes (status receiver, license
 * manager and service manager) on a given host and TCP port. Overloads without a port use
 * ServicePorts.Instance.ManagementServerTcpPort. All the IsReady overloads funnel into the
 * five-argument one. That overload gets a manager proxy, asks it for its version and
 * configuration, and asks for system metrics only when that version supports them. Any exception,
 * or a null proxy, becomes a false result with every output set to null.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using System.Runtime.Remoting;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    public static class ManagementServiceHelper
    {
        #region Static / Utility
        /// <summary>
        /// Registers the client channel under the same name that UnregisterClientRemotingChannel
        /// removes, so the two literals must stay equal.
        /// </summary>
        public static void RegisterClientRemotingChannel()
        {
            RemotingHelper.RegisterClientChannel("SQLsafeManagementClient");
        }

        public static void UnregisterClientRemotingChannel()
        {
            RemotingHelper.UnregisterClientChannel("SQLsafeManagementClient");
        }

        public static IStatusReceiver GetStatusReceiverObject(String remoteServer)
        {
            return GetStatusReceiverObject(remoteServer, ServicePorts.Instance.ManagementServerTcpPort);
        }

        public static IStatusReceiver GetStatusReceiverObject(String remoteServer, int mgmtServerTcpPort)
        {
            // A null or empty host is rejected before any remoting call is attempted.
            if (String.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }
            // This proxy is addressed by the interface's full type name, while the other getters
            // use fixed URI strings.
            return RemotingHelper.GetRemotingObject<IStatusReceiver>(
                    "SQLsafeManagementServer", remoteServer, mgmtServerTcpPort, typeof(IStatusReceiver).FullName, false);
        }

        public static ILicenseManager GetLicenseManagerRemotableObject(String remoteServer, int managementServerTcpPort)
        {
            if (String.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }
            // The license manager is reached under the plain URI "LicenseManager" on the given
            // port.
            return RemotingHelper.GetRemotingObject<ILicenseManager>(
                    "SQLsafeManagementServer", remoteServer, managementServerTcpPort, "LicenseManager", false);
        }
        public static IManagementServiceManager GetManagementServiceManagerRemotableObject(String remoteServer)
        {
            // The host is checked here with ArgumentHelper and again by the overload this calls.
            ArgumentHelper.AssertNotNullOrEmpty(remoteServer, "remoteServer");
            return GetManagementServiceManagerRemotableObject(remoteServer,
                                                              ServicePorts.Instance.ManagementServerTcpPort);
        }

        public static IManagementServiceManager GetManagementServiceManagerRemotableObject(String remoteServer, int managementServerTcpPort)
        {
            if (String.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }
            // The URI is a string literal spelling a full class name, so it does not follow a
            // rename of that class the way typeof would.
            return RemotingHelper.GetRemotingObject<IManagementServiceManager>(
                    "SQLsafeManagementServer", remoteServer, managementServerTcpPort,
                    "Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager", false);
        }

        /// <summary>
        /// Reports only reachability at the default port and discards the fetched version, config
        /// and metrics.
        /// </summary>
        public static Boolean IsReady(String serverName)
        {
            return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort);
        }

        public static Boolean IsReady(String serverName, Int32 port)
        {
            Version version;
            ManagementServiceConfig config;
            ManagementServiceSystemMetrics metrics;
            return IsReady(serverName, port, out version, out config, out metrics);
        }

        public static Boolean IsReady(String serverName, out Version version, out ManagementServiceConfig config)
        {
            ManagementServiceSystemMetrics metrics;
            return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort, out version, out config, out metrics);
        }

        public static Boolean IsReady(String serverName, out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
        {
            return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort, out version, out config, out metrics);
        }

        public static Boolean IsReady(String serverName, Int32 port, out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
        {
            // Exceptions from the host check, the proxy lookup or any of the three remote calls
            // are all reported as false instead of propagating.
            try
            {
                IManagementServiceManager manager = GetManagementServiceManagerRemotableObject(serverName, port);
                if (manager != null)
                {
                    version = manager.GetVersion();
                    config = manager.GetManagementServiceConfig();
                    // Metrics are fetched only when the remote version supports
                    // ProductFeature.ServiceSystemMetrics, so an older server still returns true
                    // but with metrics null.
                    metrics = SQLsafeVersion.IsFeatureSupported(ProductFeature.ServiceSystemMetrics, version) ? manager.GetSystemMetrics() : null;
                    return true;
                }
                // A null proxy counts as not ready, and the out parameters must still be assigned
                // before returning.
                version = null;
                config = null;
                metrics = null;
                return false;
            }
            catch (Exception)
            {
                version = null;
                config = null;
                metrics = null;
                return false;
            }
        }
        #endregion Static / Utility
    }
}
