/*
 * Cancels a set of operations on a server by passing their GUIDs to a CancelOperationModel, either
 * on the caller's thread or on a new thread. OperationGuids must be set before running, and
 * ServerName also pushes the name into the model.
 */
using System;
using System.Threading;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class CancelOperationCommand : Command<CancelOperationModel>, ICommand
    {
        private Guid[] operationGuids;
        private string serverName;

        public Guid[] OperationGuids
        {
            get { return operationGuids; }
            set { operationGuids = value; }
        }

        public string ServerName
        {
            get { return serverName; }
            set
            {
                serverName = value;
                // Keeps the model's server name in step with the command's.
                model.Servername = value;
            }
        }

        public CancelOperationCommand()
        {

        }

        public CancelOperationCommand(string serverName)
        {
            // Only the model gets the name here, so the ServerName property still reads null until
            // it is assigned.
            model = new CancelOperationModel(serverName);
        }

        public void Execute()
        {
            UpdateState(CommandStateCategory.Executing);
            try
            {
                model.CancelOperations(operationGuids);
            }
            catch
            {
                // Returning here keeps Failed as the final state for anyone who only reads
                // State afterwards.
                UpdateState(CommandStateCategory.Failed);
                return;
            }
            UpdateState(CommandStateCategory.Completed);
        }

        public void ExecuteAsync()
        {

            // An empty array returns at once: no thread starts and the state does not change.
            if (operationGuids.Length == 0)
            {
                return;
            }

            // Threads are foreground by default, so the process waits for the cancel call to
            // finish.
            var workerThread = new Thread(DoWork);
            workerThread.Start();
        }

        /// <summary>
        /// Same steps as Execute, run on the worker thread; the exception itself is dropped and
        /// only Failed is reported.
        /// </summary>
        private void DoWork()
        {
            UpdateState(CommandStateCategory.Executing);
            try
            {
                model.CancelOperations(operationGuids);
            }
            catch
            {
                UpdateState(CommandStateCategory.Failed);
                return;
            }
            UpdateState(CommandStateCategory.Completed);
        }
    }
}
