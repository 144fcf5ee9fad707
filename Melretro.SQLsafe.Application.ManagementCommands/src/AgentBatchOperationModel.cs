/*
 * Holds a target server name and a list of operation configs, and connects to the backup agent on
 * that server over remoting so the whole list can be handed over in one call. InitializeAgentApi
 * has to leave agentApi set before SubmitConfigsToAgent can send anything, and both public submit
 * methods go through SubmitOperations with a flag choosing synchronous or asynchronous submission.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public partial class AgentBatchOperationModel
    {
        /// <summary>
        /// Remote proxy, null until InitializeAgentApi obtains it.
        /// </summary>
        private IBackupRemotable agentApi;
        private bool isInitialized;

        private string serverName;
        private bool agentAvailable;
        /// <summary>
        /// Exposed through OperationConfigs, so callers fill this same list before submitting.
        /// </summary>
        private readonly List<OperationConfig> configs;

        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        public bool AgentAvailable
        {
            get { return agentAvailable; }
        }

        public List<OperationConfig> OperationConfigs
        {
            get { return configs; }
        }
        public AgentBatchOperationModel()
        {
            configs = new List<OperationConfig>();
        }

        public AgentBatchOperationModel(string serverName)
        {
            ServerName = serverName;
            configs = new List<OperationConfig>();
        }

        public void SubmitOperationBatch()
        {
            SubmitOperations(false);
        }

        public void SubmitOperationBatchAsync()
        {
            SubmitOperations(true);
        }

        private void InitializeAgentApi()
        {
            // After the parameterless constructor with no ServerName set, the name is null and the
            // agent is marked unavailable without any remoting call.
            if (string.IsNullOrEmpty(serverName))
            {
                agentAvailable = false;
                return;
            }
            RemotingHelper.TurnOffCustomErrors();
            // The client channel is registered before the proxy is requested on the server's
            // backup TCP port.
            BackupServiceHelper.RegisterClientRemotingChannel();
            agentApi = BackupServiceHelper.GetBackupRemotableObject(serverName,
                                                                    ServicePorts.Instance.BackupServerTcpPort);
            // A null proxy leaves both flags false.
            agentAvailable = (agentApi != null);
            isInitialized = agentAvailable;
        }

        private delegate void SubmitOperationBatchDelegate(List<OperationConfig> operationConfigs);
        private void SubmitConfigsToAgent()
        {
            // Needs a non-null agentApi, so InitializeAgentApi must have reached the agent first.
            agentApi.SubmitOperationBatch(configs);
        }
    }
}
