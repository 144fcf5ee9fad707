using System;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// The metrics of the management service machine, returned to the console by
	/// IManagementServiceManager.GetSystemMetrics.
	/// </summary>
	[Serializable]
	public sealed class ManagementServiceSystemMetrics : SystemMetrics
	{
		private readonly bool isRepositoryAvailable;
		private readonly bool isMaintenanceRunning;

		/// <param name="isRepositoryAvailable">true if the service can reach its repository</param>
		/// <param name="isMaintenanceRunning">true while repository maintenance (upgrade) runs</param>
		public ManagementServiceSystemMetrics(bool isRepositoryAvailable, bool isMaintenanceRunning)
		{
			this.isRepositoryAvailable = isRepositoryAvailable;
			this.isMaintenanceRunning = isMaintenanceRunning;
		}

		/// <summary>Gets a value indicating if the repository database can be reached.</summary>
		public bool IsRepositoryAvailable
		{
			get { return isRepositoryAvailable; }
		}

		/// <summary>
		/// Gets a value indicating if repository maintenance is running; the repository cannot be
		/// used until it ends.
		/// </summary>
		public bool IsMaintenanceRunning
		{
			get { return isMaintenanceRunning; }
		}
	}
}
