/*
 * Sets up the restore-side decompression filter. The constructor sizes buffers from the engine
 * configuration and starts one background decompressor thread per configured worker. Each
 * VirtualDeviceReader owns a fixed set of DecompressionBuffers, kept on a free stack and a ready
 * queue held in Sync wrappers. Dispose sets a volatile flag, joins every worker, and only then
 * disposes each reader, which disposes its buffers. A private singleton keeps license tokens in a
 * dictionary beside a lock object.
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

namespace DecompressionFilters
{
	#region DecompressionFilter
	sealed partial class DecompressionFilter : Backup.IBackupStream, IDisposable
	{
		readonly EngineOperationConfig _engineConfig;
		readonly BackupTasks.EngineOperation _operation;
		Thread[] _workers;
		readonly int _buffersPerDevice;
		readonly int _extendedBuffSize;
		readonly ManualResetEventSlim _workAvailable;
		readonly VirtualDeviceReader[] _vdiContext;
		readonly int _numVirtualDevices;
		int _activeDevices;
		volatile bool _disposed;

		public DecompressionFilter( BackupTasks.EngineOperation operation )
		{
			_operation = operation;
			_engineConfig = operation.GetEngineConfig();
			// Each buffer gets a quarter more than one transfer, rounded up to the next multiple
			// of 64 KB; for example, 2 MB gives 2,621,440, which is exactly 40 x 64 KB, so a whole
			// 64 KB is still added, giving 2,686,976.
			_extendedBuffSize = (int) ( _engineConfig.VdiMaxTransferSize * 1.25f );
			_extendedBuffSize += 65536 - ( _extendedBuffSize % 65536 );
			_workAvailable = new ManualResetEventSlim();
			_numVirtualDevices = _engineConfig.NumberOfVirtualDevices;
			// Slots start null, and Dispose skips null entries.
			_vdiContext = new VirtualDeviceReader[_numVirtualDevices];
			int numWorkers = _engineConfig.NumberOfWorkerThreads;
			// A single device gets two buffers per worker. Otherwise each device gets workers
			// divided by devices, rounded half away from zero with at least one, times two; for
			// example, 5 workers over 2 devices gives round(2.5)=3, so 6 buffers.
			if( _engineConfig.NumberOfVirtualDevices == 1 )
				_buffersPerDevice = _engineConfig.NumberOfWorkerThreads * 2;
			else
				_buffersPerDevice = (int) Math.Round( Math.Max( (float) _engineConfig.NumberOfWorkerThreads /
					_engineConfig.NumberOfVirtualDevices, 1f ), MidpointRounding.AwayFromZero ) * 2;
			int tempCount;
			// A registry value can raise the buffers per device but never lower it.
			if( RegistrySettings.BackupService.GetFilterSubsystemSettings( out tempCount ) )
				_buffersPerDevice = Math.Max( _buffersPerDevice, tempCount );
			// One thread per configured worker, started before any reader is placed in the device
			// array.
			_workers = new Thread[numWorkers];
			for( int i = 0; i < _workers.Length; i++ )
			{
				_workers[i] = ThreadSpawner.StartBackground( String.Format( "@DECOMPRESSOR{0}", i + 1 ),
					_engineConfig.ServiceConfig.EngineThreadPriority, _decompressWorkerThread );
			}
			// The logged total is buffers per device times devices; for example, 6 buffers and 2
			// devices report 12.
			Logger.DebugFormat( "Decompression filter engine activated.  [VirtualDevices={0}, Workers={1}, MaxBuffers={2}x{3}KB]",
				_engineConfig.NumberOfVirtualDevices, numWorkers, _buffersPerDevice * _engineConfig.NumberOfVirtualDevices, _extendedBuffSize / 1024f );
		}

		public void Dispose()
		{
			if( !_disposed )
			{
				_disposed = true;
				// Workers are joined with no timeout and no re-signal, so they must see the
				// disposed flag on their own. Readers are freed only after every worker returns.
				foreach( Thread t in _workers ) try {
					if( t != null )
						t.Join();
				}
				catch( Exception x )
				{
					Logger.DebugFormat( "Error occured while waiting for DecompressionFilter worker thread \"{0}\" to complete.  {1}",
						t.Name, x );
				}
				// Readers are freed only after the join loop, so no joined worker still holds
				// their buffers.
				foreach( VirtualDeviceReader c in _vdiContext )
				{
					if( c != null )
						c.Dispose();
				}
			}
		}

		sealed partial class DecompressionBuffer : IDisposable
		{
			public readonly int Index;
			public readonly ManualResetEventSlim Signal;
			MemorySegment _segment;
			public volatile IntPtr Pointer;
			public volatile int Size;
			volatile bool _disposed;
			public volatile Exception Error;
			public volatile bool Completed;
			readonly int _bufferSize;

			public DecompressionBuffer( int index, int bufferSize )
			{
				Index = index;
				_bufferSize = bufferSize;
				Signal = new ManualResetEventSlim( false );
				Completed = false;
				_allocate();
			}

			/// <summary>
			/// The disposed flag makes repeated calls do nothing. The signal is closed before the
			/// segment is released.
			/// </summary>
			public void Dispose()
			{
				if( !_disposed )
				{
					_disposed = true;
					Signal.Close();
					// The release happens under the buffer's own lock so it cannot overlap other
					// holders of that lock that touch the segment.
					lock( this )
					{
						if( _segment != null )
							_segment.Release();
					}
				}
			}
		}

		sealed class ReadyQueue : Sync<Queue<DecompressionBuffer>>
		{
			public ReadyQueue() : base( new Queue<DecompressionBuffer>() ) { }
		}
		sealed class BufferStack : Sync<Stack<DecompressionBuffer>>
		{
			public BufferStack() : base( new Stack<DecompressionBuffer>() ) { }
		}

		/// <summary>
		/// Holds the buffers of one device. At construction every buffer sits on the free stack,
		/// Ready is empty and Current is null.
		/// </summary>
		sealed class VirtualDeviceReader : IDisposable
		{
			volatile bool _disposed;
			readonly DecompressionFilter _owner;
			public readonly int Index;
			public readonly ICompressedBlockReader Reader;
			public DecompressionBuffer Current;
			public readonly ReadyQueue Ready;
			DecompressionBuffer[] _buffers;
			public readonly BufferStack Free;

			public VirtualDeviceReader( DecompressionFilter owner, int index, ICompressedBlockReader reader )
			{
				_owner = owner;
				Index = index;
				Reader = reader;
				Current = null;
				Ready = new ReadyQueue();
				Free = new BufferStack();
				// Buffer indices restart at zero for each reader, and every buffer has the
				// extended size.
				_buffers = new DecompressionBuffer[owner._buffersPerDevice];
				for( int i = 0; i < _buffers.Length; i++ )
				{
					_buffers[i] = new DecompressionBuffer( i, owner._extendedBuffSize );
					Free.Value.Push( _buffers[i] );
				}
			}

			/// <summary>
			/// Only the buffers are disposed here; the Reader is left as it is.
			/// </summary>
			public void Dispose()
			{
				if( !_disposed )
				{
					_disposed = true;
					foreach( DecompressionBuffer b in _buffers )
					{
						if( b != null )
							b.Dispose();
					}
				}
			}
		}
	}

	#endregion //DecompressionFilter

	sealed partial class LicenseTokenCache
	{
		readonly Dictionary<string, SqlSafeLicenseToken> _tokens;
		readonly object _LOCK = new object();

		LicenseTokenCache()
		{
			// License tokens are keyed without regard to case under the current culture.
			_tokens = new Dictionary<string, SqlSafeLicenseToken>( StringComparer.CurrentCultureIgnoreCase );
		}

		/// <summary>
		/// The constructor is private, so this static field holds the only instance, created when
		/// the type is initialized.
		/// </summary>
		static readonly LicenseTokenCache _instance = new LicenseTokenCache();

		delegate string ResolveCallback( string value );
	}
}
