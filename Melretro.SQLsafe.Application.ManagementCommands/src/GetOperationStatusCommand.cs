/*
 * Fetches server status items through OperationStatusModel using the current Filter, and keeps the
 * latest result in an internal list. Execute(out) also returns the model's list to the caller,
 * Execute fills only the internal list, and ExecuteAsync runs Execute on a background thread.
 * Repository is passed straight through to the model.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class GetOperationStatusCommand : Command<OperationStatusModel>, ICommand<IList<ServerStatusItem>>
    {
        private object statusObject;
        private readonly List<ServerStatusItem> statusItems;
        private ServerStatusFilter filter;

        public object StatusObject
        {
            get { return statusObject; }
            set { statusObject = value; }
        }

        public ServerStatusItem[] StatusItems
        {
            get
            {
                // Returns a new array on each read, so callers get a snapshot of the held list.
                return statusItems.ToArray();
            }
        }

        public ServerStatusFilter Filter
        {
            get { return filter; }
            set { filter = value; }
        }

        public IRepositoryConnectionProvider Repository
        {
            get { return model.Repository; }
            set { model.Repository = value; }
        }

        public GetOperationStatusCommand()
        {
            statusItems = new List<ServerStatusItem>();
            // A default filter, so a run without setting Filter still passes a non-null filter to
            // the model.
            filter = new ServerStatusFilter();
        }

        public GetOperationStatusCommand(IRepositoryConnectionProvider repository)
        {
            // The base constructor has already created the model, so the repository can be
            // assigned here.
            model.Repository = repository;
            statusItems = new List<ServerStatusItem>();
            filter = new ServerStatusFilter();
        }

        #region ICommand<IList<ServerStatusItem>> Members

        public void Execute(out IList<ServerStatusItem> t)
        {
            UpdateState(CommandStateCategory.Executing);
            // Cleared first so a failed run leaves no items from an earlier run.
            statusItems.Clear();
            try
            {
                t = model.GetStatus(filter);
            }
            catch (Exception e)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed,
                                             e.Message));
                // On failure the caller gets an empty array, and Failed stays the final state.
                t = new ServerStatusItem[0] ;
                return;
            }
            // The internal list gets the same items the caller received in t.
            statusItems.AddRange(t);
            UpdateState(CommandStateCategory.Completed);
        }

        #endregion

        #region ICommand Members

        public void Execute()
        {
            UpdateState(CommandStateCategory.Executing);
            statusItems.Clear();
            try
            {
                statusItems.AddRange(model.GetStatus(filter));
            }
            catch (Exception e)
            {
                UpdateState(new CommandState(CommandStateCategory.Failed,
                                             e.Message));
                statusItems.AddRange(new ServerStatusItem[0]);
                return;
            }

            UpdateState(CommandStateCategory.Completed);
        }

        public void ExecuteAsync()
        {
            // Background thread, so it does not keep the process alive; completion is seen through
            // StateChanged and the result through StatusItems.
            var backupThread = new System.Threading.Thread(Execute);
            backupThread.IsBackground = true;
            backupThread.Start();
        }

        #endregion
    }
}
