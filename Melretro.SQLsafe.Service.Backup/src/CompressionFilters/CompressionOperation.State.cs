/*
 * Builds the compression filter operation and the write-only stream it exposes. For a backup, the
 * constructor requires a MultiThreadedWriteStream base stream and creates a TapeFormatReader. It
 * also takes a managed buffer of the maximum transfer size, recording setup errors through
 * _setError instead of throwing them. OperationStream sends each write and flush to the base
 * stream first and then to each device stack not yet marked failed. A device that throws is marked
 * failed and skipped on later calls, while base stream errors reach the caller.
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
	sealed partial class CompressionOperation : FilterOperation
	{
		readonly Melretro.SQLsafe.Shared.ManagedBufferPool.BufferHandle _bufferHandle;
		readonly Backup.DeviceStack[] _deviceStack;
		bool _headerWritten;
		TapeFormatReader _reader;
		volatile bool _disposed;

		internal CompressionOperation( BackupTasks.EngineOperation operation, EngineOperationConfig config,
			Backup.IBackupStream inner, System.IO.Stream baseStream, Backup.DeviceStack[] deviceStack, int minExtendedCommandSize )
			: base( operation, config, inner, baseStream, minExtendedCommandSize )
		{
			// Checked outside the try, so this ArgumentException reaches the caller instead of
			// being recorded by _setError.
			if( BackupConfig.OperationType == Melretro.SQLsafe.Shared.Service.Backup.OperationType.Backup
				&& !( baseStream is Backup.MultiThreadedWriteStream ) )
				throw new ArgumentException( "Backup operation requires MultithreadedWriteStream as baseStream.", "baseStream" );
			try
			{
				_deviceStack = deviceStack;
				_bufferHandle = Melretro.SQLsafe.Shared.ManagedBufferPool.Default.GetBuffer( config.VdiMaxTransferSize );
				if( BackupConfig.OperationType == Melretro.SQLsafe.Shared.Service.Backup.OperationType.Backup )
					_reader = new TapeFormatReader( this, config.SqlServerVersionMajor );
			}
			catch( Exception x )
			{
				_setError( x );
			}
		}

		/// <summary>
		/// Reading, seeking and length queries throw NotSupportedException; only Write and Flush do
		/// work.
		/// </summary>
		sealed class OperationStream : System.IO.Stream
		{
			readonly CompressionOperation _owner;

			public OperationStream( CompressionOperation owner )
			{
				_owner = owner;
			}

			public override bool CanRead
			{
				get { return false; }
			}
			public override bool CanSeek
			{
				get { return false; }
			}
			public override bool CanWrite
			{
				get { return true; }
			}

			/// <summary>
			/// A base stream failure throws before any device is flushed.
			/// </summary>
			public override void Flush()
			{
				_owner.BaseStream.Flush();
				if( _owner._deviceStack != null )
				{
					for( int i = 0; i < _owner._deviceStack.Length; i++ )
					{
						try
						{
							if( !_owner._deviceStack[i].HasFailed() )
								_owner._deviceStack[i].GetStream().Flush();
						}
						catch( Exception x )
						{
							_owner._deviceStack[i].SetFailed( x, _owner.Operation.GetErrorMessages() );
						}
					}
				}
			}

			public override long Length
			{
				get { throw new NotSupportedException(); }
			}
			public override long Position
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}
			public override int Read( byte[] buffer, int offset, int count )
			{
				throw new NotSupportedException();
			}
			public override long Seek( long offset, SeekOrigin origin )
			{
				throw new NotSupportedException();
			}
			public override void SetLength( long value )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Order matters: if the base write throws, no device receives the data.
			/// </summary>
			public override void Write( byte[] buffer, int offset, int count )
			{
				_owner.BaseStream.Write( buffer, offset, count );
				if( _owner._deviceStack != null )
				{
					for( int i = 0; i < _owner._deviceStack.Length; i++ )
					{
						if( !_owner._deviceStack[i].HasFailed() )
						{
							try
							{
								_owner._deviceStack[i].GetStream().Write( buffer, offset, count );
							}
							catch( Exception x )
							{
								// The exception is recorded on that device only, so the remaining
								// devices still receive this write.
								_owner._deviceStack[i].SetFailed( x, _owner.Operation.GetErrorMessages() );
							}
						}
					}
				}
			}
		}
	}
}
