using System;
using Melretro.SQLsafe.Shared;

namespace CompressionFilters
{
	abstract partial class FilterOperation
	{
		/// <summary> The virtual device whose data this filter carries. </summary>
		internal int DeviceNumber;

		internal override BackupTasks.EngineOperation GetOperation()
		{
			return Operation;
		}

		internal int GetDeviceNumber()
		{
			return DeviceNumber;
		}

		protected virtual void Dispose( bool disposing )
		{
			if( _disposed )
				return;
			_disposed = true;
			if( disposing )
				ReleaseResources();
		}
	}

	sealed partial class CompressionOperation
	{
		/// <summary>
		/// A write command of the device: its bytes are copied out of the device's buffer (which
		/// goes back to SQL Server when the command completes) and written to the stack.
		/// </summary>
		internal void Write( IntPtr data, int size )
		{
			if( Failed )
				throw new SQLsafeException( "The compression filter of virtual device " + DeviceNumber + " has failed.", Failure );
			System.Runtime.InteropServices.Marshal.Copy( data, _bufferHandle.Buffer, 0, size );
			Inner.Write( _bufferHandle.Buffer, 0, size );
		}

		/// <summary> The top of the stack the device's data is written to. </summary>
		internal void SetStack( Backup.IBackupStream inner )
		{
			Inner = inner;
		}

		/// <summary> The device's stream has ended: the stack writes its last block. </summary>
		internal void Finish()
		{
			BackupTasks.StreamHolder holder = Inner as BackupTasks.StreamHolder;
			if( holder != null )
				holder.Flush();
		}

		internal BackupTasks.EngineOperation GetEngineOperation()
		{
			return Operation;
		}

		/// <summary> Records a failure; the operation reports it when it next checks the filter. </summary>
		void _setError( Exception x )
		{
			Failed = true;
			Failure = x;
			Logger.Error( x );
		}

		internal override void ReleaseResources()
		{
			if( _disposed )
				return;
			_disposed = true;
			if( _bufferHandle != null )
				_bufferHandle.Free();
			if( Inner != null )
				Inner.Dispose();
		}
	}
}
