using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Checks that a server's Backup Agent can do the work asked of it, collecting what it finds
	/// wrong in <see cref="Messages"/>. The checks call the agent and may run on a worker thread.
	/// </summary>
	public class ServerDiagnostic
	{
		/// <summary>
		/// What the TSM settings given already hold, and whether the user is at hand.
		/// </summary>
		[Flags]
		public enum DiagnoseTsmFlags
		{
			None = 0,
			Interactive = 1,
			NodeNameKnown = 2,
			ServerNameKnown = 4
		}

		private readonly ServerNode server;
		private readonly List<string> messages = new List<string>();

		/// <summary>
		/// The checks of the server's agent; owner is the window they are started from (they ask
		/// the user nothing).
		/// </summary>
		public ServerDiagnostic(ServerNode server, IWin32Window owner)
		{
			ArgumentHelper.AssertNotNull(server, "server");
			this.server = server;
		}

		/// <summary>What the checks found wrong, in the order found.</summary>
		public List<string> Messages
		{
			get { return messages; }
		}

		/// <summary>
		/// Whether the Backup Agent on the instance's host answers; its version, configuration and
		/// metrics then go to the server node.
		/// </summary>
		public bool DiagnoseBackupService(InstanceNode instance)
		{
			string host = instance != null ? instance.HostName : server.Hostname;
			Version version;
			BackupServiceConfig config;
			BackupServiceSystemMetrics metrics;
			if (!BackupServiceHelper.IsReady(host, ServicePorts.Instance.BackupServerTcpPort, out version, out config, out metrics))
			{
				messages.Add(string.Format("The SQLsafe Backup Agent on \"{0}\" could not be contacted.  Make sure that the Backup Agent is installed and running on \"{0}\" and that the network allows the connection.", host));
				return false;
			}
			server.BackupServiceVersion = version;
			server.BackupServiceConfiguration = config ?? new BackupServiceConfig();
			server.BackupServiceSystemMetrics = metrics;
			return true;
		}

		public bool DiagnoseTsm(TsmConfigModel options, DiagnoseTsmFlags flags)
		{
			TapeBrowseResult result;
			return DiagnoseTsm(options, flags, out result);
		}

		/// <summary>
		/// Whether the Backup Agent can browse the TSM server with the given settings. A node name or
		/// server address the settings do not know is taken from the agent's answer.
		/// </summary>
		public bool DiagnoseTsm(TsmConfigModel options, DiagnoseTsmFlags flags, out TapeBrowseResult result)
		{
			ArgumentHelper.AssertNotNull(options, "options");
			result = null;
			if (!DiagnoseBackupService(null))
			{
				return false;
			}
			try
			{
				IBackupRemotable agent = BackupServiceHelper.GetBackupRemotableObject(server.Hostname, ServicePorts.Instance.BackupServerTcpPort);
				if (!agent.BrowseTape(StorageDeviceProvider.TSM, options.ToHashTable(), out result) || result == null)
				{
					messages.Add(string.Format("The SQLsafe Backup Agent on \"{0}\" could not browse the TSM server.", server.Hostname));
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("TSM check on " + server.Hostname + " failed: " + ex.Message, ex);
				messages.Add(string.Format("The SQLsafe Backup Agent on \"{0}\" could not browse the TSM server: {1}", server.Hostname, ex.Message));
				return false;
			}
			if (result.Exception != null)
			{
				messages.Add(string.Format("The TSM server could not be browsed: {0}", result.Exception.Message));
				return false;
			}
			if (result.UpdatedStorageConfigOptions != null)
			{
				if ((flags & DiagnoseTsmFlags.NodeNameKnown) == 0 && result.UpdatedStorageConfigOptions[TSMOption.NodeName] is string)
				{
					options.ClientNode = (string)result.UpdatedStorageConfigOptions[TSMOption.NodeName];
				}
				if ((flags & DiagnoseTsmFlags.ServerNameKnown) == 0 && result.UpdatedStorageConfigOptions[TSMOption.TcpServerAddress] is string)
				{
					options.TcpServerAddress = (string)result.UpdatedStorageConfigOptions[TSMOption.TcpServerAddress];
				}
			}
			return true;
		}
	}
}
