using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Record of the sizes, thread count and files of a running operation that may change after
	/// it started.
	/// </summary>
	[Serializable]
	public class UpdateOperationStatus : OperationStatus
	{
		private Guid backupSetGuid;
		private int backupSetIndex;
		private long databaseSize;
		private long backupSize;
		private int threadCount;
		private Guid operationGuid;
		private readonly List<DatabaseFile> databaseFiles = new List<DatabaseFile>();

		public Guid BackupSetGuid
		{
			get { return backupSetGuid; }
			set { backupSetGuid = value; }
		}

		public int BackupSetIndex
		{
			get { return backupSetIndex; }
			set { backupSetIndex = value; }
		}

		/// <summary>Database size in KB.</summary>
		public long DatabaseSize
		{
			get { return databaseSize; }
			set { databaseSize = value; }
		}

		/// <summary>Backup size in KB.</summary>
		public long BackupSize
		{
			get { return backupSize; }
			set { backupSize = value; }
		}

		public int ThreadCount
		{
			get { return threadCount; }
			set { threadCount = value; }
		}

		public Guid OperationGuid
		{
			get { return operationGuid; }
			set { operationGuid = value; }
		}

		public List<DatabaseFile> DatabaseFiles
		{
			get { return databaseFiles; }
		}
	}
}
