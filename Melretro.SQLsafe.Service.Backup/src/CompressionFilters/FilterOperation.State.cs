/*
 * Holds the shared state of a filter operation: the engine operation and its configs, the top of
 * the stream stack, the failure fields, and the dispose pattern. Dispose() calls Dispose(true) and
 * suppresses finalization; the finalizer calls Dispose(false), which sets _disposed but skips
 * ReleaseResources.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.IO;
using System.IO;
using static Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Melretro.SQLsafe.Shared.Licensing;

namespace CompressionFilters
{
	abstract partial class FilterOperation : PassthroughFilters.FilterBase, IDisposable
	{
		protected readonly BackupTasks.EngineOperation Operation;
		protected readonly EngineOperationConfig Config;
		protected readonly Melretro.SQLsafe.Shared.Service.Backup.OperationConfig BackupConfig;
		/// <summary> Top of the stack. </summary>
		protected Backup.IBackupStream Inner;
		protected bool Failed;
		protected readonly System.IO.Stream BaseStream;
		protected Exception Failure;
		readonly Sync<bool> _periodicLogger;
		readonly int _minExtendedCommandSize;
		volatile bool _disposed;
		internal abstract void ReleaseResources();

		internal FilterOperation( BackupTasks.EngineOperation operation, EngineOperationConfig config,
			Backup.IBackupStream inner, System.IO.Stream baseStream, int minExtendedCommandSize )
		{
			Operation = operation;
			Config = config;
			// Read once from config at construction.
			BackupConfig = config.OperationConfig;
			Inner = inner;
			BaseStream = baseStream;
			_minExtendedCommandSize = minExtendedCommandSize;
			_periodicLogger = new Sync<bool>( false );
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		~FilterOperation()
		{
			Dispose( false );
		}

		/// <summary>
		/// Static, so one lock object is shared by every filter operation of every subclass.
		/// </summary>
		protected static readonly object Gate = new object();
	}
}
