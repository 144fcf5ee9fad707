/*
 * Wraps a BackupCommandModel as a command: configs are collected through AddConfig, then Execute
 * or ExecuteAsync submits them and reports Executing, then Completed or Failed, through the base
 * state events.
 */
using System;

using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class BackupCommand : Command<BackupCommandModel>, ICommand
    {
        public BackupCommand()
        {
            // Replaces the model the base constructor already created.
            model = new BackupCommandModel();
        }
       
        public void Execute()
        {
            SubmitBackups(false);
        }

        public void ExecuteAsync()
        {
            SubmitBackups(true);
        }

        public void AddConfig(BackupOperationConfig config)
        {
            model.AddConfig(config);
        }

        /// <summary>
        /// Completed is set as soon as the model call returns, and only the top exception's Message
        /// goes into the Failed state.
        /// </summary>
        private void SubmitBackups(bool isAsync)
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
                UpdateState(new CommandState(CommandStateCategory.Failed, e.Message));
                return;
            }

            UpdateState(CommandStateCategory.Completed);
        }
    }
}
