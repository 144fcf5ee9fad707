/*
 * Shows the registered servers in a details list, one row each, with whether the server is online
 * and its Backup Agent's request state and version. Rebuild clears and refills every row from
 * registrationModel, and does nothing while that model is null.
 */
using System;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Agents mode: each server of the registered instances with its Backup Agent's state.
	/// </summary>
	internal class AgentStatusView : RegistrationView
	{
		private readonly ListView serverList;

		public AgentStatusView()
		{
			serverList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None };
			serverList.Columns.Add("Server", 180);
			serverList.Columns.Add("Online", 60);
			serverList.Columns.Add("Backup Agent", 200);
			serverList.Columns.Add("Version", 100);
			Controls.Add(serverList);
		}

		internal ListView ServerList
		{
			get { return serverList; }
		}

		internal override void Rebuild()
		{
			if (registrationModel == null)
			{
				return;
			}
			// BeginUpdate and EndUpdate hold off repainting while the rows are replaced.
			serverList.BeginUpdate();
			serverList.Items.Clear();
			foreach (ServerNode server in registrationModel.Servers)
			{
				string agent;
				// Success reads as Running. A failure shows its first critical message, or Not
				// available when there is none. Any state other than these and Pending shows
				// Unknown.
				switch (server.BackupServiceStatus.RequestState)
				{
					case RequestState.Success:
						agent = "Running";
						break;
					case RequestState.Failure:
						agent = server.BackupServiceStatus.CriticalMessages.Count > 0 ? server.BackupServiceStatus.CriticalMessages[0].Text : "Not available";
						break;
					case RequestState.Pending:
						agent = "Checking...";
						break;
					default:
						agent = "Unknown";
						break;
				}
				var item = new ListViewItem(new[]
				{
					server.Hostname,
					server.Online ? "Yes" : "No",
					agent,
					server.BackupServiceVersion == null ? string.Empty : server.BackupServiceVersion.ToString()
				});
				// The row keeps its ServerNode, so users of ServerList can reach the server behind
				// a selected row.
				item.Tag = server;
				serverList.Items.Add(item);
			}
			serverList.EndUpdate();
		}
	}
}
