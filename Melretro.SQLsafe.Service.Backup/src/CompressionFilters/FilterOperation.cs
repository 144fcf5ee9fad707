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

		internal override int GetDeviceNumber()
		{
			return DeviceNumber;
		}

		/// <summary> Records a failure; the operation reports it when it next checks the filter. </summary>
		internal override void ReportException( Exception x )
		{
			Failed = true;
			Failure = x;
			Logger.Error( x );
		}

		/// <summary> The failure recorded for this filter; null while it works. </summary>
		internal Exception GetException()
		{
			return Failed ? Failure : null;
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

		/// <summary>
		/// A read command of the device: up to size bytes of the device's data, read from the
		/// stack and copied into the device's buffer; 0 once the device's data has ended.
		/// </summary>
		internal int Read( IntPtr data, int size )
		{
			if( Failed )
				throw new SQLsafeException( "The compression filter of virtual device " + DeviceNumber + " has failed.", Failure );
			int done = 0, read;
			while( done < size && ( read = Inner.Read( _bufferHandle.Buffer, done, size - done ) ) > 0 )
				done += read;
			System.Runtime.InteropServices.Marshal.Copy( _bufferHandle.Buffer, 0, data, done );
			return done;
		}

		/// <summary> The top of the stack the device's data is written to (or read from). </summary>
		internal void SetStack( Backup.IBackupStream inner )
		{
			Inner = inner;
		}

		/// <summary> The device's stream has ended: a stack that writes writes its last block. </summary>
		internal void Finish()
		{
			BackupTasks.StreamHolder holder = Inner as BackupTasks.StreamHolder;
			if( holder != null && holder.CanWrite )
				holder.Flush();
		}

		internal BackupTasks.EngineOperation GetEngineOperation()
		{
			return Operation;
		}

		void _setError( Exception x )
		{
			ReportException( x );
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
