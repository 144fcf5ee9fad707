using System;
using Melretro.SQLsafe.Shared;

namespace CompressionFilters
{
	abstract partial class FilterOperation
	{
		internal override BackupTasks.EngineOperation GetOperation()
		{
			return Operation;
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
		}
	}
}
