using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BackupTasks;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Reporting {
	/// <summary>
	/// The agent's operations: submitted ones wait in the queue; the worker thread starts them
	/// while fewer than the configured number run at once (each holds a ConcurrencyToken). Statuses
	/// of finished operations are kept for statusRetention so clients can still query them.
	/// </summary>
	internal sealed partial class OperationQueue {
		private readonly object operationsLock = new object();
		private int maxConcurrentOperations = 1;
		private readonly Dictionary<Guid, DateTime> finishedAt = new Dictionary<Guid, DateTime>();

		internal static OperationQueue GetInstance() {
			return instance;
		}

		/// <summary>
		/// Puts the archive names of an operation into its configuration as it starts: macros
		/// applied, stripes and mirrors resolved, and the timestamped names of backups that delete
		/// their old archives.
		/// </summary>
		internal static void ResolveFileNames(EngineOperation operation) {
			new OperationFileNames(operation).Apply();
		}

		/// <summary>Starts the worker thread that runs queued operations.</summary>
		internal void Start(int maxConcurrent) {
			lock(syncRoot) {
				maxConcurrentOperations = Math.Max(1, maxConcurrent);
				isStopping = false;
				if(workerThread == null || !workerThread.IsAlive) {
					workerThread = ThreadSpawner.StartBackground("OperationQueue", WorkerThreadProc);
				}
			}
		}

		/// <summary>Aborts queued and running operations and stops the worker thread.</summary>
		internal void Stop() {
			List<EngineOperation> toAbort;
			lock(syncRoot) {
				isStopping = true;
				toAbort = new List<EngineOperation>(queuedOperations);
				toAbort.AddRange(activeOperations);
				Monitor.PulseAll(syncRoot);
			}
			foreach(EngineOperation op in toAbort) {
				AbortOperation(op);
			}
			if(workerThread != null) {
				workerThread.Join(TimeSpan.FromSeconds(30));
			}
		}

		/// <summary>
		/// Queues an operation. False when the queue refuses it (the service is stopping); the
		/// operation has then ended with an error.
		/// </summary>
		internal bool SubmitOperation(EngineOperation operation) {
			lock(syncRoot) {
				if(!isStopping) {
					operation.SetQueued();
					queuedOperations.Add(operation);
					Monitor.PulseAll(syncRoot);
					return true;
				}
			}
			operation.Fail("The backup service is stopping; the operation was not started.");
			return false;
		}

		/// <summary>Held by status queries across their wait, so statuses are read as one set.</summary>
		internal void AcquireOperationsLock() {
			Monitor.Enter(operationsLock);
		}

		internal void ReleaseOperationsLock() {
			if(Monitor.IsEntered(operationsLock)) {
				Monitor.Exit(operationsLock);
			}
		}

		/// <summary>Status of every queued, running and recently finished operation.</summary>
		internal List<SimpleProgressOperationStatus> GetOpStats() {
			PurgeFinishedStatuses();
			List<SimpleProgressOperationStatus> result = new List<SimpleProgressOperationStatus>();
			lock(syncRoot) {
				foreach(EngineOperation op in activeOperations) {
					result.Add(op.GetSimpleProgressStatus());
				}
				foreach(EngineOperation op in queuedOperations) {
					result.Add(op.GetSimpleProgressStatus());
				}
				result.AddRange(finishedStatuses);
			}
			return result;
		}

		/// <summary>Status of one operation, or null when the queue does not know it.</summary>
		internal SimpleProgressOperationStatus GetOpStats(Guid operationGuid) {
			EngineOperation op = FindOperation(operationGuid);
			if(op != null) {
				return op.GetSimpleProgressStatus();
			}
			lock(syncRoot) {
				return finishedStatuses.FindLast(s => s.OperationGuid == operationGuid);
			}
		}

		/// <summary>The queued or running operation with this id, or null.</summary>
		internal EngineOperation FindOperation(Guid operationGuid) {
			lock(syncRoot) {
				Predicate<EngineOperation> match = op => op.GetEngineConfig().OperationGuid == operationGuid;
				return activeOperations.Find(match) ?? queuedOperations.Find(match);
			}
		}

		/// <summary>Aborts an operation: a queued one leaves the queue at once, a running one is asked to stop.</summary>
		internal void AbortOperation(EngineOperation operation) {
			bool wasQueued;
			lock(syncRoot) {
				wasQueued = queuedOperations.Remove(operation);
			}
			Logger.InfoFormat("Aborting {0}.", operation);
			operation.Abort();
			if(wasQueued) {
				lock(syncRoot) {
					AddFinishedStatus(operation);
				}
			}
		}

		private void WorkerThreadProc() {
			lock(syncRoot) {
				while(!isStopping) {
					while(queuedOperations.Count > 0 && runningCount < maxConcurrentOperations) {
						EngineOperation op = queuedOperations[0];
						queuedOperations.RemoveAt(0);
						activeOperations.Add(op);
						runningCount++;
						ConcurrencyToken token = new ConcurrencyToken(this, 1);
						try {
							op.Start(finished => OnOperationFinished(finished, token));
						} catch(Exception e) {
							Logger.Error(e);
							op.Fail(e.Message);
						}
					}
					Monitor.Wait(syncRoot, 1000);
				}
			}
		}

		private void OnOperationFinished(EngineOperation operation, ConcurrencyToken token) {
			token.Dispose();
			lock(syncRoot) {
				if(activeOperations.Remove(operation)) {
					runningCount--;
				}
				AddFinishedStatus(operation);
				Monitor.PulseAll(syncRoot);
			}
		}

		/// <summary>Drops statuses of operations that finished more than statusRetention ago (checked once a minute).</summary>
		private void PurgeFinishedStatuses() {
			DateTime now = DateTime.Now;
			lock(lastStatusPurge.SyncRoot) {
				if(now - lastStatusPurge.Value < statusRefreshInterval) {
					return;
				}
				lastStatusPurge.Value = now;
			}
			lock(syncRoot) {
				if(finishedStatuses.Count == 0) {
					return;
				}
				finishedStatuses.RemoveAll(s => now - finishedAt[s.OperationGuid] > statusRetention);
				List<Guid> expired = new List<Guid>();
				foreach(KeyValuePair<Guid, DateTime> entry in finishedAt) {
					if(now - entry.Value > statusRetention) {
						expired.Add(entry.Key);
					}
				}
				expired.ForEach(guid => finishedAt.Remove(guid));
			}
		}

		/// <summary>The final statuses kept for queries (saved by StateControl).</summary>
		internal List<SimpleProgressOperationStatus> GetFinishedStatuses() {
			lock(syncRoot) {
				return new List<SimpleProgressOperationStatus>(finishedStatuses);
			}
		}

		/// <summary>Takes back the final statuses saved before a restart; they age from now.</summary>
		internal void RestoreFinishedStatuses(IEnumerable<SimpleProgressOperationStatus> statuses) {
			lock(syncRoot) {
				foreach(SimpleProgressOperationStatus status in statuses) {
					finishedStatuses.RemoveAll(s => s.OperationGuid == status.OperationGuid);
					finishedStatuses.Add(status);
					finishedAt[status.OperationGuid] = DateTime.Now;
				}
			}
		}

		/// <summary>Keeps the final status of an operation (caller holds syncRoot).</summary>
		private void AddFinishedStatus(EngineOperation operation) {
			SimpleProgressOperationStatus status = operation.GetSimpleProgressStatus();
			finishedStatuses.RemoveAll(s => s.OperationGuid == status.OperationGuid);
			finishedStatuses.Add(status);
			finishedAt[status.OperationGuid] = DateTime.Now;
		}

		private sealed partial class OperationFileNames {
			/// <summary>Stores the resolved names in the operation's configuration.</summary>
			internal void Apply() {
				if(backupFileName != null) {
					operationConfig.BackupFilename = backupFileName;
				}
				for(int i = 0; stripeFileNames != null && i < stripeFileNames.Length; i++) {
					operationConfig.StripedBackupFiles[i] = stripeFileNames[i];
				}
				BackupOperationConfig backupConfig = operationConfig as BackupOperationConfig;
				for(int i = 0; backupConfig != null && mirrorFileNames != null && i < mirrorFileNames.Length; i++) {
					backupConfig.MirrorBackupFiles[i] = mirrorFileNames[i];
				}
				if(tapeBackupObject != null) {
					operationConfig.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.BackupObject] = tapeBackupObject;
				}
				if(tapeDeleteObject != null) {
					operationConfig.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.DeleteBackupObject] = tapeDeleteObject;
				}
			}

			/// <summary>Full path of an archive name (relative names are taken from the service's folder).</summary>
			private static string ResolveFileName(string fileName) {
				if(string.IsNullOrEmpty(fileName) || fileName.StartsWith(@"\\")) {
					return fileName;
				}
				return Path.GetFullPath(fileName);
			}

			/// <summary>The tape object of a DiA backup: the backup object, or the delete object when none is set.</summary>
			private static string FormatTapeObjectName(string backupObject, string deleteBackupObject) {
				return string.IsNullOrEmpty(backupObject) ? deleteBackupObject : backupObject;
			}
		}

		private sealed partial class ConcurrencyToken {
			/// <summary>Gives the amount back to the queue's concurrency count, once.</summary>
			private void Dispose(bool disposing) {
				if(isDisposed) {
					return;
				}
				isDisposed = true;
				lock(queue.concurrencyCount.SyncRoot) {
					queue.concurrencyCount.Value -= amount;
				}
			}
		}
	}
}
