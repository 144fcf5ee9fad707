/*
 * Hands a repository and backup set headers to ImportBackupSetMetadataModel and submits them,
 * reporting Executing, then Completed or Failed, through the base command state.
 */
using System;
using System.Collections.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class ImportBackupSetMetaDataCommand : Command<ImportBackupSetMetadataModel>, ICommand
    {
        public IRepositoryConnectionProvider Repository
        {
            get { return model.Repository; }
            set { model.Repository = value; }
        }

        public Collection<BackupSetHeaderWithArchive> BackupSetHeaders
        {
            // Returns the model's own BackupSetHeaders property, read on each access.
            get { return model.BackupSetHeaders; }
        }

        public void Execute()
        {
            Submit(false);
        }

        public void ExecuteAsync()
        {
            Submit(true);
        }

        /// <summary>
        /// In both modes Completed is set as soon as the model call returns; a thrown exception
        /// becomes Failed with its Message.
        /// </summary>
        private void Submit(bool async)
        {
            UpdateState(CommandStateCategory.Executing);
            try
            {
                if (async)
                {
                    model.SubmitAsync();
                }
                else
                {
                    model.Submit();
                }
            }
            catch (Exception ex)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed,
                                            ex.Message));
                return;
            }
            UpdateState(CommandStateCategory.Completed);
        }
    }
}
