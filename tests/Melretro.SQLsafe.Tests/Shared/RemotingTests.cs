using System;
using System.Runtime.Remoting;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Remoting: a service's server channels and a console's client channel, over loopback TCP.</summary>
	public class RemotingTests
	{
		/// <summary>The agent's remoted manager, as a service publishes it.</summary>
		sealed class AgentManager : MarshalByRefObject, IBackupServiceManager
		{
			public Version GetVersion() { return new Version(7, 0, 0, 1); }
			public BackupServiceConfig GetBackupServiceConfig() { return new BackupServiceConfig { ManagementServer = "MGMT01" }; }
			public BackupServiceSystemMetrics GetSystemMetrics() { return new BackupServiceSystemMetrics(true); }
			public string GetLicenseData(string instanceName) { return null; }
		}

		[Fact]
		public void ConsoleCallsTheAgentOverTcp()
		{
			// A child process: channels and well-known names are process-wide.
			if (!ChildProcess.InChild(GetType())) return;
			int port = ServiceProcess.FreePortPair();
			ServiceHelper.RegisterServerChannel("SQLsafeBackupServer", port);
			var manager = new AgentManager();
			RemotingServices.Marshal(manager, SharedConstants.BackupServiceManagerWellKnownName);
			RemotingServices.Marshal(manager, SharedConstants.BackupServiceManagerWellKnownName + "+Open");
			try
			{
				BackupServiceHelper.RegisterClientRemotingChannel();
				Version version;
				BackupServiceConfig config;
				BackupServiceSystemMetrics metrics;
				Assert.True(BackupServiceHelper.IsReady("127.0.0.1", port, out version, out config, out metrics));
				Assert.Equal(new Version(7, 0, 0, 1), version);
				Assert.Equal("MGMT01", config.ManagementServer);

				// The open channel (one port up) serves the "+Open" name.
				var open = RemotingHelper.GetRemotingObject<IBackupServiceManager>(null, "127.0.0.1", port + 1,
					SharedConstants.BackupServiceManagerWellKnownName + "+Open", true);
				Assert.Equal(new Version(7, 0, 0, 1), open.GetVersion());

				// Nobody listens once the server channels are gone.
				ServiceHelper.UnregisterServerChannel("SQLsafeBackupServer");
				Assert.False(BackupServiceHelper.IsReady("127.0.0.1", port, out version, out config, out metrics));
				Assert.Null(version);
			}
			finally
			{
				BackupServiceHelper.UnregisterClientRemotingChannel();
				ServiceHelper.UnregisterServerChannel("SQLsafeBackupServer");
			}
		}
	}
}
