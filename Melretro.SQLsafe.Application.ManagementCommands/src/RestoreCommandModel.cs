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
        /// agent's error does not stop the others, and the caller is never told.
        /// </summary>
        private void SubmitRestores(bool isAsync)
        {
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
                }
            }
        }
    }
}
