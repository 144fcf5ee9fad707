using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace CompressionFilters
{
	/// <summary>
	/// The newer pipeline's threads and queues. Backups run through the other generation
	/// (VirtualDevice, CompressionOperation, CompressionOutputStream, MultiThreadedWriteStream) and
	/// nothing creates these filters; their block transforms (compress, decompress, copy) are not
	/// written, so a work item that reaches one ends with <see cref="DataPathNotAvailable"/>.
	/// </summary>
	static class DataPath
	{
		internal const int WaitSlice = 100;

		internal static Exception DataPathNotAvailable()
		{
			return new NotSupportedException( "The block filters of the newer pipeline are not in use: the data path runs through CompressionOperation and CompressionOutputStream." );
		}
	}
}
