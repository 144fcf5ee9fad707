using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Archives a backup deleted as too old.
	/// </summary>
	[Serializable]
	public class DeleteBackupArchivesStatus : OperationStatus
	{
		private readonly Dictionary<string, DateTime> deletedArchives = new Dictionary<string, DateTime>();

		/// <summary>Deleted archive file name and the time it was deleted.</summary>
		public Dictionary<string, DateTime> DeletedArchives
		{
			get { return deletedArchives; }
		}
	}
}
