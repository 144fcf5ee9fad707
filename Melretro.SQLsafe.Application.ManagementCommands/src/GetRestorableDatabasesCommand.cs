/*
 * Fetches the restorable databases or files of one instance through RestorableDatabasesModel and
 * holds them in an internal list. Execute runs on the caller's thread, Execute(out) runs it and
 * returns a copy, and ExecuteAsync runs it on a background thread. Failures are reported only
 * through the Failed state.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Encapsulates querying of SQLsafe Repository for availability and retrieval
    /// of restorable databases or files for a given SQL Server instance.
    /// </summary>
    public class GetRestorableDatabasesCommand : Command<RestorableDatabasesModel>, ICommand<RestorableDatabaseInfo[]>
    {
        private int instanceId;
        private readonly List<RestorableDatabaseInfo> databases;
        /// <summary>
        /// Readonly and set only by the three-argument constructor; the parameterless one leaves it
        /// at the enum's default value.
        /// </summary>
        private readonly RestoreType restoreType;

        #region Properties

        public int InstanceId
        {
            get { return instanceId; }
            set { instanceId = value; }
        }

        public RestorableDatabaseInfo[] Databases
        {
            get
            {
                return databases.ToArray();
            }
        }

        #endregion

        #region Constructors & Destructors

        public GetRestorableDatabasesCommand()
        {
            databases = new List<RestorableDatabaseInfo>();
        }

        public GetRestorableDatabasesCommand(IRepositoryConnectionProvider repository, int instanceId, RestoreType restoreType)
        {
            model.Repository = repository;
            this.instanceId = instanceId;
            this.restoreType = restoreType;
            databases = new List<RestorableDatabaseInfo>();
        }
        #endregion
        #region ICommand<RestorableDatabaseInfo[]> Members

        public void Execute(out RestorableDatabaseInfo[] databases)
        {
            Execute();
            // Read after Execute returns, so a failure yields whatever the list holds rather than
            // an exception.
            databases = Databases;
        }

        #endregion

        #region ICommand Members

        public void Execute()
        {
            UpdateState(CommandStateCategory.Executing);
            // Cleared first so no databases from an earlier run remain.
            databases.Clear();
            try
            {
                databases.AddRange(model.GetRestorableDatabases(instanceId, restoreType));
            }
            catch (Exception e)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed,ExceptionHelper.GetAllMessages(e)));
                return;
            }

            UpdateState(CommandStateCategory.Completed);
        }

        public void ExecuteAsync()
        {
            // Background thread; the result is read through Databases once StateChanged reports
            // Completed.
            var worker = new System.Threading.Thread(Execute) {IsBackground = true};
            worker.Start();
        }

        #endregion

       
    }
}
