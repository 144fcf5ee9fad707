/*
 * Keeps operation bookkeeping in one process-wide instance: lists of queued and active engine
 * operations, a list of finished statuses, a concurrency counter and shared timestamps with
 * one-minute and thirty-minute intervals. The nested OperationFileNames works out the concrete
 * names an operation will use. For disk files, stripes and mirrors, or for tape objects, it either
 * expands filename macros or builds archive names, and it rewrites the backup set name and
 * description in the config. The nested ConcurrencyToken adds its amount to the queue's counter
 * under that counter's lock.
 */
namespace Reporting {
	internal sealed partial class OperationQueue {
		private readonly System.Collections.Generic.List<BackupTasks.EngineOperation> queuedOperations;
		private readonly System.Collections.Generic.List<BackupTasks.EngineOperation> activeOperations;
		private readonly System.Collections.Generic.List<Melretro.SQLsafe.Shared.Service.Backup.SimpleProgressOperationStatus> finishedStatuses;
		private volatile bool isStopping;
		private volatile int runningCount;
		private System.Threading.Thread workerThread;
		private Melretro.SQLsafe.Shared.Sync<int> concurrencyCount;
		/// <summary>
		/// The constructor is private, so this field, created at type initialization, holds the
		/// instance built here.
		/// </summary>
		private static readonly OperationQueue instance = new OperationQueue();
		private static readonly object syncRoot = new object();
		/// <summary>
		/// Both timestamps start at DateTime.MinValue, earlier than any real time, meaning nothing
		/// has been recorded yet.
		/// </summary>
		private static Melretro.SQLsafe.Shared.Sync<System.DateTime> lastStatusRefresh = (Melretro.SQLsafe.Shared.Sync<System.DateTime>)System.DateTime.MinValue;
		private static Melretro.SQLsafe.Shared.Sync<System.DateTime> lastStatusPurge = (Melretro.SQLsafe.Shared.Sync<System.DateTime>)System.DateTime.MinValue;
		private static readonly System.TimeSpan statusRefreshInterval = System.TimeSpan.FromMinutes(1);
		private static readonly System.TimeSpan statusRetention = System.TimeSpan.FromMinutes(30);
		private OperationQueue() {
			// The counter starts at zero; each ConcurrencyToken adds its amount to it when
			// constructed.
			concurrencyCount = (Melretro.SQLsafe.Shared.Sync<int>)0;
			queuedOperations = new System.Collections.Generic.List<BackupTasks.EngineOperation>();
			activeOperations = new System.Collections.Generic.List<BackupTasks.EngineOperation>();
			finishedStatuses = new System.Collections.Generic.List<Melretro.SQLsafe.Shared.Service.Backup.SimpleProgressOperationStatus>();
		}
		private sealed partial class OperationFileNames {
			private string backupFileName;
			private string[] stripeFileNames;
			private string[] mirrorFileNames;
			private string tapeDeleteObject;
			private string tapeBackupObject;
			private readonly Melretro.SQLsafe.Shared.Service.Backup.OperationConfig operationConfig;
			/// <summary>
			/// Set only on the disk path and on the tape archive path; otherwise it keeps its
			/// default DateTime value.
			/// </summary>
			private System.DateTime archiveTime;
			/// <summary>
			/// Computes every name at construction from the operation's config. Along the way it
			/// overwrites BackupSetName and BackupSetDescription in that config with their
			/// macro-expanded forms.
			/// </summary>
			public OperationFileNames(BackupTasks.EngineOperation operation) {
				operationConfig = operation.GetOperationConfig();
				var backupConfig = operationConfig as Melretro.SQLsafe.Shared.Service.Backup.BackupOperationConfig;
				// The condition reduces to "not a backup, or a backup that is not truncate-only".
				// A truncate-only log backup therefore leaves every name field null.
				if(backupConfig == null || backupConfig != null && !backupConfig.BackupLogTruncateOnly) {
					var now = System.DateTime.Now;
					if(operationConfig.StorageType == Melretro.SQLsafe.Shared.Service.Backup.StorageDevice.Disk) {
						// The primary file plus the stripes: three stripes give 4.
						var fileCount = operationConfig.StripedBackupFiles.Count + 1;
						if(backupConfig != null) {
							backupConfig.BackupSetName = Melretro.SQLsafe.Shared.FilenameMacro.Apply(backupConfig.BackupSetName, now, 1, fileCount, backupConfig.DatabaseName, backupConfig.CompleteServerInstanceName, backupConfig.BackupType, backupConfig.PolicyGuid);
							backupConfig.BackupSetDescription = Melretro.SQLsafe.Shared.FilenameMacro.Apply(backupConfig.BackupSetDescription, now, 1, fileCount, backupConfig.DatabaseName, backupConfig.CompleteServerInstanceName, backupConfig.BackupType, backupConfig.PolicyGuid);
						}
						// A second DateTime.Now call, used only as the timestamp for archive
						// names.
						archiveTime = System.DateTime.Now;
						if(backupConfig != null && backupConfig.DeleteOldArchives && backupConfig.IsLogShippingOperation == false) {
							// The primary archive name gets index 1. Its count is 0 when it is the
							// only file, otherwise the full count. With no stripes the call gets
							// (1, 0); with two stripes it gets (1, 3).
							backupFileName = Devices.DirectoryChecker.GetArchiveFileName(backupConfig.BackupFilename, backupConfig.CompleteServerInstanceName, backupConfig.DatabaseName, backupConfig.BackupType, archiveTime, 1, (fileCount == 1 ? 0 : fileCount));
							if(operationConfig.StripedBackupFiles != null) {
								stripeFileNames = new string[operationConfig.StripedBackupFiles.Count];
								for(var i = 0; i < operationConfig.StripedBackupFiles.Count; i++) {
									// Stripes are numbered from 2 because the primary file is 1.
									// With two stripes they get (2, 3) and (3, 3).
									stripeFileNames[i] = Devices.DirectoryChecker.GetArchiveFileName(operationConfig.StripedBackupFiles[i], backupConfig.CompleteServerInstanceName, backupConfig.DatabaseName, backupConfig.BackupType, archiveTime, i + 2, fileCount);
								}
							}
						} else {
							// Without archive deletion, or for log shipping, the names come from
							// macro expansion against the same now value, then pass through
							// ResolveFileName.
							backupFileName = ResolveFileName(Melretro.SQLsafe.Shared.FilenameMacro.Apply(operationConfig.BackupFilename, now, 1, fileCount, operationConfig.DatabaseName, operationConfig.CompleteServerInstanceName, operationConfig.BackupType, operationConfig.PolicyGuid));
							if(operationConfig.StripedBackupFiles != null) {
								stripeFileNames = new string[operationConfig.StripedBackupFiles.Count];
								for(var i = 0; i < operationConfig.StripedBackupFiles.Count; i++) {
									stripeFileNames[i] = ResolveFileName(Melretro.SQLsafe.Shared.FilenameMacro.Apply(operationConfig.StripedBackupFiles[i], now, i + 2, fileCount, operationConfig.DatabaseName, operationConfig.CompleteServerInstanceName, operationConfig.BackupType, operationConfig.PolicyGuid));
								}
							}
						}
						// Mirrors get archive names with index and count both 0 when old mirrors
						// are to be deleted. Otherwise each mirror is macro-expanded as file 1 of
						// 1.
						if(backupConfig != null && backupConfig.DeleteOldMirrors && backupConfig.IsLogShippingOperation == false) {
							var mirrorFiles = backupConfig.MirrorBackupFiles;
							if(mirrorFiles != null) {
								mirrorFileNames = new string[mirrorFiles.Count];
								for(var i = 0; i < mirrorFiles.Count; i++) {
									mirrorFileNames[i] = ResolveFileName(Devices.DirectoryChecker.GetArchiveFileName(mirrorFiles[i], backupConfig.CompleteServerInstanceName, backupConfig.DatabaseName, backupConfig.BackupType, archiveTime, 0, 0));
								}
							}
						} else if(backupConfig != null && backupConfig.MirrorBackupFiles != null) {
							var mirrorFiles = backupConfig.MirrorBackupFiles;
							mirrorFileNames = new string[mirrorFiles.Count];
							for(var i = 0; i < mirrorFiles.Count; i++) {
								mirrorFileNames[i] = ResolveFileName(Melretro.SQLsafe.Shared.FilenameMacro.Apply(mirrorFiles[i], now, 1, 1, backupConfig.DatabaseName, backupConfig.CompleteServerInstanceName, backupConfig.BackupType, backupConfig.PolicyGuid));
							}
						}
					} else {
						// Any storage type other than Disk takes this branch. The two options are
						// read with as, so a non-string value gives null.
						var backupObject = operationConfig.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.BackupObject] as string;
						var deleteBackupObject = operationConfig.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.DeleteBackupObject] as string;
						if(backupConfig != null) {
							// Tape uses a single object, so the set name and description are
							// expanded as file 1 of 1.
							backupConfig.BackupSetName = Melretro.SQLsafe.Shared.FilenameMacro.Apply(backupConfig.BackupSetName, now, 1, 1, backupConfig.DatabaseName, backupConfig.CompleteServerInstanceName, backupConfig.BackupType, backupConfig.PolicyGuid);
							backupConfig.BackupSetDescription = Melretro.SQLsafe.Shared.FilenameMacro.Apply(backupConfig.BackupSetDescription, now, 1, 1, backupConfig.DatabaseName, backupConfig.CompleteServerInstanceName, backupConfig.BackupType, backupConfig.PolicyGuid);
						}
						tapeBackupObject = Melretro.SQLsafe.Shared.FilenameMacro.Apply(backupObject, now, 1, 1, operationConfig.DatabaseName, operationConfig.CompleteServerInstanceName, operationConfig.BackupType, operationConfig.PolicyGuid);
						if(backupConfig != null && backupConfig.DeleteOldArchives && backupConfig.IsLogShippingOperation == false) {
							archiveTime = System.DateTime.Now;
							// This four-argument overload builds the delete object from server,
							// database, backup type and time, without a template name.
							tapeDeleteObject = Devices.DirectoryChecker.GetArchiveFileName(backupConfig.CompleteServerInstanceName, backupConfig.DatabaseName, backupConfig.BackupType, archiveTime);
						} else {
							// Otherwise the configured delete-object option is macro-expanded like
							// the backup object.
							tapeDeleteObject = Melretro.SQLsafe.Shared.FilenameMacro.Apply(deleteBackupObject, now, 1, 1, operationConfig.DatabaseName, operationConfig.CompleteServerInstanceName, operationConfig.BackupType, operationConfig.PolicyGuid);
						}
					}
				}
			}
			/// <summary>
			/// A lazy iterator: nothing runs until it is enumerated. It reads the raw configured
			/// names from the engineConfig argument, not the names computed in the constructor.
			/// Disk yields the primary file, then the stripes, then any backup mirrors. Tape with
			/// the DiA provider yields one combined name. Any other storage yields nothing.
			/// </summary>
			internal System.Collections.Generic.IEnumerable<string> GetFileNames(Melretro.SQLsafe.Shared.Service.EngineOperationConfig engineConfig) {
				var operationConfig = engineConfig.OperationConfig;
				if(operationConfig.StorageType == Melretro.SQLsafe.Shared.Service.Backup.StorageDevice.Disk) {
					yield return operationConfig.BackupFilename;
					if(operationConfig.StripedBackupFiles != null) {
						foreach(var stripeFileName in operationConfig.StripedBackupFiles) {
							yield return stripeFileName;
						}
					}
					var backupConfig = operationConfig as Melretro.SQLsafe.Shared.Service.Backup.BackupOperationConfig;
					if(backupConfig != null && backupConfig.MirrorBackupFiles != null) {
						foreach(var mirrorFileName in backupConfig.MirrorBackupFiles) {
							yield return mirrorFileName;
						}
					}
				} else if(operationConfig.StorageType == Melretro.SQLsafe.Shared.Service.Backup.StorageDevice.Tape && operationConfig.StorageProvider == Melretro.SQLsafe.Shared.Service.Backup.StorageDeviceProvider.DiA) {
					var tapeOptionPrimary = operationConfig.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.BackupObject] as string;
					var tapeOptionSecondary = operationConfig.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.DeleteBackupObject] as string;
					// Both tape options, either of which may be null after the as cast, are
					// combined into a single name.
					yield return FormatTapeObjectName(tapeOptionPrimary, tapeOptionSecondary);
				}
			}
		}
		private sealed partial class ConcurrencyToken : System.IDisposable {
			private readonly OperationQueue queue;
			private readonly int amount;
			private volatile bool isDisposed;
			/// <summary>
			/// The amount is added to the shared counter straight away, under the counter's own
			/// SyncRoot lock.
			/// </summary>
			public ConcurrencyToken(OperationQueue queue, int amount) {
				this.queue = queue;
				this.amount = amount;
				// Monitor locks are re-entrant. Holding SyncRoot while Value takes the same lock
				// again does not deadlock, and it keeps the read and the write of += in one
				// critical section.
				var lockObject = this.queue.concurrencyCount.SyncRoot;
				var lockTaken = false;
				try {
					System.Threading.Monitor.Enter(lockObject);
					lockTaken = true;
					// Sync<T>.Value is a property that takes the same lock, so the add is atomic.
					this.queue.concurrencyCount.Value += amount;
				} finally {
					// Exit runs only if Enter succeeded, since Monitor.Exit on a lock the thread
					// does not hold throws SynchronizationLockException.
					if(lockTaken) {
						System.Threading.Monitor.Exit(lockObject);
					}
				}
			}
			/// <summary>
			/// The finalizer passes false, marking a call that did not come from an explicit
			/// Dispose.
			/// </summary>
			~ConcurrencyToken() {
				Dispose(false);
			}
			/// <summary>
			/// After an explicit Dispose, SuppressFinalize keeps the finalizer from running
			/// Dispose(false) as well.
			/// </summary>
			public void Dispose() {
				Dispose(true);
				System.GC.SuppressFinalize(this);
			}
		}
	}
}
