using System;
using System.Reflection;
using DecompressionFilters;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Reporting;

namespace Melretro.SQLsafe.Service.Backup
{
	/// <summary>
	/// The agent's management interface: version, configuration, system metrics and licence data.
	/// </summary>
	internal sealed class BackupServiceManager : MarshalByRefObject, IBackupServiceManager
	{
		public Version GetVersion()
		{
			// Every remote entry point names its thread after the call before doing any work.
			ServiceHelper.NameRemotingThread("GetVersion");
			return Assembly.GetExecutingAssembly().GetName().Version;
		}

		public BackupServiceConfig GetBackupServiceConfig()
		{
			ServiceHelper.NameRemotingThread("GetBackupServiceConfig");
			return ConfigProvider.GetInstance().GetBackupServiceConfig();
		}

		public BackupServiceSystemMetrics GetSystemMetrics()
		{
			ServiceHelper.NameRemotingThread("GetSystemMetrics");
			// The metrics carry only whether the management service is connected.
			return new BackupServiceSystemMetrics(Devices.BackgroundControl.Instance.IsManagementServiceConnected);
		}

		/// <summary>The licence key held for the instance, or null when there is none.</summary>
		public string GetLicenseData(string instanceName)
		{
			ServiceHelper.NameRemotingThread("GetLicenseData");
			return LicenseTokenCache.GetInstance().GetLicenseKey(instanceName);
		}

		/// <summary>Lives as long as the service: the lease never expires.</summary>
		public override object InitializeLifetimeService()
		{
			// A null lease means the remoting infrastructure never disconnects this object.
			return null;
		}
	}
}
