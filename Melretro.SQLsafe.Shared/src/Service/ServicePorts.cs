/*
 * Supplies the backup and management server TCP ports from a single shared instance, reading them
 * from RegistrySettings once and falling back to the SharedConstants defaults if reading fails.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Management;


namespace Melretro.SQLsafe.Shared.Service
{
    public sealed class ServicePorts
    {
        private const int DEFAULT_BACKUP_PORT = SharedConstants.BackupServerTcpPortDefault;
        private const int DEFAULT_MANAGEMENT_PORT = SharedConstants.ManagementServerTcpPortDefault;

        /// <summary>
        /// Built once during type initialization, so registry changes made later are not seen by
        /// this process.
        /// </summary>
        private static readonly ServicePorts instance = new ServicePorts();

        private int backupPort;
        private int managementPort;

        private ServicePorts()
        {
            backupPort = DEFAULT_BACKUP_PORT;
            managementPort = DEFAULT_MANAGEMENT_PORT;

            try
            {
                backupPort = RegistrySettings.BackupServiceTcpPort;
                managementPort = RegistrySettings.ManagementServerTcpPort;                
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Both ports are reset, so if the backup port read succeeded but the management
                // read threw, the backup value is discarded too.
                backupPort = DEFAULT_BACKUP_PORT;
                managementPort = DEFAULT_MANAGEMENT_PORT;
            }
        }

        public static ServicePorts Instance
        {
            get { return instance; }
        }

        public int BackupServerTcpPort
        {
            get { return backupPort; }
        }

        public int ManagementServerTcpPort
        {
            get { return managementPort; }
        }
    }
}
