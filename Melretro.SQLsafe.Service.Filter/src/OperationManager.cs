using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// This class is used to manage and handle restarting operations for SQLsafe Filter.  It is built in
    /// a manner to assure that it can be used by uninstall operations and does not establish a dependency
    /// on external operations or classes.
    /// </summary>
    internal static class OperationManager
    {
        #region Instance variables

        private static readonly object syncRoot = new object();
        private static readonly Dictionary<DatabaseCookie, IRestartableOperation> operations = new Dictionary<DatabaseCookie, IRestartableOperation>();
        private static string metadataBaseLocation;
        /// <summary>
        /// Volatile because the status worker reads it without holding syncRoot.
        /// </summary>
        private static volatile bool halted;
        private static ManualResetEventSlim updateStatusWorkerEvent = new ManualResetEventSlim();
        private static Thread progressStatusThread;
        /// <summary>
        /// Counts callers between BeginQuery and EndQuery; HaltOperations waits on it before
        /// shutdown completes.
        /// </summary>
        private static Sync<int> watcherCount = new Sync<int>();

        #endregion

        #region Properties

        internal static string MetadataBaseLocation
        {
            get { return metadataBaseLocation; }
        }

        #endregion

        #region Operation registration and management

        /// <summary>
        /// Call this method to initialize service-wide variables that are needed by the OperationManager prior
        /// to use.  Currently, this just sets the root directory where the operation metadata will be stored
        /// on the file system.
        /// </summary>
        /// <param name="metadataLocation">The root directory where the operation metadata will be stored.</param>
        internal static void Initialize(string metadataLocation)
        {
            metadataBaseLocation = metadataLocation;

            // Just in case...
            if (!Directory.Exists(metadataLocation))
                Directory.CreateDirectory(metadataLocation);

            // A repeat Initialize stops the previous worker and waits for it to exit before
            // starting a new one, so only one status thread runs.
            if (progressStatusThread != null)
            {
                // Shutdown the current load status update thread.
                updateStatusWorkerEvent.Set();
                progressStatusThread.Join();
            }
            // Reset must come after the Join; otherwise the new worker would see the event still
            // set and exit at once.
            updateStatusWorkerEvent.Reset();

            // Start up a worker thread to load progress status of all our loaded operations.
            progressStatusThread = ThreadSpawner.StartBackground("StatusSender", UpdateStatusWorker);
        }

        /// <summary>
        /// Registers an operation and its at in our internal dictionary of operations.  If another operation of the
        /// same type and specification already exists, that operation will be cancelled and this operation will be registered.
        /// </summary>
        /// <param name="operation">The operation to register.</param>
        internal static void RegisterOperation(IRestartableOperation operation)
        {
            // Lock our syncRoot to prevent any modifications to our dictionary while we are
            // registering the operation...
            lock (syncRoot)
            {
                // Checked under the lock so that no operation can register after HaltOperations
                // has copied the list.
                if (halted)
                    throw new InvalidOperationException("Service is shutting down and cannot accept new operations at this time.");

                var cookie = operation.GetCookie();

                // Operations are identified based on the original source and the destination filename.  Ensure
                // that we aren't already running this operation.
                IRestartableOperation existingOperation;
                // Only one operation per cookie is kept; the newer one always replaces the older.
                if (operations.TryGetValue(cookie, out existingOperation))
                {
                    Logger.DebugFormat("{0} operation for database \"{1}\" on {2} is already under way.  That operation will now be cancelled.",
                        existingOperation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);

                    // Cancel the existing operation.
                    CancelOperation(existingOperation);
                }
                
                // Add the restartable operation to the list of currently running operations.
                Logger.DebugFormat("{0} operation for database \"{1}\" on {2} has been registered.",
                    operation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);
                operations.Add(cookie, operation);
            }
        }

        /// <summary>
        /// Used to determine if a specific operation is currently registered with the OperationManager.
        /// </summary>
        /// <param name="cookie">The cookie of the database operation to be checked.</param>
        /// <returns><c>true</c> if the operation is registered with the OperationManager, <c>false</c> if not.</returns>
        internal static bool HasOperation(DatabaseCookie cookie)
        {
            // Lock our syncRoot to prevent any modifications to our dictionary while we are
            // checking if this object is contained within it...
            lock (syncRoot)
            {
                return operations.ContainsKey(cookie);
            }
        }

        /// <summary>
        /// Gets an operation registered with the OperationManager.
        /// </summary>
        /// <param name="operationGuid">The Guid of the operation that is being requested.</param>
        /// <returns>The requested operation, or <c>null</c> if there is no such operation registered.</returns>
        internal static IRestartableOperation GetOperation(Guid operationGuid)
        {
            // Lock our syncRoot to prevent any modifications to our dictionary while we are
            // retrieving this operation...
            lock (syncRoot)
            {
                // Returns the first match, or null when no operation matches.
                return ListHelper.Find<IRestartableOperation>(operations.Values, operation => operation.IsMatch(operationGuid));
            }
        }

        /// <summary>
        /// Gets a list of all operations currently registered with the OperationManager.
        /// </summary>
        internal static List<IRestartableOperation> GetOperations()
        {
            List<IRestartableOperation> result;

            lock (syncRoot)
            {
                // A copy is returned so callers can iterate without holding the lock while
                // operations are added or removed.
                result = new List<IRestartableOperation>(operations.Values);
            }

            return result;
        }

        /// <summary>
        /// Saves the metadata file of the specified operation to disk.  Will create any parent directories
        /// necessary to create the metadata file.
        /// </summary>
        /// <param name="operation">The operation to save.</param>
        internal static void SaveOperation(IRestartableOperation operation)
        {
            // Lock our syncRoot to prevent any modifications to our dictionary while we are
            // determining the filename of the restart metadata file...
            lock (syncRoot)
            {
                // Get the fully qualified metadata filename.
                var filename = GetMetadataFilename(operation);

                // Pull out the path and create any parent directories if necessary.
                var parentDirectory = Path.GetDirectoryName(filename);
                // The metadata file lives in a subfolder per instance, which may not exist yet.
                if (!Directory.Exists(parentDirectory))
                    Directory.CreateDirectory(parentDirectory);

                // Open up the file to write our metadata to disk.
                using (var fileStream = File.Create(filename))
                {
                    // Pull the serialized bytes from the operation and write it to disk.
                    var serializedBytes = operation.Save();
                    fileStream.Write(serializedBytes, 0, serializedBytes.Length);
                    var cookie = operation.GetCookie();
                    Logger.DebugFormat("Successfully saved metadata file for database \"{0}\" on {1} to \"{2}.\"",
                        cookie.DatabaseName, cookie.InstanceName, filename);
                }
            }
        }

        /// <summary>
        /// Searches the metadata root directory and attempts to load all operation metadata files found for
        /// the operation type specified.  The operations are restarted right away and registered with the
        /// OperationManager.
        /// </summary>
        /// <typeparam name="T">The type of operation to search for.</typeparam>
        /// <remarks>
        /// Errors encountered while loading operation metadata are logged, but otherwise ignored.  Care must be
        /// taken to ensure that the metadata files are properly restored or this method will not recover the
        /// previous operations.
        /// </remarks>
        internal static void LoadOperations<T>() where T : IRestartableOperation, new()
        {
            // Lock our syncRoot to prevent any modifications to our dictionary while we are
            // loading operations into it.
            lock (syncRoot)
            {
                // Initialize a sample operation to get the operation type out of.
                var sampleOperation = new T();

                // Get the file extension we'll be searching for.
                var filenameExt = sampleOperation.RestartableOperationType.ToString();
                Logger.DebugFormat("Loading {0} operation metadata for restart.", filenameExt);

                // Search the base metadata directory for files of the
                if (!Directory.Exists(metadataBaseLocation))
                    throw new DirectoryNotFoundException(string.Format("Could not locate the metadata file location, \"{0}\".", metadataBaseLocation));

                // Enumerate all files with the given filename extension.
                foreach (FileSystemEnumerator.FileSystemItem file in GetFiles(metadataBaseLocation, "*." + filenameExt))
                {
                    // Attempt to load the metadata file and instantiate the operation within.
                    var operation = new T();
                    try
                    {
                        var bytes = File.ReadAllBytes(file.FullName);
                        // A file that fails to load or start is logged and skipped, and it stays
                        // on disk.
                        operation.Load(bytes);

                        // Try restarting the task.
                        try
                        {
                            operation.Start();
                            Logger.DebugFormat("Restarted {0} operation from metadata file {1}.", filenameExt, file.FullName);

                            // Save the operation to our internal dictionary.
                            operations.Add(operation.GetCookie(), operation);
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorFormat("Error restarting operation from metadata file \"{0}\".  Diagnostic information follows:\n{1}",
                                file.FullName, ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorFormat("Error loading operation from metadata file \"{0}\".  Diagnostic information follows:\n{1}",
                            file.FullName, ex.Message);
                    }
                }

                Logger.DebugFormat("Load of {0} operation metadata complete.", filenameExt);
            }
        }

        /// <summary>
        /// Recursively enumerates the specified directory looking for files with the requested search pattern.
        /// </summary>
        /// <param name="basePath">The parent path of the directory to search.</param>
        /// <param name="searchPattern">The file pattern to search for.</param>
        /// <returns>An IEnumerable item that enumerates file system actions.</returns>
        private static IEnumerable<FileSystemEnumerator.FileSystemItem> GetFiles(string basePath, string searchPattern)
        {
            // Iterate over the directory names to support recursion.
            foreach (var directory in FileSystemEnumerator.GetDirectoryNames(Path.Combine(basePath, "*")))
            {
                // Enumerate over all the files in the sub-folder returning each item.
                foreach (FileSystemEnumerator.FileSystemItem file in GetFiles(Path.Combine(basePath, directory), searchPattern))
                    yield return file;
            }
            foreach (FileSystemEnumerator.FileSystemItem file in FileSystemEnumerator.GetFiles(Path.Combine(basePath, searchPattern)))
                yield return file;
        }

        #endregion

        #region Unregistering and canceling operations

        /// <summary>
        /// Attempts to cancel an operation and unregister it from our list of registered operations.
        /// </summary>
        /// <param name="operation">The operation to cancel and unregister.</param>
        internal static void CancelOperation(IRestartableOperation operation)
        {
            // Lock our syncRoot to prevent any modifications to our dictionary while we are
            // cancelling and unregistering this operation...
            lock (syncRoot)
            {
                try
                {
                    var cookie = operation.GetCookie();
                    Logger.DebugFormat("Attempting to cancel operation for database \"{0}\" on {1}.", cookie.DatabaseName, cookie.InstanceName);

                    // Inform the operation that it should cancel itself...
                    operation.Cancel();
                }
                finally
                {
                    // Unregister the operation...
                    UnregisterOperation(operation);
                }
            }
        }

        /// <summary>
        /// Unregisters an operation from our list of registered operations.
        /// </summary>
        /// <param name="operation">The operation to unregister.</param>
        internal static void UnregisterOperation(IRestartableOperation operation)
        {
            IRestartableOperation existingOperation;
            var cookie = operation.GetCookie();
            // Wait up to 5 seconds at a time for the lock. Between attempts the dictionary is read
            // without the lock, and the method returns once the cookie is gone because another
            // caller has already unregistered it.
            while (!Monitor.TryEnter(syncRoot, 5000))
            {
                // Before we give up, lets check to see if the operation object is still registered.  Databases easily exceed the
                // point where we need to give up on locking, but if the operation object is no longer registered and is waiting
                // removal, we don't necessarily need to hang out waiting for it to acquire a lock on our master list.
                if (!operations.TryGetValue(cookie, out existingOperation))
                    return;
            }

            // Remove the restartable operation from the list of currently running operations...
            operations.Remove(cookie);

            // Check to see if the operation completed successfully.
            var metadataFileLocation = GetMetadataFilename(operation);
            try
            {
                // A successful operation deletes its metadata file, falling back to the ".completed"
                // name when the plain file is missing. Any other status keeps it for a restart.
                if (operation.StatusCode == OperationStatusCode.SUCCESS)
                {
                    if (!File.Exists(metadataFileLocation))
                        metadataFileLocation += ".completed";

                    if (File.Exists(metadataFileLocation))
                    {
                        File.Delete(metadataFileLocation);
                        Logger.DebugFormat("Deleted metadata file \"{0}\".", metadataFileLocation);
                    }
                }

                Logger.DebugFormat("Successfully unregistered {0} operation for database \"{1}\" on {2}.",
                    operation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);
            }
            catch (Exception ex)
            {
                // If anything went wrong trying to remove the registration file, we're still going to move forward with
                // unregistering this job because that's more important
                Logger.ErrorFormat("An error occurred while attempting to delete the metadata file \"{0}\".  {1}",
                    metadataFileLocation, ex.Message);
            }
            finally
            {
                // The operation is always disposed and the lock released, even if the delete
                // fails.
                operation.Dispose();

                Monitor.Exit(syncRoot);

                // We're terminating this operation at this moment, so let's tell the garbage collector to wrap things up
                // before spawning a new thread for the next operation.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // And we're done!
        }

        #endregion

        #region Support methods

        /// <summary>
        /// Cancels all currently running operations and unregisters all registered operations.
        /// </summary>
        internal static void HaltOperations()
        {
            // To prevent deadlocks, I'm copying out my list of operations and completing the
            // cancellation outside of a lock.
            var tempOperations = new List<IRestartableOperation>();

            // Let all of our worker threads know that it is time to halt our operations.
            lock (syncRoot)
            {
                // Set under the lock so RegisterOperation rejects new work from this point on.
                halted = true;

                // Let the worker thread know that it is time to kill itself.
                updateStatusWorkerEvent.Set();

                tempOperations.AddRange(operations.Values);
            }

            // Ask each operation to shutdown gracefully.
            foreach (var operation in tempOperations)
            {
                // Shutdown errors are logged per operation so one failure never stops the rest
                // from shutting down.
                try
                {
                    operation.Shutdown();
                }
                catch (Exception ex)
                {
                    var cookie = operation.GetCookie();
                    Logger.ErrorFormat("An error occurred while shutting down the operation for database \"{0}\" on {1}.  {2}",
                        cookie.DatabaseName, cookie.InstanceName, ex.Message);
                }
            }

            // Wait for up to 20 seconds for any Sync<T> watchers to complete their actions.  Any references
            // wrapped in Sync<T> should be relinquishing references within 5s, but the 20s period is to be
            // sure references are cleaned up in a timely manner.
            for (int i = 4; watcherCount.Value > 0 && i > 0; i--)
            {
                Logger.DebugFormat("OperationManager: Waiting for {0} callers to complete...", watcherCount);
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Gets the full path to the file that will be used to save metadata for a given operation.
        /// </summary>
        /// <param name="operation">The operation to get the metadata filename for.</param>
        /// <returns>The full path to the file that will be used to save metadata for the given operation.</returns>
        internal static string GetMetadataFilename(IRestartableOperation operation)
        {
            var cookie = operation.GetCookie();
            var instanceName = FilenameMacro.ReplaceInvalidCharacters(cookie.InstanceName);
            var uniqueName = FilenameMacro.ReplaceInvalidCharacters(cookie.GetUniqueName());
            // Yields "<base>\<instance>\<uniqueName>_<guid>.<type>". The type becomes the
            // extension that LoadOperations searches for.
            return string.Format("{0}_{1}.{2}",
                Path.Combine(Path.Combine(metadataBaseLocation, instanceName), uniqueName), operation.OperationGuid,
                operation.RestartableOperationType);
        }

        #endregion

        #region Operation watching support

        internal static void BeginQuery()
        {
            lock (watcherCount.SyncRoot)
            {
                // The lock already serializes the change; the interlocked call adds no harm.
                Interlocked.Increment(ref watcherCount.Value);
            }
        }

        internal static void EndQuery()
        {
            lock (watcherCount.SyncRoot)
            {
                Interlocked.Decrement(ref watcherCount.Value);
            }
        }

        #endregion

        #region Machinery

        /// <summary>
        /// Contains the main processing loop for the thread used to update progress status.
        /// </summary>
        private static void UpdateStatusWorker()
        {
            Logger.DebugFormat("Started status update worker thread.");
            while (!halted)
            {
                // Loop through each operation and determine if it is time to send an operation for them.
                var updateInterval = FilterServer.Instance.ServiceConfig.ProgressStatusInterval;
                try
                {
                    var operations = GetOperations();
                    foreach (var operation in operations)
                        operation.SendProgressStatus(updateInterval);
                }
                catch (Exception)
                {
                }

                // Wait for the update interval and between each iteration, but also make sure we
                // aren't being halted.
                if (updateStatusWorkerEvent.WaitOne(updateInterval * 1000))
                    break;
            }
            Logger.DebugFormat("Ended status update worker thread.");
        }

        #endregion
    }
}
