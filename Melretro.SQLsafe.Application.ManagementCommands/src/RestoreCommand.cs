/*
 * Wraps a RestoreCommandModel as a command: configs added through AddConfig are submitted by
 * Execute or ExecuteAsync, with Executing, then Completed or Failed, reported through the base
 * state.
 */
using System;

using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class RestoreCommand : Command<RestoreCommandModel>, ICommand
    {
        public RestoreCommand()
        {
            // Replaces the model the base constructor created.
            model = new RestoreCommandModel();
        }

        public void Execute()
        {
            SubmitRestores(false);
        }

        public void ExecuteAsync()
        {
            SubmitRestores(true);
        }

        public void AddConfig(OperationConfig config)
        {
            model.AddConfig(config);
        }

        /// <summary>
        /// In either mode Completed follows as soon as the model call returns, and a failure keeps
        /// only the top exception's Message.
        /// </summary>
        private void SubmitRestores(bool isAsync)
        {
            UpdateState(CommandStateCategory.Executing);
            try
            {
                if (isAsync)
                {
                    model.SubmitAsync();
                }
                else
                {
                    model.Submit();
                }
            }
            catch (Exception e)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed,e.Message));
                return;
            }

            UpdateState(CommandStateCategory.Completed);
        }
    }
}
