/*
 * Exercises RegistrySettings against the product key, each test in a child process. The first test
 * writes installer values directly and reads them through RegistrySettings, then round-trips the
 * settings and whole config objects that the programs write. The second checks the defaults
 * returned for missing, out-of-range or wrongly typed values. The third checks that a change
 * notification fires. The subkeys are opened, not created, when values are set, so CreateKeys runs
 * first.
 */
using System;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Management;
using Microsoft.Win32;
using Xunit;

namespace Melretro.SQLsafe.Tests.Shared
{
	/// <summary>Product settings in HKLM\Software\Melretro\SQLsafe (Mono's file registry, a private folder per test).</summary>
	public class RegistrySettingsTests
	{
		const string Root = @"Software\Melretro\SQLsafe";

		/// <summary>
		/// Creates the three subkeys the tests write to and returns the root opened writable; the
		/// caller disposes it.
		/// </summary>
		static RegistryKey CreateKeys()
		{
			foreach (string sub in new[] { "Management Service", "Management Console", "Backup Agent" })
				Registry.LocalMachine.CreateSubKey(Root + @"\" + sub).Close();
			return Registry.LocalMachine.OpenSubKey(Root, true);
		}

		[Fact]
		public void EverySettingIsWrittenAndReadBack()
		{
			// Outside the child process the test returns at once.
			if (!ChildProcess.InChild(GetType())) return;
			using (RegistryKey root = CreateKeys())
			{
				// Values the installer writes, read through RegistrySettings.
				root.SetValue("Shared Path", ChildProcess.RegistryFolder);
				root.SetValue("Install Path", @"C:\Program Files\Melretro\SQLsafe");
				using (RegistryKey console = root.OpenSubKey("Management Console", true))
					console.SetValue("ManagementServiceComputer", "MGMT01");
				using (RegistryKey agent = root.OpenSubKey("Backup Agent", true))
				{
					agent.SetValue("ProductType", (int)SQLsafeProductType.Lite, RegistryValueKind.DWord);
					// A multi-string value of "12" is read back as 12 buffers, and
					// GetFilterSubsystemSettings returns true when it is present.
					agent.SetValue("Filter", new[] { "12" }, RegistryValueKind.MultiString);
				}
			}
			Assert.Equal(ChildProcess.RegistryFolder, RegistrySettings.SharedPath);
			Assert.Equal(@"C:\Program Files\Melretro\SQLsafe", RegistrySettings.InstallPath);
			Assert.Equal("MGMT01", RegistrySettings.ManagementConsole.ManagementServiceComputer);
			// BackupFolder was never written, so it reads as null.
			Assert.Null(RegistrySettings.ManagementConsole.BackupFolder);
			Assert.Equal(SQLsafeProductType.Lite, RegistrySettings.BackupService.ProductType);
			int buffers;
			Assert.True(RegistrySettings.BackupService.GetFilterSubsystemSettings(out buffers));
			Assert.Equal(12, buffers);

			// Settings the programs write.
			RegistrySettings.DebugMode = DebugFlag.ServiceLevel2;
			// Ports are written through RegistrySettings and read back below.
			RegistrySettings.BackupServiceTcpPort = 6164;
			RegistrySettings.ManagementServerTcpPort = 6162;
			RegistrySettings.BackupService.IrEnabled = true;
			RegistrySettings.ManagementService.DisableAlertsForMissed = true;
			Assert.Equal(DebugFlag.ServiceLevel1 | DebugFlag.ServiceLevel2, RegistrySettings.DebugMode); // services at least level 1
			Assert.Equal(6164, RegistrySettings.BackupServiceTcpPort);
			Assert.Equal(6162, RegistrySettings.ManagementServerTcpPort);
			Assert.True(RegistrySettings.BackupService.IrEnabled);
			Assert.True(RegistrySettings.ManagementService.DisableAlertsForMissed);

			// The config is read, changed and written back as a whole object; the read that
			// follows loads a fresh copy.
			BackupServiceConfig agentConfig = RegistrySettings.BackupService.BackupServiceConfig;
			agentConfig.ManagementServer = "MGMT01";
			agentConfig.MaxNumberConcurrentOperations = 5;
			agentConfig.BackupCacheCount = 4;
			agentConfig.SendStatus = false;
			agentConfig.LogFileRecycleLimit = 7;
			RegistrySettings.BackupService.BackupServiceConfig = agentConfig;
			BackupServiceConfig agentRead = RegistrySettings.BackupService.BackupServiceConfig;
			Assert.Equal("MGMT01", agentRead.ManagementServer);
			Assert.Equal(5, agentRead.MaxNumberConcurrentOperations);
			Assert.Equal(4, agentRead.BackupCacheCount);
			// The console gets the agent's settings serialized, with the same cache count.
			Assert.Equal(4, ArgumentHelper.CloneSerializableObject(agentRead).BackupCacheCount);
			Assert.False(agentRead.SendStatus);
			// The recycle limit set through the agent config is read back through
			// RegistrySettings.LogfileRecycleLimit, so both read the same value.
			Assert.Equal(7, RegistrySettings.LogfileRecycleLimit);

			// The management service config round-trips its SQL login, including the password
			// written as plain text.
			ManagementServiceConfig serviceConfig = RegistrySettings.ManagementService.ManagementServiceConfig;
			serviceConfig.ServerInstance = @"DBHOST\REPO";
			serviceConfig.DatabaseName = "SQLsafeRepository";
			serviceConfig.SecurityModel = SecurityModel.User;
			serviceConfig.SqlUsername = "sqlsafe";
			serviceConfig.SqlPassword = "s3cret";
			serviceConfig.PolicyRefreshInterval = 90;
			RegistrySettings.ManagementService.ManagementServiceConfig = serviceConfig;
			ManagementServiceConfig serviceRead = RegistrySettings.ManagementService.ManagementServiceConfig;
			Assert.Equal(@"DBHOST\REPO", serviceRead.ServerInstance);
			Assert.Equal("SQLsafeRepository", serviceRead.DatabaseName);
			Assert.Equal(SecurityModel.User, serviceRead.SecurityModel);
			Assert.Equal("sqlsafe", serviceRead.SqlUsername);
			Assert.Equal("s3cret", serviceRead.SqlPassword);
			Assert.Equal(90, serviceRead.PolicyRefreshInterval);

			FilterServiceConfig filterConfig = RegistrySettings.FilterService.FilterServiceConfig;
			filterConfig.MaxActiveHydrations = 500;
			// The filter service config follows the same read, change and write-back pattern.
			RegistrySettings.FilterService.FilterServiceConfig = filterConfig;
			Assert.Equal(500, RegistrySettings.FilterService.FilterServiceConfig.MaxActiveHydrations);
		}

		[Fact]
		public void InvalidValuesFallBackToDefaults()
		{
			if (!ChildProcess.InChild(GetType())) return;
			Logger.Initialize(Logger.EventApplication.BackupService, "SQLsafeBackupService", false, false, false);
			// With no key yet, the agent port is its default, 5164.
			Assert.Equal(5164, RegistrySettings.BackupServiceTcpPort);
			using (RegistryKey root = CreateKeys())
			{
				// Port 80 is not accepted, so the agent port stays at 5164.
				root.SetValue("BackupAgentTcpPort", 80, RegistryValueKind.DWord);
				// A port stored as a string instead of a DWORD yields the default 5162.
				root.SetValue("ManagementServiceTcpPort", "6162", RegistryValueKind.String);
				using (RegistryKey agent = root.OpenSubKey("Backup Agent", true))
					agent.SetValue("ProductType", (int)SQLsafeProductType.Free, RegistryValueKind.DWord);
			}
			Assert.Equal(5164, RegistrySettings.BackupServiceTcpPort);
			Assert.Equal(5162, RegistrySettings.ManagementServerTcpPort);
			// ProductType Free reads back as Enterprise.
			Assert.Equal(SQLsafeProductType.Enterprise, RegistrySettings.BackupService.ProductType);
			// With no Shared Path value, the shared path is the folder of the assembly holding
			// RegistrySettings.
			Assert.Equal(Path.GetDirectoryName(typeof(RegistrySettings).Assembly.Location), RegistrySettings.SharedPath);
		}

		[Fact]
		public void ChangeMonitorReportsAChangedSetting()
		{
			if (!ChildProcess.InChild(GetType())) return;
			// The keys have to exist before the change monitor starts.
			CreateKeys().Close();
			using (var changed = new ManualResetEvent(false))
			using (RegistrySettings.NotifyOnChange((s, e) => changed.Set(), true))
			{
				// The pause lets the monitor start watching before the write.
				Thread.Sleep(500);
				RegistrySettings.DebugMode = DebugFlag.ServiceLevel2;
				// Waits up to 10 seconds for the callback to set the event.
				Assert.True(changed.WaitOne(10000), "No change was reported.");
			}
		}
	}
}
