using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using CompressionFilters;
using DecompressionFilters;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using VirtualDisks;

namespace BackupTasks {
	/// <summary>
	/// The life of an operation: queued, started on its own thread by the operation queue, run
	/// (RunOperation of the kind), ended with a status code and message; then CompletionEvent is
	/// set. An abort request stops a queued operation at once and a running one at its next check.
	/// </summary>
	internal abstract partial class EngineOperation {
		private int progressPercent;
		private Action<EngineOperation> finishedCallback;

		internal Melretro.SQLsafe.Shared.Service.EngineOperationConfig EngineOperationConfig {
			get { return EngineConfig; }
		}

		internal Melretro.SQLsafe.Shared.Service.EngineOperationConfig GetEngineConfig() {
			return EngineConfig;
		}

		internal Melretro.SQLsafe.Shared.Service.Backup.OperationConfig GetOperationConfig() {
			return OperationConfig;
		}

		/// <summary>Messages collected for the operation's result (failed mirrors and the like).</summary>
		internal List<string> GetErrorMessages() {
			return Messages;
		}

		/// <summary>The engine config the first status records of the operation are built from.</summary>
		internal Melretro.SQLsafe.Shared.Service.EngineOperationConfig GetImmediateStatus() {
			return EngineConfig;
		}

		internal SimpleProgressOperationStatus GetSimpleProgressStatus() {
			SimpleProgressOperationStatus status = new SimpleProgressOperationStatus(EngineConfig.OperationGuid);
			lock(syncRoot) {
				status.StatusCode = StatusCode;
				status.Progress = progressPercent;
				status.ResultText = StatusMessage;
			}
			return status;
		}

		public bool HasFailed() {
			return HasErrors;
		}

		/// <summary>The number of virtual devices the operation's data runs through.</summary>
		internal int GetDeviceNumber() {
			return EngineConfig.NumberOfVirtualDevices;
		}

		/// <summary>The archive is written in blocks of the cache size.</summary>
		internal PassthroughFilters.SectorGeometry GetGeometry() {
			return new PassthroughFilters.SectorGeometry(CacheSize);
		}

		/// <summary>
		/// Counts a block's sizes (in KB; bytesWritten and bytesRead hold the totals) and sets the
		/// progress from the database size; a progress status goes out every ProgressStatusInterval
		/// seconds.
		/// </summary>
		internal void ReportProgress(int compressedKB, int uncompressedKB) {
			long compressed, uncompressed;
			lock(chunkSyncRoot) {
				compressed = bytesWritten += compressedKB;
				uncompressed = bytesRead += uncompressedKB;
			}
			bool send = false;
			lock(progressSyncRoot) {
				if(EngineConfig.DatabaseSizeKB > 0) {
					lock(syncRoot) {
						progressPercent = (int)Math.Min(99L, uncompressed * 100 / EngineConfig.DatabaseSizeKB);
					}
				}
				DateTime now = DateTime.Now;
				if(now - lastProgressTime >= TimeSpan.FromSeconds(EngineConfig.ServiceConfig.ProgressStatusInterval)) {
					lastProgressTime = now;
					send = OperationConfig.SendStatus;
				}
			}
			if(send) {
				ProgressOperationStatus status = (ProgressOperationStatus)OperationStatusFactory.Create(OperationStatusType.Progress, EngineConfig);
				status.CompressedKB = compressed;
				status.UncompressedKB = uncompressed;
				StatusManager.EnqueueStatus(status);
			}
		}

		/// <summary>KB written to the archive so far (after compression) and KB read from SQL Server.</summary>
		internal void GetProcessedKB(out long compressedKB, out long uncompressedKB) {
			lock(chunkSyncRoot) {
				compressedKB = bytesWritten;
				uncompressedKB = bytesRead;
			}
		}

		/// <summary>Marks the operation queued (its status until a thread runs it).</summary>
		internal void SetQueued() {
			lock(syncRoot) {
				StatusCode = OperationStatusCode.OperationQueued;
				StatusMessage = "Operation queued.";
			}
		}

		/// <summary>Runs the operation on its own thread; callback runs when it has ended.</summary>
		internal void Start(Action<EngineOperation> callback) {
			lock(syncRoot) {
				if(IsStarted) {
					throw new InvalidOperationException("The operation has already been started.");
				}
				IsStarted = true;
				finishedCallback = callback;
			}
			WorkerThread = ThreadSpawner.StartBackground(GetOperationType(), Run);
		}

		/// <summary>
		/// Asks the operation to stop. A queued operation ends at once as aborted; a running one
		/// stops at its next check of IsStopRequested.
		/// </summary>
		internal void Abort() {
			bool endNow;
			lock(syncRoot) {
				IsStopRequested = true;
				IsAborted = true;
				lock(cancelRequested.SyncRoot) {
					cancelRequested.Value = true;
				}
				endNow = !IsStarted && !finished;
				if(endNow) {
					IsStarted = true;
				}
			}
			if(endNow) {
				Finish(OperationStatusCode.OperationAborted, "Operation aborted.");
			}
		}

		/// <summary>Ends an operation that will not run (the queue refused it).</summary>
		internal void Fail(string message) {
			lock(syncRoot) {
				IsStarted = true;
			}
			HasErrors = true;
			Finish(OperationStatusCode.OperationErrored, message);
		}

		internal bool IsStopped() {
			return IsStopRequested;
		}

		private void Run() {
			lock(syncRoot) {
				IsRunning = true;
				StartedAt = DateTime.Now;
				EngineConfig.StartTime = StartedAt;
				StatusCode = OperationStatusCode.OperationRunning;
				StatusMessage = "Operation running.";
			}
			Logger.InfoFormat("Starting {0}.", this);
			if(OperationConfig.SendStatus) {
				StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.Start, EngineConfig));
			}
			OperationStatusCode endCode;
			string endMessage;
			try {
				SqlSafeLicenseToken token;
				if(!LicenseTokenCache.GetInstance().GetLicense(OperationConfig.CompleteServerInstanceName, true, out token)) {
					throw new SQLsafeException(string.Format("No valid license is installed for {0}.", OperationConfig.CompleteServerInstanceName));
				}
				License = token;
				if(IsStopRequested) {
					throw new OperationCanceledException();
				}
				RunOperation();
				IsSuccess = !HasErrors && !IsStopRequested;
				endCode = IsStopRequested ? OperationStatusCode.OperationAborted : OperationStatusCode.SUCCESS;
				endMessage = IsStopRequested ? "Operation aborted." : "Operation completed successfully.";
			} catch(Exception e) {
				Error = e;
				HasErrors = true;
				if(IsStopRequested) {
					endCode = OperationStatusCode.OperationAborted;
					endMessage = "Operation aborted.";
				} else {
					endCode = OperationStatusCode.OperationErrored;
					endMessage = e.Message;
					Logger.Error(string.Format("{0} failed.", this), e);
				}
			}
			Finish(endCode, endMessage);
		}

		/// <summary>Records the end, sends the end status, sets CompletionEvent and tells the queue.</summary>
		private void Finish(OperationStatusCode code, string message) {
			Action<EngineOperation> callback;
			lock(syncRoot) {
				if(finished) {
					return;
				}
				StatusCode = code;
				StatusMessage = message;
				EndedAt = DateTime.Now;
				EngineConfig.EndTime = EndedAt;
				IsRunning = false;
				IsCompleted = true;
				finished = true;
				if(code == OperationStatusCode.SUCCESS) {
					progressPercent = 100;
				}
				callback = finishedCallback;
			}
			Logger.InfoFormat("{0} ended: {1} {2}", this, code, message);
			if(OperationConfig.SendStatus) {
				try {
					EndOperationStatus end = (EndOperationStatus)OperationStatusFactory.Create(OperationStatusType.End, EngineConfig);
					end.StatusCode = code;
					end.ResultText = message;
					StatusManager.EnqueueStatus(end);
				} catch(Exception e) {
					Logger.Error(e);
				}
			}
			CompletionEvent.Set();
			if(callback != null) {
				callback(this);
			}
		}

		public PassthroughFilters.BackupEngine[] GetEngines() {
			return Filters;
		}

		public Exception GetEngineException(int device) {
			return Filters[device].GetException();
		}

		public bool HasEngineStopped(int device) {
			return GetEngineException(device) != null;
		}

		public int GetMaxOutputBufferSize() {
			return Context.GetMaxOutputBufferSize();
		}

		internal Devices.OperationContext GetOperationContext() {
			return Context;
		}

		/// <summary>The operation's SQL login when it names one, else the agent's own.</summary>
		protected SqlServerConnectionInfo GetConnectionInfo() {
			if(OperationConfig.SecurityModel == SecurityModel.User && !string.IsNullOrEmpty(OperationConfig.SqlServerUsername)) {
				return new SqlServerConnectionInfo(OperationConfig.CompleteServerInstanceName, "master", SecurityModel.User, OperationConfig.SqlServerUsername, OperationConfig.SqlServerPassword);
			}
			return Reporting.ConfigProvider.GetInstance().GetSqlConnectionInfo(OperationConfig.CompleteServerInstanceName);
		}

		/// <summary>
		/// Creates the device set, runs the operation's statement (BACKUP or RESTORE, made by
		/// buildStatement) on its own connection and serves the devices on their own threads until
		/// SQL Server closes them. An abort request aborts the device set, which ends the statement
		/// with an error; a device that fails aborts it too, and its failure is the operation's.
		/// </summary>
		protected void RunStatement(string setName, VirtualDevice[] devices, Func<SqlConnection, SqlCommand> buildStatement) {
			DeviceSet.Create(setName, SqlServerHelper.GetInstanceName(OperationConfig.CompleteServerInstanceName), devices.Length, EngineConfig.VdiMaxTransferSize, EngineConfig.ServiceConfig.DefaultVdiTransferBlockSize);
			Exception statementError = null;
			Exception[] deviceErrors = new Exception[devices.Length];
			List<Thread> threads = new List<Thread>();
			SqlConnection connection = SqlServerHelper.OpenConnection(GetConnectionInfo());
			SqlCommand command = buildStatement(connection);
			Thread statement = ThreadSpawner.StartBackground(GetOperationType().ToUpperInvariant() + " " + OperationConfig.DatabaseName, delegate {
				try {
					command.ExecuteNonQuery();
				} catch(Exception x) {
					statementError = x;
				}
			});
			try {
				DateTime until = DateTime.Now.AddSeconds(EngineConfig.ServiceConfig.VdiConfigurationTimeout);
				while(true) {
					try {
						DeviceSet.GetConfiguration(1000);
						break;
					} catch(Exception x) {
						if(!statement.IsAlive || IsStopRequested || DateTime.Now > until) {
							statement.Join(5000);
							throw new SQLsafeException(statementError != null ? statementError.Message : Streams.ServiceConstants.VirtualDeviceConfigFailedMessage, statementError ?? x);
						}
					}
				}
				for(int d = 0; d < devices.Length; d++) {
					DeviceSet.OpenDevice(d, devices[d]);
					int index = d;
					threads.Add(ThreadSpawner.StartBackground("VDI" + d, delegate {
						try {
							devices[index].Run();
						} catch(Exception x) {
							deviceErrors[index] = x;
							DeviceSet.Abort();
						}
					}));
				}
				while(statement.IsAlive || threads.Exists(t => t.IsAlive)) {
					if(IsStopRequested) {
						DeviceSet.Abort();
					}
					statement.Join(100);
				}
				DeviceSet.Close();
			} finally {
				if(statement.IsAlive || threads.Exists(t => t.IsAlive)) {
					DeviceSet.Abort();
					statement.Join(10000);
					threads.ForEach(t => t.Join(10000));
				}
				command.Dispose();
				connection.Dispose();
			}
			if(IsStopRequested) {
				throw new OperationCanceledException(Streams.ServiceConstants.OperationCancelledByUserMessage);
			}
			Exception deviceError = Array.Find(deviceErrors, x => x != null && !(x is OperationAbortedException));
			if(deviceError != null) {
				throw new SQLsafeException(deviceError.Message, deviceError);
			}
			if(statementError != null) {
				throw new SQLsafeException(string.Format(Streams.ServiceConstants.SqlCommandErrorFormat, statementError.Message), statementError);
			}
		}

		protected virtual void Dispose(bool disposing) {
			if(disposed) {
				return;
			}
			disposed = true;
			if(disposing) {
				if(Filters != null) {
					foreach(FilterOperation target in Filters) {
						if(target != null) {
							target.Dispose();
						}
					}
				}
				if(ArchiveWriters != null) {
					foreach(Backup.ArchiveWriter archive in ArchiveWriters) {
						if(archive != null) {
							archive.Dispose();
						}
					}
				}
				if(DeviceSet != null) {
					DeviceSet.Dispose();
				}
				if(impersonationScope != null) {
					impersonationScope.Dispose();
				}
			}
		}
	}
}
