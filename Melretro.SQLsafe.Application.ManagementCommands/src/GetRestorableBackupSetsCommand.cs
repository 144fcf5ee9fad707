/*
 * Asks RestorableBackupsetsModel for the backup sets of one database or file that can be restored
 * from a given time, and keeps them sorted in an internal list. DatabaseId, From and RestoreType
 * are read when the worker runs, so they have to be set beforehand. Execute and Execute(out) run
 * the worker on the caller's thread, ExecuteAsync on a background thread.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Encapsulates querying SQLsafe Repository for restorable backup sets
    /// for a database.
    /// </summary>

    public class GetRestorableBackupSetsCommand : Command<RestorableBackupsetsModel>, ICommand<RestorableDatabaseBackupsetInfo[]>
    {
        private int databaseId;
        /// <summary>
        /// Left unset, it reaches the model as DateTime.MinValue.
        /// </summary>
        private DateTime from;
        private readonly List<RestorableDatabaseBackupsetInfo> backupSets;
        private RestoreType restoreType;

        #region Properties

        public int DatabaseId
        {
            get { return databaseId; }
            set { databaseId = value; }
        }

        public DateTime From
        {
            get { return from; }
            set { from = value; }
        }

        /// <summary>
        /// Determines whether to search based on DB ID or file ID
        /// </summary>
        public RestoreType RestoreType
        {
            get { return restoreType; }
            set { restoreType = value; }
        }

        public RestorableDatabaseBackupsetInfo[] Backupsets
        {
            get
            {
                return backupSets.ToArray();
            }
            set
            {
                backupSets.Clear();
                // Replaces the held sets with the given ones; a null value makes AddRange throw.
                backupSets.AddRange(value);
            }
        }

        #endregion

        #region Constructors & Destructors

        public GetRestorableBackupSetsCommand()
        {
            backupSets = new List<RestorableDatabaseBackupsetInfo>();
            // Database is the default search mode in both constructors.
            restoreType = RestoreType.Database;
        }

        public GetRestorableBackupSetsCommand(IRepositoryConnectionProvider repository)
        {
            model.Repository = repository;
            restoreType = RestoreType.Database;
            backupSets = new List<RestorableDatabaseBackupsetInfo>();
        }
        #endregion

        #region ICommand<RestorableDatabaseBackupsetInfo[]> Members

        public void Execute(out RestorableDatabaseBackupsetInfo[] t)
        {
            GetRestorableDatabaseBackupsetsWorker();
            // Copied after the worker finishes; after a failure the array holds whatever the list
            // held at that point.
            t = backupSets.ToArray();
        }
        #endregion

        #region ICommand Members

        public void Execute()
        {
            GetRestorableDatabaseBackupsetsWorker();
        }

        public void ExecuteAsync()
        {
            // A second ExecuteAsync while a run is in progress returns without starting another
            // worker.
            if (State.Category == CommandStateCategory.Executing)
            {

                return;
            }
            var worker = new System.Threading.Thread(GetRestorableDatabaseBackupsetsWorker) {IsBackground = true};
            worker.Start();
        }
        #endregion

        private void GetRestorableDatabaseBackupsetsWorker()
        {
            UpdateState(CommandStateCategory.Executing);
            backupSets.Clear();
            try
            {
                backupSets.AddRange(model.GetRestorableBackupsets(databaseId, restoreType, from));

                if (restoreType == RestoreType.Database)
                {
                    // Ascending by set ID: sets with IDs 7, 3 and 5 end up as 3, 5, 7.
                    backupSets.Sort((x, y) => x.BackupSetId - y.BackupSetId);
                }
                else if (restoreType == RestoreType.File)
                {
                    // Sorted by the ID of each set's first file, so in File mode every returned
                    // set needs at least one file; any other mode keeps the model's order.
                    backupSets.Sort((x, y) => x.Files[0].ID - y.Files[0].ID);
                }

                
            }
            catch (Exception e)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed,ExceptionHelper.GetAllMessages(e)));
                return;
            }

            UpdateState(CommandStateCategory.Completed);
        }
    }
}
