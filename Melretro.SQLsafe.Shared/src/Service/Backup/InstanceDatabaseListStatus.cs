using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// The databases on each SQL Server instance of a machine.
	/// </summary>
	[Serializable]
	public class InstanceDatabaseListStatus : OperationStatus
	{
		private readonly string serverName;
		private readonly TimeSpan? utcOffset;
		private readonly Dictionary<string, List<string>> instanceDatabaseLists = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		public InstanceDatabaseListStatus(string serverName, TimeSpan? utcOffset)
		{
			this.serverName = serverName;
			this.utcOffset = utcOffset;
		}

		public string ServerName
		{
			get { return serverName; }
		}

		public TimeSpan? UtcOffset
		{
			get { return utcOffset; }
		}

		/// <summary>Database names of each instance, by instance name.</summary>
		public Dictionary<string, List<string>> InstanceDatabaseLists
		{
			get { return instanceDatabaseLists; }
		}
	}
}
