using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class RestoreCommandModel : AgentCommandModel
    {
        /// <summary>
        /// Submit operation
        /// </summary>
        public void Submit()
        {
            SubmitRestores(false);
        }

        /// <summary>
        /// Submit operation asynchronously
        /// </summary>
        public void SubmitAsync()
        {
            SubmitRestores(true);
        }

        /// <summary>
        /// Each batch is submitted independently. A failure is logged and the loop moves on, so one
        /// agent's error does not stop the others; the last failure is then thrown to the caller.
        /// </summary>
        private void SubmitRestores(bool isAsync)
        {
            Exception failure = null;
            foreach (KeyValuePair<string, AgentBatchOperationModel> kvp in operations)
            {
                try
                {
                    if (isAsync)
                    {
                        kvp.Value.SubmitOperationBatchAsync();
                    }
                    else
                    {
                        kvp.Value.SubmitOperationBatch();
                    }
                }
                catch (Exception ex)
                {
                    CommandModel.LogError(String.Format(Strings.RestoreCommandExecuteFailedWithReason,
                        ExceptionHelper.GetAllMessages(ex)));
                    failure = ex;
                }
            }
            if (failure != null)
                throw failure;
        }
    }
}
