/*
 * Holds the state for parsing a backup's tape-format data: a staging stream, filegroup info keyed
 * by a ushort id, the database file list, a header stream with its BinaryReader, and the offset,
 * length and end flag of the current data stream.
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
	sealed class TapeFormatReader
	{
		internal readonly MemoryStream Staging;
		internal readonly Dictionary<ushort, SQL_FILEGROUP_INFO> FileGroups;
		internal readonly List<DatabaseFile> DatabaseFiles;
		readonly MemoryStream _headerStream;
		readonly BinaryReader _headerReader;
		long _streamOffset;
		long _streamLength;
		Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures.DataStream _currentStream;
		bool _endOfStream;
		readonly Backup.BackupOperation _operation;

		internal TapeFormatReader( CompressionOperation owner, SqlServerVersionMajor version )
		{
			FileGroups = new Dictionary<ushort, SQL_FILEGROUP_INFO>();
			DatabaseFiles = new List<DatabaseFile>();
			_headerStream = new MemoryStream();
			Staging = new MemoryStream();
			_headerReader = new BinaryReader( _headerStream );
			// The cast throws InvalidCastException when the owner's operation is not a
			// BackupOperation, so a reader can only be built for a backup.
			_operation = (Backup.BackupOperation) owner.GetOperation();
		}
	}
}
