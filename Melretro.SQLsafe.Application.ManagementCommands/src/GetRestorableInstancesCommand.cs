/*
 * Fetches the SQL Server instances known to the repository through RestorableInstancesModel and
 * keeps them in an internal list. The two synchronous paths differ on failure: Execute(out) sets
 * Failed and rethrows, while Execute sets Failed and returns quietly. ExecuteAsync runs Execute on
 * a new thread.
 */
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    /// <summary>
    /// Encapsulates querying of SQLsafe Repository for availability and retrieval
    /// of SQL Server instances which exposes SQLsafe functionality
    /// such as restore/backup/etc
    /// </summary>
    public class GetRestorableInstancesCommand : Command<RestorableInstancesModel>, ICommand<List<RestorableInstanceInfo>>
    {
        private readonly List<RestorableInstanceInfo> instances;

        #region Properties

        public RestorableInstanceInfo[] Instances
        {
            get
            {
                // A new array on each read, so callers get a snapshot.
                return instances.ToArray();
            }
        }
        #endregion

        public GetRestorableInstancesCommand()
        {
            instances = new List<RestorableInstanceInfo>();
        }

        public GetRestorableInstancesCommand(IRepositoryConnectionProvider repository)
        {
            // The model built by the base constructor receives the repository here.
            model.Repository = repository;
            instances = new List<RestorableInstanceInfo>();

        }

        #region ICommand<List<RestorableInstanceInfo>> Members

        public void Execute(out List<RestorableInstanceInfo> instanceNames)
        {
            UpdateState(CommandStateCategory.Executing);
            // The held list is cleared so each run shows only the latest result.
            instanceNames = new List<RestorableInstanceInfo>();
            instances.Clear();
            try
            {
                instances.AddRange(model.GetRestorableInstances());
            }
            catch
            {
                UpdateState(CommandStateCategory.Failed);
                // The exception reaches the caller after the state change, so listeners see Failed
                // first.
                throw;
            }
            // Filled only on success, with a copy of the held list.
            instanceNames.AddRange(instances.ToArray());
            UpdateState(CommandStateCategory.Completed);
        }

        #endregion

        #region ICommand Members

        public void Execute()
        {
            UpdateState(CommandStateCategory.Executing);
            instances.Clear();
            try
            {
                instances.AddRange(model.GetRestorableInstances());
            }
            catch
            {
                UpdateState(CommandStateCategory.Failed);
                return;
            }
            UpdateState(CommandStateCategory.Completed);
        }

        public void ExecuteAsync()
        {
            var workerThread = new System.Threading.Thread(Execute);
            // Not marked background, so the process stays alive until the query ends.
            workerThread.Start();
        }

        #endregion
    }
}
