/*
 * Holds the state and lifecycle of a concurrent compression filter for backup data. The
 * constructor sizes buffers from the engine configuration, fills two pools of compression buffers
 * and starts one compressor background thread per configured worker. Each virtual device context
 * owns a write queue and starts its own writer thread. Work items carry a request, a mode and a
 * memory segment through the shared compress queue. Dispose marks the filter disposed and keeps
 * signalling the compress queue until every worker thread joins, logs timings if tuning logging is
 * on, and then disposes the device contexts and both pools, in that order.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared.Licensing;
using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;

namespace CompressionFilters
{
	#region CompressionFilter

	/// <summary>
	/// A concurrent SXI filter that compresses its input before writing it to an underlying stream (FLTWRITER).
	/// </summary>
	sealed partial class CompressionFilter : Backup.IBackupStream, IDisposable
	{
		readonly Backup.BackupOperation _operation;
		readonly EngineOperationConfig _engineConfig;
		/// <summary>
		/// Each thread sees its own copy of this field, and it starts as null on every thread
		/// because a field initializer would run only once.
		/// </summary>
		[ThreadStatic] static CompressionBuffer __threadContext;
		Thread[] _workers;
		BufferPool _privateQueue;
		BufferPool _sharedQueue;
		WorkQueue _compressQueue;
		/// <summary>
		/// Equals VdiMaxTransferSize, while _extendedBuffSize is the larger size actually allocated
		/// per pooled buffer.
		/// </summary>
		readonly int _buffSize;
		readonly int _extendedBuffSize;
		/// <summary>
		/// Zero when copy transfers are disabled; see the constructor for how it is chosen.
		/// </summary>
		readonly int _copyXferSize;
		readonly Melretro.SQLsafe.Shared.Service.Backup.CompressionLevel
			_compressionLevel;
		readonly BackupTasks.BackgroundLogWriter _logWriter;
		readonly VrContentMapper _vrContentMapper;
		readonly VirtualDeviceContext[] _vdiContext;
		readonly Stopwatch[] _timerFilterThread, _timerVdiWorkerQueueWait,
			_timerVdiWorkerThreadAlloc;
		volatile bool _disposed;

		#region Buffer & Work Queues
		class SequenceState
		{
			public long TotalBytes;
			long _totalBytesRefresh;
			object _LOCK = new object();
		}

		/// <summary>
		/// Undefined is 0, so a default-initialized WorkItem carries no action.
		/// </summary>
		enum BufferAction
		{
			Undefined = 0,
			CompressNow = 1,
			CompressLater = 2,
			Copy = 3,
		}

		/// <summary>
		/// Immutable description of one unit of work; Buffer and BufferSlot are only meaningful
		/// when built with the second constructor.
		/// </summary>
		struct WorkItem
		{
			public readonly int Index;
			public readonly Devices.IRequestSource Request;
			public readonly BufferAction Mode;
			public readonly MemorySegment Segment;
			public readonly CompressionBuffer Buffer;
			public readonly int BufferSlot;
			public readonly long Offset;

			/// <summary>
			/// A struct constructor must assign every field, so this overload sets Buffer to null
			/// and BufferSlot to 0 explicitly.
			/// </summary>
			public WorkItem( int index, Devices.IRequestSource request, BufferAction mode, MemorySegment segment, long offset )
			{
				Index = index;
				Request = request;
				Mode = mode;
				Segment = segment;
				Offset = offset;
				Buffer = null;
				BufferSlot = 0;
			}
			public WorkItem( int index, Devices.IRequestSource request, BufferAction mode, MemorySegment segment, long offset,
				CompressionBuffer buffer, int bufferSlot )
			{
				Index = index;
				Request = request;
				Mode = mode;
				Segment = segment;
				Offset = offset;
				Buffer = buffer;
				BufferSlot = bufferSlot;
			}
		}

		sealed class WorkQueue : Sync<Queue<WorkItem>>
		{
			public readonly string Name;
			public WorkQueue( string name ) : base( new Queue<WorkItem>() ) { Name = name; }
		}

		sealed partial class CompressionBuffer : IDisposable
		{
			object _signalLock;
			int _state;
			public readonly int Index;
			public readonly ManualResetEventSlim ReadySignal;
			public readonly ManualResetEventSlim FreeSignal;
			Sync<MemorySegment> _segment;
			public readonly int Capacity;
			public int Pending;
			public int Completed;
			volatile bool _disposed;
			public Exception Error;
			public CompressedBlockInfo BlockInfo;
			public VrContentFixups Fixups;
			public readonly SequenceState Sequence;
			readonly int _bufferSize;

			#region Construction / Destruction
			/// <summary>
			/// FreeSignal shares _signalLock so it can be coordinated with other state under the
			/// same lock. ReadySignal starts unset, and _Reset(-1) runs last, once every field it
			/// may touch is assigned.
			/// </summary>
			public CompressionBuffer( int index, int bufferSize, int capacity )
			{
				Index = index;
				_segment = new Sync<MemorySegment>( null );
				_bufferSize = bufferSize;
				ReadySignal = new ManualResetEventSlim( false );
				_signalLock = new object();
				FreeSignal = new ManualResetEventSlim( false, _signalLock );
				Capacity = capacity;
				Sequence = new SequenceState();
				_state = 0;
				_Reset( -1 );
			}
			/// <summary>
			/// The finalizer passes false and Dispose passes true to _Release; SuppressFinalize
			/// then stops the finalizer from releasing the buffer a second time.
			/// </summary>
			~CompressionBuffer() { _Release( false ); }
			public void Dispose()
			{
				_Release( true );
				GC.SuppressFinalize( this );
			}
			#endregion //Construction / Destruction
		}

		sealed partial class BufferPool : IDisposable
		{
			public readonly FreeStack Free;
			CompressionBuffer[] _bufferHandles;
			static int __idCounter;

			/// <summary>
			/// The count must be at least 1. Every buffer is pushed onto Free, so a new pool starts
			/// fully free.
			/// </summary>
			public BufferPool( string name, int count, int bufferSize, int capacity )
			{
				ArgumentHelper.AssertNotOutOfRange( count, 1, Int32.MaxValue, "count" );
				ArgumentHelper.AssertNotOutOfRange( count, count, Int32.MaxValue, "maxCount" );

				Free = new FreeStack( name );
				_bufferHandles = new CompressionBuffer[count];
				for( int i = 0 ; i < count ; i++ )
				{
					// Ids come from a static counter shared by all pools, so ids never repeat
					// across pools in the process; if a pool of 20 is the first one built, it gets
					// 1..20 and the next pool starts at 21.
					_bufferHandles[i] = new CompressionBuffer( Interlocked.Increment( ref __idCounter ), bufferSize, capacity );
					Free.Value.Push( _bufferHandles[i] );
				}
			}

			/// <summary>
			/// Only the buffers are disposed; the Free stack keeps its references.
			/// </summary>
			public void Dispose()
			{
				if( _bufferHandles != null )
				{
					foreach( CompressionBuffer bh in _bufferHandles )
						if( bh != null ) bh.Dispose();
				}
			}
		}
		sealed class FreeStack : Sync<Stack<CompressionBuffer>>
		{
			public readonly string Name;
			public FreeStack( string name ) : base( new Stack<CompressionBuffer>() ) { Name = name; }
		}
		sealed class BufferQueue : Sync<Queue<CompressionBuffer>>
		{
			public readonly string Name;
			public BufferQueue( string name ) : base( new Queue<CompressionBuffer>() ) { Name = name; }
		}
		#endregion //Buffer & Work Queues

		#region VirtualDeviceContext
		sealed partial class VirtualDeviceContext : IDisposable
		{
			/// <summary>
			/// Length of each of the three rolling timing sample arrays.
			/// </summary>
			const int MAX_HELD_OPERATIONS = 10;
			public readonly int Index;
			public readonly ICompressedBlockWriter Writer;
			public CompressionBuffer Buffer;
			public volatile bool Busy;
			volatile bool _disposedOrStopped;
			readonly CompressionFilter _owner;
			readonly BufferQueue _writeQueue;
			Thread _worker;
			readonly ManualResetEventSlim _writeQueueEmptyEvent;
			int _writeTimesSampleIdx;
			readonly float[] _writeTimeSamples, _waitTimeSample, _sqlTimeSamples;
			int _sampleCount;

			public readonly Stopwatch EnqueueTimer = new Stopwatch();
			public readonly Stopwatch FreeBufferTimer = new Stopwatch();
			public readonly Stopwatch IdleTimer = new Stopwatch();
			public readonly Stopwatch SqlWaitTimer = new Stopwatch();
			public readonly Stopwatch PrepareTimer = new Stopwatch();
			public readonly Stopwatch WriteWaitTimer = new Stopwatch();
			public readonly Stopwatch WriteTimer = new Stopwatch();
			public readonly Stopwatch CloseTimer = new Stopwatch();

			public VirtualDeviceContext( CompressionFilter owner, int index, ICompressedBlockWriter writer )
			{
				_owner = owner;
				Index = index;
				Writer = writer;
				Buffer = null;
				_writeQueue = new BufferQueue( "WriteQueue" );
				_writeQueueEmptyEvent = new ManualResetEventSlim( true, _writeQueue.SyncRoot );
				_writeTimeSamples = new float[MAX_HELD_OPERATIONS];
				_waitTimeSample = new float[MAX_HELD_OPERATIONS];
				_sqlTimeSamples = new float[MAX_HELD_OPERATIONS];
				_worker = ThreadSpawner.StartBackground( String.Format( "@FLTWRITER{0}", Index ),
					ThreadPriority.AboveNormal, _workerThread );
			}

			#region Construction / Destruction
			/// <summary>
			/// The flag is set before the writer is woken. The wake-up is repeated every 100 ms
			/// until the thread joins, in case a signal arrives before the worker waits.
			/// </summary>
			public void Dispose()
			{
				if( !_disposedOrStopped )
				{
					_disposedOrStopped = true;
					try
					{
						_writeQueueReady();
						if( _worker != null )
						{
							while( !_worker.Join( 100 ) )
								_writeQueueReady();
						}
					}
					catch( Exception x )
					{
						Logger.DebugFormat( "Error occured while waiting for CompressionFilter worker thread \"{0}\" to complete.  {1}",
							_worker.Name, x );
					}

					// Set even if items remain, so a later wait for the queue to drain does not
					// block once the writer has stopped.
					_writeQueueEmptyEvent.Set();
				}
			}
			#endregion //Construction / Destruction
		}
		#endregion //VirtualDeviceContext

		#region Construction / Destruction
		/// <summary>
		/// The operation must supply the engine config, content mapper and log writer before any
		/// thread starts, because the workers read these fields.
		/// </summary>
		public CompressionFilter( Backup.BackupOperation operation )
		{
			_operation = operation;
			_engineConfig = operation.GetEngineConfig();
			_buffSize = _engineConfig.VdiMaxTransferSize;
			// Adds 25% and then rounds up to a 64 KB multiple. A transfer size of 1,048,576 gives
			// 1,310,720, whose remainder is 0, so a full 65,536 is still added, giving 1,376,256.
			_extendedBuffSize = (int) ( _engineConfig.VdiMaxTransferSize * 1.25f );
			_extendedBuffSize += 65536 - ( _extendedBuffSize % 65536 );
			_vrContentMapper = operation.GetContentMapper();

			_compressQueue = new WorkQueue( "CompressQueue" );
			_compressionLevel = operation.GetEngineConfig().CompressionLevel;
			_logWriter = operation.GetLogWriter();
			// Uses 4 MB when the CopyTransfers registry setting is on. Otherwise it uses 128 KB
			// only when the transfer size is above 256 KB, and 0 otherwise.
			if ( RegistrySettings.BackupService.CopyTransfers )
				_copyXferSize = 4194304; // 4MB
			else
				_copyXferSize = ( _engineConfig.VdiMaxTransferSize > 262144 ? 131072 : 0 );
			int numWorkers = _engineConfig.NumberOfWorkerThreads;
			int minFreeBufferQueues = Math.Max( _engineConfig.NumberOfWorkerThreads,
				_engineConfig.NumberOfVirtualDevices + 1 );
			// This can only trigger when devices + 1 exceeds the worker count. With 2 workers and
			// 4 devices the minimum is 5, so copying is turned off.
			if( numWorkers < minFreeBufferQueues )
			{
				Logger.DebugFormat( "[!] Thread count ({0}) is below the optimal setting of {1} threads.  This may result in a performance decrease.",
					numWorkers, minFreeBufferQueues );
				_copyXferSize = 0;
			}
			// Two buffers per device plus one per worker, raised to the registry value if one is
			// set. With 4 devices and 8 workers this gives 16, so the shared pool holds 20 (one
			// extra per device) and the private pool holds 16.
			int bufferCount = ( _engineConfig.NumberOfVirtualDevices * 2 ) + numWorkers;
			int tempCount;
			if ( RegistrySettings.BackupService.GetFilterSubsystemSettings( out tempCount ) )
				bufferCount = Math.Max( bufferCount, tempCount );
			_vdiContext = new VirtualDeviceContext[_engineConfig.NumberOfVirtualDevices];
			_workers = new Thread[numWorkers];
			_timerFilterThread = new Stopwatch[numWorkers];
			_timerVdiWorkerQueueWait = new Stopwatch[numWorkers];
			_timerVdiWorkerThreadAlloc = new Stopwatch[numWorkers];
			// The arrays are allocated before this block, so if it fails, Dispose can skip thread
			// and context slots that are still null; the exception is then rethrown to the caller.
			try
			{
				_sharedQueue = new BufferPool( "FreeQueueHigh", bufferCount + _vdiContext.Length, _extendedBuffSize, _engineConfig.VdiMaxTransferSize );
				_privateQueue = new BufferPool( "FreeQueueLow", bufferCount, _extendedBuffSize, _engineConfig.VdiMaxTransferSize );
				for ( int i = 0; i < _workers.Length; i++ )
				{
					_timerFilterThread[i] = new Stopwatch();
					_timerVdiWorkerThreadAlloc[i] = new Stopwatch();
					_timerVdiWorkerQueueWait[i] = new Stopwatch();
					// The loop index is passed to the worker as its argument, while the thread
					// name is 1-based.
					_workers[i] = ThreadSpawner.StartBackground( String.Format( "@COMPRESSOR{0}", i + 1 ),
						_engineConfig.ServiceConfig.EngineThreadPriority, _compressWorkerThread, i );
				}
			}
			catch( Exception x )
			{
				Logger.DebugFormat( "An error occured while initializing the compression engine.  {0}", x );
				Dispose();
				throw;
			}
			Logger.DebugFormat( "Compression filter engine activated.  [VirtualDevices={0}, Workers={1}, MaxBuffers={2}x{3}KB]",
				_vdiContext.Length, numWorkers, _sharedQueue.BufferCount() + _privateQueue.BufferCount(), _extendedBuffSize / 1024f );
		}
		public void Dispose()
		{
			// Repeated calls do nothing once _disposed is set.
			if( !_disposed )
			{
				_disposed = true;
				// send this now (without waiting for input queue count) so that threads wake from wait
				_compressQueueReady();

				// wait for worker threads to return now.
				foreach( Thread t in _workers ) try {
					if( t != null )
					{
						// Joins in 100 ms slices and re-signals on each timeout. The try sits
						// inside the loop, so a failure joining one thread does not skip the rest.
						while ( !t.Join( 100 ) )
							_compressQueueReady();
					} }
				catch( Exception x )
				{
					Logger.DebugFormat( "Error occured while waiting for CompressionFilter worker thread \"{0}\" to complete.  {1}",
						t.Name, x );
				}

				// Pools can be null here if the constructor failed partway, so the report is
				// skipped in that case.
				if ( Logger.IsEnabled( DebugFlag.TuningLevel, DebugFlag.INFORMATION )
					&& _workers != null && _sharedQueue != null && _privateQueue != null )
				{
					using( StringWriter s = new StringWriter() )
					{
						string stars = new string( '*', 80 );
						string dashes = new string( '-', 80 );
						s.WriteLine( stars );
						s.WriteLine( "CompressionFilter settings: Workers={0}, Buffers={1}x{2}KB",
							_workers.Length, _sharedQueue.BufferCount() +
							_privateQueue.BufferCount(), _extendedBuffSize / 1024 );
						s.WriteLine( dashes );

						if ( _vdiContext != null )
						{
							foreach ( VirtualDeviceContext c in _vdiContext )
							{
								if ( c != null )
								{
									if ( c.SqlWaitTimer != null )
										s.WriteLine( "VDI{0} waited {1:#,0} ms for SQL server", c.Index, c.SqlWaitTimer.ElapsedMilliseconds );
									if ( c.FreeBufferTimer != null )
										s.WriteLine( "VDI{0} waited {1:#,0} ms for a free buffer", c.Index, c.FreeBufferTimer.ElapsedMilliseconds );
									if ( c.PrepareTimer != null )
										s.WriteLine( "VDI{0} spent {1:#,0} ms preparing buffers to be compressed", c.Index, c.PrepareTimer.ElapsedMilliseconds );
									if ( c.EnqueueTimer != null )
										s.WriteLine( "VDI{0} spent {1:#,0} ms enqueuing buffers into the compression queue", c.Index, c.EnqueueTimer.ElapsedMilliseconds );
									if ( c.WriteWaitTimer != null )
										s.WriteLine( "VDI{0}:FLTWRITER waited {1:#,0} ms for a buffer to write", c.Index, c.WriteWaitTimer.ElapsedMilliseconds );
									if ( c.WriteTimer != null )
										s.WriteLine( "VDI{0}:FLTWRITER spent {1:#,0} ms writing to disk", c.Index, c.WriteTimer.ElapsedMilliseconds );
								}
							}
						}

						s.WriteLine( dashes );
						for ( int i = 0; i < _workers.Length; i++ )
						{
							if ( _timerFilterThread[i] != null )
								s.WriteLine( "COMPRESSOR{0} spent {1:#,0} ms compressing data", i, _timerFilterThread[i].ElapsedMilliseconds );
							if ( _timerVdiWorkerThreadAlloc[i] != null )
								s.WriteLine( "COMPRESSOR{0} waited {1:#,0} ms for a free buffer", i, _timerVdiWorkerThreadAlloc[i].ElapsedMilliseconds );
							if ( _timerVdiWorkerQueueWait[i] != null )
								s.WriteLine( "COMPRESSOR{0} waited {1:#,0} ms for a buffer to compress", i, _timerVdiWorkerQueueWait[i].ElapsedMilliseconds );
						}
						s.WriteLine( stars );
						Logger.DebugFormat( "[i] CompressionFilter timings:\n{0}", s.ToString() );
					}
				}

				// dispose the virtual device contexts
				if( _vdiContext != null )
				{
					// Each context is disposed in its own try, so one failure does not leave the
					// remaining writer threads running.
					foreach( VirtualDeviceContext c in _vdiContext ) try {
						if ( c != null )
							c.Dispose();
					}
					catch( Exception x )
					{
						Logger.DebugFormat( "Error occured while disposing CompressionFilter VirtualDeviceContext {0}.  {1}",
							c.Index, x );
					}
				}

				// The pools are disposed last, after every compressor thread has joined and each
				// device context has been disposed.
				if( _sharedQueue != null )
				{
					_sharedQueue.Dispose();
				}
				if( _privateQueue != null )
				{
					_privateQueue.Dispose();
				}
			}
		}
		#endregion //Construction / Destruction
	}

	#endregion //CompressionFilter
}
