/*
 * Saves finished operation statuses to a file and reads them back. Start opens a FileStateStore at
 * path, restores any saved list into OperationQueue, then starts a background thread. That thread
 * saves every SaveInterval until stopEvent is set, saves once more, and disposes the store. Stop
 * signals the thread and joins it, so the final save has finished before Stop returns. Save takes
 * saveLock, then stateLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Reporting;

namespace BackupTasks
{
    /// <summary>
    /// Keeps the statuses of finished operations across restarts of the agent: they are read
    /// back at start and saved every SaveInterval and at stop, so clients can still query an
    /// operation that ended before a restart.
    /// </summary>
    internal sealed partial class StateControl
    {
        private static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(1);

        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread stateThread;

        internal void Start(string path)
        {
            lock (this.stateLock)
            {
                this.stateStore = new Devices.FileStateStore(path);
                // With as, a result of any other type or a null result gives null, so nothing is
                // restored and no error is raised.
                List<SimpleProgressOperationStatus> saved = this.stateStore.Load() as List<SimpleProgressOperationStatus>;
                if (saved != null)
                {
                    OperationQueue.GetInstance().RestoreFinishedStatuses(saved);
                }
            }
            this.stopEvent.Reset();
            this.SetRunning();
            this.stateThread = ThreadSpawner.StartBackground("State", this.StateThread);
        }

        public override void Stop()
        {
            base.Stop();
            this.stopEvent.Set();
            // Null when Start never ran, so there is no thread to join.
            if (this.stateThread != null)
            {
                this.stateThread.Join();
            }
        }

        private void StateThread()
        {
            try
            {
                // WaitOne returns true once Stop sets the event, which ends the loop; the save
                // after the loop records any statuses that finished after the last timed save.
                while (!this.stopEvent.WaitOne(SaveInterval))
                {
                    this.Save();
                }
                this.Save();
            }
            finally
            {
                // Clears the store under stateLock, so a Save running at the same time finds null
                // and skips the write.
                lock (this.stateLock)
                {
                    if (this.stateStore != null)
                    {
                        this.stateStore.Dispose();
                        this.stateStore = null;
                    }
                }
                this.SetStopped();
            }
        }

        private void Save()
        {
            lock (this.saveLock)
            {
                // Errors are logged and swallowed, so one failed save does not end the thread or
                // stop later saves.
                try
                {
                    lock (this.stateLock)
                    {
                        if (this.stateStore != null)
                        {
                            this.stateStore.Save(OperationQueue.GetInstance().GetFinishedStatuses());
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }
    }
}
