using System;
using System.Threading;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Logger = Melretro.SQLsafe.Shared.Logger;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
  /// <summary>
  /// Worker class that uses a thread to perform the same function repeatedly while allowing the calling code to transmit a
  /// variable.  Prevents simultaneous work and debounces by default.
  /// </summary>
  public sealed class ReentrantWorker<TState>
  {
    private readonly string                           name;
    private readonly Action<TState>                   workerAction;
    private readonly TimeSpan                         seperation;
    private readonly Sync<Thread>                     worker = new Sync<Thread>();
    private readonly ReentrantState<TState> workerState = new ReentrantState<TState>();

    public ReentrantWorker(string name, TimeSpan seperation, Action<TState> action)
    {
      this.name         = name;
      this.seperation   = seperation;
      this.workerAction = action;
    }

    private void Initialize()
    {
      lock (worker.SyncRoot)
      {
        if (worker.Value != null)
        {
          return; // Already initialized
        }

        object startSync = new object();
        lock (startSync)
        {
          // The new thread blocks on workerState.SyncRoot and then on startSync, which this thread
          // still holds, so it can only signal once the Monitor.Wait below has released startSync.
          worker.Value = ThreadSpawner.StartBackground(name, () =>
          {
            lock (workerState.SyncRoot)
            {
              while (true)
              {
                // Signal that we're ready to perform work
                lock (startSync)
                {
                  Monitor.Pulse(startSync);
                }

                // Do work while there's at least one request
                while (workerState.Requests > 0)
                {
                  var request = workerState.State;
                  // Every queued request is served by one run using the latest State, so a burst
                  // of DoWork calls collapses into a single call.
                  workerState.Requests = 0;

                  // The lock is released while the action runs so DoWork can record new requests
                  // instead of blocking.
                  Monitor.Exit(workerState.SyncRoot);
                  try
                  {
                    // Execute action
                    workerAction(request);

                    // Check if another request was made and execute action again with updated state if so
                    bool secondRequest = false;
                    lock (workerState.SyncRoot)
                    {
                      secondRequest = workerState.Requests > 0;
                      workerState.Requests = 0;
                      request = workerState.State;
                    }
                    // The pause comes only after a back-to-back second run, limiting repeat bursts
                    // to two runs per separation period.
                    if (secondRequest)
                    {
                      workerAction(request);

                      Logger.DebugFormat("Not doing again for {0} seconds...", seperation.TotalSeconds);
                      Thread.Sleep(seperation);
                    }
                  }
                  catch (Exception exc)
                  {
                    // An exception is logged and swallowed so the thread stays alive for later
                    // requests.
                    Logger.DebugFormat("Exception caught while executing {0}.  Message: {1}", workerAction.Method.Name, ExceptionHelper.GetAllMessages(exc));
                  }
                  finally
                  {
                    // The lock is retaken before Requests is checked again and before Monitor.Wait,
                    // which must be called while holding it; also when the thread is aborted (Mono
                    // aborts background threads at exit), so the enclosing lock releases what it holds.
                    Monitor.Enter(workerState.SyncRoot);
                  }
                }
                // Nothing to do, wait for more work to show up
                Monitor.Wait(workerState.SyncRoot);
              }
            }
          });

          // Wait until the worker goes back to sleep
          Monitor.Wait(startSync);
        }
      }
    }

    /// <summary>
    /// Accepts the request to do work, along with the state object to pass the worker.
    /// </summary>
    /// <param name="state">The state object to pass to the worker.</param>
    public void DoWork(TState state)
    {
      // Lazy load the thread
      Initialize();

      // If this thread already holds SyncRoot, it is neither re-entered nor released here, so the
      // caller's ownership is left as found.
      bool isLocked = Monitor.IsEntered(workerState.SyncRoot);
      if (!isLocked)
      {
        Monitor.Enter(workerState.SyncRoot);
      }
      try
      {
        workerState.State = state;
        workerState.Requests++;
        // This wakes the worker if it is waiting; if it is busy, the raised count makes it run
        // again.
        Monitor.Pulse(workerState.SyncRoot);
      }
      finally
      {
        if (!isLocked)
        {
          Monitor.Exit(workerState.SyncRoot);
        }
      }
    }

    /// <summary>
    /// Contains all the state information needed by the worker thread in order to perform requests.
    /// </summary>
    private sealed class ReentrantState<T>
    {
      public readonly object SyncRoot = new object();
      public          T      State    = default(T);
      /// <summary>
      /// This counts pending requests, not work items; it is reset to zero whenever a run takes the
      /// state.
      /// </summary>
      public volatile uint   Requests;
    }
  }
}
