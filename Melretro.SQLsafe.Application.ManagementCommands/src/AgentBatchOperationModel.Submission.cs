using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public partial class AgentBatchOperationModel
    {
        /// <summary>
        /// Sends this server's batch to its backup agent. Throws when no agent can be reached;
        /// asynchronously, the call returns once the batch is on its way and a remote error is
        /// only logged.
        /// </summary>
        private void SubmitOperations(bool isAsync)
        {
            if (!isInitialized)
            {
                InitializeAgentApi();
            }

            if (!agentAvailable)
            {
                throw new ApplicationException(string.Format(Strings.AgentUnavailable, serverName));
            }

            if (isAsync)
            {
                SubmitOperationBatchDelegate submit = new SubmitOperationBatchDelegate(agentApi.SubmitOperationBatch);
                submit.BeginInvoke(configs, SubmitOperationsCompleted, submit);
            }
            else
            {
                SubmitConfigsToAgent();
            }
        }

        private void SubmitOperationsCompleted(IAsyncResult result)
        {
            try
            {
                ((SubmitOperationBatchDelegate)result.AsyncState).EndInvoke(result);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format(Strings.BackupServiceReadyFailedWithReason, ExceptionHelper.GetAllMessages(ex)), ex);
            }
        }
    }
}
