/*
 * Collects what is needed to register a SQL Server instance and checks it before closing with OK;
 * the caller reads the results through the read-only properties. The group combo is filled from
 * the whole tree that holds the group passed to SelectedGroup, and is shown only when ShowGroups
 * is set. The login and password boxes are enabled only while SQL Server authentication is chosen,
 * and AuthToken builds the matching token from them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// The properties of a SQL Server instance to register: its name, the group it goes in, the
	/// name shown for it, its host's network name and how to log on to it. The caller adds the
	/// instance on OK.
	/// </summary>
	public class InstancePropertiesDialog : BaseDialog
	{
		private readonly Label groupLabel;
		private readonly ComboBox group;
		private readonly TextBox serverName;
		private readonly TextBox friendlyName;
		private readonly TextBox networkName;
		private readonly RadioButton windowsAuthentication;
		private readonly RadioButton sqlAuthentication;
		private readonly TextBox userName;
		private readonly TextBox password;
		/// <summary>
		/// The group given by the caller; SelectedGroup falls back to it when the combo has no
		/// selection.
		/// </summary>
		private InstanceGroupNode selectedGroup;
		private bool showGroups;

		public InstancePropertiesDialog()
		{
			Text = "SQL Server Properties";
			ClientSize = new Size(400, 270);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;

			serverName = AddRow("serverName", "&SQL Server:", 12);
			groupLabel = new Label { Text = "&Group:", AutoSize = true, Location = new Point(12, 45) };
			group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(130, 42), Size = new Size(258, 21) };
			friendlyName = AddRow("friendlyName", "&Friendly name:", 72);
			networkName = AddRow("networkName", "&Network name:", 102);
			windowsAuthentication = new RadioButton { Name = "windowsAuthentication", Text = "&Windows authentication", AutoSize = true, Location = new Point(12, 134), Checked = true };
			sqlAuthentication = new RadioButton { Name = "sqlAuthentication", Text = "SQL Server a&uthentication", AutoSize = true, Location = new Point(12, 156) };
			userName = AddRow("userName", "&Login name:", 180);
			password = AddRow("password", "&Password:", 208);
			password.UseSystemPasswordChar = true;
			// Only the SQL radio button is watched: checking the Windows one unchecks it, which
			// raises this event too.
			sqlAuthentication.CheckedChanged += delegate { UpdateControls(); };
			var okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(232, 238), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			var cancelButton = new Button { Text = "Cancel", Location = new Point(313, 238), Size = new Size(75, 23), DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
			okButton.Click += okButton_Click;
			Controls.AddRange(new Control[] { groupLabel, group, windowsAuthentication, sqlAuthentication, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			// The group row starts hidden. The UpdateControls call then disables the login boxes,
			// because Windows authentication starts checked.
			ShowGroups = false;
			UpdateControls();
		}

		/// <summary>Whether the group to register the instance in can be chosen.</summary>
		public bool ShowGroups
		{
			get { return showGroups; }
			set
			{
				showGroups = value;
				groupLabel.Visible = group.Visible = value;
			}
		}

		/// <summary>The group the instance goes in.</summary>
		public InstanceGroupNode SelectedGroup
		{
			// The combo's selection wins. With an empty list, or nothing selected, the stored
			// group is returned, which may be null.
			get { return group.SelectedItem is GroupItem ? ((GroupItem)group.SelectedItem).Group : selectedGroup; }
			set
			{
				selectedGroup = value;
				LoadGroups();
			}
		}

		public string InstanceServerName
		{
			get { return serverName.Text.Trim(); }
		}

		/// <summary>The name shown for the instance; empty to show its SQL Server name.</summary>
		public string FriendlyName
		{
			get { return friendlyName.Text.Trim(); }
		}

		/// <summary>The network name of the instance's host, or null to take it from the SQL Server name.</summary>
		public string NetworkName
		{
			// Blank input gives null rather than an empty string.
			get { return networkName.Text.Trim().Length > 0 ? networkName.Text.Trim() : null; }
		}

		public SqlServerAuthToken AuthToken
		{
			get
			{
				// The password is kept exactly as typed while the login name is trimmed; Windows
				// authentication carries empty credentials.
				return sqlAuthentication.Checked
					? new SqlServerAuthToken(userName.Text.Trim(), password.Text, SecurityModel.User)
					: new SqlServerAuthToken(string.Empty, string.Empty, SecurityModel.Integrated);
			}
		}

		private TextBox AddRow(string name, string text, int top)
		{
			// The label sits 3 pixels lower than its box so the two texts line up.
			var label = new Label { Text = text, AutoSize = true, Location = new Point(12, top + 3) };
			var box = new TextBox { Name = name, Location = new Point(130, top), Size = new Size(258, 21) };
			Controls.Add(label);
			Controls.Add(box);
			return box;
		}

		private void LoadGroups()
		{
			// A null group leaves the list empty, so SelectedGroup stays null and OK is refused.
			group.Items.Clear();
			if (selectedGroup == null)
			{
				return;
			}
			InstanceGroupNode root = selectedGroup;
			// Climbs to the topmost group so the list shows the whole tree, not just the branch
			// below the selection.
			while (root.ParentNode is InstanceGroupNode)
			{
				root = (InstanceGroupNode)root.ParentNode;
			}
			AddGroup(root, string.Empty);
		}

		private void AddGroup(InstanceGroupNode node, string indent)
		{
			// Adds groups depth first, four spaces deeper per level: a root with one child and one
			// grandchild lists as "Root", "    Child", "        Grandchild". The selected item is
			// matched by reference, not by name.
			int index = group.Items.Add(new GroupItem(node, indent));
			if (ReferenceEquals(node, selectedGroup))
			{
				group.SelectedIndex = index;
			}
			foreach (InstanceGroupNode child in node.InstanceGroups)
			{
				AddGroup(child, indent + "    ");
			}
		}

		private void UpdateControls()
		{
			userName.Enabled = password.Enabled = sqlAuthentication.Checked;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// The checks run in order and stop at the first failure, leaving the dialog open
			// because the OK button has no DialogResult of its own; setting DialogResult at the
			// end closes it.
			if (InstanceServerName.Length == 0)
			{
				ShowErrorMessage("Enter the name of the SQL Server instance.");
				serverName.Focus();
				return;
			}
			if (sqlAuthentication.Checked && userName.Text.Trim().Length == 0)
			{
				ShowErrorMessage("Enter the login name for SQL Server authentication.");
				userName.Focus();
				return;
			}
			if (SelectedGroup == null)
			{
				ShowErrorMessage("Choose the group to register the instance in.");
				return;
			}
			DialogResult = DialogResult.OK;
		}

		/// <summary>A group in the list, indented under its parent.</summary>
		private sealed class GroupItem
		{
			private readonly InstanceGroupNode group;
			private readonly string text;

			public GroupItem(InstanceGroupNode group, string indent)
			{
				this.group = group;
				// The display text is fixed when the item is made; ToString returns it for the
				// combo to show.
				text = indent + group.Name;
			}

			public InstanceGroupNode Group
			{
				get { return group; }
			}

			public override string ToString()
			{
				return text;
			}
		}
	}
}
