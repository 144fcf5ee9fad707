/*
 * Base class for the service's engine operations; its constructor prepares state every subclass
 * shares: the warning and message lists, three lock objects, the cancel flag, the completion
 * event, the cache size and a copy of the caller's Windows identity. Subclasses supply the
 * operation type, the run logic and cloning. Their constructors run after this one, so fields such
 * as DeviceSet and Context are still null while it runs. Disposal follows the standard pattern,
 * with the finalizer calling Dispose(false).
 */
namespace BackupTasks {
	internal abstract partial class EngineOperation : System.IDisposable, Backup.DeviceEngines {
		protected readonly Melretro.SQLsafe.Shared.Service.EngineOperationConfig EngineConfig;
		protected readonly Melretro.SQLsafe.Shared.Service.Backup.OperationConfig OperationConfig;
		protected Devices.VolumeProvider DeviceSet;
		protected Devices.OperationContext Context;
		protected System.Threading.Thread WorkerThread;
		protected volatile bool IsStopRequested;
		protected volatile bool IsCompleted;
		protected CompressionFilters.FilterOperation[] Filters;
		protected bool IsImpersonated;
		protected System.Security.Principal.WindowsImpersonationContext ImpersonationContext;
		protected volatile bool IsAborted;
		protected bool HasErrors;
		protected string StatusMessage;
		protected Melretro.SQLsafe.Shared.Service.Backup.OperationStatusCode StatusCode;
		protected readonly System.Collections.Generic.List<string> Warnings;
		protected readonly System.Collections.Generic.List<string> Messages;
		private readonly object syncRoot;
		private readonly object progressSyncRoot;
		private System.DateTime lastProgressTime;
		private readonly object chunkSyncRoot;
		private long bytesRead;
		private long bytesWritten;
		protected int CacheSize;
		protected int InitialCacheSize;
		protected Backup.ArchiveWriter[] ArchiveWriters;
		protected System.Exception Error;
		protected bool IsSuccess;
		protected System.DateTime StartedAt;
		protected System.DateTime EndedAt;
		private readonly Melretro.SQLsafe.Shared.Sync<bool> cancelRequested;
		protected bool IsRunning;
		protected bool IsStarted;
		private bool disposed;
		protected Melretro.SQLsafe.Shared.Licensing.SqlSafeLicenseToken License;
		internal Melretro.SQLsafe.Shared.ManualResetEventSlim CompletionEvent;
		private readonly System.Security.Principal.WindowsIdentity callerIdentity;
		private System.IDisposable impersonationScope;
		private volatile bool finished;
		internal abstract string GetOperationType();
		internal abstract void RunOperation();
		internal abstract EngineOperation CloneOperation();
		protected EngineOperation(Melretro.SQLsafe.Shared.Service.EngineOperationConfig engineConfig) {
			Warnings = new System.Collections.Generic.List<string>();
			Messages = new System.Collections.Generic.List<string>();
			syncRoot = new object();
			progressSyncRoot = new object();
			chunkSyncRoot = new object();
			cancelRequested = new Melretro.SQLsafe.Shared.Sync<bool>(false);
			CompletionEvent = new Melretro.SQLsafe.Shared.ManualResetEventSlim();
			EngineConfig = engineConfig;
			OperationConfig = engineConfig.OperationConfig;
			if(engineConfig.ServiceConfig != null) {
				// CacheSize and InitialCacheSize start equal, so InitialCacheSize keeps the
				// starting value while CacheSize may change later; BackupOperation, for one,
				// passes it by ref to AdjustCacheSize. Without a service config both fall back to
				// a fixed 2097152.
				CacheSize = (InitialCacheSize = engineConfig.ServiceConfig.BackupCacheSize);
			} else {
				CacheSize = (InitialCacheSize = 2097152);
			}
			// Only a WindowsIdentity is kept. For any other principal type the cast yields null
			// and callerIdentity stays null. A new WindowsIdentity is built from the token rather
			// than storing the principal's own object.
			var identity = System.Threading.Thread.CurrentPrincipal.Identity as System.Security.Principal.WindowsIdentity;
			callerIdentity = identity != null ? new System.Security.Principal.WindowsIdentity(identity.Token) : null;
			// A null or empty CLI script is replaced by one generated from the operation config
			// and written back into the caller's engineConfig.
			if(string.IsNullOrEmpty(engineConfig.CliScript)) {
				engineConfig.CliScript = OperationConfig.GetScript();
			}
		}
		public void Dispose() {
			Dispose(true);
			// SuppressFinalize keeps the finalizer from calling Dispose(false) after an explicit
			// Dispose has already run.
			System.GC.SuppressFinalize(this);
		}
		~EngineOperation() {
			Dispose(false);
		}
		public override string ToString() {
			return string.Format("{0} {1} of database {2} on {3} [{4}]", EngineConfig.OperationConfig.BackupType, EngineConfig.OperationConfig.OperationType, EngineConfig.OperationConfig.DatabaseName, EngineConfig.CompleteServerInstanceNameCanonical, EngineConfig.OperationGuid);
		}
	}
}
