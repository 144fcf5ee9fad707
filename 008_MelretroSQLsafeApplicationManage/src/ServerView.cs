using System;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Servers mode: the registered SQL Server instances by group, each with its databases. The
	/// tree is rebuilt when the registration model changes; selecting a node selects it in the
	/// application model.
	/// </summary>
	internal class ServerView : RegistrationView
	{
		private readonly TreeView tree;

		public ServerView()
		{
			tree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false };
			tree.AfterSelect += Tree_AfterSelect;
			Controls.Add(tree);
		}

		/// <summary>The tree shown: groups, instances and databases.</summary>
		internal TreeView Tree
		{
			get { return tree; }
		}

		internal override void Rebuild()
		{
			if (registrationModel == null)
			{
				return;
			}
			tree.BeginUpdate();
			try
			{
				tree.Nodes.Clear();
				TreeNode root = AddGroup(tree.Nodes, registrationModel.InstanceGroup);
				root.Text = "SQL Servers";
				tree.ExpandAll();
			}
			finally
			{
				tree.EndUpdate();
			}
		}

		private static TreeNode AddGroup(TreeNodeCollection nodes, InstanceGroupNode group)
		{
			TreeNode groupNode = nodes.Add(group.Name);
			groupNode.Tag = group;
			foreach (InstanceGroupNode child in group.InstanceGroups)
			{
				AddGroup(groupNode.Nodes, child);
			}
			foreach (InstanceNode instance in group.Instances)
			{
				TreeNode instanceNode = groupNode.Nodes.Add(GetInstanceText(instance));
				instanceNode.Tag = instance;
				foreach (DatabaseNode database in instance.Databases)
				{
					TreeNode databaseNode = instanceNode.Nodes.Add(database.DatabaseName);
					databaseNode.Tag = database;
				}
			}
			return groupNode;
		}

		private static string GetInstanceText(InstanceNode instance)
		{
			string name = string.IsNullOrEmpty(instance.FriendlyName) || instance.FriendlyName == instance.SqlServerName
				? instance.SqlServerName
				: instance.FriendlyName + " (" + instance.SqlServerName + ")";
			switch (instance.NodeStatus.RequestState)
			{
				case RequestState.Pending:
					return name + " - refreshing";
				case RequestState.Failure:
					return instance.NodeStatus.CriticalMessages.Count > 0
						? name + " - " + instance.NodeStatus.CriticalMessages[0].Text
						: name + " - unavailable";
				default:
					return name;
			}
		}

		private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			var node = e.Node == null ? null : e.Node.Tag as RegistrationModelNode;
			if (model != null && node != null && model.ApplicationMode == ApplicationMode.Servers)
			{
				model.SelectedRegistrationNode = node;
			}
		}
	}
}
