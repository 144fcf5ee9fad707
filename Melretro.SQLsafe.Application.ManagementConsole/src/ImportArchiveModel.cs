/*
 * Collects backup set headers and hands them to an ImportBackupSetMetaDataCommand that runs
 * against the current repository, either blocking or asynchronously. Headers are added through
 * BackupSetHeaders before a submit call.
 */
using System.Collections.ObjectModel;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public sealed class ImportArchiveModel
    {
        private Collection<BackupSetHeaderWithArchive> backupSetHeaders;

        public Collection<BackupSetHeaderWithArchive> BackupSetHeaders
        {
            get
            {
                // The list is created on first read, so callers can add to it without setting it
                // up.
                if (this.backupSetHeaders == null)
                {
                    this.backupSetHeaders = new Collection<BackupSetHeaderWithArchive>();
                }

                return this.backupSetHeaders;
            }
        }
        public void SubmitImport()
        {
            this.ExecuteImportCommand(false);
        }

        public void SubmitImportAsync()
        {
            this.ExecuteImportCommand(true);
        }

        /// <summary>
        /// Each call builds a new command, copies the current headers into it and points it at the
        /// repository provider from RepositoryConnectionManager. The flag only picks between
        /// Execute and ExecuteAsync.
        /// </summary>
        private void ExecuteImportCommand(bool async)
        {
            ImportBackupSetMetaDataCommand cmd = new ImportBackupSetMetaDataCommand();
            foreach (var b in this.backupSetHeaders)
            {
                cmd.BackupSetHeaders.Add(b);
            }

            cmd.Repository = RepositoryConnectionManager.RepositoryProvider;
            if (async)
            {
                cmd.ExecuteAsync();
            }
            else
            {
                cmd.Execute();
            }
        }
    }
}
