using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Remoted management interface of the backup agent, published under
	/// <see cref="SharedConstants.BackupServiceManagerWellKnownName"/>.
	/// </summary>
	public interface IBackupServiceManager
	{
		/// <summary>Returns the agent's assembly version.</summary>
		Version GetVersion();

		/// <summary>Returns the agent's current configuration.</summary>
		BackupServiceConfig GetBackupServiceConfig();

		/// <summary>Returns the agent machine's metrics.</summary>
		BackupServiceSystemMetrics GetSystemMetrics();

		/// <summary>Returns the licence key the agent holds for an instance.</summary>
		string GetLicenseData(string instanceName);
	}
}
