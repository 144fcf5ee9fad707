/*
 * Plain holder for one restorable SQL Server instance: its server name, instance name and numeric
 * id.
 */
using System;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class RestorableInstanceInfo
    {
        private string serverName;
        private string instanceName;
        private int instanceId;

        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        public string InstanceName
        {
            get { return instanceName; }
            set { instanceName = value; }
        }

        public int InstanceId
        {
            get { return instanceId; }
            set { instanceId = value; }
        }

        /// <summary>
        /// An unset instance has empty names and id -1.
        /// </summary>
        public RestorableInstanceInfo()
        {
            this.serverName = String.Empty;
            this.instanceName = String.Empty;
            this.instanceId = -1;
        }

        public RestorableInstanceInfo(string serverName, string instanceName, int instanceId)
        {
            this.serverName = serverName;
            this.instanceName = instanceName;
            this.instanceId = instanceId;
        }
    }
}
